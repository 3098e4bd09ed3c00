/*
 * Removes four fixed stages from a 30-stage Pyramid Barrel layout, then deactivates and destroys
 * their objects.
 */
using System.Collections.Generic;
using UnityEngine;
namespace DynamicStorageMaterials {
internal static class MaterialPyramidBarrel {
    internal static void Trim(List<Transform> stages, string layout, string style) {
        if (layout != "Pyramid" || style != "Barrel" || stages == null || stages.Count != 30) return;
        // Descending order keeps the lower indices still to be removed valid.
        foreach (int index in new[] { 15, 12, 3, 0 }) {
            var removed = stages[index]; stages.RemoveAt(index);
            if (removed) { removed.gameObject.SetActive(false); Object.Destroy(removed.gameObject); }
        }
    }
}
}
