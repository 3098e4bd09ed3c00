// Stand-in for the Unity engine: Texture, Texture2D (holds pixels), RenderTexture (size/format and a pixel store), Sprite, Sprites.DataUtility, Graphics.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11, RFloat = 14 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        internal Color[] m_pixels = new Color[0];
        internal Color Sample(float u, float v)
        {
            if (m_pixels.Length == 0 || width == 0 || height == 0) return new Color(0f, 0f, 0f, 0f);
            int x = Mathf.Clamp((int)(u * width), 0, width - 1), y = Mathf.Clamp((int)(v * height), 0, height - 1);
            return m_pixels[y * width + x];
        }
    }

    public partial class Texture2D : Texture
    {
        static Texture2D s_white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            m_pixels = Enumerable.Repeat(new Color(0.804f, 0.804f, 0.804f, 1f), width * height).ToArray();
        }
        public TextureFormat format { get; }
        public bool isReadable { get; internal set; } = true;
        public static Texture2D whiteTexture => s_white ? s_white : (s_white = Solid("UnityWhite", Color.white));
        static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.DontSave };
            t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
            return t;
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever the wrapMode, whereas Unity
        /// clamps or repeats them by the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => m_pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        /// <summary>
        /// Unity accepts any array of at least width*height colours; this stub throws unless the
        /// length matches exactly.
        /// </summary>
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            m_pixels = (Color[])colors.Clone();
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() => m_pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded: this only clears isReadable when asked, whereas Unity copies the
        /// pixels to the GPU and, with updateMipmaps, rebuilds the mip levels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        // Copies from the active render texture's pixel store (what was blitted into it; cameras draw nothing).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j;
                    if (sx < rt.width && sy < rt.height) SetPixel(destX + i, destY + j, rt.m_pixels[sy * rt.width + sx]);
                }
        }
        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.m_pixels = (Color[])m_pixels.Clone();
            return copy;
        }
    }

    public partial class RenderTexture : Texture
    {
        static readonly List<RenderTexture> s_pool = new List<RenderTexture>();
        bool m_created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool Create() { m_created = true; if (m_pixels.Length != width * height) m_pixels = new Color[width * height]; return true; }
        public void Release() { m_created = false; m_pixels = new Color[0]; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = s_pool.FirstOrDefault(r => r && r.width == width && r.height == height && r.depth == depthBuffer && r.format == format);
            if (rt != null) s_pool.Remove(rt); else rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        /// <summary>
        /// Pooled textures stay in the pool for reuse indefinitely; Unity frees temporaries that go
        /// unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !s_pool.Contains(temp)) s_pool.Add(temp); }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        /// <summary>
        /// Always false here; Unity reports true for a sprite packed into an atlas.
        /// </summary>
        public bool packed => false;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        // The pivot is given normalised and held in pixels, as in the engine.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public static class Graphics
    {
        // Nothing is drawn.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties,
            Rendering.ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, Rendering.LightProbeUsage lightProbeUsage = Rendering.LightProbeUsage.BlendProbes) { }
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        // Copies the source's pixels (scaled/offset UVs, nearest sample) into the destination's store.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null || source == null) return;
            dest.Create();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.Sample(offset.x + scale.x * (x + 0.5f) / dest.width, offset.y + scale.y * (y + 0.5f) / dest.height);
        }
    }
}

namespace UnityEngine.Sprites
{
    public static partial class DataUtility
    {
        public static Vector4 GetOuterUV(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return new Vector4(0f, 0f, 1f, 1f);
            var r = sprite.textureRect; float w = sprite.texture.width, h = sprite.texture.height;
            return new Vector4(r.xMin / w, r.yMin / h, r.xMax / w, r.yMax / h);
        }
    }
}
