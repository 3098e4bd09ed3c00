// Stand-in for the Unity engine: Mesh as data (channels, submeshes, bounds, normals/tangents, CombineMeshes), CombineInstance, MeshFilter.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public partial class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Color[] m_colors = new Color[0];
        Vector4[][] m_uvs = new Vector4[8][];
        List<int[]> m_submeshes = new List<int[]> { new int[0] };
        Bounds m_bounds;

        public Mesh() { for (int i = 0; i < 8; i++) m_uvs[i] = new Vector4[0]; }

        // Meshes built here are readable; the host can mark its content meshes otherwise.
        public bool isReadable { get; internal set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        T[] Read<T>(T[] data, string channel)
        {
            if (isReadable) return (T[])data.Clone();
            Debug.LogError($"Not allowed to access {channel} on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            return new T[0];
        }
        bool Fits(int length, string channel)
        {
            if (length == 0 || length == m_vertices.Length) return true;
            Debug.LogError($"Mesh.{channel} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public Vector3[] vertices
        {
            get => Read(m_vertices, "vertices");
            set
            {
                var v = (Vector3[])value.Clone();
                if (v.Length != m_vertices.Length)
                {
                    System.Array.Resize(ref m_normals, m_normals.Length == 0 ? 0 : v.Length);
                    System.Array.Resize(ref m_tangents, m_tangents.Length == 0 ? 0 : v.Length);
                    System.Array.Resize(ref m_colors, m_colors.Length == 0 ? 0 : v.Length);
                    for (int i = 0; i < 8; i++) System.Array.Resize(ref m_uvs[i], m_uvs[i].Length == 0 ? 0 : v.Length);
                }
                m_vertices = v;
            }
        }
        public Vector3[] normals { get => Read(m_normals, "normals"); set { if (Fits(value.Length, "normals")) m_normals = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get => Read(m_tangents, "tangents"); set { if (Fits(value.Length, "tangents")) m_tangents = (Vector4[])value.Clone(); } }
        public Color[] colors { get => Read(m_colors, "colors"); set { if (Fits(value.Length, "colors")) m_colors = (Color[])value.Clone(); } }
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }
        public Vector2[] uv { get => GetUV2(0); set => SetUV(0, value.Select(v => (Vector4)v).ToArray()); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV(1, value.Select(v => (Vector4)v).ToArray()); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV(2, value.Select(v => (Vector4)v).ToArray()); }
        Vector2[] GetUV2(int channel) => Read(m_uvs[channel], "uv").Select(v => (Vector2)v).ToArray();
        void SetUV(int channel, Vector4[] data) { if (Fits(data.Length, "uv")) m_uvs[channel] = data; }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        public void SetTangents(Vector4[] v) => tangents = v;
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetColors(Color[] v) => colors = v;
        public void SetColors(List<Color32> v) => colors32 = v.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs.Select(v => (Vector4)v).ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs.Select(v => (Vector4)v).ToArray());
        public void SetUVs(int channel, List<Vector3> uvs) => SetUV(channel, uvs.Select(v => (Vector4)v).ToArray());
        public void SetUVs(int channel, List<Vector4> uvs) => SetUV(channel, uvs.ToArray());
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(Read(m_uvs[channel], "uv").Select(v => (Vector2)v)); }
        public void GetUVs(int channel, List<Vector3> uvs) { uvs.Clear(); uvs.AddRange(Read(m_uvs[channel], "uv").Select(v => (Vector3)v)); }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); uvs.AddRange(Read(m_uvs[channel], "uv")); }

        public int subMeshCount
        {
            get => m_submeshes.Count;
            set
            {
                while (m_submeshes.Count > value && m_submeshes.Count > 0) m_submeshes.RemoveAt(m_submeshes.Count - 1);
                while (m_submeshes.Count < value) m_submeshes.Add(new int[0]);
            }
        }
        public int[] triangles
        {
            get => isReadable ? m_submeshes.SelectMany(s => s).ToArray() : Read(new int[0], "triangles");
            set
            {
                if (!ValidIndices(value)) return;
                m_submeshes = new List<int[]> { (int[])value.Clone() };
                RecalculateBounds();
            }
        }
        public int[] GetTriangles(int submesh) => isReadable ? (int[])m_submeshes[submesh].Clone() : Read(new int[0], "triangles");
        public void SetTriangles(int[] tris, int submesh) => SetTriangles(tris, submesh, true, 0);
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= m_submeshes.Count) { Debug.LogError($"Failed setting triangles. Submesh index is out of bounds."); return; }
            var shifted = tris.Select(i => i + baseVertex).ToArray();
            if (!ValidIndices(shifted)) return;
            m_submeshes[submesh] = shifted;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(tris.ToArray(), submesh, calculateBounds, baseVertex);
        bool ValidIndices(int[] tris)
        {
            if (tris.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (var i in tris)
                if (i < 0 || i >= m_vertices.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return false; }
            return true;
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored in this stub, so every channel is emptied either way,
        /// whereas Unity keeps the vertex attribute layout when it is true.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_tangents = new Vector4[0]; m_colors = new Color[0];
            for (int i = 0; i < 8; i++) m_uvs[i] = new Vector4[0];
            m_submeshes = new List<int[]> { new int[0] };
            m_bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Vector3 lo = m_vertices[0], hi = m_vertices[0];
            foreach (var v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            m_bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var tris in m_submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    var face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        public void RecalculateTangents()
        {
            int count = m_vertices.Length;
            var uv = m_uvs[0];
            if (m_normals.Length != count || uv.Length != count) { m_tangents = Enumerable.Repeat(new Vector4(1f, 0f, 0f, 1f), count).ToArray(); return; }
            var tan = new Vector3[count]; var bit = new Vector3[count];
            foreach (var tris in m_submeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                    float s1 = uv[b].x - uv[a].x, t1 = uv[b].y - uv[a].y, s2 = uv[c].x - uv[a].x, t2 = uv[c].y - uv[a].y;
                    float d = s1 * t2 - s2 * t1;
                    float r = Mathf.Abs(d) < 1e-12f ? 0f : 1f / d;
                    var sdir = (e1 * t2 - e2 * t1) * r; var tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            m_tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = m_normals[i];
                var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t == Vector3.zero) t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                m_tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);
        /// <summary>
        /// hasLightmapData is ignored in this stub, so the second UV channel is copied unchanged,
        /// whereas Unity uses it to apply each instance's lightmap scale and offset to those UVs.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData = false)
        {
            var parts = combine.Where(c => c.mesh != null).ToArray();
            bool hasN = parts.Any(c => c.mesh.m_normals.Length > 0), hasT = parts.Any(c => c.mesh.m_tangents.Length > 0), hasC = parts.Any(c => c.mesh.m_colors.Length > 0);
            var hasUV = Enumerable.Range(0, 8).Select(ch => parts.Any(c => c.mesh.m_uvs[ch].Length > 0)).ToArray();
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var col = new List<Color>();
            var uvs = Enumerable.Range(0, 8).Select(_ => new List<Vector4>()).ToArray();
            var subs = new List<int[]>(); var merged = new List<int>();
            foreach (var c in parts)
            {
                var m = c.mesh; int baseIndex = v.Count; int count = m.m_vertices.Length;
                var mat = useMatrices ? c.transform : Matrix4x4.identity;
                var normalMat = mat.inverse.transpose;
                for (int i = 0; i < count; i++)
                {
                    v.Add(mat.MultiplyPoint3x4(m.m_vertices[i]));
                    if (hasN) n.Add(m.m_normals.Length == count ? normalMat.MultiplyVector(m.m_normals[i]).normalized : Vector3.zero);
                    if (hasT)
                    {
                        var tg = m.m_tangents.Length == count ? m.m_tangents[i] : new Vector4(1f, 0f, 0f, 1f);
                        var d = mat.MultiplyVector(new Vector3(tg.x, tg.y, tg.z)).normalized;
                        t.Add(new Vector4(d.x, d.y, d.z, tg.w));
                    }
                    if (hasC) col.Add(m.m_colors.Length == count ? m.m_colors[i] : Color.white);
                    for (int ch = 0; ch < 8; ch++) if (hasUV[ch]) uvs[ch].Add(m.m_uvs[ch].Length == count ? m.m_uvs[ch][i] : Vector4.zero);
                }
                int sub = Mathf.Clamp(c.subMeshIndex, 0, m.m_submeshes.Count - 1);
                var src = m.m_submeshes[sub];
                bool flip = mat.determinant < 0f;
                var tris = new int[src.Length];
                for (int i = 0; i < src.Length; i += 3)
                {
                    tris[i] = src[i] + baseIndex;
                    tris[i + 1] = src[flip ? i + 2 : i + 1] + baseIndex;
                    tris[i + 2] = src[flip ? i + 1 : i + 2] + baseIndex;
                }
                if (mergeSubMeshes) merged.AddRange(tris); else subs.Add(tris);
            }
            if (v.Count > 65535) indexFormat = IndexFormat.UInt32;
            m_vertices = v.ToArray(); m_normals = n.ToArray(); m_tangents = t.ToArray(); m_colors = col.ToArray();
            for (int ch = 0; ch < 8; ch++) m_uvs[ch] = uvs[ch].ToArray();
            m_submeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subs.Count > 0 ? subs : new List<int[]> { new int[0] });
            RecalculateBounds();
        }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.CopyFrom(this);
            return copy;
        }
        internal void CopyFrom(Mesh src)
        {
            m_vertices = (Vector3[])src.m_vertices.Clone(); m_normals = (Vector3[])src.m_normals.Clone();
            m_tangents = (Vector4[])src.m_tangents.Clone(); m_colors = (Color[])src.m_colors.Clone();
            m_uvs = src.m_uvs.Select(u => (Vector4[])u.Clone()).ToArray();
            m_submeshes = src.m_submeshes.Select(s => (int[])s.Clone()).ToList();
            m_bounds = src.m_bounds; indexFormat = src.indexFormat;
        }

        // A unit box (or flattened box for planes) standing in for the engine's primitives.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var size = type == PrimitiveType.Plane ? new Vector3(10f, 0f, 10f) : type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
            var mesh = Box(size);
            mesh.name = type.ToString();
            return mesh;
        }
        internal static Mesh Box(Vector3 size)
        {
            var h = size * 0.5f;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            foreach (var dir in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                var a = dir.x != 0f ? Vector3.forward : Vector3.right;
                var b = Vector3.Cross(dir, a);
                int start = v.Count;
                foreach (var (s, t) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    v.Add(Vector3.Scale(dir + a * s + b * t, h));
                    n.Add(dir); uv.Add(new Vector2((s + 1f) / 2f, (t + 1f) / 2f));
                }
                tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var mesh = new Mesh { vertices = v.ToArray(), normals = n.ToArray(), uv = uv.ToArray(), triangles = tris.ToArray() };
            return mesh;
        }
    }

    public partial class MeshFilter : Component
    {
        Mesh m_mesh;
        bool m_ownsInstance;
        public Mesh sharedMesh { get => m_mesh; set { m_mesh = value; m_ownsInstance = false; } }
        // Like the engine: the first access gives this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !m_ownsInstance)
                {
                    var copy = (Mesh)m_mesh.CloneObject();
                    copy.name = m_mesh.name + " Instance";
                    m_mesh = copy; m_ownsInstance = true;
                }
                else if (m_mesh == null) { m_mesh = new Mesh(); m_ownsInstance = true; }
                return m_mesh;
            }
            set { m_mesh = value; m_ownsInstance = true; }
        }
    }
}
