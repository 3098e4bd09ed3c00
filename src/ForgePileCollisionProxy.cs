using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Stands in for a pile's disabled native colliders: one box on the piece that encloses the
    /// visible stages, switched off when nothing is visible or the piece is not placed.
    /// </summary>
    internal sealed class ForgePileCollisionProxy : MonoBehaviour
    {
        private const float MinimumSize = 0.04f;
        [SerializeField] private BoxCollider box;

        internal void RefreshFromStages(List<Transform> stages)
        {
            ZNetView view = GetComponent<ZNetView>();
            // Prefabs and the placement ghost get no collision, as with the container proxies.
            bool placed = view && view.IsValid() && view.GetZDO() != null;
            bool any = false;
            Bounds bounds = default;
            if (placed && stages != null)
                foreach (Transform stage in stages)
                {
                    if (!stage || !stage.gameObject.activeInHierarchy) continue;
                    foreach (MeshRenderer renderer in stage.GetComponentsInChildren<MeshRenderer>())
                    {
                        if (!renderer.enabled || !TryPieceBounds(renderer, out Bounds part)) continue;
                        if (!any) { bounds = part; any = true; }
                        else bounds.Encapsulate(part);
                    }
                }
            if (!any)
            {
                if (box && box.enabled) { box.enabled = false; Physics.SyncTransforms(); }
                return;
            }
            if (!box) box = gameObject.AddComponent<BoxCollider>();
            // Flat stages still get a solid box: a 0.5 by 0 by 0.5 plane becomes 0.5 by 0.04 by 0.5.
            Vector3 size = new Vector3(Mathf.Max(MinimumSize, bounds.size.x),
                Mathf.Max(MinimumSize, bounds.size.y), Mathf.Max(MinimumSize, bounds.size.z));
            if (box.enabled && box.center == bounds.center && box.size == size) return;
            box.center = bounds.center;
            box.size = size;
            box.enabled = true;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Piece-space mesh bounds. Render-only moves report their unmoved footprint, and a motion
        /// clone counts with the mesh it copies, so collision stays where the physical item is.
        /// </summary>
        private bool TryPieceBounds(MeshRenderer renderer, out Bounds bounds)
        {
            if (LegacyRenderTransforms.TryPhysicalBounds(renderer, transform, out bounds)) return true;
            MaterialItemMotionMesh motion = renderer.GetComponent<MaterialItemMotionMesh>();
            MeshFilter filter = motion && motion.PhysicalSource ? motion.PhysicalSource : renderer.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) return false;
            bounds = LegacyRenderTransforms.MapBounds(filter.sharedMesh.bounds,
                transform.worldToLocalMatrix * filter.transform.localToWorldMatrix);
            return true;
        }
    }
}
