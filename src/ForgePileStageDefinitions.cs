using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Builds pile fill stages that show an item's own model at the poses of a pile layout, in
    /// fill order, and measures item models at the size they are shown with Model Scale 1.0.
    /// </summary>
    internal static class ForgePileStageDefinitions
    {
        /// <summary>
        /// Native piles whose stage renderers are authored in fill order. Their hierarchy order is
        /// used as it is, instead of sorting the renderers by height.
        /// </summary>
        private static readonly HashSet<string> AuthoredRendererOrder =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "blackmarble_pile" };

        /// <summary>
        /// The authored grausten layout, in metres in the pile's own space, as rings filled from
        /// the bottom centre outwards: count, radius, height and first angle. 16 + 7 + 3 + 1 = 27.
        /// </summary>
        private static readonly float[,] GraustenRings =
        {
            { 1, 0f, .06f, 0f }, { 6, .2f, .06f, 0f }, { 9, .4f, .05f, 20f },
            { 1, 0f, .17f, 0f }, { 6, .2f, .16f, 30f },
            { 3, .1f, .27f, 90f },
            { 1, 0f, .36f, 0f }
        };
        internal const int GraustenStageCount = 27;

        internal static bool HasAuthoredRendererOrder(string pilePrefab) =>
            pilePrefab != null && AuthoredRendererOrder.Contains(pilePrefab);

        internal static bool IsGrausten(string pilePrefab) =>
            string.Equals(pilePrefab, "grausten_pile", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Size of an object's model along its own axes, in world units: the mesh parts measured
        /// in the object's space, times its world scale. The result does not depend on how a
        /// dropped item happens to lie.
        /// </summary>
        internal static bool TryMeasureModelInstanceWorldSize(GameObject instance, out Vector3 size)
        {
            size = Vector3.zero;
            MaterialFabricTemplate model = instance ? MaterialFabricTemplate.Capture(instance) : null;
            if (model == null) return false;
            Vector3 scale = instance.transform.lossyScale;
            size = Vector3.Scale(model.MeasureGeometry(Quaternion.identity).size,
                new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            return size.x > 0f || size.y > 0f || size.z > 0f;
        }

        /// <summary>
        /// The world size of an item prefab's model, which is also the size a stage shows it at
        /// with Model Scale 1.0.
        /// </summary>
        internal static bool TryGetNativeModelWorldSize(string prefabName, out Vector3 size)
        {
            size = Vector3.zero;
            GameObject prefab = string.IsNullOrEmpty(prefabName) ? null : PrefabManager.Instance.GetPrefab(prefabName);
            return prefab && TryMeasureModelInstanceWorldSize(prefab, out size);
        }

        /// <summary>
        /// One stage per template, in template order. Each stage sits at the template's pose in
        /// templateRoot space (at the centre of its meshes when it has any) and holds a copy of the
        /// item model at its native size, centred on the stage. A material, when given, replaces
        /// every slot of the copies. Fails when fewer than minimumStages (at least one) are built.
        /// </summary>
        internal static bool TryBuildModelStagesFromTemplates(GameObject item, Transform templateRoot,
            IList<Transform> templates, Transform root, Material material, int layer, string prefix,
            int minimumStages, out List<Transform> stages, out string summary)
        {
            stages = new List<Transform>();
            if (!templateRoot || !root || templates == null)
            {
                summary = "no layout templates";
                return false;
            }
            var poses = new List<KeyValuePair<Vector3, Quaternion>>();
            foreach (Transform template in templates)
            {
                if (!template) continue;
                Matrix4x4 toRoot = templateRoot.worldToLocalMatrix * template.localToWorldMatrix;
                Vector3 centre = TryMeshCentre(template, templateRoot, out Vector3 meshCentre)
                    ? meshCentre : toRoot.MultiplyPoint3x4(Vector3.zero);
                poses.Add(new KeyValuePair<Vector3, Quaternion>(centre, toRoot.rotation));
            }
            return Build(item, poses, root, material, layer, prefix, minimumStages,
                templateRoot.name + " templates", out stages, out summary);
        }

        /// <summary>
        /// Stages at the renderers of a native pile whose fill order is authored, see
        /// HasAuthoredRendererOrder.
        /// </summary>
        internal static bool TryBuildAuthoredModelStages(GameObject item, string pilePrefab, Transform root,
            Material material, int layer, string prefix, out List<Transform> stages, out string summary)
        {
            stages = new List<Transform>();
            GameObject pile = HasAuthoredRendererOrder(pilePrefab) ? PrefabManager.Instance.GetPrefab(pilePrefab) : null;
            if (!pile)
            {
                summary = pilePrefab + " authored layout unavailable";
                return false;
            }
            // The usual candidate filter drops lower LODs and duplicate positions; the authored
            // hierarchy order then replaces its height order.
            List<MeshRenderer> order = pile.GetComponentsInChildren<MeshRenderer>(true).ToList();
            List<Transform> templates = DynamicStorageMaterialsPlugin.GetNativePileCandidates(pile)
                .OrderBy(renderer => order.IndexOf(renderer)).Select(renderer => renderer.transform).ToList();
            if (templates.Count < 2)
            {
                summary = pilePrefab + " has " + templates.Count + " authored stage renderers; at least two are needed";
                return false;
            }
            return TryBuildModelStagesFromTemplates(item, pile.transform, templates, root, material, layer, prefix,
                templates.Count, out stages, out summary);
        }

        /// <summary>
        /// The authored 27-stage grausten layout; all 27 stages must build.
        /// </summary>
        internal static bool TryBuildGraustenModelStages(GameObject item, Transform root, Material material,
            int layer, string prefix, out List<Transform> stages, out string summary)
        {
            var poses = new List<KeyValuePair<Vector3, Quaternion>>();
            for (int ring = 0; ring < GraustenRings.GetLength(0); ring++)
                for (int slot = 0; slot < (int)GraustenRings[ring, 0]; slot++)
                {
                    float angle = (GraustenRings[ring, 3] + slot * 360f / GraustenRings[ring, 0]) * Mathf.Deg2Rad;
                    int index = poses.Count;
                    // Yaw steps by the golden angle and roll alternates -8, 0, +8 degrees, so
                    // neighbours never lie the same way.
                    poses.Add(new KeyValuePair<Vector3, Quaternion>(
                        new Vector3(Mathf.Cos(angle) * GraustenRings[ring, 1], GraustenRings[ring, 2], Mathf.Sin(angle) * GraustenRings[ring, 1]),
                        Quaternion.Euler(0f, index * 137.5f % 360f, (index % 3 - 1) * 8f)));
                }
            return Build(item, poses, root, material, layer, prefix, GraustenStageCount,
                "authored grausten layout", out stages, out summary);
        }

        private static bool Build(GameObject item, List<KeyValuePair<Vector3, Quaternion>> poses, Transform root,
            Material material, int layer, string prefix, int minimumStages, string source,
            out List<Transform> stages, out string summary)
        {
            stages = new List<Transform>();
            MaterialFabricTemplate model = item ? MaterialFabricTemplate.Capture(item) : null;
            if (model == null)
            {
                summary = (item ? item.name : "missing item") + " has no usable model mesh";
                return false;
            }
            int required = Mathf.Max(1, minimumStages);
            if (poses.Count < required)
            {
                summary = source + " gave " + poses.Count + " stage poses; at least " + required + " are needed";
                return false;
            }
            // The copy keeps the item's own root scale, so it matches the dropped item's size.
            Vector3 scale = item.transform.localScale;
            Vector3 centre = Vector3.Scale(scale, model.Bounds.center);
            foreach (KeyValuePair<Vector3, Quaternion> pose in poses)
            {
                var stage = new GameObject(prefix + stages.Count) { layer = layer };
                stage.transform.SetParent(root, false);
                stage.transform.localPosition = pose.Key;
                stage.transform.localRotation = pose.Value;
                var anchor = new GameObject("model") { layer = layer };
                anchor.transform.SetParent(stage.transform, false);
                anchor.transform.localScale = scale;
                anchor.transform.localPosition = -centre;
                model.Build(anchor.transform);
                if (material)
                    foreach (MeshRenderer renderer in anchor.GetComponentsInChildren<MeshRenderer>(true))
                        renderer.sharedMaterials = Enumerable.Repeat(material, Math.Max(1, renderer.sharedMaterials.Length)).ToArray();
                stages.Add(stage.transform);
            }
            summary = stages.Count + " stages from " + source + " with " + item.name + " model";
            return true;
        }

        /// <summary>
        /// Centre of the template's mesh bounds in root space; false when it has no mesh.
        /// </summary>
        private static bool TryMeshCentre(Transform template, Transform root, out Vector3 centre)
        {
            centre = Vector3.zero;
            bool any = false;
            Bounds bounds = default;
            foreach (MeshFilter filter in template.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh) continue;
                Bounds part = LegacyRenderTransforms.MapBounds(filter.sharedMesh.bounds,
                    root.worldToLocalMatrix * filter.transform.localToWorldMatrix);
                if (!any) { bounds = part; any = true; }
                else bounds.Encapsulate(part);
            }
            if (any) centre = bounds.center;
            return any;
        }
    }
}
