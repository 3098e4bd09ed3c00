/*
 * Scales and shifts the display meshes of each stage under a storage piece relative to a body box,
 * and can undo it all. Apply first restores, then groups each stage's enabled mesh renderers and
 * measures each group in the piece's yaw-corrected space. It asks MaterialContainerMaskMath for a
 * rank and then a factor and offset per group. Readable groups are baked into per-filter mesh
 * copies, while groups holding an unreadable mesh have their transforms moved instead. Every
 * change is recorded in the shared collections so Restore can put meshes, bounds, poses and
 * anchors back and destroy the copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicStorageMaterials;

internal sealed class RenderOnlyContainerMask
{
    /// <summary>
    /// Filters found under one stage; Bounds is their joint box in masked space and is meaningful
    /// only after the first measured filter sets HasBounds.
    /// </summary>
    private sealed class Group
    {
        internal MeshFilter[] Filters;
        internal Bounds Bounds;
        internal bool HasBounds;
    }

    /// <summary>
    /// Source mesh of every filter given a copy; Restore reassigns it.
    /// </summary>
    private readonly Dictionary<MeshFilter, Mesh> originals = new();
    private readonly Dictionary<MeshRenderer, Bounds> bounds = new();
    /// <summary>
    /// Filter-local matrix baked into a copy's vertices; Restore passes its inverse to
    /// TransformAnchors.
    /// </summary>
    private readonly Dictionary<MeshFilter, Matrix4x4> bakedTransforms = new();
    /// <summary>
    /// Every mesh instantiated here, destroyed by Restore.
    /// </summary>
    private readonly List<Mesh> copies = new();
    /// <summary>
    /// Local position and scale of each transform moved by MoveRenderers.
    /// </summary>
    private readonly Dictionary<Transform, Pose> poses = new();

    /// <summary>
    /// Last message from Apply about a group left unchanged or a failed reshape; empty after
    /// Restore.
    /// </summary>
    internal string Warning { get; private set; } = "";

    private sealed class Pose
    {
        internal Vector3 Position;
        internal Vector3 Scale;
    }

    /// <summary>
    /// Unity's bool check skips any anchor filter, transform, filter or renderer destroyed since
    /// Apply. Copies are destroyed only after filters point back at their source meshes, and every
    /// collection is cleared, so a second call changes nothing.
    /// </summary>
    internal void Restore()
    {
        foreach (var e in bakedTransforms)
            if (e.Key) MaterialItemEffects.TransformAnchors(e.Key, e.Value.inverse);
        foreach (var p in poses)
            if (p.Key)
            {
                p.Key.localPosition = p.Value.Position;
                p.Key.localScale = p.Value.Scale;
            }
        foreach (KeyValuePair<MeshFilter, Mesh> item in originals)
            if (item.Key)
                item.Key.sharedMesh = item.Value;
        foreach (var b in bounds)
            if (b.Key)
                b.Key.localBounds = b.Value;
        foreach (Mesh copy in copies)
            if (copy) UnityEngine.Object.Destroy(copy);
        originals.Clear();
        bounds.Clear();
        bakedTransforms.Clear();
        copies.Clear();
        poses.Clear();
        Warning = "";
    }

    /// <summary>
    /// Returns the filter's box in toSpace from the mesh vertices when readable, else from the
    /// eight corners of the mesh bounds, which gives a looser box.
    /// </summary>
    private static Bounds Measure(MeshFilter filter, Matrix4x4 toSpace)
    {
        Matrix4x4 matrix = toSpace * filter.transform.localToWorldMatrix;
        Vector3[] points = filter.sharedMesh.isReadable ? filter.sharedMesh.vertices : Corners(filter.sharedMesh.bounds);
        // Seeds a zero-size box at the first point; callers only pass meshes with vertices, and
        // Corners always yields eight.
        Bounds range = new(matrix.MultiplyPoint3x4(points[0]), Vector3.zero);
        foreach (Vector3 point in points) range.Encapsulate(matrix.MultiplyPoint3x4(point));
        MaterialItemEffectLifetime effect = filter.GetComponentsInChildren<MaterialItemEffectLifetime>(true)
            .FirstOrDefault(e => e.Filter == filter && e.NativeMotion && e.SourceMesh);
        // A matching effect that rotates or scales sweeps the geometry around a pivot, so the box
        // is replaced by a cube that covers every orientation.
        if (effect != null && (effect.NativeMotion.m_rotationSpeed.sqrMagnitude > 0f ||
            effect.NativeMotion.m_scaleSpeed != 0f))
        {
            // Carries the motion transform's origin into toSpace through the effect's source mesh,
            // giving the pivot the geometry turns about.
            Matrix4x4 motion = toSpace * effect.transform.localToWorldMatrix *
                effect.SourceMesh.transform.worldToLocalMatrix * effect.NativeMotion.transform.localToWorldMatrix;
            Vector3 center = motion.MultiplyPoint3x4(Vector3.zero);
            float radius = 0f;
            foreach (Vector3 point in points)
                radius = Mathf.Max(radius, Mathf.Sqrt((matrix.MultiplyPoint3x4(point) - center).sqrMagnitude));
            Vector3 scale = effect.NativeMotion.m_scaleRange;
            // Widens for the largest scale swing on any axis: radius 0.5 with scale range (0.2,
            // 0.1, -0.3) becomes 0.5 × 1.3 = 0.65, a cube 1.3 wide.
            if (effect.NativeMotion.m_scaleSpeed != 0f)
                radius *= 1f + Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            range = new Bounds(center, Vector3.one * (radius * 2f));
        }
        return range;
    }

    /// <summary>
    /// Bits 0, 1 and 2 of i pick the min or max side on x, y and z, so i = 0 is the min corner and
    /// i = 7 the max corner.
    /// </summary>
    private static Vector3[] Corners(Bounds box)
    {
        return Enumerable.Range(0, 8).Select(i => box.center + Vector3.Scale(box.extents, new(
            (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).ToArray();
    }

    /// <summary>
    /// Axis-aligned box enclosing all eight mapped corners, so a rotating mapping yields a box
    /// larger than the rotated one.
    /// </summary>
    private static Bounds MappedBounds(Bounds box, Matrix4x4 mapping)
    {
        Vector3[] corners = Corners(box);
        Bounds bounds = new(mapping.MultiplyPoint3x4(corners[0]), Vector3.zero);
        foreach (Vector3 corner in corners) bounds.Encapsulate(mapping.MultiplyPoint3x4(corner));
        return bounds;
    }

    /// <summary>
    /// Fallback for groups with an unreadable mesh: moves and uniformly scales transforms instead
    /// of vertices. Apply passes only translate-and-uniform-scale mappings, so position and scale
    /// reproduce it.
    /// </summary>
    private void MoveRenderers(Group group, Matrix4x4 toSpace, Matrix4x4 assembly, float scale,
        bool preserveCollisionBounds)
    {
        Transform[] roots = group.Filters.Select(f => f.transform).Distinct().ToArray();
        // Built eagerly before any transform moves, so each map expresses assembly in the filter's
        // pre-move local space.
        Dictionary<MeshFilter, Matrix4x4> maps = group.Filters.ToDictionary(f => f,
            f =>
            {
                Matrix4x4 local = toSpace * f.transform.localToWorldMatrix;
                return local.inverse * assembly * local;
            });
        foreach (Transform root in roots)
        {
            // A root with another root above it is skipped because moving the ancestor already
            // carries it; moving it as well would apply the mapping twice.
            bool ownedByAnotherRoot = false;
            for (Transform parent = root.parent; parent; parent = parent.parent)
                if (roots.Contains(parent)) { ownedByAnotherRoot = true; break; }
            if (ownedByAnotherRoot) continue;
            poses.Add(root, new() { Position = root.localPosition, Scale = root.localScale });
            // Takes the parent's space into masked space so localPosition can be mapped there and
            // then brought back.
            Matrix4x4 parentWorld = toSpace * (root.parent ? root.parent.localToWorldMatrix : Matrix4x4.identity);
            root.localPosition = parentWorld.inverse.MultiplyPoint3x4(
                assembly.MultiplyPoint3x4(parentWorld.MultiplyPoint3x4(root.localPosition)));
            root.localScale *= scale;
        }
        // Without the flag the meshes and renderer bounds are left untouched.
        if (!preserveCollisionBounds) return;
        foreach (MeshFilter filter in group.Filters)
        {
            Mesh mesh = filter.sharedMesh;
            MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
            Mesh copy = UnityEngine.Object.Instantiate(mesh);
            copies.Add(copy);
            copy.name = "DSM_ContainerMaskBounds_" + mesh.name;
            // The copy's mesh bounds become the pre-move region seen from the moved transform, via
            // the inverse map, while the renderer culls on the original mesh bounds, which now sit
            // on the moved geometry.
            copy.bounds = MappedBounds(mesh.bounds, maps[filter].inverse);
            originals.Add(filter, mesh);
            bounds.Add(renderer, renderer.localBounds);
            filter.sharedMesh = copy;
            renderer.localBounds = mesh.bounds;
        }
    }

    /// <summary>
    /// Starts from a restored state, so repeated calls don't stack, and strength at or below zero
    /// leaves the originals. Filters with a MaterialItemMotionMesh or a disabled renderer are left
    /// out of every group.
    /// </summary>
    internal void Apply(Transform piece, IEnumerable<Transform> stages, Bounds body,
        float yaw, float strength, bool circle, bool preserveCollisionBounds)
    {
        Restore();
        if (strength <= 0f) return;
        Group[] groups = stages.Where(s => s)
            .Distinct()
            .Select(s => new Group
            {
                Filters = s.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f.sharedMesh && f.GetComponent<MeshRenderer>() && f.GetComponent<MeshRenderer>().enabled &&
                        !f.GetComponent<MaterialItemMotionMesh>())
                    .Distinct().ToArray()
            }).Where(g => g.Filters.Length > 0).ToArray();
        // World to piece-local, then turned back by yaw, so all group boxes share one frame.
        Matrix4x4 fromPiece = Matrix4x4.Rotate(Quaternion.Euler(0f, -yaw, 0f)) * piece.worldToLocalMatrix;
        try
        {
            foreach (Group group in groups)
                foreach (MeshFilter filter in group.Filters)
                    if (filter.sharedMesh.vertexCount > 0)
                    {
                        Bounds measured = Measure(filter, fromPiece);
                        if (!group.HasBounds) { group.Bounds = measured; group.HasBounds = true; }
                        else group.Bounds.Encapsulate(measured);
                    }
            groups = groups.Where(g => g.HasBounds).ToArray();
            float[] ranks = MaterialContainerMaskMath.Ranks(groups.Select(g => g.Bounds).ToArray(), body);
            for (int i = 0; i < groups.Length; i++)
            {
                Group group = groups[i];
                MaterialContainerMaskMath.Shape(group.Bounds, body, ranks[i], strength, circle,
                    out float factor, out Vector3 corrected);
                // Factor 1 with no offset is the identity, so the group keeps its original meshes.
                if (Mathf.Approximately(factor, 1f) && corrected.sqrMagnitude < 1e-10f) continue;
                // Scales about the group centre, then shifts by corrected: centre (0,1,0), factor
                // 0.5 and corrected (0,-0.2,0) map (0,2,0) to (0,1.3,0).
                Matrix4x4 mapping = Matrix4x4.Translate(group.Bounds.center + corrected) *
                    Matrix4x4.Scale(Vector3.one * factor) * Matrix4x4.Translate(-group.Bounds.center);
                // An unreadable mesh sends the whole group to transform movement. If anything
                // under it has a collider, which moving would carry along, the group stays
                // unchanged with a warning.
                if (group.Filters.Any(f => !f.sharedMesh.isReadable))
                {
                    if (group.Filters.Any(f => f.GetComponentsInChildren<Collider>(true).Length > 0))
                    {
                        Warning = "Container mask retained a display with physical components; renderer-only movement unavailable.";
                        continue;
                    }
                    MoveRenderers(group, fromPiece, mapping, factor, preserveCollisionBounds);
                    continue;
                }
                foreach (MeshFilter filter in group.Filters)
                {
                    Mesh source = filter.sharedMesh;
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    Matrix4x4 local = fromPiece * filter.transform.localToWorldMatrix;
                    // Expresses the mapping in the filter's local space so it can be applied
                    // straight to mesh vertices.
                    Matrix4x4 transformation = local.inverse * mapping * local;
                    Mesh copy = UnityEngine.Object.Instantiate(source);
                    copies.Add(copy);
                    copy.name = "DSM_ContainerMask_" + source.name;
                    Vector3[] vertices = source.vertices;
                    for (int k = 0; k < vertices.Length; k++) vertices[k] = transformation.MultiplyPoint3x4(vertices[k]);
                    copy.vertices = vertices;
                    // Normals use the inverse transpose to stay perpendicular to the surface,
                    // while tangents lie along it and use the transformation itself, keeping w.
                    Matrix4x4 normalMatrix = transformation.inverse.transpose;
                    Vector3[] normals = copy.normals;
                    for (int k = 0; k < normals.Length; k++) normals[k] = normalMatrix.MultiplyVector(normals[k]).normalized;
                    copy.normals = normals;
                    Vector4[] tangents = copy.tangents;
                    for (int k = 0; k < tangents.Length; k++)
                    {
                        Vector3 tangent = transformation.MultiplyVector(new Vector3(tangents[k].x, tangents[k].y, tangents[k].z)).normalized;
                        tangents[k] = new Vector4(tangent.x, tangent.y, tangent.z, tangents[k].w);
                    }
                    copy.tangents = tangents;
                    copy.RecalculateBounds();
                    Bounds recalculated = copy.bounds;
                    // With the flag the mesh keeps its source bounds, while the renderer culls on
                    // the reshaped ones.
                    if (preserveCollisionBounds) copy.bounds = source.bounds;
                    originals.Add(filter, source);
                    bounds.Add(renderer, renderer.localBounds);
                    bakedTransforms.Add(filter, transformation);
                    filter.sharedMesh = copy;
                    renderer.localBounds = recalculated;
                    // Moves this filter's anchors by the same matrix; Restore applies its inverse.
                    MaterialItemEffects.TransformAnchors(filter, transformation);
                }
            }
        }
        catch (Exception error)
        {
            // Any failure rolls back every group, including those already reshaped, and sets the
            // warning after Restore has cleared it.
            Restore();
            Warning = "Container mask could not reshape complete models; original geometry retained.";
            Jotunn.Logger.LogError(Warning + " " + error.Message);
        }
    }
}
