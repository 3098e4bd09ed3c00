// Stand-in for BepInEx: skeleton declarations.
namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase { }
    public class ConfigEntry<T> : ConfigEntryBase { }
    public class ConfigFile { }
    public class ConfigDescription { }
    public class ConfigDefinition { }
}
namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    public class BepInPlugin : System.Attribute { public BepInPlugin(string guid, string name, string version) { } }
    public class BepInDependency : System.Attribute { public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { } }
}
namespace BepInEx.Bootstrap { public static class Chainloader { } }
