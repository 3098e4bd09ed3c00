/*
 * Recreates the game's skull_pile model from 25 copies of its one skull mesh placed at fixed
 * spots. Positions and Rotations give each stage's local placement. Build takes the mesh and
 * materials from the prefab's high/model child and adds a tuned rotation and size per stage. It
 * optionally fits the set to the container body, then stretches positions by the barrel layout and
 * reports the lowest grounded point as floor. The steps after placement match the bone stack
 * builder, with Charredskull as the tuning and preset key.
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
    internal static class MaterialNativeSkullStack
    {
        /// <summary>
        /// Local offset for each stage, one per skull. y is 0 for the first thirteen entries and
        /// never decreases after that, ending with the single highest entry, so stage order builds
        /// the pile from the ground up.
        /// </summary>
        internal static readonly Vector3[] Positions =
        {
            new Vector3(-.12f,0,-.35f), new Vector3(-.076f,0,-.038f), new Vector3(-.399f,0,-.186f),
            new Vector3(.268f,0,.066f), new Vector3(.017f,0,.284f), new Vector3(.051f,0,.46f),
            new Vector3(-.455f,0,.166f), new Vector3(-.296f,0,.381f), new Vector3(.07176232f,0,-.48823544f),
            new Vector3(.39f,0,.387f), new Vector3(.16129744f,0,-.343261f), new Vector3(.594f,0,.104f),
            new Vector3(.427f,0,-.216f), new Vector3(-.171f,.175f,.119f), new Vector3(.434f,.26200104f,.029f),
            new Vector3(.144f,.26200104f,-.318f), new Vector3(.105f,.26200104f,.012f),
            new Vector3(-.33019042f,.26200104f,-.18756127f), new Vector3(-.25143743f,.26200104f,.21412155f),
            new Vector3(.17f,.26200104f,.26200002f), new Vector3(.167f,.49900055f,-.02f),
            new Vector3(-.011f,.49900055f,-.262f), new Vector3(-.231f,.49900055f,.022f),
            new Vector3(.012f,.49900055f,.17300001f), new Vector3(.05351484f,.696f,.0042905807f)
        };
        /// <summary>
        /// One rotation per entry of Positions, read at the same index, so both arrays must keep
        /// the same length. Their x and z parts are near zero, so each one mostly turns the skull
        /// about the vertical axis.
        /// </summary>
        internal static readonly Quaternion[] Rotations =
        {
            new Quaternion(2.1081535e-08f,.26379612f,-5.765461e-09f,.9645785f), new Quaternion(1.472189e-08f,.7391022f,-1.6153662e-08f,.67359334f),
            new Quaternion(2.09486e-08f,-.2851108f,6.231268e-09f,.9584946f), new Quaternion(2.1787221e-08f,.07914449f,-1.7297865e-09f,.9968631f),
            new Quaternion(-1.2104119e-08f,.83263814f,-1.8197964e-08f,-.5538175f), new Quaternion(-5.5976446e-10f,.999672f,-2.184861e-08f,-.025610166f),
            new Quaternion(1.6755493e-08f,-.6420771f,1.4033026e-08f,.7666401f), new Quaternion(1.9095808e-08f,.48642722f,-1.0631269e-08f,.8737211f),
            new Quaternion(7.607531e-09f,-.93746495f,2.0488967e-08f,.34807977f), new Quaternion(9.473477e-09f,.90117455f,-1.9695857e-08f,.4334563f),
            new Quaternion(5.322016e-09f,.9698994f,-2.1197895e-08f,.24350591f), new Quaternion(-2.8098688e-09f,.99170136f,-2.1674385e-08f,-.12856278f),
            new Quaternion(8.276698e-09f,.9255206f,-2.0227978e-08f,.3786975f), new Quaternion(1.1689524e-08f,-.8449483f,1.8466949e-08f,.53484803f),
            new Quaternion(3.0971317e-09f,-.98990864f,2.1635163e-08f,.14170726f), new Quaternion(1.1689524e-08f,-.8449483f,1.8466949e-08f,.53484803f),
            new Quaternion(1.1689524e-08f,-.8449483f,1.8466949e-08f,.53484803f), new Quaternion(2.1115074e-08f,-.25813457f,5.641691e-09f,.966109f),
            new Quaternion(2.0086578e-08f,.39413404f,-8.6141245e-09f,.919053f), new Quaternion(1.2131082e-08f,.8318149f,-1.817997e-08f,.5550532f),
            new Quaternion(1.5325877e-08f,-.7129355f,1.5581705e-08f,.70122963f), new Quaternion(1.5590466e-08f,-.700824f,1.5317008e-08f,.71333426f),
            new Quaternion(1.8405604e-08f,-.53926283f,1.1785967e-08f,.8421375f), new Quaternion(1.2131082e-08f,.8318149f,-1.817997e-08f,.5550532f),
            new Quaternion(9.549224e-09f,-.89950067f,1.9659256e-08f,.43691942f)
        };

        internal static bool Build(MaterialBarrelAppearanceState state, Transform parent, MaterialBarrelAppearance owner,
            out List<Transform> stages, out string warning, out float floor)
        {
            stages = new List<Transform>();
            warning = "";
            floor = float.PositiveInfinity;
            GameObject pile = PrefabManager.Instance.GetPrefab("skull_pile");
            Transform source = pile ? pile.transform.Find("high/model") : null;
            MeshFilter mesh = source ? source.GetComponent<MeshFilter>() : null;
            MeshRenderer renderer = source ? source.GetComponent<MeshRenderer>() : null;
            // Unlike the bone builder there is no geometry check: any mesh and renderer found are
            // used as they are.
            if (!mesh || !mesh.sharedMesh || !renderer)
            {
                warning = "Original skull display unavailable; stored items remain accessible.";
                // On this path floor is 0 and stages stays empty.
                floor = 0f;
                return false;
            }
            Transform root = MaterialTreasureDisplay.Node("DSM_OriginalSkulls", parent);
            for (int stage = 0; stage < Positions.Length; stage++)
            {
                // Stage names are not zero-padded here, so they run from DSM_SkullStage_0 to
                // DSM_SkullStage_24.
                Transform skull = MaterialTreasureDisplay.Node("DSM_SkullStage_" + stage, root);
                skull.localPosition = Positions[stage];
                AppearanceSnapshot snapshot = ModelTuning.From(state);
                // In the quaternion product Rotations[stage] is applied first and the tuned
                // rotation second, so tuning turns the stored pose in the parent's frame.
                skull.localRotation = ModelTuning.Rotation(snapshot, "Charredskull", stage, snapshot.ModelReverseChance) * Rotations[stage];
                // Example: when Size returns 1, a skull is drawn at 1.4 times its mesh size,
                // before ModelScale is applied below.
                skull.localScale = Vector3.one * 1.4f * ModelTuning.Size("Charredskull", stage, Positions.Length, snapshot.ModelScaleVariation);
                // Every stage draws the prefab's shared mesh; unlike the bone pieces, no new mesh
                // is created here.
                skull.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                skull.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                stages.Add(skull);
            }
            // The fit runs before the layout stretch, on the raw Positions values, and only when
            // the style is not Pile and the fit mode is automatic.
            if (state.Style != "Pile" && MaterialContainerVisualOptions.Automatic(state.FitMode))
                MaterialPileDisplay.FitGenericRecipe(root, stages, parent, MaterialPileDisplay.Presets("Charredskull").First(),
                    owner.ReferenceBodyBounds(state.Style), state.Style == "Barrel", 0.92f, false);
            foreach (Transform stage in stages)
            {
                Vector3 p = stage.localPosition;
                // x, y and z are scaled by width, height and depth, each times BarrelScale. For
                // example, BarrelScale 2 with LayoutWidth 0.5 leaves x unchanged.
                stage.localPosition = new Vector3(p.x * state.BarrelScale * state.LayoutWidth, p.y * state.BarrelScale * state.BarrelHeight, p.z * state.BarrelScale * state.LayoutDepth);
                stage.localScale *= state.ModelScale;
                // The lowest floor over all stages wins. Stages without a result do not count, and
                // 0 is used when none give one.
                if (MaterialGrounding.TryFloor(stage, parent, out float stageFloor)) floor = Mathf.Min(floor, stageFloor);
            }
            if (float.IsPositiveInfinity(floor)) floor = 0f;
            return true;
        }
    }
}
