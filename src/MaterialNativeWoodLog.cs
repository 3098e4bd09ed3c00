/*
 * Builds a display template from one round log cut out of the wood_stack prefab's log mesh.
 * Capture checks that the vanilla log mesh is readable, then Extract copies one log's vertices and
 * triangles into a new mesh, caching the choice for each source mesh. For a material model named
 * Blackwood, AshLog splits that log again into bark, side and cap submeshes and gets three new
 * materials. The template is captured from a temporary inactive object, which is destroyed once it
 * has been made. On success the new mesh and materials are handed to components on the holder; on
 * failure they are destroyed here, and diagnostic describes the reason where one is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicStorageMaterials;

/// <summary>Vanilla round wood-log display mesh extracted as a single log from the wood pile.</summary>
internal static class MaterialNativeWoodLog
{
    /// <summary>
    /// Extract's cache holds the source mesh it last split and the vertex indices of the log it
    /// chose. The indices are reused as long as the same source mesh is passed in.
    /// </summary>
    private static Mesh cachedSource;
    private static int[] cachedIndices;

    internal static MaterialFabricTemplate Capture(Transform holder, out string diagnostic, GameObject materialModel = null)
    {
        // diagnostic can be non-empty even when a template is returned, as in the missing cap
        // shader case below.
        diagnostic = "";
        GameObject prefab = PrefabManager.Instance.GetPrefab("wood_stack");
        var log = prefab ? prefab.transform.Find("New/log (1)") : null;
        var renderer = log ? log.GetComponent<MeshRenderer>() : null;
        var filter = log ? log.GetComponent<MeshFilter>() : null;
        var mesh = filter ? filter.sharedMesh : null;
        // The mesh must be CPU-readable, because Extract and AshLog read its vertex and index
        // arrays.
        if (!renderer || !mesh || !mesh.isReadable)
        {
            diagnostic = "Vanilla round wood log mesh unavailable; stored items remain accessible.";
            return null;
        }

        Mesh ownedMesh = null;
        GameObject capture = null;
        Material[] ownedFinish = null;
        try
        {
            ownedMesh = Extract(mesh);
            if (!ownedMesh)
            {
                diagnostic = "Vanilla wood log topology unavailable; stored items remain accessible.";
                return null;
            }
            capture = new GameObject("DSM_NativeWoodLogCapture");
            // The object is kept inactive so it never renders while it serves only as the source
            // for template capture.
            capture.SetActive(false);
            capture.AddComponent<MeshFilter>().sharedMesh = ownedMesh;
            // Materials come from the material model's first renderer whose filter has a mesh, or
            // from the vanilla log when no model is given. If the model has no such renderer, the
            // vanilla log's materials are used.
            var materialRenderer = materialModel
                ? materialModel.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(
                    r => r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh)
                : renderer;
            var materialsSource = (materialRenderer ? materialRenderer : renderer).sharedMaterials.ToArray();
            if (materialModel && materialModel.name == "Blackwood"
                && materialRenderer && materialRenderer.sharedMaterial
                && renderer.sharedMaterial)
            {
                // AshLog returns a new mesh with three submeshes, so the extracted log is
                // destroyed and replaced. The three materials match those submesh indices: bark,
                // end grain, cap.
                var ashwoodLog = AshLog(ownedMesh);
                UnityEngine.Object.Destroy(ownedMesh);
                ownedMesh = ashwoodLog;
                capture.GetComponent<MeshFilter>().sharedMesh = ownedMesh;
                ownedFinish = new Material[3];
                ownedFinish[0] = new Material(renderer.sharedMaterial);
                ownedFinish[1] = new Material(renderer.sharedMaterial);
                // If neither shader is found, the cap becomes a copy of the vanilla log material
                // instead.
                Shader unlit = Shader.Find("Particles/Standard Unlit2") ?? Shader.Find("Unlit/Texture");
                ownedFinish[2] = unlit ? new Material(unlit)
                    : new Material(renderer.sharedMaterial);
                var cap = ownedFinish[2];
                cap.name = "DSM_AshwoodBrightDisk"; cap.mainTexture = renderer.sharedMaterial.mainTexture;
                if (cap.HasProperty("_Color")) cap.SetColor("_Color", Color.white);
                // The cap is set up as opaque: geometry render queue, depth writes on, one/zero
                // blending, and lighting and fading flags cleared wherever the shader has them.
                cap.renderQueue = 2000;
                foreach (string property in new[] { "_Mode", "_LightingEnabled", "_SoftParticlesEnabled", "_CameraFadingEnabled", "_DistortionEnabled" })
                    if (cap.HasProperty(property)) cap.SetFloat(property, 0f);
                if (cap.HasProperty("_ZWrite")) cap.SetInt("_ZWrite", 1);
                if (cap.HasProperty("_SrcBlend")) cap.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                if (cap.HasProperty("_DstBlend")) cap.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                if (!unlit) diagnostic = "Bright Ashwood cap shader unavailable; lighter lit end-grain retained.";
                var side = ownedFinish[0]; var endGrain = ownedFinish[1];
                side.name = "DSM_AshwoodBark"; endGrain.name = "DSM_AshwoodEndGrain";
                // The bark is a copy of the vanilla material carrying the model's texture and
                // normal map, so it keeps the vanilla shader settings but takes the model's look.
                side.mainTexture = materialRenderer.sharedMaterial.mainTexture;
                if (side.HasProperty("_BumpMap") && materialRenderer.sharedMaterial.HasProperty("_BumpMap"))
                    side.SetTexture("_BumpMap", materialRenderer.sharedMaterial.GetTexture("_BumpMap"));
                if (side.HasProperty("_Color")) side.SetColor("_Color", Color.white);
                if (endGrain.HasProperty("_Color")) endGrain.SetColor("_Color", new Color(.35f, .27f, .18f, 1f));
                materialsSource = ownedFinish;
            }
            capture.AddComponent<MeshRenderer>().sharedMaterials = materialsSource;
            var template = MaterialFabricTemplate.Capture(capture);
            if (template == null)
            {
                // Nothing has been handed to the holder yet, so the mesh and any materials are
                // destroyed here.
                UnityEngine.Object.Destroy(ownedMesh);
                Release(ownedFinish);
                return null;
            }
            // From this point the holder's components hold the mesh and materials, and this method
            // no longer destroys them.
            holder.gameObject.AddComponent<MaterialDisplayRollMesh>().Own(ownedMesh);
            if (ownedFinish != null) holder.gameObject.AddComponent<MaterialNativeWoodFinish>().Own(ownedFinish);
            return template;
        }
        catch (Exception ex)
        {
            if (ownedMesh) UnityEngine.Object.Destroy(ownedMesh);
            Release(ownedFinish);
            diagnostic = "Vanilla round wood log capture unavailable: " + ex.Message;
            return null;
        }
        finally
        {
            // The capture object exists only to capture the template from, so it is destroyed on
            // every path, success included.
            if (capture) UnityEngine.Object.Destroy(capture);
        }
    }

    /// <summary>
    /// Destroys each non-null material. A null array, as when no Ashwood finish was made, is
    /// ignored.
    /// </summary>
    private static void Release(Material[] materials)
    {
        if (materials == null) return;
        foreach (Material material in materials)
            if (material) UnityEngine.Object.Destroy(material);
    }

    /// <summary>Splits the native log into bark, end-grain side and flat cap submeshes.
    /// The positive cap's UVs are remapped onto the other cap's atlas patch.</summary>
    private static Mesh AshLog(Mesh original)
    {
        var vertices = original.vertices; var normals = original.normals; var tangents = original.tangents;
        var colours = original.colors32; var uv = original.uv; var bounds = original.bounds;
        // The log's axis is its largest bounds extent, with ties going to x and then y. diameter
        // is that same largest extent.
        var axis = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? Vector3.right
            : bounds.size.y >= bounds.size.z ? Vector3.up : Vector3.forward;
        float diameter = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        var map = new Dictionary<int, int>();
        var pos = new List<Vector3>(); var nor = new List<Vector3>(); var tan = new List<Vector4>();
        var col = new List<Color32>(); var uvs = new List<Vector2>();
        var bark = new List<int>(); var side = new List<int>(); var cap = new List<int>();
        var triangles = original.triangles;
        // capBounds is the UV patch of the flat cap on the negative end of the axis, and
        // darkCapBounds is the patch on the positive end. Both calls throw if the cap cannot be
        // found.
        Bounds capBounds = CapUvBounds(vertices, uv, triangles, bounds, axis, false);
        Bounds darkCapBounds = CapUvBounds(vertices, uv, triangles, bounds, axis, true);
        for (int t = 0; t < triangles.Length; t += 3)
        {
            int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
            var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).normalized;
            var centre = (vertices[a] + vertices[b] + vertices[c]) / 3f - bounds.center;
            // A triangle is an end face when its normal lies within about 57 degrees of the axis
            // either way (|cos| > .55) and its centre is more than 40% of diameter from the
            // middle. FlatCap then picks the flat caps from these, and the remaining end faces go
            // to the side submesh.
            bool flatEnd = Mathf.Abs(Vector3.Dot(face, axis)) > 0.55f
                && Mathf.Abs(Vector3.Dot(centre, axis)) > diameter * 0.4f;
            bool flat = flatEnd && MaterialLogLayoutMath.FlatCap(Vector3.Dot(face, axis), Vector3.Dot(centre, axis), diameter);
            bool positive = flat && Vector3.Dot(centre, axis) > 0f;
            var target = flat ? cap : flatEnd ? side : bark;
            for (int i = 0; i < 3; i++)
            {
                int source = triangles[t + i];
                // Each source vertex can get up to four copies, one per class: bark 0, side 1,
                // negative cap 2, positive cap 3. This lets a vertex on a class border carry
                // different UVs and colours. For example, source vertex 7 becomes key 31 in a
                // positive-cap triangle and key 28 in a bark triangle.
                int key = source * 4 + (positive ? 3 : flat ? 2 : flatEnd ? 1 : 0);
                if (!map.TryGetValue(key, out int mapped))
                {
                    mapped = pos.Count; map.Add(key, mapped);
                    pos.Add(vertices[source]);
                    if (normals.Length == vertices.Length) nor.Add(normals[source]);
                    if (tangents.Length == vertices.Length) tan.Add(tangents[source]);
                    // Dark moisture belongs to the side grain, not the flat cap.
                    col.Add(colours.Length == vertices.Length && !flat ? colours[source] : new Color32(255, 255, 255, 255));
                    var u = uv.Length == vertices.Length ? uv[source] : Vector2.zero;
                    // Positive-cap UVs are moved from the positive cap's patch onto the negative
                    // cap's patch, so both ends sample the same atlas region.
                    if (positive) u = new Vector2(
                        MaterialLogLayoutMath.MatchedCapUv(u.x, darkCapBounds.min.x, darkCapBounds.max.x, capBounds.min.x, capBounds.max.x),
                        MaterialLogLayoutMath.MatchedCapUv(u.y, darkCapBounds.min.y, darkCapBounds.max.y, capBounds.min.y, capBounds.max.y));
                    // Bark u values are squeezed into .025 to .505. For example, u.x = .381 gives
                    // .025 + .5 × .48 = .265, and any value at or past .762 clamps to .505.
                    if (!flatEnd) u.x = .025f + Mathf.Clamp01(u.x / .762f) * .48f;
                    uvs.Add(u);
                }
                target.Add(mapped);
            }
        }
        // An empty class means the split failed. Capture catches this exception, destroys the
        // extracted mesh and reports a diagnostic.
        if (cap.Count == 0 || side.Count == 0 || bark.Count == 0) throw new InvalidOperationException("Ashwood log cap classification unavailable");
        var mesh = new Mesh { name = "DSM_AshwoodRoundLog" };
        try
        {
            // Normals, tangents and colours were added either for every vertex or for none, so
            // these count checks set them only when the source had them.
            mesh.SetVertices(pos); if (nor.Count == pos.Count) mesh.SetNormals(nor);
            if (tan.Count == pos.Count) mesh.SetTangents(tan); if (col.Count == pos.Count) mesh.SetColors(col);
            mesh.SetUVs(0, uvs); mesh.subMeshCount = 3; mesh.SetTriangles(bark, 0);
            mesh.SetTriangles(side, 1); mesh.SetTriangles(cap, 2); mesh.RecalculateBounds();
            return mesh;
        }
        catch { UnityEngine.Object.Destroy(mesh); throw; }
    }

    private static Bounds CapUvBounds(Vector3[] vertices, Vector2[] uv, int[] triangles, Bounds bounds, Vector3 axis, bool positive)
    {
        // There must be exactly one UV per vertex for the patch bounds to be read from the
        // triangle indices.
        if (uv.Length != vertices.Length) throw new InvalidOperationException("Native end-grain UVs unavailable");
        var result = new Bounds(); bool seen = false;
        float diameter = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        for (int t = 0; t < triangles.Length; t += 3)
        {
            int a = triangles[t], b = triangles[t + 1], c = triangles[t + 2];
            var face = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]).normalized;
            float signedAlong = Vector3.Dot((vertices[a] + vertices[b] + vertices[c]) / 3f - bounds.center, axis);
            // Only triangles that FlatCap accepts on the requested side count. A centre exactly at
            // zero counts as the negative side.
            if (!MaterialLogLayoutMath.FlatCap(Vector3.Dot(face, axis), signedAlong, diameter) || signedAlong > 0f != positive) continue;
            for (int i = 0; i < 3; i++)
            {
                var value = (Vector3)uv[triangles[t + i]];
                if (!seen) { result = new Bounds(value, Vector3.zero); seen = true; }
                else result.Encapsulate(value);
            }
        }
        // A missing cap, or a patch narrower than 1e-6 in u or v, is rejected, so AshLog always
        // has a patch of real size to map between.
        if (!seen || result.size.x < 1e-6f || result.size.y < 1e-6f)
            throw new InvalidOperationException("Native end-grain atlas patches unavailable");
        return result;
    }

    private static Mesh Extract(Mesh native)
    {
        var vertices = native.vertices;
        // The split is recomputed only for a different source mesh. A failed split returns before
        // the cache is updated, so the next call tries again.
        if (cachedSource != native || cachedIndices == null)
        {
            var links = MaterialChainBundles.Links(vertices, native.triangles);
            // Anything other than twelve index groups from Links means the pile's topology is not
            // the expected one, and the capture gives up.
            if (links.Count != 12) return null;
            // Keep the lowest log of the pile, preferring the one nearest z = 0.
            cachedIndices = links.OrderBy(i => LowestLogScore(vertices, i)).First();
            cachedSource = native;
        }
        var keep = cachedIndices;
        var map = new Dictionary<int, int>();
        // map turns an original vertex index into its position in keep, which is also its index in
        // the new mesh.
        for (int i = 0; i < keep.Length; i++) map.Add(keep[i], i);
        var mesh = new Mesh { name = "DSM_VanillaRoundWoodLog" };
        try
        {
            mesh.vertices = keep.Select(i => vertices[i]).ToArray();
            var normals = native.normals;
            if (normals.Length == vertices.Length) mesh.normals = keep.Select(i => normals[i]).ToArray();
            var tangents = native.tangents;
            if (tangents.Length == vertices.Length) mesh.tangents = keep.Select(i => tangents[i]).ToArray();
            var colours = native.colors32;
            if (colours.Length == vertices.Length) mesh.colors32 = keep.Select(i => colours[i]).ToArray();
            // All eight UV channels are copied as Vector4, so no components are lost. Channels
            // whose size does not match the vertex count are skipped.
            for (int i = 0; i < 8; i++)
            {
                var uv = new List<Vector4>();
                native.GetUVs(i, uv);
                if (uv.Count == vertices.Length) mesh.SetUVs(i, keep.Select(index => uv[index]).ToList());
            }
            // The submesh count is kept so material slots still line up. A submesh with no
            // triangles in this log stays empty.
            mesh.subMeshCount = native.subMeshCount;
            for (int s = 0; s < native.subMeshCount; s++)
            {
                var triangles = native.GetTriangles(s);
                var kept = new List<int>();
                for (int t = 0; t < triangles.Length; t += 3)
                {
                    // A triangle is kept only when all three of its vertices belong to the chosen
                    // log.
                    if (!map.ContainsKey(triangles[t]) || !map.ContainsKey(triangles[t + 1]) || !map.ContainsKey(triangles[t + 2])) continue;
                    kept.Add(map[triangles[t]]); kept.Add(map[triangles[t + 1]]); kept.Add(map[triangles[t + 2]]);
                }
                mesh.SetTriangles(kept, s);
            }
            mesh.RecalculateBounds(); return mesh;
        }
        catch { UnityEngine.Object.Destroy(mesh); throw; }
    }

    /// <summary>
    /// Height dominates the score. Centres at y .2, z .3 score 2.3 and centres at y .2, z -.1 score
    /// 2.1, so the second log wins. Any log centred at y .4 scores at least 4.
    /// </summary>
    private static float LowestLogScore(Vector3[] vertices, int[] indices)
    {
        var b = new Bounds(vertices[indices[0]], Vector3.zero);
        foreach (int i in indices) b.Encapsulate(vertices[i]);
        return b.center.y * 10f + Mathf.Abs(b.center.z);
    }
}

/// <summary>Owns the generated materials of one native wood-log display.</summary>
internal sealed class MaterialNativeWoodFinish : MonoBehaviour
{
    private Material[] owned;
    /// <summary>
    /// Own replaces the reference without destroying any materials held before.
    /// </summary>
    internal void Own(Material[] materials) => owned = materials;
    /// <summary>
    /// Destroys the materials when the display object is destroyed, taking over the ownership that
    /// Capture hands to this component.
    /// </summary>
    private void OnDestroy()
    {
        if (owned != null) foreach (Material material in owned)
            if (material) UnityEngine.Object.Destroy(material);
        owned = null;
    }
}
