/*
 * Rotates the display meshes under a set of stage transforms about the piece's own vertical axis,
 * affecting only how they render, and puts them back later. Apply has two paths. If any collected
 * mesh is not CPU-readable, the whole set goes to LegacyRenderTransforms. Otherwise each readable
 * mesh gets a rotated copy that replaces the filter's shared mesh, with the original mesh and
 * renderer bounds recorded. Restore reverts LegacyRenderTransforms, writes back each recorded mesh
 * and bound, destroys the copies and clears Warning. Restore is expected between two Apply calls
 * on the same renderers, since recording an already-recorded renderer throws inside the per-filter
 * try.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;

namespace DynamicStorageMaterials
{
    internal sealed class RenderOnlyRotation
    {
        /// <summary>
        /// Empty until a failure; Apply only ever sets it, and only Restore clears it.
        /// </summary>
        internal string Warning { get; private set; } = "";
        internal void Restore()
        {
            renderTransforms.Restore();
            Warning = "";
            // The Unity null check skips filters destroyed since Apply, so their stored meshes are
            // just dropped.
            foreach (KeyValuePair<MeshFilter, Mesh> pair in originals)
                if (pair.Key) pair.Key.sharedMesh = pair.Value;
            originals.Clear();
            foreach (KeyValuePair<MeshRenderer, Bounds> pair in rendererBounds)
                if (pair.Key) pair.Key.localBounds = pair.Value;
            rendererBounds.Clear();
            // Copies are destroyed only after every surviving filter points back at its original,
            // so no live filter is left holding a destroyed mesh.
            foreach (Mesh copy in copies) if (copy) UnityEngine.Object.Destroy(copy);
            copies.Clear();
        }
        internal void Apply(Transform piece, IEnumerable<Transform> stages, float degrees)
        {
            // A zero angle records nothing, so a later Restore has no meshes or bounds to revert.
            if (Mathf.Approximately(degrees, 0f)) return;
            // Includes inactive children, keeps only filters that have both a mesh and a
            // MeshRenderer, and removes filters reached through more than one stage.
            MeshFilter[] filters = stages.Where(s => s)
                .SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                .Where(f => f && f.sharedMesh && f.GetComponent<MeshRenderer>())
                .Distinct().ToArray();
            // One unreadable mesh sends every filter down the LegacyRenderTransforms path,
            // including readable ones, with a yaw-only rotation, zero offsets and unit scale; a
            // failure there only sets Warning.
            if (filters.Any(f => !f.sharedMesh.isReadable))
            {
                try { renderTransforms.Apply(piece, filters, Vector3.zero, Quaternion.Euler(0f, degrees, 0f), 1f, Vector3.zero); }
                catch (Exception error) { Warning = "Rotation preview unavailable; original display retained."; Jotunn.Logger.LogError(Warning + " " + error.Message); }
                return;
            }
            // Stops a filter reached through overlapping or nested stages from being rotated
            // twice.
            HashSet<MeshFilter> changed = new HashSet<MeshFilter>();
            foreach (Transform stage in stages)
            {
                if (!stage) continue;
                foreach (MeshFilter filter in stage.GetComponentsInChildren<MeshFilter>(true))
                {
                    // Add runs first, so a filter skipped for lacking a mesh or renderer still
                    // counts as seen.
                    if (!changed.Add(filter) || !filter.sharedMesh || !filter.GetComponent<MeshRenderer>()) continue;
                    Mesh original = filter.sharedMesh;
                    if (!original.isReadable)
                    {
                        Warning = "Rotation unavailable for an unreadable display mesh.";
                        Jotunn.Logger.LogError(Warning + " " + original.name);
                        continue;
                    }
                    Mesh copy = null;
                    try
                    {
                        // Read right to left: filter-local to world, world to piece-local, yaw
                        // about the piece's local Y through its origin, then back to world and
                        // filter-local. With 90 degrees, a vertex at piece-local (1,0,0) lands at
                        // (0,0,-1).
                        Matrix4x4 matrix = filter.transform.worldToLocalMatrix * piece.localToWorldMatrix *
                            Matrix4x4.Rotate(Quaternion.Euler(0f, degrees, 0f)) * piece.worldToLocalMatrix *
                            filter.transform.localToWorldMatrix;
                        // The rotation is written into an instance, so the shared source mesh and
                        // every other user of it keep the unrotated geometry.
                        copy = UnityEngine.Object.Instantiate(original);
                        copy.name = "DSM_RenderRotation_" + original.name;
                        Vector3[] points = copy.vertices;
                        for (int index = 0; index < points.Length; index++) points[index] = matrix.MultiplyPoint3x4(points[index]);
                        copy.vertices = points;
                        // Normals use the inverse transpose so they stay perpendicular to surfaces
                        // if the combined matrix scales unevenly, and are renormalised afterwards.
                        Matrix4x4 normalMatrix = matrix.inverse.transpose;
                        Vector3[] normals = copy.normals;
                        for (int index = 0; index < normals.Length; index++) normals[index] = normalMatrix.MultiplyVector(normals[index]).normalized;
                        copy.normals = normals;
                        Vector4[] tangents = copy.tangents;
                        for (int index = 0; index < tangents.Length; index++)
                        {
                            // Tangent directions go through the plain matrix; w is kept because it
                            // holds the bitangent sign.
                            Vector3 direction = matrix.MultiplyVector(new Vector3(tangents[index].x, tangents[index].y, tangents[index].z)).normalized;
                            tangents[index] = new Vector4(direction.x, direction.y, direction.z, tangents[index].w);
                        }
                        copy.tangents = tangents;
                        copy.RecalculateBounds();
                        Bounds transformed = copy.bounds;
                        // The copy keeps the original mesh bounds, while the rotated extent goes
                        // to the renderer's local bounds below.
                        copy.bounds = original.bounds;
                        MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                        // Both records are added before the mesh swap, so if either Add throws,
                        // the filter still shows its original and the catch destroys the copy.
                        rendererBounds.Add(renderer, renderer.localBounds);
                        originals.Add(filter, original);
                        copies.Add(copy);
                        filter.sharedMesh = copy;
                        renderer.localBounds = transformed;
                        // The anchors are handed the same vertex matrix so they move with the
                        // rotated mesh.
                        MaterialItemEffects.TransformAnchors(filter, matrix);
                    }
                    catch (Exception error)
                    {
                        if (copy) UnityEngine.Object.Destroy(copy);
                        Warning = "Rotation preview unavailable; original display retained.";
                        Jotunn.Logger.LogError("Materials visual rotation skipped: " + error.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Each swapped filter mapped to the mesh it showed before Apply.
        /// </summary>
        private readonly Dictionary<MeshFilter, Mesh> originals = new Dictionary<MeshFilter, Mesh>();
        /// <summary>
        /// Rotated instances owned here and destroyed only in Restore.
        /// </summary>
        private readonly List<Mesh> copies = new List<Mesh>();
        /// <summary>
        /// Renderer local bounds as they were before the swap, written back by Restore.
        /// </summary>
        private readonly Dictionary<MeshRenderer, Bounds> rendererBounds = new Dictionary<MeshRenderer, Bounds>();
        private readonly LegacyRenderTransforms renderTransforms = new LegacyRenderTransforms();
    }
}
