/*
 * Rebuilds the game's bone_stack model as separately placed pieces for the BoneFragments and
 * CharredBone displays. Applies decides whether the group and model qualify. Build takes the
 * prefab's single readable mesh and checks its size and that no triangle crosses a 66-vertex
 * block, then cuts it into 32 small meshes in the sequence set by Order. Each piece gets a tuned
 * rotation and size, and the set is optionally fitted to the container body. Positions are then
 * stretched by the barrel layout, and the lowest grounded point is reported as floor; on a false
 * return stages is empty and warning holds a message.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicStorageMaterials
{
    internal static class MaterialNativeBoneStack
    {
        /// <summary>
        /// Permutation of the 32 vertex blocks, with each of 0 to 31 appearing once. Entry k is the
        /// block that becomes stage k, so reordering it changes which piece appears at which fill
        /// stage. Its length is also the stage count passed to sizing.
        /// </summary>
        private static readonly int[] Order = { 2, 1, 0, 3, 10, 4, 6, 8, 14, 12, 13, 15, 18, 17, 16, 19, 22, 21, 20, 23, 27, 24, 25, 26, 31, 28, 29, 30, 9, 7, 5, 11 };

        internal static bool Applies(string group, string model)
        {
            // Both conditions must hold. For example, CharredBone with model Default is handled,
            // but BoneFragments with any other model name is not.
            return (group == "BoneFragments" || group == "CharredBone") && (model == "Stored item" || model == "Default");
        }

        internal static bool Build(string group, MaterialBarrelAppearanceState state, Transform parent, MaterialBarrelAppearance owner,
            out List<Transform> stages, out string warning, out float floor)
        {
            stages = new List<Transform>();
            warning = "";
            // Starts at infinity so that the first grounded stage sets it through Mathf.Min.
            floor = float.PositiveInfinity;
            GameObject boneStackPrefab = PrefabManager.Instance.GetPrefab("bone_stack");
            Transform modelTransform = boneStackPrefab ? boneStackPrefab.transform.Find("New/new") : null;
            MeshFilter source = modelTransform ? modelTransform.GetComponent<MeshFilter>() : null;
            MeshRenderer prototype = modelTransform ? modelTransform.GetComponent<MeshRenderer>() : null;
            Mesh sharedMesh = source ? source.sharedMesh : null;
            // The slicing below assumes 32 blocks of 66 vertices (32 × 66 = 2112) in one submesh
            // and needs CPU-readable data, so any other mesh is refused instead of being cut
            // wrongly.
            if (!sharedMesh || !prototype || !sharedMesh.isReadable || sharedMesh.vertexCount != 2112 || sharedMesh.subMeshCount != 1)
            {
                warning = "Native bone stack geometry unavailable; stored items remain accessible.";
                return false;
            }
            Vector3[] points = sharedMesh.vertices;
            int[] triangles = sharedMesh.triangles;
            // Each index is compared with the first index of its triangle: i / 3 * 3 rounds the
            // position down to the triangle start, and dividing by 66 gives the block. For indices
            // 140 and 70 the blocks are 2 and 1, so the mesh is rejected. This guarantees the
            // per-block filter below never keeps only part of a triangle.
            if (triangles.Length != 7872 || Enumerable.Any(Enumerable.Where(triangles, (index, i) => index / 66 != triangles[i / 3 * 3] / 66)))
            {
                warning = "Native bone stack topology changed; stored items remain accessible.";
                return false;
            }
            Material[] displayMaterials = prototype.sharedMaterials;
            // CharredBone keeps the bone geometry but takes the materials of the first child
            // renderer that has a material in its own item prefab. It falls back to the stack's
            // materials when no such renderer is found or ObjectDB is not ready.
            if (group == "CharredBone")
            {
                GameObject itemPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(group) : null;
                MeshRenderer renderer = itemPrefab ? itemPrefab.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r && r.sharedMaterial) : null;
                if (renderer) displayMaterials = renderer.sharedMaterials;
            }
            GameObject container = Node("DSM_OriginalBoneStack", parent);
            Vector3[] normals = sharedMesh.normals;
            Vector4[] tangents = sharedMesh.tangents;
            Vector2[] uv = sharedMesh.uv;
            Color[] colors = sharedMesh.colors;
            for (int stage = 0; stage < Order.Length; stage++)
            {
                // Example: stage 4 uses block 10, so it takes vertices 660 to 725.
                int start = Order[stage] * 66;
                Vector3[] segment = points.Skip(start).Take(66).ToArray();
                // The block's bounds center becomes the piece's pivot. Vertices are shifted by
                // minus the center and the node is placed at the center, so the piece sits where
                // it was in the source model but rotates and scales about itself.
                Bounds bounds = new Bounds(segment[0], Vector3.zero);
                foreach (Vector3 point in segment) bounds.Encapsulate(point);
                Mesh mesh = new Mesh { name = "DSM_NativeBone_" + stage };
                mesh.vertices = segment.Select(point => point - bounds.center).ToArray();
                // Optional channels are copied only when they hold one entry per source vertex;
                // otherwise the new mesh leaves them empty.
                if (normals.Length == points.Length) mesh.normals = normals.Skip(start).Take(66).ToArray();
                if (tangents.Length == points.Length) mesh.tangents = tangents.Skip(start).Take(66).ToArray();
                if (uv.Length == points.Length) mesh.uv = uv.Skip(start).Take(66).ToArray();
                if (colors.Length == points.Length) mesh.colors = colors.Skip(start).Take(66).ToArray();
                // Keeping only indices inside the block and subtracting start renumbers them to 0
                // to 65. Triangle order is preserved because Where walks the source list in order.
                mesh.triangles = triangles.Where(index => index >= start && index < start + 66).Select(index => index - start).ToArray();
                mesh.RecalculateBounds();
                Transform boneStage = Node("DSM_BoneStage_" + (stage + 1).ToString("00"), container.transform).transform;
                boneStage.gameObject.AddComponent<MaterialDisplayRollMesh>().Own(mesh);
                boneStage.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                boneStage.gameObject.AddComponent<MeshRenderer>().sharedMaterials = displayMaterials;
                boneStage.localPosition = bounds.center;
                // Rotation and size are looked up by group and stage index, so each stage can get
                // a different value from the same state.
                AppearanceSnapshot snapshot = ModelTuning.From(state);
                boneStage.localRotation = ModelTuning.Rotation(snapshot, group, stage, snapshot.ModelReverseChance);
                boneStage.localScale = Vector3.one * ModelTuning.Size(group, stage, Order.Length, snapshot.ModelScaleVariation);
                stages.Add(boneStage);
            }
            // The automatic fit runs only for non-Pile styles with an automatic fit mode and uses
            // the group's first preset. It works on the unscaled local positions; the layout
            // stretch and ModelScale below are applied after it.
            if (state.Style != "Pile" && MaterialContainerVisualOptions.Automatic(state.FitMode))
                MaterialPileDisplay.FitGenericRecipe(container.transform, stages, parent, MaterialPileDisplay.Presets(group).First(),
                    owner.ReferenceBodyBounds(state.Style), state.Style == "Barrel", 0.92f, false);
            foreach (Transform stage in stages)
            {
                Vector3 p = stage.localPosition;
                stage.localPosition = new Vector3(p.x * state.BarrelScale * state.LayoutWidth, p.y * state.BarrelScale * state.BarrelHeight, p.z * state.BarrelScale * state.LayoutDepth);
                stage.localScale *= state.ModelScale;
                // Stages whose floor cannot be found are skipped; if none succeed, floor falls
                // back to 0 below.
                if (MaterialGrounding.TryFloor(stage, parent, out float stageFloor)) floor = Mathf.Min(floor, stageFloor);
            }
            if (float.IsPositiveInfinity(floor)) floor = 0f;
            return true;
        }

        private static GameObject Node(string name, Transform parent)
        {
            // The node takes the parent's layer, and SetParent with false keeps its local values,
            // so positions set later are relative to the parent.
            GameObject node = new GameObject(name) { layer = parent.gameObject.layer };
            node.transform.SetParent(parent, false);
            return node;
        }
    }
}
