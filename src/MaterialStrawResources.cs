/*
 * Destroys every asset in Owned when this component is destroyed, tying straw textures to the
 * cap's lifetime.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMaterials;

internal sealed class MaterialStrawResources : MonoBehaviour
{
    internal readonly List<Object> Owned = new();

    private void OnDestroy()
    {
        foreach (var asset in Owned) if (asset) Destroy(asset);
        Owned.Clear();
    }
}
