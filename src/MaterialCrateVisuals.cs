using UnityEngine;

namespace DynamicStorageMaterials;

// Render-only copies of the native dvergr crate, used as display bodies,
// and a plain wooden marker for empty piles.
internal static class MaterialCrateVisuals
{
    /// <summary>
    /// Returns the marker slab when marker is set and the crate copy otherwise. It returns null
    /// when the prefab mesh can't be found or the result can't be measured. The body box is
    /// compared against bounds measured relative to parent, and its size sets the stretch on each
    /// axis.
    /// </summary>
    internal static GameObject? Build(
        Transform parent, Bounds body, int layer, bool marker = false)
    {
        // Empty piles get a flat wooden marker instead of a crate.
        if (marker)
        {
            return BuildMarker(parent, body, layer);
        }

        // Only the selected high mesh is copied into the display parent, so
        // no prefab component, collider or container survives.
        if (!TryNativeBox(out Transform? source, out MeshFilter? selected,
                out MeshRenderer? selectedRenderer, out Bounds nativeBody))
        {
            return null;
        }

        GameObject root = new("DSM_RenderOnlyCrate");
        root.layer = layer;
        root.transform.SetParent(parent, false);
        GameObject box = new("NativeDvergrBox") { layer = layer };
        box.transform.SetParent(root.transform, false);
        // The box takes the high mesh's pose relative to the prefab root, so inside root it sits
        // exactly where nativeBody was measured. That is what lets the root scale below map
        // nativeBody onto body.
        Transform selectedTransform = selected!.transform;
        box.transform.localPosition =
            source!.InverseTransformPoint(selectedTransform.position);
        box.transform.localRotation =
            Quaternion.Inverse(source.rotation) * selectedTransform.rotation;
        // Lossy scales are divided axis by axis; for example, a mesh node at world scale 2 under a
        // prefab root at scale 1 gets local scale 2.
        Vector3 sourceScale = source.lossyScale;
        Vector3 selectedScale = selectedTransform.lossyScale;
        box.transform.localScale = new Vector3(
            selectedScale.x / sourceScale.x,
            selectedScale.y / sourceScale.y,
            selectedScale.z / sourceScale.z);
        box.AddComponent<MeshFilter>().sharedMesh = selected.sharedMesh;
        MeshRenderer output = box.AddComponent<MeshRenderer>();
        // Material references are shared, not duplicated, and the shadow settings follow the
        // source renderer.
        output.sharedMaterials = selectedRenderer!.sharedMaterials;
        output.shadowCastingMode = selectedRenderer.shadowCastingMode;
        output.receiveShadows = selectedRenderer.receiveShadows;
        // Each axis is stretched on its own. TryNativeBox rejects native sizes of 0.001 or less,
        // so these denominators are never near zero. Example: a body 1.2 wide over a native width
        // of 0.8 gives an X scale of 1.5.
        root.transform.localScale = new Vector3(
            body.size.x / nativeBody.size.x,
            body.size.y / nativeBody.size.y,
            body.size.z / nativeBody.size.z);
        // The crate is measured after scaling because the mesh centre need not sit at the prefab
        // origin; the measured bounds feed the centring step below.
        if (!MaterialBarrelAppearance.TryBoundsIn(
                root.transform, parent, out Bounds result))
        {
            Object.Destroy(root);
            return null;
        }

        // The root starts at the parent's origin, so adding the gap between the requested and
        // measured centres lands the crate's measured centre on body.center.
        root.transform.localPosition += body.center - result.center;
        return root;
    }

    /// <summary>
    /// Gives only the native crate body's size and centre in prefab-root space, without building
    /// anything.
    /// </summary>
    internal static bool TryNativeBodyBounds(out Bounds body)
    {
        return TryNativeBox(out _, out _, out _, out body);
    }

    private static bool TryNativeBox(
        out Transform? source,
        out MeshFilter? selected,
        out MeshRenderer? selectedRenderer,
        out Bounds body)
    {
        // All outputs are reset first, so every false return leaves nulls and an empty box.
        source = null;
        selected = null;
        selectedRenderer = null;
        body = default;
        GameObject? prefab = Jotunn.Managers.PrefabManager.Instance
            .GetPrefab("dvergrprops_crate");
        // The search is limited to the prefab's child named "new". Without the prefab or that
        // child there is nothing to measure.
        Transform? nativeRoot = prefab ? prefab!.transform.Find("new") : null;
        if (!nativeRoot)
        {
            return false;
        }

        source = prefab!.transform;
        // Inactive children are listed too, but the activeSelf test below drops them.
        MeshFilter[] filters = nativeRoot!.GetComponentsInChildren<MeshFilter>(true);

        // Only an active high LOD with the single crate material is measured.
        for (int i = 0; i < filters.Length; i++)
        {
            MeshFilter filter = filters[i];
            MeshRenderer? renderer = filter.GetComponent<MeshRenderer>();
            if (filter.name != "high" || !filter.gameObject.activeSelf ||
                !filter.sharedMesh || !renderer || !renderer!.enabled)
            {
                continue;
            }

            Material[] materials = renderer.sharedMaterials;
            if (materials.Length != 1 || !materials[0] ||
                !materials[0]!.name.StartsWith("Crate_mat", System.StringComparison.Ordinal))
            {
                continue;
            }

            Bounds local = filter.sharedMesh.bounds;
            // A flat LOD would be a lid or board rather than this body.
            if (local.size.y < Mathf.Max(local.size.x, local.size.z) * 0.5f)
            {
                continue;
            }

            // Maps the mesh's local space into the prefab root's space, the same space Build uses
            // to place the copied box.
            Matrix4x4 fromNode = source.worldToLocalMatrix *
                filter.transform.localToWorldMatrix;
            // The box starts as the transformed centre with zero size and grows to hold each
            // corner, so a rotated mesh still ends up inside an axis-aligned box.
            Bounds transformed = new(fromNode.MultiplyPoint3x4(local.center),
                Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner index pick the sign on X, Y and Z; for example,
                // corner 5 (binary 101) is (+, -, +).
                Vector3 sign = new(
                    (corner & 1) == 0 ? -1f : 1f,
                    (corner & 2) == 0 ? -1f : 1f,
                    (corner & 4) == 0 ? -1f : 1f);
                transformed.Encapsulate(fromNode.MultiplyPoint3x4(
                    local.center + Vector3.Scale(local.extents, sign)));
            }

            // Degenerate boxes are skipped so Build never divides by a near-zero native size.
            if (transformed.size.x <= 0.001f || transformed.size.y <= 0.001f ||
                transformed.size.z <= 0.001f)
            {
                continue;
            }

            // When several meshes qualify, the tallest is the body envelope.
            if (!selected || transformed.size.y > body.size.y)
            {
                selected = filter;
                selectedRenderer = renderer;
                body = transformed;
            }
        }

        return selected != null;
    }

    /// <summary>
    /// Builds one wood_floor panel that is wider than the body and sits on its floor, then tints it
    /// slot by slot.
    /// </summary>
    private static GameObject? BuildMarker(Transform parent, Bounds body, int layer)
    {
        GameObject? prefab = Jotunn.Managers.PrefabManager.Instance
            .GetPrefab("wood_floor");
        if (!prefab)
        {
            return null;
        }

        GameObject marker = new("DSM_EmptyPileMarker");
        marker.layer = layer;
        marker.transform.SetParent(parent, false);
        // Thickness is 7% of the narrower horizontal side. Example: a body 1 by 0.8 gives 0.056.
        // The panel is then 0.1344 tall, centred 0.0784 above body.min.y with its underside 0.0112
        // above it, and 1.5 by 1.2 across.
        float thickness = Mathf.Min(body.size.x, body.size.z) * 0.07f;
        Panel(prefab!, marker.transform,
            new Vector3(body.center.x, body.min.y + thickness * 1.4f, body.center.z),
            new Vector3(body.size.x * 1.5f, thickness * 2.4f, body.size.z * 1.5f),
            Quaternion.identity, layer);
        // If the panel can't be measured under the parent, the whole marker is destroyed and null
        // is returned.
        if (!MaterialBarrelAppearance.TryBoundsIn(marker.transform, parent, out _))
        {
            Object.Destroy(marker);
            return null;
        }

        // Lighten the boards so the marker stands out from the floor.
        MeshRenderer[] renderers = marker.GetComponentsInChildren<MeshRenderer>(true);
        for (int r = 0; r < renderers.Length; r++)
        {
            MeshRenderer renderer = renderers[r];
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material? material = materials[i];
                if (!material)
                {
                    continue;
                }

                // Uses whichever colour property the shader exposes, preferring _Color; materials
                // with neither are left untouched.
                string? property = material!.HasProperty("_Color") ? "_Color" :
                    material.HasProperty("_BaseColor") ? "_BaseColor" : null;
                if (property == null)
                {
                    continue;
                }

                Color color = material.GetColor(property);
                // Red is raised most and blue least; for example, (0.4, 0.3, 0.2) becomes (0.54,
                // 0.375, 0.22).
                color.r *= 1.35f;
                color.g *= 1.25f;
                color.b *= 1.1f;
                // The colour goes into the renderer's property block for this material slot, so
                // the shared material asset is not changed. The existing block is read first so
                // other overrides on the slot remain.
                MaterialPropertyBlock block = new();
                renderer.GetPropertyBlock(block, i);
                block.SetColor(property, color);
                renderer.SetPropertyBlock(block, i);
            }
        }

        return marker;
    }

    // Copies a prefab's meshes into one panel, then scales and moves it so
    // its bounds match the requested size and centre.
    private static void Panel(
        GameObject source, Transform parent, Vector3 position, Vector3 size,
        Quaternion rotation, int layer)
    {
        GameObject panel = new("NativeWoodPanel");
        panel.layer = layer;
        panel.transform.SetParent(parent, false);
        // The prefab root is copied even when it is inactive, while its inactive children are
        // skipped.
        Copy(source.transform, panel.transform, layer, true);
        panel.transform.localRotation = rotation;
        // If the copy can't be measured, the panel stays unscaled and unmoved.
        if (!MaterialBarrelAppearance.TryBoundsIn(panel.transform, parent,
                out Bounds bounds))
        {
            return;
        }

        // Scale is the target size over the measured size on each parent axis, with the measured
        // size floored at 0.001. Example: a measured width of 2 for a target of 1.5 gives 0.75.
        Vector3 scale = new(
            size.x / Mathf.Max(0.001f, bounds.size.x),
            size.y / Mathf.Max(0.001f, bounds.size.y),
            size.z / Mathf.Max(0.001f, bounds.size.z));
        // Undoing the rotation turns the parent-axis scale into the panel's own axes. Absolute
        // values are taken because rotating can flip signs. With the identity rotation that
        // BuildMarker passes, local equals scale.
        Vector3 local = Quaternion.Inverse(rotation) * scale;
        panel.transform.localScale = new Vector3(
            Mathf.Abs(local.x), Mathf.Abs(local.y), Mathf.Abs(local.z));
        // Measured again because scaling moves the bounds centre, then shifted so that centre
        // lands on position.
        if (MaterialBarrelAppearance.TryBoundsIn(panel.transform, parent, out bounds))
        {
            panel.transform.localPosition += position - bounds.center;
        }
    }

    // Copies only transforms and mesh renderers, so no component or collider
    // survives.
    private static void Copy(
        Transform source, Transform parent, int layer, bool prefabRoot = false)
    {
        // An inactive child is skipped with its whole subtree; the top call copies the root
        // regardless because only it passes prefabRoot true.
        if (!prefabRoot && !source.gameObject.activeSelf)
        {
            return;
        }

        GameObject copy = new(source.name);
        copy.layer = layer;
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = source.localPosition;
        copy.transform.localRotation = source.localRotation;
        copy.transform.localScale = source.localScale;

        MeshFilter? filter = source.GetComponent<MeshFilter>();
        MeshRenderer? renderer = source.GetComponent<MeshRenderer>();
        // Only nodes with a mesh and an enabled renderer get visual components. Other nodes stay
        // bare transforms, which keeps the hierarchy and its offsets intact.
        if (filter && filter!.sharedMesh && renderer && renderer!.enabled)
        {
            copy.AddComponent<MeshFilter>().sharedMesh = filter!.sharedMesh;
            MeshRenderer output = copy.AddComponent<MeshRenderer>();
            output.sharedMaterials = renderer!.sharedMaterials;
            output.shadowCastingMode = renderer!.shadowCastingMode;
            output.receiveShadows = renderer!.receiveShadows;
        }

        for (int i = 0; i < source.childCount; i++)
        {
            Copy(source.GetChild(i), copy.transform, layer, false);
        }
    }
}
