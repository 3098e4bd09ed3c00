// Stand-in for Unity UI: Graphic and the graphics built on it (Text, Image, RawImage, Shadow/Outline, Mask, RectMask2D), VertexHelper as data. They hold their values; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour
    {
        static Material s_DefaultMaterial;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        [SerializeField] Material m_Material;

        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        /// <summary>
        /// Unity returns the canvas's built-in default material; this stub builds one material from
        /// the UI/Default shader, once, and every graphic without its own material shares it.
        /// </summary>
        public virtual Material defaultMaterial => s_DefaultMaterial ? s_DefaultMaterial : s_DefaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        public virtual Material material { get => m_Material ? m_Material : defaultMaterial; set { if (m_Material == value) return; m_Material = value; SetMaterialDirty(); } }
        /// <summary>
        /// Null here, unlike Unity, which gives the white texture.
        /// </summary>
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        // Nothing is drawn or laid out, so there is no mesh, material or layout to rebuild.
        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetLayoutDirty() { }

        // The mesh a graphic would draw: by default one quad over its rect in its colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public partial class Text : MaskableGraphic
    {
        [SerializeField] Font m_Font;
        [SerializeField] string m_Text = "";
        [SerializeField] int m_FontSize = 14;
        [SerializeField] FontStyle m_FontStyle;
        [SerializeField] TextAnchor m_Alignment;
        TextGenerator m_Generator;

        public Font font { get => m_Font; set { if (m_Font == value) return; m_Font = value; SetAllDirty(); } }
        public virtual string text { get => m_Text; set { value ??= ""; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public int fontSize { get => m_FontSize; set { if (m_FontSize == value) return; m_FontSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public FontStyle fontStyle { get => m_FontStyle; set { if (m_FontStyle == value) return; m_FontStyle = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public TextAnchor alignment { get => m_Alignment; set { if (m_Alignment == value) return; m_Alignment = value; SetVerticesDirty(); } }
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;
        public bool alignByGeometry { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        /// <summary>
        /// Null without a font, unlike Unity, which falls back to its material's texture, then the
        /// white texture.
        /// </summary>
        public override Texture mainTexture => m_Font ? m_Font.material.mainTexture : null;
        public TextGenerator cachedTextGenerator => m_Generator ??= new TextGenerator();

        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            font = m_Font, color = color, fontSize = m_FontSize, fontStyle = m_FontStyle, lineSpacing = lineSpacing,
            richText = supportRichText, scaleFactor = 1f, textAnchor = m_Alignment, alignByGeometry = alignByGeometry,
            resizeTextForBestFit = resizeTextForBestFit, resizeTextMinSize = resizeTextMinSize, resizeTextMaxSize = resizeTextMaxSize,
            updateBounds = false, horizontalOverflow = horizontalOverflow, verticalOverflow = verticalOverflow,
            generationExtents = extents, pivot = rectTransform ? rectTransform.pivot : new Vector2(0.5f, 0.5f), generateOutOfBounds = false
        };
        public virtual float preferredWidth => cachedTextGenerator.GetPreferredWidth(m_Text, GetGenerationSettings(Vector2.zero));
        public virtual float preferredHeight => cachedTextGenerator.GetPreferredHeight(m_Text, GetGenerationSettings(new Vector2(rectTransform ? rectTransform.rect.width : 0f, 0f)));
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite == value) return; m_Sprite = value; SetAllDirty(); } }
        /// <summary>
        /// Holds only what was assigned, so it reads null until set, unlike Unity, which returns
        /// sprite when no override is set.
        /// </summary>
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set { float v = Mathf.Clamp01(value); if (m_FillAmount == v) return; m_FillAmount = v; SetVerticesDirty(); } }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        /// <summary>
        /// With neither sprite set, this gives null, unlike Unity, which falls back to the
        /// material's texture, then the white texture.
        /// </summary>
        public override Texture mainTexture { get { var s = overrideSprite ? overrideSprite : m_Sprite; return s ? s.texture : null; } }
    }

    public partial class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get => m_Texture; set { if (m_Texture == value) return; m_Texture = value; SetMaterialDirty(); } }
        public Rect uvRect { get => m_UVRect; set { m_UVRect = value; SetVerticesDirty(); } }
        /// <summary>
        /// Null without a texture, unlike Unity, which falls back to the material's texture, then
        /// the white texture.
        /// </summary>
        public override Texture mainTexture => m_Texture;
    }

    public abstract partial class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
    }

    public partial class Shadow : BaseMeshEffect
    {
        [SerializeField] Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] Vector2 m_EffectDistance = new Vector2(1f, -1f);

        public Color effectColor { get => m_EffectColor; set => m_EffectColor = value; }
        /// <summary>
        /// Stores the value unclamped, unlike Unity, which limits each axis to ±600 and marks the
        /// graphic's vertices dirty.
        /// </summary>
        public Vector2 effectDistance { get => m_EffectDistance; set => m_EffectDistance = value; }
        public bool useGraphicAlpha { get; set; } = true;
    }

    public partial class Outline : Shadow { }

    [RequireComponent(typeof(RectTransform))]
    public partial class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    // Vertices and triangle indices a graphic builds, held as data.
    public partial class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public int currentVertCount => m_Vertices.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear() { m_Vertices.Clear(); m_Indices.Clear(); }
        public void Dispose() => Clear();

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position; v.color = color; v.uv0 = uv0;
            m_Vertices.Add(v);
        }
        public void AddVert(UIVertex v) => m_Vertices.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = m_Vertices.Count;
            for (int i = 0; i < 4; i++) m_Vertices.Add(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Vertices[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Vertices[i] = vertex;

        // The triangles as a flat vertex list, three per triangle.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in m_Indices) stream.Add(m_Vertices[i]);
        }

        /// <summary>
        /// Only positions, colours and uv0 reach the mesh, unlike Unity, which also fills normals,
        /// tangents and the other UV channels and throws at 65000 vertices or more.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            var positions = new Vector3[m_Vertices.Count];
            var colors = new Color32[m_Vertices.Count];
            var uvs = new Vector2[m_Vertices.Count];
            for (int i = 0; i < m_Vertices.Count; i++) { positions[i] = m_Vertices[i].position; colors[i] = m_Vertices[i].color; uvs[i] = m_Vertices[i].uv0; }
            mesh.vertices = positions;
            mesh.colors32 = colors;
            mesh.uv = uvs;
            mesh.triangles = m_Indices.ToArray();
            mesh.RecalculateBounds();
        }
    }
}
