/*
 * Fits invisible box colliders to the visible meshes of a storage piece and turns off the piece's
 * own solid colliders while those boxes are in use. Refresh collects the bounds of the shell,
 * crate, fill surface and stage meshes in this object's local space. If the list matches the
 * previous call it stops there. Otherwise it merges the bounds down to at most eight boxes and
 * applies them to pooled BoxColliders on a child created once by EnsureProxy. EnsureProxy records
 * which native colliders were enabled solid colliders, so SetNativeEnabled only toggles those and
 * can restore them when no visible mesh remains.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMaterials;

public sealed class MaterialStorageCollision : MonoBehaviour
{
    private const int MaximumBoxes = 8;
    /// <summary>
    /// Padding is added on both sides of every axis, so a bound 0.5 wide becomes a box 0.52 wide.
    /// MinimumSize then keeps flat meshes from producing zero-thickness boxes.
    /// </summary>
    private const float Padding = 0.01f;
    private const float MinimumSize = 0.04f;
    private Transform proxyRoot;
    private readonly List<BoxCollider> boxes = new();
    /// <summary>
    /// nativeColliders and nativeEnabled are parallel arrays filled once by EnsureProxy. Each flag
    /// records whether that collider was an enabled non-trigger collider at capture time.
    /// </summary>
    private Collider[] nativeColliders;
    private bool[] nativeEnabled;
    private int collisionLayer;
    private PhysicsMaterial collisionMaterial;
    /// <summary>
    /// A null cache forces the next Refresh to rebuild the boxes even if the meshes have not moved.
    /// </summary>
    private List<Bounds> previousBounds;

    internal void Refresh(IList<GameObject> stages, Transform shell, GameObject crate,
        GameObject fillSurface)
    {
        var view = GetComponent<ZNetView>();
        // Without a valid network object, every proxy box is disabled and the cache is cleared, so
        // the next valid call recomputes everything.
        if (!view || !view.IsValid() || view.GetZDO() is null) { SetProxyCount(0); previousBounds = null; return; }
        // Pieces without MaterialBarrelStorage are left completely untouched.
        if (!GetComponent<MaterialBarrelStorage>()) return;

        var bounds = new List<Bounds>();
        CollectBounds(shell, bounds);
        if (crate) CollectBounds(crate.transform, bounds);
        if (fillSurface) CollectBounds(fillSurface.transform, bounds);
        if (stages != null) foreach (var stage in stages) if (stage) CollectBounds(stage.transform, bounds);
        // The comparison depends on order, so the same meshes collected in the same sequence skip
        // all collider work.
        if (previousBounds != null && SameBounds(previousBounds, bounds)) return;

        var changed = false;
        // No visible mesh at all means no proxy boxes are needed, so the native colliders are
        // switched back on.
        if (bounds.Count == 0)
        {
            changed = SetProxyCount(0);
            changed |= SetNativeEnabled(true);
        }
        else
        {
            EnsureProxy();
            var reduced = ReduceBounds(bounds, MaximumBoxes);
            // The pool only grows. New boxes start disabled and take the physics material captured
            // from the first native collider.
            while (boxes.Count < reduced.Count)
            {
                var box = proxyRoot.gameObject.AddComponent<BoxCollider>();
                box.enabled = false;
                box.isTrigger = false;
                box.sharedMaterial = collisionMaterial;
                boxes.Add(box);
            }
            for (var i = 0; i < reduced.Count; ++i)
            {
                var box = boxes[i];
                var value = reduced[i];
                // For example, a flat plane with bound size (0.5, 0, 0.5) becomes (0.52, 0.04,
                // 0.52): the y value of 0.02 after padding is raised to the 0.04 floor.
                var size = new Vector3(Mathf.Max(MinimumSize, value.size.x + Padding * 2f),
                    Mathf.Max(MinimumSize, value.size.y + Padding * 2f),
                    Mathf.Max(MinimumSize, value.size.z + Padding * 2f));
                // Writing only on a difference keeps changed false when nothing moved, which
                // avoids a needless sync.
                if (box.center != value.center || box.size != size || !box.enabled)
                {
                    box.center = value.center; box.size = size; box.enabled = true; changed = true;
                }
            }
            // Disables any pooled boxes beyond the reduced count left over from an earlier, larger
            // layout.
            changed |= SetProxyCount(reduced.Count);
            changed |= SetNativeEnabled(false);
        }
        // Pushes pending transform and collider changes to the physics engine, but only when some
        // box or native collider was actually altered.
        if (changed) Physics.SyncTransforms();
        previousBounds = bounds;
    }

    private void EnsureProxy()
    {
        if (proxyRoot) return;
        // The search includes inactive children. It runs before the proxy root exists, so the
        // proxy boxes never end up in this list.
        nativeColliders = GetComponentsInChildren<Collider>(true);
        nativeEnabled = new bool[nativeColliders.Length];
        collisionLayer = gameObject.layer;
        var captured = false;
        for (var i = 0; i < nativeColliders.Length; ++i)
        {
            var collider = nativeColliders[i];
            nativeEnabled[i] = collider && collider.enabled && !collider.isTrigger;
            // The first enabled solid collider on an active object supplies the layer and physics
            // material. If there is none, the piece's own layer is used and the material stays
            // null.
            if (nativeEnabled[i] && collider.gameObject.activeInHierarchy && !captured)
            {
                collisionLayer = collider.gameObject.layer;
                collisionMaterial = collider.sharedMaterial; captured = true;
            }
        }
        var root = new GameObject("DSM_MaterialCollision");
        root.layer = collisionLayer;
        // Parenting without keeping the world position gives the proxy an identity local
        // transform, so box centers match the local-space bounds directly.
        proxyRoot = root.transform; proxyRoot.SetParent(transform, false);
    }

    /// <summary>
    /// Disables every pooled box at index count or above and returns true if any of them was
    /// enabled. Boxes below count are not touched.
    /// </summary>
    private bool SetProxyCount(int count)
    {
        var changed = false;
        for (var i = count; i < boxes.Count; ++i)
        {
            if (boxes[i] && boxes[i].enabled) { boxes[i].enabled = false; changed = true; }
        }
        return changed;
    }

    /// <summary>
    /// Passing true re-enables the recorded colliders and passing false disables them. Only
    /// colliders flagged in nativeEnabled are affected, and the method returns false before
    /// EnsureProxy has run.
    /// </summary>
    private bool SetNativeEnabled(bool restore)
    {
        var changed = false;
        if (nativeColliders == null) return false;
        for (var i = 0; i < nativeColliders.Length; ++i)
        {
            var collider = nativeColliders[i];
            if (!collider || !nativeEnabled[i] || collider.enabled == restore) continue;
            collider.enabled = restore; changed = true;
        }
        return changed;
    }

    private void CollectBounds(Transform root, List<Bounds> target)
    {
        // Only meshes with an enabled MeshRenderer, a shared mesh and an active GameObject
        // contribute a bound.
        if (!root || !root.gameObject.activeInHierarchy) return;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var renderer = filter.GetComponent<MeshRenderer>();
            if (!filter.sharedMesh || !renderer || !renderer.enabled ||
                !filter.gameObject.activeInHierarchy) continue;
            var local = filter.sharedMesh.bounds;
            // The matrix maps mesh space to world space and then into this component's local
            // space, where the proxy boxes live.
            var matrix = transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            var result = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
            // The bits of i pick the sign for each axis. For example, i = 5 (binary 101) gives the
            // corner (+x, -y, +z), and the eight values cover all eight corners of the mesh box.
            for (var i = 0; i < 8; ++i)
            {
                var point = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f,
                        (i & 4) == 0 ? -1f : 1f));
                result.Encapsulate(matrix.MultiplyPoint3x4(point));
            }
            target.Add(result);
        }
    }

    /// <summary>
    /// Merges boxes greedily: each pass joins the pair whose enclosing box adds the least extra
    /// volume. Two touching unit cubes cost 0 to merge (merged volume 2 minus 1 minus 1). Cubes one
    /// unit apart cost 1, because they merge into a 3×1×1 box. Overlapping boxes give a negative
    /// cost, so they are merged first.
    /// </summary>
    internal static List<Bounds> ReduceBounds(List<Bounds> source, int maximum)
    {
        var result = new List<Bounds>(source);
        // A maximum below 1 is treated as 1, which guarantees the loop ends.
        maximum = Mathf.Max(1, maximum);
        while (result.Count > maximum)
        {
            var bestA = 0; var bestB = 1; var bestCost = float.PositiveInfinity;
            for (var a = 0; a < result.Count - 1; ++a)
            {
                for (var b = a + 1; b < result.Count; ++b)
                {
                    var merged = result[a]; merged.Encapsulate(result[b]);
                    var cost = Volume(merged) - Volume(result[a]) - Volume(result[b]);
                    if (cost < bestCost) { bestCost = cost; bestA = a; bestB = b; }
                }
            }
            // The merged box takes the lower index and the higher one is removed, so the remaining
            // boxes keep their relative order. On a tie, the first pair found wins.
            var value = result[bestA]; value.Encapsulate(result[bestB]); result[bestA] = value;
            result.RemoveAt(bestB);
        }
        return result;
    }

    private static bool SameBounds(List<Bounds> a, List<Bounds> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; ++i)
            if (a[i].center != b[i].center || a[i].size != b[i].size) return false;
        return true;
    }

    private static float Volume(Bounds bounds)
    {
        var value = bounds.size;
        // Negative sizes are clamped to zero, so an inverted bound counts as empty.
        return Mathf.Max(0f, value.x) * Mathf.Max(0f, value.y) * Mathf.Max(0f, value.z);
    }
}
