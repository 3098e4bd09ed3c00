// Stand-in for the Unity engine: Renderer, MeshRenderer, SkinnedMeshRenderer (world bounds from mesh and transform, materials held, nothing drawn).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        // Runtime-only state (not copied by Instantiate): materials this renderer instanced, property blocks.
        [System.NonSerialized] HashSet<Material> m_owned = new HashSet<Material>();
        [System.NonSerialized] MaterialPropertyBlock m_block;
        [System.NonSerialized] Dictionary<int, MaterialPropertyBlock> m_materialBlocks = new Dictionary<int, MaterialPropertyBlock>();
        Bounds? m_localBounds;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
        // Like the engine: reading material(s) gives this renderer its own copies of the shared ones.
        public Material material
        {
            get { if (m_materials.Length == 0) return null; Instance(0); return m_materials[0]; }
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Instance(i); return (Material[])m_materials.Clone(); }
            set => sharedMaterials = value;
        }
        void Instance(int i)
        {
            if (m_materials[i] == null || m_owned.Contains(m_materials[i])) return;
            var copy = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
            m_materials[i] = copy; m_owned.Add(copy);
        }

        // A renderer-wide block and one per material slot, held separately as in the engine.
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties?.Copy();
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) m_materialBlocks.Remove(materialIndex); else m_materialBlocks[materialIndex] = properties.Copy();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (m_block != null) dest.CopyFrom(m_block); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) { dest.Clear(); if (m_materialBlocks.TryGetValue(materialIndex, out var b)) dest.CopyFrom(b); }

        // The box in this renderer's local space: set explicitly, or the mesh's.
        internal virtual Bounds MeshBounds => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds localBounds { get => m_localBounds ?? MeshBounds; set => m_localBounds = value; }
        public Bounds bounds => Bounds.Transformed(localBounds, transform.localToWorldMatrix);
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
            }
        }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        // No skinning runs here: the baked mesh is the shared mesh as it is.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh == null) { mesh.Clear(); return; }
            mesh.CopyFrom(sharedMesh);
        }
    }
}
