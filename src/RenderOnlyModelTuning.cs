/*
 * Applies per-stage model tuning to a piece's display meshes, using a rotation, a uniform size and
 * a layout position from ModelTuning, and can undo it. Apply measures each stage's box in piece
 * space and builds a transform about its centre. If any renderer mesh in any stage is unreadable,
 * every stage goes to LegacyRenderTransforms, otherwise each mesh is baked into a copy. Restore
 * undoes the legacy transforms, puts meshes and renderer bounds back and destroys the copies;
 * Apply does not call Restore itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicStorageMaterials;

internal sealed class RenderOnlyModelTuning
{
    /// <summary>
    /// Source mesh of each filter given a tuned copy.
    /// </summary>
    private readonly Dictionary<MeshFilter, Mesh> originals = new();
    private readonly List<Mesh> copies = new();
    /// <summary>
    /// Renderer bounds from before tuning, restored along with the meshes.
    /// </summary>
    private readonly Dictionary<MeshRenderer, Bounds> rendererBounds = new();
    /// <summary>
    /// Takes the stages when meshes can't be baked; Restore delegates to it first.
    /// </summary>
    private readonly LegacyRenderTransforms renderTransforms = new();

    internal string Warning { get; private set; } = "";

    /// <summary>
    /// Unity's bool check skips destroyed filters and renderers; copies are destroyed only after
    /// filters point back at their sources.
    /// </summary>
    internal void Restore()
    {
        renderTransforms.Restore();
        Warning = "";
        foreach (KeyValuePair<MeshFilter, Mesh> item in originals)
            if (item.Key)
                item.Key.sharedMesh = item.Value;
        originals.Clear();
        foreach (var item in rendererBounds)
            if (item.Key)
                item.Key.localBounds = item.Value;
        rendererBounds.Clear();
        foreach (Mesh copy in copies)
            if (copy) UnityEngine.Object.Destroy(copy);
        copies.Clear();
    }

    /// <summary>
    /// Returns at once when both the model and the layout settings are neutral.
    /// </summary>
    internal void Apply(Transform piece, IEnumerable<Transform> stages, string id,
        AppearanceSnapshot tuning)
    {
        if (ModelTuning.Neutral(tuning) &&
            ModelTuning.LayoutNeutral(tuning)) return;
        // Checked across all stages up front, so one unreadable renderer mesh switches every stage
        // to the transform path.
        bool anyUnreadableMesh = stages.Where(s => s)
            .SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
            .Any(f => f && f.sharedMesh && f.GetComponent<MeshRenderer>() &&
                !f.sharedMesh.isReadable);
        int index = 0;
        // Stage count including null entries, passed to Size with the running index.
        int count = stages.Count();
        HashSet<MeshFilter> seen = new();
        foreach (Transform stage in stages)
        {
            if (!stage) continue;
            // Piece-space box of every renderer's local bounds in the stage, disabled ones
            // included; a stage without renderers keeps a zero box at the origin.
            Bounds body = new();
            bool hasBody = false;
            foreach (MeshFilter filter in stage.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (!filter.sharedMesh || !renderer) continue;
                Bounds local = renderer.localBounds;
                Matrix4x4 filterToPiece = piece.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                            (i & 4) == 0 ? -1 : 1));
                    Vector3 point = filterToPiece.MultiplyPoint3x4(corner);
                    if (!hasBody) { body = new(point, Vector3.zero); hasBody = true; }
                    else body.Encapsulate(point);
                }
            }
            // Rotation and Size get the same index, which advances only for non-null stages.
            Quaternion rotation = ModelTuning.Rotation(tuning, id, index,
                tuning.ModelReverseChance);
            float scale = ModelTuning.Size(id, index++, count, tuning.ModelScaleVariation);
            // Scales and rotates about the body centre, then places it at LayoutPoint: centre
            // (1,0,0), scale 2, no rotation and LayoutPoint (1,0,0) map (1.5,0,0) to (2,0,0).
            Matrix4x4 transformation = Matrix4x4.Translate(ModelTuning.LayoutPoint(
                body.center, tuning)) *
                Matrix4x4.Rotate(rotation) * Matrix4x4.Scale(Vector3.one * scale) *
                Matrix4x4.Translate(-body.center);
            // seen.Add admits each filter once, so a filter under nested stages is tuned only by
            // the first stage reaching it.
            MeshFilter[] filters = stage.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f && f.sharedMesh && f.GetComponent<MeshRenderer>() && seen.Add(f))
                .ToArray();
            if (anyUnreadableMesh)
            {
                try
                {
                    renderTransforms.Apply(piece, filters,
                        ModelTuning.LayoutPoint(body.center, tuning), rotation, scale, body.center);
                }
                catch (Exception error)
                {
                    // A failure stops all later stages; earlier stages keep their transforms until
                    // Restore.
                    Warning = "Model tuning preview unavailable; original display retained.";
                    Jotunn.Logger.LogError(Warning + " " + error.Message);
                    return;
                }
                continue;
            }
            foreach (MeshFilter filter in filters)
            {
                Mesh source = filter.sharedMesh;
                if (!source.isReadable)
                {
                    Warning = "Model tuning unavailable for an unreadable display mesh.";
                    Jotunn.Logger.LogError(Warning + " " + source.name);
                    continue;
                }
                Mesh mesh = null;
                try
                {
                    // Filter local to piece space, tune there, then back to filter local, so
                    // vertices are rewritten in the mesh's own space.
                    Matrix4x4 local = filter.transform.worldToLocalMatrix *
                        piece.localToWorldMatrix * transformation * piece.worldToLocalMatrix *
                        filter.transform.localToWorldMatrix;
                    mesh = UnityEngine.Object.Instantiate(source);
                    mesh.name = "DSM_ModelTuning_" + source.name;
                    Vector3[] vertices = mesh.vertices;
                    for (int j = 0; j < vertices.Length; j++) vertices[j] = local.MultiplyPoint3x4(vertices[j]);
                    mesh.vertices = vertices;
                    // Inverse transpose keeps normals perpendicular; tangents use the matrix
                    // directly and keep w.
                    Matrix4x4 normalMatrix = local.inverse.transpose;
                    Vector3[] normals = mesh.normals;
                    for (int j = 0; j < normals.Length; j++) normals[j] = normalMatrix.MultiplyVector(normals[j]).normalized;
                    mesh.normals = normals;
                    Vector4[] tangents = mesh.tangents;
                    for (int j = 0; j < tangents.Length; j++)
                    {
                        Vector3 tangent = local.MultiplyVector(new(tangents[j].x, tangents[j].y,
                            tangents[j].z)).normalized;
                        tangents[j] = new(tangent.x, tangent.y, tangent.z, tangents[j].w);
                    }
                    mesh.tangents = tangents;
                    mesh.RecalculateBounds();
                    Bounds tunedBounds = mesh.bounds;
                    // The mesh keeps its source bounds while the renderer culls on the tuned
                    // geometry.
                    mesh.bounds = source.bounds;
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    rendererBounds.Add(renderer, renderer.localBounds);
                    originals.Add(filter, source);
                    copies.Add(mesh);
                    filter.sharedMesh = mesh;
                    renderer.localBounds = tunedBounds;
                    // Moves the filter's anchors with the same matrix.
                    MaterialItemEffects.TransformAnchors(filter, local);
                }
                catch (Exception error)
                {
                    // Drops only this filter's copy; later filters and stages still run.
                    if (mesh) UnityEngine.Object.Destroy(mesh);
                    Warning = "Model tuning preview unavailable; original display retained.";
                    Jotunn.Logger.LogError("Materials model tuning skipped: " + error.Message);
                }
            }
        }
    }
}
