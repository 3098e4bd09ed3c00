// Stand-in for Jotunn: the library's identity, the network-compatibility attribute and Jotunn.Logger.
using System;
using BepInEx.Logging;

namespace Jotunn
{
    public partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { EnforceModOnClients = level; EnforceSameVersion = strictness; }
    }

    /// <summary>Jotunn's shared log, written to standard output like the plug-ins' own logs.</summary>
    public static partial class Logger
    {
        private static readonly ManualLogSource source = new ManualLogSource("Jotunn");
        public static void LogError(object data) => source.LogError(data);
        public static void LogWarning(object data) => source.LogWarning(data);
        public static void LogMessage(object data) => source.LogMessage(data);
        public static void LogInfo(object data) => source.LogInfo(data);
        public static void LogDebug(object data) => source.LogDebug(data);
    }
}
