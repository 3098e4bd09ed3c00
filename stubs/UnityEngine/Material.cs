// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock as property bags.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        static readonly string[] s_common = { "_Color", "_MainTex" };
        static readonly string[] s_lit = { "_BumpMap", "_BumpScale", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_EmissionColor", "_EmissionMap", "_Cutoff", "_SrcBlend", "_DstBlend", "_ZWrite" };
        static readonly string[] s_particles = { "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite" };
        internal HashSet<string> m_properties;

        // Any name gives a shader; its property names come from what kind of shader the name says it is.
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_byName.TryGetValue(name, out var s) && s) return s;
            // Unity's Shader.Find gives null when no shader has the name; this stub instead makes
            // a new shader, caches it under the name and returns it.
            s = new Shader { name = name, hideFlags = HideFlags.DontSave };
            IEnumerable<string> props = s_common;
            if (name.Contains("Standard") || name.StartsWith("Custom/") || name.Contains("Lit") && !name.Contains("Unlit")) props = props.Concat(s_lit);
            if (name.StartsWith("Particles/")) props = props.Concat(s_particles);
            if (name.StartsWith("TextMeshPro/")) props = props.Concat(new[] { "_FaceColor", "_OutlineColor", "_OutlineWidth", "_FaceDilate", "_UnderlayColor" });
            s.m_properties = new HashSet<string>(props);
            return s_byName[name] = s;
        }
        /// <summary>
        /// Always 2000 in this stub, whereas Unity takes the value from the shader's own Queue tag,
        /// such as 3000 for transparent shaders.
        /// </summary>
        public int renderQueue => 2000;
        internal bool Declares(string property) => m_properties != null && m_properties.Contains(property);
    }

    public partial class Material : Object
    {
        internal Dictionary<string, object> m_values = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>();
        int m_renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        public Shader shader { get; set; }
        public int renderQueue { get => m_renderQueue >= 0 ? m_renderQueue : (shader != null ? shader.renderQueue : 2000); set => m_renderQueue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public void CopyPropertiesFromMaterial(Material source)
        {
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_renderQueue = source.m_renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }
        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.CopyPropertiesFromMaterial(this);
            return copy;
        }

        public bool HasProperty(string name) => m_values.ContainsKey(name) || (shader != null && shader.Declares(name));
        T Get<T>(string name, T fallback) => m_values.TryGetValue(name, out var v) && v is T t ? t : fallback;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void SetFloat(string name, float value) => m_values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => m_values[name] = value;
        public Color GetColor(string name) => Get(name, name == "_Color" && HasProperty(name) ? Color.white : new Color(0f, 0f, 0f, 0f));
        public void SetVector(string name, Vector4 value) => m_values[name] = value;
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value ?? new string[0]); }
    }

    public sealed partial class MaterialPropertyBlock
    {
        Dictionary<string, object> m_values = new Dictionary<string, object>();
        public bool isEmpty => m_values.Count == 0;
        public void Clear() => m_values.Clear();
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var p in other.m_values) m_values[p.Key] = p.Value; }
        T Get<T>(string name, T fallback) => m_values.TryGetValue(name, out var v) && v is T t ? t : fallback;
        public bool HasProperty(string name) => m_values.ContainsKey(name);
        public void SetFloat(string name, float value) => m_values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => m_values[name] = value;
        public Color GetColor(string name) => Get(name, new Color(0f, 0f, 0f, 0f));
        public void SetVector(string name, Vector4 value) => m_values[name] = value;
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }
}
