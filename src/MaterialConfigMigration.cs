namespace DynamicStorageMaterials;

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;


/// <summary>
/// Carries existing option values through option renames. The saved values
/// are captured when the migration is created, before any option is bound.
/// </summary>
sealed class MaterialConfigMigration
{
    private readonly ConfigFile config;
    private readonly Dictionary<ConfigDefinition, string> saved = new Dictionary<ConfigDefinition, string>();

    internal bool Migrated { get; private set; }

    internal MaterialConfigMigration(ConfigFile file)
    {
        // Values already held in memory win over the file text for the same definition.
        config = file;
        foreach (var entry in file)
            saved[entry.Key] = entry.Value.GetSerializedValue();
        // Without a file on disk only the in-memory entries are known.
        if (!File.Exists(file.ConfigFilePath))
            return;

        // The file-backed definitions cover entries that BepInEx has not
        // materialised yet.
        var section = "";
        foreach (var raw in File.ReadAllLines(file.ConfigFilePath))
        {
            var line = raw.Trim();
            // Blank lines and comment lines carry no value.
            if (line.Length == 0 || line.StartsWith("#"))
                continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
                section = line.Substring(1, line.Length - 2);
            else
            {
                var at = line.IndexOf('=');
                // A key line before any section header is ignored, as is a line without '='.
                if (at >= 0 && section.Length != 0)
                {
                    // Only the first '=' splits key from value, so a value may itself contain '='.
                    var definition = new ConfigDefinition(section, line.Substring(0, at).Trim());
                    if (!saved.ContainsKey(definition))
                        saved[definition] = line.Substring(at + 1).Trim();
                }
            }
        }
    }

    internal ConfigEntry<T> Bind<T>(string oldSection, string oldKey, string section, string key,
        T initial, ConfigDescription description, Func<string, string> normalize = null)
    {
        var oldDefinition = new ConfigDefinition(oldSection, oldKey);
        var definition = new ConfigDefinition(section, key);
        var bound = config.Bind(section, key, initial, description);
        // A saved value outranks the default and is normalised at the same
        // point as a fresh edit.
        if (normalize != null && (saved.TryGetValue(definition, out var current)
            || saved.TryGetValue(oldDefinition, out current)))
            bound.SetSerializedValue(normalize(current));
        // Same section and key means no rename, so nothing is carried or removed.
        if (oldDefinition.Equals(definition))
            return bound;
        // A retired option's value carries over when the new option has no
        // saved value. Never shadow an existing value with the retired one.
        if (!saved.ContainsKey(definition) && saved.TryGetValue(oldDefinition, out var value))
            bound.SetSerializedValue(normalize != null ? normalize(value) : value);
        // The retired option is removed once its value has been carried.
        if (saved.ContainsKey(oldDefinition) || config.ContainsKey(oldDefinition))
        {
            // The retired option is bound hidden before removal so a key present only in the file
            // also gets removed.
            config.Bind(oldSection, oldKey, initial, new ConfigDescription(
                "Retired display label", null, new ConfigurationManagerAttributes { Browsable = false }));
            config.Remove(oldDefinition);
            // Tells the caller the config has changed.
            Migrated = true;
        }
        return bound;
    }
}
