/*
 * Finds the floor height of a reward stage in a given space. If any mesh under the stage cannot be
 * read, it first asks the reward pile layout for a floor based on the boss model's transform. If
 * that is missing or fails, it uses the general grounding.
 */
using UnityEngine;

namespace DynamicStorageMaterials;

internal static class MaterialRewardGrounding
{
    internal static bool TryFloor(string id, Transform stage, Transform space, out float floor)
    {
        var hasUnreadableMesh = false;
        foreach (var filter in stage.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh && !filter.sharedMesh.isReadable)
            {
                hasUnreadableMesh = true;
                break;
            }
        }
        if (hasUnreadableMesh)
        {
            var model = stage.Find("DSM_BossModel");
            if (model)
            {
                // Matrix row 1 (m10, m11, m12, m13) maps a model-local point to its y in space,
                // which is what the layout floor calculation takes.
                var matrix = space.worldToLocalMatrix * model.localToWorldMatrix;
                if (MaterialRewardPileLayout.TryFloor(
                    id,
                    matrix.m10,
                    matrix.m11,
                    matrix.m12,
                    matrix.m13,
                    out floor))
                    return true;
            }
        }
        return MaterialGrounding.TryFloor(stage, space, out floor);
    }
}
