using System;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Captures item models for display and creates child nodes on the holder's layer.
    /// </summary>
    internal static class MaterialTreasureDisplay
    {
        internal static MaterialFabricTemplate Capture(
            GameObject item,
            MaterialBarrelAppearance owner,
            Transform holder)
        {
            // Returns null for a missing or destroyed item, and callers treat null as an
            // unavailable model.
            if (!item) return null;

            // Items with only skinned renderers are copied to a temporary render-only object first.
            GameObject copy = null;
            // The copy is made only when no MeshRenderer exists anywhere under the item, inactive
            // children included; an item with any MeshRenderer is captured as is.
            if (item.GetComponentsInChildren<MeshRenderer>(true).Length == 0)
            {
                if (item.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)
                {
                    copy = new GameObject(item.name);
                    copy.SetActive(false);
                    owner.CopyRenderOnly(item.transform, copy.transform, true, holder.gameObject.layer);
                    item = copy;
                }
            }

            MaterialFabricTemplate template = MaterialFabricTemplate.Capture(item);
            // The temporary copy is destroyed only after the template has been captured from it,
            // so the template must not keep references into the copy.
            if (copy) UnityEngine.Object.Destroy(copy);
            return template;
        }

        /// <summary>
        /// Creates an empty child on the parent's layer; SetParent with false keeps the local
        /// transform at its defaults instead of preserving world position.
        /// </summary>
        internal static Transform Node(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            return go.transform;
        }
    }
}
