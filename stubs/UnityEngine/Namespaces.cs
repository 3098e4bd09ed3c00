// Stand-in for the Unity engine: the small Rendering, SceneManagement and TextCore.LowLevel pieces the code names.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    /// <summary>
    /// Only Off and BlendProbes exist here, whereas Unity also defines UseProxyVolume and
    /// CustomProvided.
    /// </summary>
    public enum LightProbeUsage { Off, BlendProbes }
}
namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }
}
namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
}
