/*
 * Renders a string as a world-space mesh built from a font's glyph atlas with a TextGenerator.
 * Initialize stores the sizes and generation settings, adds a MeshFilter and MeshRenderer with an
 * owned mesh and UI/Default material, subscribes to atlas rebuilds and builds once. Text changes,
 * content-width changes and rebuilds of this font's atlas mark the label dirty; LateUpdate or
 * RebuildIfNeeded then rebuilds it. Each rebuild measures "H" at size 24 to get a unit scale,
 * measures the unwrapped width, wraps to LayoutWidth and copies the quads into the mesh. The mesh
 * is then centred vertically and scaled. NaturalWidth, LayoutWidth and LayoutHeight report the
 * result.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DynamicStorageMaterials
{
    internal sealed class StorageLabelBitmapText : MonoBehaviour
    {
        private readonly TextGenerator generator = new TextGenerator();
        private Font font;
        private TextGenerationSettings settings;
        private Mesh mesh;
        private Material material;
        private Color colour = Color.white;
        private string value = "";
        private Color32[] colours;
        private float width;
        private float height;
        /// <summary>
        /// Lower width limit handed to StorageLabelLayout.ContentWidth; Initialize overwrites it.
        /// </summary>
        private float minimumWidth = .45f;
        private bool dirty;
        private float contentWidth;
        internal float NaturalWidth { get; private set; }
        internal void SetContentWidth(float value)
        {
            // Differences under 0.0001 are ignored so small layout jitter does not force a rebuild
            // each frame.
            if (Mathf.Abs(contentWidth - value) < .0001f) return;
            contentWidth = value;
            dirty = true;
        }
        internal float LayoutWidth { get; private set; }
        internal float LayoutHeight { get; private set; }
        internal void RebuildIfNeeded() { if (dirty) Rebuild(); }
        internal string Text
        {
            get { return value; }
            // Only a changed string marks the label dirty.
            set { if (this.value == value) return; this.value = value; dirty = true; }
        }
        /// <summary>
        /// Recolours the existing vertices at once without regenerating the text.
        /// </summary>
        internal Color Colour { set { colour = value; ApplyColour(); } }
        internal void Initialize(Font face, int size, FontStyle style, int alignment, float w, float h, string text, float minWidth = .45f)
        {
            font = face;
            minimumWidth = minWidth;
            width = w;
            height = h;
            value = text;
            settings = new TextGenerationSettings
            {
                font = font,
                fontSize = size,
                fontStyle = style,
                color = Color.white,
                richText = false,
                scaleFactor = 1f,
                lineSpacing = 1f,
                generateOutOfBounds = true,
                updateBounds = true,
                pivot = new Vector2(.5f, .5f),
                generationExtents = new Vector2(240f, 160f),
                horizontalOverflow = HorizontalWrapMode.Wrap,
                verticalOverflow = VerticalWrapMode.Overflow,
                textAnchor = alignment == 0 ? TextAnchor.MiddleLeft : alignment == 2 ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter
            };
            mesh = new Mesh { name = "DSM_LabelTextMesh", hideFlags = HideFlags.DontSave };
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            material = new Material(font.material) { name = "DSM_LabelFontMaterial", hideFlags = HideFlags.DontSave };
            Shader shader = Shader.Find("UI/Default");
            if (shader)
            {
                material.shader = shader;
                // UI/Default adds this vector to the sampled texel, so colour comes from the
                // vertices while alpha still comes from the font atlas.
                material.SetVector("_TextureSampleAdd", new Vector4(1f, 1f, 1f, 0f));
                // UI/Default reads its depth test from this property; LessEqual lets world
                // geometry in front hide the text.
                material.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            }
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Font.textureRebuilt is a static event, so the handler is removed again in OnDestroy.
            Font.textureRebuilt += AtlasChanged;
            Rebuild();
        }
        internal void SetGlow(bool on, float strength)
        {
            if (material && material.HasProperty("_Color"))
                material.SetColor("_Color", new Color(on ? Mathf.Min(1.5f, 1f + StorageViewerState.Clamp(strength, 0f, 100f) / 25f) : 1f,
                    on ? Mathf.Min(1.5f, 1f + StorageViewerState.Clamp(strength, 0f, 100f) / 25f) : 1f,
                    on ? Mathf.Min(1.5f, 1f + StorageViewerState.Clamp(strength, 0f, 100f) / 25f) : 1f, 1f));
        }
        private void AtlasChanged(Font changed) { if (changed == font) dirty = true; }
        private void LateUpdate() { if (dirty) Rebuild(); }
        private void Rebuild()
        {
            if (!font || !mesh) return;
            // Asks the atlas to hold every glyph of the string at the intended size and style
            // before any layout is generated.
            font.RequestCharactersInTexture(value, settings.fontSize, settings.fontStyle);
            int intendedSize = settings.fontSize;
            // The reference glyph is measured at a fixed size 24, unwrapped, so the derived scale
            // does not depend on the chosen font size.
            settings.fontSize = 24;
            settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            settings.generationExtents = new Vector2(10000f, 10000f);
            generator.Invalidate();
            generator.Populate("H", settings);
            float scale = StorageLabelLayout.UnitScale(GeneratedBounds().size.y, height);
            settings.fontSize = intendedSize;
            generator.Invalidate();
            generator.Populate(value, settings);
            // The unwrapped width is converted to label units with the scale before going to
            // ContentWidth.
            NaturalWidth = StorageLabelLayout.ContentWidth(GeneratedBounds().size.x * scale, width, minimumWidth);
            // A positive width set by SetContentWidth takes precedence over the natural width.
            LayoutWidth = contentWidth > 0f ? contentWidth : NaturalWidth;
            settings.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The wrap width is divided by the scale to get generator units: a LayoutWidth of 1.2
            // with scale 0.01 wraps at 120.
            settings.generationExtents = new Vector2(LayoutWidth / scale, 10000f);
            generator.Invalidate();
            generator.Populate(value, settings);
            IList<UIVertex> source = generator.verts;
            // The last four generated vertices are left out, and the rest is rounded down to whole
            // quads: 22 vertices become 18, then 16.
            int vertexCount = Mathf.Max(0, source.Count - 4);
            vertexCount -= vertexCount % 4;
            Vector3[] points = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            // Each quad of four vertices becomes the triangles (0,1,2) and (0,2,3).
            int[] triangles = new int[vertexCount / 4 * 6];
            for (int index = 0; index < vertexCount; index++)
            {
                points[index] = source[index].position;
                uv[index] = source[index].uv0;
            }
            for (int vertex = 0, triangle = 0; vertex < vertexCount; vertex += 4, triangle += 6)
            {
                triangles[triangle] = vertex;
                triangles[triangle + 1] = vertex + 1;
                triangles[triangle + 2] = vertex + 2;
                triangles[triangle + 3] = vertex;
                triangles[triangle + 4] = vertex + 2;
                triangles[triangle + 5] = vertex + 3;
            }
            mesh.Clear();
            mesh.vertices = points;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            Bounds bounds = mesh.bounds;
            // Height is at least the configured height grown by size/24: a height of 0.5 at size
            // 36 gives a floor of 0.75.
            LayoutHeight = Mathf.Max(height * intendedSize / 24f, bounds.size.y * scale);
            // Subtracting the bounds centre y centres the lines vertically; x is left as
            // generated, so alignment and pivot still decide horizontal placement.
            for (int index = 0; index < vertexCount; index++) points[index] = (points[index] - new Vector3(0f, bounds.center.y, 0f)) * scale;
            mesh.vertices = points;
            mesh.RecalculateBounds();
            // Fresh colour array sized to the new vertex count, filled by ApplyColour.
            colours = new Color32[vertexCount];
            ApplyColour();
            // The atlas texture is reassigned on every rebuild because requesting characters can
            // rebuild it.
            material.mainTexture = font.material.mainTexture;
            dirty = false;
        }
        private Bounds GeneratedBounds()
        {
            IList<UIVertex> source = generator.verts;
            int vertexCount = Mathf.Max(0, source.Count - 4);
            // With no vertices the result stays a zero-size bounds at the origin; otherwise the
            // first vertex seeds it and later ones grow it.
            Bounds bounds = default(Bounds);
            for (int index = 0; index < vertexCount; index++)
            {
                if (index == 0) bounds = new Bounds(source[index].position, Vector3.zero);
                else bounds.Encapsulate(source[index].position);
            }
            return bounds;
        }
        private void ApplyColour()
        {
            // Nothing to colour before the first rebuild creates the array.
            if (!mesh || colours == null) return;
            for (int index = 0; index < colours.Length; index++) colours[index] = colour;
            mesh.colors32 = colours;
        }
        private void OnDestroy()
        {
            // Detaches from the static font event, then releases the generator and the mesh and
            // material created in Initialize.
            Font.textureRebuilt -= AtlasChanged;
            generator.Dispose();
            if (mesh) Destroy(mesh);
            if (material) Destroy(material);
        }
    }
}
