/*
 * Measures the pieces of the wood_fine_stack prefab that use the same mesh as the given item, and
 * returns one pose per piece. If any piece or the pile layout does not match, it returns null
 * instead. Each pose keeps a captured template, plus its centre, rotation and uniform scale in
 * prefab space. Capture then sorts the poses by height and moves the centres so they are relative
 * to the ground point of the combined bounds. Finally it gives every pose the pile width, a rise
 * per row and the x range of its row of four.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicStorageMaterials;

/// <summary>Measured vanilla pose for one Fine Wood element.</summary>
internal sealed class MaterialNativeFinewoodPose
{
    internal MaterialFabricTemplate Template;
    internal Vector3 Centre;
    internal Quaternion Rotation;
    /// <summary>
    /// Capture fills these. SectionWidth is the x size of the whole measured pile. TwoRowRise is
    /// half the height between the lowest four centres and the highest four. RowMinX and RowMaxX
    /// are the range of centre x within the pose's row of four.
    /// </summary>
    internal float Scale, SectionWidth, TwoRowRise, RowMinX, RowMaxX;

    /// <summary>Extracts the 20 native pieces of the fine wood pile, ordered by height.</summary>
    internal static MaterialNativeFinewoodPose[] Capture(GameObject item)
    {
        var prefab = PrefabManager.Instance.GetPrefab("wood_fine_stack");
        var objects = prefab ? prefab.transform.Find("New/objects") : null;
        var sourceMesh = item
            ? item.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.sharedMesh)
            : null;
        if (!objects || !sourceMesh) return null;

        var poses = new List<MaterialNativeFinewoodPose>();
        var measured = new Bounds(); bool seen = false;
        foreach (MeshFilter filter in objects.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh || filter.sharedMesh != sourceMesh.sharedMesh
                || !filter.GetComponent<MeshRenderer>()) continue;
            // Maps the piece into the prefab root's space, so positions and rotation do not depend
            // on where the prefab itself sits.
            Matrix4x4 pieceToPrefab = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            Vector3 scale = pieceToPrefab.lossyScale;
            // A non-positive or non-uniform scale on any matching piece aborts the whole capture,
            // because the single Scale factor cannot describe it.
            if (scale.x <= 0f || Mathf.Abs(scale.x - scale.y) > .001f
                || Mathf.Abs(scale.x - scale.z) > .001f) return null;
            var template = MaterialFabricTemplate.Capture(filter.gameObject);
            if (template == null) return null;
            var rotation = pieceToPrefab.rotation;
            var local = template.MeasureGeometry(rotation);
            var origin = pieceToPrefab.MultiplyPoint3x4(Vector3.zero);
            var pieceBounds = new Bounds(origin + local.center * scale.x, local.size * scale.x);
            if (!seen) { measured = pieceBounds; seen = true; } else measured.Encapsulate(pieceBounds);
            poses.Add(new MaterialNativeFinewoodPose
            {
                Template = template,
                Centre = pieceToPrefab.MultiplyPoint3x4(template.Bounds.center),
                Rotation = rotation,
                Scale = scale.x
            });
        }
        // The rows below take five groups of four in height order, so any other count rejects the
        // capture.
        if (poses.Count != 20) return null;
        poses = poses.OrderBy(p => p.Centre.y).ToList();
        var groundCenter = new Vector3(measured.center.x, measured.min.y, measured.center.z);
        float baseTier = poses.Take(4).Average(p => p.Centre.y);
        float upperTier = poses.Skip(16).Take(4).Average(p => p.Centre.y);
        // Example: centres averaging 0.1 for the bottom four and 0.5 for the top four give a rise
        // of 0.2. The .001 floor keeps the rise positive when the pile is flat.
        float rise = Mathf.Max(.001f, (upperTier - baseTier) * .5f);
        foreach (var p in poses)
        {
            p.Centre -= groundCenter; p.SectionWidth = measured.size.x; p.TwoRowRise = rise;
        }
        for (int row = 0; row < 5; row++)
        {
            var rowPoses = poses.Skip(row * 4).Take(4).ToArray();
            float min = rowPoses.Min(p => p.Centre.x), max = rowPoses.Max(p => p.Centre.x);
            foreach (var p in rowPoses) { p.RowMinX = min; p.RowMaxX = max; }
        }
        return poses.ToArray();
    }
}
