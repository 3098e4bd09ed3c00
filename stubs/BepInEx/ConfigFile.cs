// Stand-in for BepInEx: ConfigFile, the settings of one plug-in kept in a real .cfg file ([Section] headers, "Key = Value" lines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        /// <summary>
        /// No lock guards these collections or the file access in this stub, whereas BepInEx
        /// serializes its file operations with a lock.
        /// </summary>
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin owner;
        private bool holdSaves;

        /// <summary>Values read from the file for which no entry is bound; written back on Save.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>When true, every real value change (and every new Bind) writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised for every real value change of an entry of this file.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public int Count => entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public bool Remove(ConfigDefinition key) => entries.Remove(key);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(key, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Returns the entry already bound for the same section and key; otherwise creates it,
        /// taking the value saved in the file when there is one.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a key again with another type throws InvalidOperationException here, where
            // BepInEx's cast of the existing entry throws InvalidCastException. BepInEx also
            // rejects with ArgumentException, before any lookup, a type that has no registered
            // converter, a check this stub lacks.
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                    "The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            bool held = holdSaves;
            holdSaves = true;
            try
            {
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    entry.SetSerializedValue(saved);
                    OrphanedEntries.Remove(configDefinition);
                }
            }
            finally { holdSaves = held; }
            if (SaveOnConfigSet && !holdSaves) Save();
            return entry;
        }

        /// <summary>Re-reads the file: bound entries take its values (raising SettingChanged when they change), the rest is kept as orphaned text.</summary>
        public void Reload()
        {
            // This stub raises no ConfigReloaded event after reading the file, unlike BepInEx.
            var values = new List<KeyValuePair<ConfigDefinition, string>>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int at = line.IndexOf('=');
                if (at < 0) continue;
                values.Add(new KeyValuePair<ConfigDefinition, string>(
                    new ConfigDefinition(section, line.Substring(0, at).Trim()), line.Substring(at + 1).Trim()));
            }
            OrphanedEntries.Clear();
            bool held = holdSaves;
            holdSaves = true;
            try
            {
                foreach (var pair in values)
                {
                    if (entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(pair.Value);
                    else OrphanedEntries[pair.Key] = pair.Value;
                }
            }
            finally { holdSaves = held; }
        }

        /// <summary>Writes every bound entry and every orphaned value, grouped by section.</summary>
        public void Save()
        {
            var lines = entries.Select(e => (e.Key, Text: e.Value.GetSerializedValue(), Entry: e.Value))
                .Concat(OrphanedEntries.Select(o => (o.Key, Text: o.Value, Entry: (ConfigEntryBase)null)));
            var writer = new StringWriter { NewLine = "\n" };
            if (owner != null)
            {
                writer.WriteLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                writer.WriteLine("## Plugin GUID: " + owner.GUID);
                writer.WriteLine();
            }
            foreach (var group in lines.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + group.Key + "]");
                foreach (var item in group)
                {
                    writer.WriteLine();
                    item.Entry?.WriteDescription(writer);
                    writer.WriteLine(item.Key.Key + " = " + item.Text);
                }
                writer.WriteLine();
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, writer.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            var args = new SettingChangedEventArgs(changed);
            changed.RaiseSettingChanged(sender, args);
            // An exception from a handler propagates out of here and skips the save. BepInEx calls
            // each handler separately, logs its exception and goes on.
            SettingChanged?.Invoke(sender, args);
            if (SaveOnConfigSet && !holdSaves) Save();
        }
    }
}
