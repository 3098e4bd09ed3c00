// Stand-in for Unity UI text: Font, font/anchor/wrap enums, TextGenerator and its settings, UIVertex. Plain fixed-width metrics, no glyph rendering.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    // A dynamic font: it has every printable character. Requesting characters not yet in its atlas adds them
    // (the atlas is rebuilt, and textureRebuilt is raised).
    public partial class Font : Object
    {
        public static event Action<Font> textureRebuilt;

        readonly HashSet<char> m_Atlas = new HashSet<char>();
        Material m_Material;

        public Font() { }
        public Font(string name) { this.name = name; }

        public Material material
        {
            get => m_Material ??= new Material(Shader.Find("UI/Default")) { name = "Font Material", mainTexture = new Texture2D(256, 256) { name = "Font Texture" } };
            set => m_Material = value;
        }

        public bool HasCharacter(char c) => !char.IsControl(c);

        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            bool added = false;
            foreach (char c in characters ?? "") if (HasCharacter(c) && m_Atlas.Add(c)) added = true;
            if (added) textureRebuilt?.Invoke(this);
        }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert = new UIVertex { normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public Color color;
        public int fontSize;
        public float lineSpacing;
        public bool richText;
        public float scaleFactor;
        public FontStyle fontStyle;
        public TextAnchor textAnchor;
        public bool alignByGeometry;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public bool updateBounds;
        public VerticalWrapMode verticalOverflow;
        public HorizontalWrapMode horizontalOverflow;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool generateOutOfBounds;
    }

    // Lays text out inside generationExtents (placed by pivot) with the plain metrics of PlainTextLayout: one quad
    // (4 vertices: top-left, top-right, bottom-right, bottom-left) per visible character, then a zero-size quad at
    // the end-of-text caret. Positions are in generator units (font size × scale factor).
    public partial class TextGenerator : IDisposable
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        bool m_Valid;
        string m_LastText;
        TextGenerationSettings m_LastSettings;

        public TextGenerator() { }
        /// <summary>
        /// The capacity argument is ignored in this stub; Unity uses it as the initial number of
        /// characters to allocate room for.
        /// </summary>
        public TextGenerator(int initialCapacity) { }

        public IList<UIVertex> verts => m_Verts;
        public int vertexCount => m_Verts.Count;
        public int characterCount { get; private set; }
        public int lineCount { get; private set; }
        public Rect rectExtents { get; private set; }
        public int fontSizeUsedForBestFit { get; private set; }

        public void Invalidate() => m_Valid = false;
        public void Dispose() { m_Verts.Clear(); m_Valid = false; }

        /// <summary>
        /// The context object is ignored and nothing is logged in this stub, whereas Unity reports
        /// generation errors against this object. Populate here never fails, so this always returns
        /// true.
        /// </summary>
        public bool PopulateWithErrors(string str, TextGenerationSettings settings, GameObject context) => Populate(str, settings);

        /// <summary>
        /// Populate never reads settings.font, fontStyle, alignByGeometry, updateBounds or
        /// generateOutOfBounds, so every font lays out with the same half-size advance per
        /// character; Unity measures the real glyphs of the given font.
        /// </summary>
        public bool Populate(string str, TextGenerationSettings settings)
        {
            str ??= "";
            if (m_Valid && str == m_LastText && settings.Equals(m_LastSettings)) return true;
            m_Verts.Clear();
            float size = Size(settings) * Scale(settings), advance = size * PlainTextLayout.Advance, lineHeight = size * Spacing(settings);
            var extents = settings.generationExtents * Scale(settings);
            var lines = PlainTextLayout.Lines(PlainTextLayout.Visible(str, settings.richText),
                settings.horizontalOverflow == HorizontalWrapMode.Wrap ? extents.x : float.PositiveInfinity, advance);
            if (settings.verticalOverflow == VerticalWrapMode.Truncate && lineHeight > 0f)
                lines = lines.GetRange(0, Math.Min(lines.Count, (int)(extents.y / lineHeight + 0.0001f)));
            float left = -settings.pivot.x * extents.x, bottom = -settings.pivot.y * extents.y;
            float right = left + extents.x, top = bottom + extents.y;
            int column = (int)settings.textAnchor % 3, row = (int)settings.textAnchor / 3;
            float block = lines.Count * lineHeight;
            float blockTop = row == 0 ? top : row == 1 ? (top + bottom + block) * 0.5f : bottom + block;
            Color32 color = settings.color;
            float caretX = left, caretY = blockTop - size;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                float width = line.Length * advance;
                float x = column == 0 ? left : column == 1 ? (left + right - width) * 0.5f : right - width;
                float y = blockTop - i * lineHeight;
                for (int j = 0; j < line.Length; j++)
                    if (!char.IsWhiteSpace(line[j])) Quad(x + j * advance, y, advance, size, color);
                caretX = x + width; caretY = y - size;
            }
            Quad(caretX, caretY, 0f, 0f, color);
            characterCount = str.Length + 1;
            lineCount = lines.Count;
            // This stub reports the whole generation area from the settings, not the bounds of the
            // laid-out characters that Unity reports.
            rectExtents = new Rect(left, bottom, extents.x, extents.y);
            // This stub does no best fit and always reports fontSize; Unity with
            // resizeTextForBestFit picks a size between resizeTextMinSize and resizeTextMaxSize
            // that fits the extents.
            fontSizeUsedForBestFit = (int)Size(settings);
            m_LastText = str; m_LastSettings = settings; m_Valid = true;
            return true;
        }

        public float GetPreferredWidth(string str, TextGenerationSettings settings)
        {
            float size = Size(settings) * Scale(settings);
            var lines = PlainTextLayout.Lines(PlainTextLayout.Visible(str ?? "", settings.richText), float.PositiveInfinity, size * PlainTextLayout.Advance);
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return longest * size * PlainTextLayout.Advance / Scale(settings);
        }

        public float GetPreferredHeight(string str, TextGenerationSettings settings)
        {
            float size = Size(settings) * Scale(settings);
            float wrap = settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x * Scale(settings) : float.PositiveInfinity;
            var lines = PlainTextLayout.Lines(PlainTextLayout.Visible(str ?? "", settings.richText), wrap, size * PlainTextLayout.Advance);
            return lines.Count * size * Spacing(settings) / Scale(settings);
        }

        static float Size(TextGenerationSettings s) => s.fontSize;
        static float Scale(TextGenerationSettings s) => s.scaleFactor > 0f ? s.scaleFactor : 1f;
        static float Spacing(TextGenerationSettings s) => s.lineSpacing != 0f ? s.lineSpacing : 1f;

        void Quad(float x, float top, float width, float height, Color32 color)
        {
            var v = UIVertex.simpleVert;
            v.color = color;
            v.position = new Vector3(x, top, 0f); m_Verts.Add(v);
            v.position = new Vector3(x + width, top, 0f); m_Verts.Add(v);
            v.position = new Vector3(x + width, top - height, 0f); m_Verts.Add(v);
            v.position = new Vector3(x, top - height, 0f); m_Verts.Add(v);
        }
    }

    // Fixed-width text metrics shared by the text stand-ins: every character advances half the font size and a
    // line is one font size high (times the line spacing). Wrapping breaks at spaces, or inside a word longer
    // than the line.
    internal static class PlainTextLayout
    {
        internal const float Advance = 0.5f;
        static readonly Regex Tags = new Regex("<[^<>]*>");

        internal static string Visible(string text, bool richText) => richText ? Tags.Replace(text ?? "", "") : text ?? "";

        internal static List<string> Lines(string text, float maxWidth, float advance)
        {
            var lines = new List<string>();
            int perLine = advance > 0f && !float.IsInfinity(maxWidth) ? Math.Max(1, (int)(maxWidth / advance + 0.0001f)) : int.MaxValue;
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                if (paragraph.Length <= perLine) { lines.Add(paragraph); continue; }
                string line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    string candidate = line.Length == 0 ? word : line + " " + word;
                    if (candidate.Length <= perLine) { line = candidate; continue; }
                    if (line.Length > 0) lines.Add(line);
                    line = word;
                    while (line.Length > perLine) { lines.Add(line.Substring(0, perLine)); line = line.Substring(perLine); }
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
