// Stand-in for BepInEx: plug-in base class, plug-in attributes and metadata, paths and the loaded-plug-in list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid; Name = name;
            Version = System.Version.TryParse(version, out Version parsed) ? parsed : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static partial class Paths
    {
        /// <summary>BepInEx/config under the current working directory (full path).</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>
    /// A plug-in's component. Construction reads its [BepInPlugin] attribute and gives it Info, a
    /// Logger named after it and a Config at BepInEx/config/&lt;GUID&gt;.cfg that saves on every change.
    /// </summary>
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            // The plug-in registers itself here. In BepInEx the chainloader fills PluginInfos
            // while loading plug-ins, not the plug-in's constructor.
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    /// <summary>Writes each message to standard output as "[Level  :Source] message".</summary>
    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This stub writes directly to standard output, while a BepInEx log source hands messages
        /// to the registered log listeners, such as the console and the log file.
        /// </summary>
        public void Log(LogLevel level, object data) => System.Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
