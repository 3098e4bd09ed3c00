// Stand-in for TextMeshPro: TMP_Text/TextMeshPro/TextMeshProUGUI (hold their values; text bounds from plain fixed-width metrics), TMP_FontAsset and the enums. Nothing is rendered.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    // Low byte: horizontal (1 left, 2 centre, 4 right, 8 justified); high bits: vertical (0x100 top, 0x200 middle, 0x400 bottom).
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104, TopJustified = 0x108,
        Left = 0x201, Center = 0x202, Right = 0x204, Justified = 0x208,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404, BottomJustified = 0x408
    }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    // A font asset made from a Font. A dynamic asset adds the characters its source font has when asked; a static one
    // keeps the characters it was made with. The atlas texture stays 1×1: no glyphs are rendered into it.
    public partial class TMP_FontAsset : UnityEngine.Object
    {
        readonly HashSet<char> m_Characters = new HashSet<char>();

        public Font sourceFontFile { get; private set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public Material material { get; set; }
        public Texture2D[] atlasTextures { get; set; }
        public Texture2D atlasTexture => atlasTextures != null && atlasTextures.Length > 0 ? atlasTextures[0] : null;
        public int atlasWidth { get; private set; }
        public int atlasHeight { get; private set; }
        public int atlasPadding { get; private set; }
        public int samplingPointSize { get; private set; }
        public GlyphRenderMode atlasRenderMode { get; private set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
            => CreateFontAsset(font, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Dynamic, true);

        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            if (!font) return null;
            var atlas = new Texture2D(1, 1, TextureFormat.Alpha8, false) { name = font.name + " Atlas" };
            return new TMP_FontAsset
            {
                name = font.name + " SDF", sourceFontFile = font, atlasPopulationMode = atlasPopulationMode,
                atlasTextures = new[] { atlas },
                material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Atlas Material", mainTexture = atlas },
                atlasWidth = atlasWidth, atlasHeight = atlasHeight, atlasPadding = atlasPadding, samplingPointSize = samplingPointSize,
                atlasRenderMode = renderMode, isMultiAtlasTexturesEnabled = enableMultiAtlasSupport
            };
        }

        // Control characters (line breaks, tabs) need no glyph.
        public bool HasCharacter(char character) => char.IsControl(character) || m_Characters.Contains(character);
        public bool HasCharacters(string text)
        {
            foreach (char c in text ?? "") if (!HasCharacter(c)) return false;
            return true;
        }

        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            var missing = new System.Text.StringBuilder();
            foreach (char c in characters ?? "")
            {
                if (HasCharacter(c)) continue;
                if (atlasPopulationMode != AtlasPopulationMode.Static && sourceFontFile && sourceFontFile.HasCharacter(c)) m_Characters.Add(c);
                else if (missing.ToString().IndexOf(c) < 0) missing.Append(c);
            }
            missingCharacters = missing.ToString();
            return missingCharacters.Length == 0;
        }
    }

    // Text bounds are laid out in the rect (less margins): each character advances half the font size, a line is one
    // font size high, wrapping at spaces unless wrapping is off; alignment places the block in the rect.
    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";
        [SerializeField] TMP_FontAsset m_fontAsset;
        [SerializeField] Material m_sharedMaterial;

        public virtual string text { get => m_text; set { value ??= ""; if (m_text == value) return; m_text = value; SetVerticesDirty(); } }
        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; if (value) fontSharedMaterial = value.material; } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial; set => m_sharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool isOrthographic { get; set; }
        public bool extraPadding { get; set; }
        public Vector4 margin { get; set; }

        // Bounds of the laid-out text in local space (empty for no visible text).
        public Bounds textBounds => Layout(textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace);
        public float preferredWidth => Layout(false).size.x + margin.x + margin.z;
        public float preferredHeight => Layout(true).size.y + margin.y + margin.w;

        // The bounds are worked out when read, so there is no mesh to update.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        // Padding only matters to a rendered mesh.
        public void UpdateMeshPadding() { }

        Bounds Layout(bool wrap)
        {
            var area = rectTransform ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            float left = area.xMin + margin.x, right = area.xMax - margin.z, top = area.yMax - margin.y, bottom = area.yMin + margin.w;
            float advance = fontSize * PlainTextLayout.Advance;
            string visible = PlainTextLayout.Visible(m_text, richText);
            if (visible.Trim().Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var lines = new List<string>();
            foreach (var line in PlainTextLayout.Lines(visible, wrap ? right - left : float.PositiveInfinity, advance)) lines.Add(line.TrimEnd(' '));
            int h = (int)alignment & 0xFF, v = (int)alignment & 0xFF00;
            float height = lines.Count * fontSize;
            float blockTop = v == 0x100 ? top : v == 0x400 ? bottom + height : (top + bottom + height) * 0.5f;
            float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
            foreach (var line in lines)
            {
                float width = line.Length * advance;
                float x = h == 2 ? (left + right - width) * 0.5f : h == 4 ? right - width : left;
                minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x + width);
            }
            return new Bounds(new Vector3((minX + maxX) * 0.5f, blockTop - height * 0.5f, 0f), new Vector3(maxX - minX, height, 0f));
        }
    }

    // World-space text drawn through its MeshRenderer: the shared material is the renderer's.
    [RequireComponent(typeof(MeshRenderer))]
    public partial class TextMeshPro : TMP_Text
    {
        public override Material fontSharedMaterial
        {
            get => base.fontSharedMaterial;
            set { base.fontSharedMaterial = value; var r = GetComponent<MeshRenderer>(); if (r) r.sharedMaterial = value; }
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
