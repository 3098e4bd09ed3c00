// Stand-in for Jotunn: skeleton declarations.
namespace Jotunn
{
    public class Main { public const string ModGuid = "com.jotunn.jotunn"; }
    public class NetworkCompatibility : System.Attribute { public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness) { } }
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
}
namespace Jotunn.Entities { public class CustomPiece { } }




namespace Jotunn { public static class Logger { } }
namespace Jotunn.Managers { public class GUIManager { } public class PrefabManager { } public class PieceManager { } public class RenderManager { } public class SynchronizationManager { } }
namespace Jotunn.Configs { public class PieceConfig { } public class RequirementConfig { } }
namespace Jotunn.Extensions { public static class ConfigFileExtensions { } }
namespace Jotunn.Utils { public static class StubUtils { } }
