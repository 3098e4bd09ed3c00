// Stand-in for the Unity engine (UnityEngine): skeleton declarations, filled in by the files beside it.
namespace UnityEngine
{
    public class Object { }
    public class GameObject : Object { }
    public class Component : Object { }
    public class Transform : Component { }
    public class RectTransform : Transform { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class Mesh : Object { }
    public class Material : Object { }
    public class Shader : Object { }
    public class Renderer : Component { }
    public class MeshFilter : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class Font : Object { }
    public class Sprite : Object { }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Light : Behaviour { }
    public class ParticleSystem : Component { public struct CustomDataModule { } }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class PhysicsMaterial : Object { }
    public class Camera : Behaviour { }
    public class MaterialPropertyBlock { }
    public class TextGenerator { }
    public class TextGenerationSettings { }
    public class SerializeField : System.Attribute { }
    public struct Vector2 { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Bounds { }
    public struct Matrix4x4 { }
    public struct Color { }
    public struct Color32 { }
    public struct Vector2Int { }
    public struct Rect { }
    public enum KeyCode { None, P }
    public enum FontStyle { Normal }
    public enum TextAnchor { UpperLeft }
    public enum CursorLockMode { None }
}
namespace UnityEngine.Events
{
    public class UnityEvent { }
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
}
namespace UnityEngine.Rendering { public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly } public enum IndexFormat { UInt16, UInt32 } public enum BlendMode { Zero, One } public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always } public enum LightProbeUsage { Off, BlendProbes } }
namespace UnityEngine.SceneManagement { public static class SceneManager { } }
namespace UnityEngine.Sprites { public static class DataUtility { } }
namespace UnityEngine.TextCore.LowLevel { public enum GlyphRenderMode { SDFAA = 4165 } }
