/*
 * Holds serialized debug details about a mesh: a source path, LOD label, mesh name and vertex
 * count. Setup stores them, substituting placeholders for missing values. The LodLabel and
 * MeshName getters repeat those placeholders, so fields never set still read as "none" or
 * "missing".
 */
using UnityEngine;

namespace DynamicStorageMaterials
{
    public sealed class MeshDebugMetadata : MonoBehaviour
    {
        [SerializeField] private string sourcePath;
        [SerializeField] private string lodLabel;
        [SerializeField] private string meshName;
        [SerializeField] private int vertexCount;

        internal string SourcePath
        {
            get { return sourcePath; }
        }

        internal string LodLabel
        {
            get { return string.IsNullOrEmpty(lodLabel) ? "none" : lodLabel; }
        }

        internal string MeshName
        {
            get { return string.IsNullOrEmpty(meshName) ? "missing" : meshName; }
        }

        internal int VertexCount
        {
            get { return vertexCount; }
        }

        internal void Setup(string path, string lod, string mesh, int vertices)
        {
            // Only null becomes "missing" here; an empty path is stored as is.
            sourcePath = path ?? "missing";
            lodLabel = string.IsNullOrEmpty(lod) ? "none" : lod;
            meshName = string.IsNullOrEmpty(mesh) ? "missing" : mesh;
            vertexCount = vertices;
        }
    }
}
