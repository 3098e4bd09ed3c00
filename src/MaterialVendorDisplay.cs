/*
 * Places one posed model for each visible vendor item under a new DSM_VendorContents node on the
 * container. Each item's prefab is captured into a template. The template is scaled so its largest
 * rotated dimension is 0.21 before the size factor is applied. It is then rotated by the tuning
 * rotation combined with the curated pose and centered on its own origin node, which takes the
 * curated position. The origin nodes are then fitted to the body for non-Pile automatic styles,
 * stretched by the state's scale factors, measured for a floor and bound to curated pile support.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>Builds the vendor item models on a container, posed from the curated vendor layout.</summary>
    internal static class MaterialVendorDisplay
    {
        /// <summary>
        /// Returns false with floor 0 when no model could be built. Otherwise it returns true, with
        /// stages holding one origin per built model and floor set to the lowest local floor found,
        /// or 0 when none is found. warning stays empty unless a template capture failed.
        /// </summary>
        internal static bool Build(MaterialBarrelAppearanceState state, Transform parent,
            MaterialBarrelAppearance owner, out List<Transform> stages, out string warning,
            out float floor)
        {
            stages = new List<Transform>();
            warning = "";
            floor = float.PositiveInfinity;
            Transform source = MaterialTreasureDisplay.Node("DSM_VendorContents", parent);
            string[] vendorItems = MaterialExpansionCatalog.VendorItems;
            for (int i = 0; i < vendorItems.Length; i++)
            {
                if (!MaterialDisplayScope.VendorVisible(vendorItems[i])) continue;
                // A prefab is looked up only for ids in MaterialTrialCatalog.Validated, and only
                // while ObjectDB.instance exists. Otherwise null is passed, Capture returns null,
                // and the item lands in the warning branch.
                MaterialFabricTemplate template = MaterialTreasureDisplay.Capture(
                    MaterialTrialCatalog.Validated.Contains(vendorItems[i]) && ObjectDB.instance
                        ? ObjectDB.instance.GetItemPrefab(vendorItems[i]) : null, owner, source);
                if (template == null) { warning = "Some vendor models unavailable; stored items remain accessible."; continue; }
                Transform origin = MaterialTreasureDisplay.Node("DSM_Vendor_" + vendorItems[i], source);
                AppearanceSnapshot tuning = ModelTuning.From(state);
                Quaternion orientation = ModelTuning.Rotation(tuning, vendorItems[i], i, tuning.ModelReverseChance);
                Bounds original = template.Measure(orientation);
                // The 0.001 floor keeps the division below finite for degenerate bounds. Example:
                // rotated bounds of 0.7 × 0.3 × 0.2 give 0.21 / 0.7 = 0.3 before the size factor.
                float dimension = Mathf.Max(new[] { 0.001f, original.size.x, original.size.y, original.size.z });
                float scale = 0.21f / dimension * ModelTuning.Size(vendorItems[i], i, vendorItems.Length, tuning.ModelScaleVariation);
                MaterialCuratedPose pose = MaterialCuratedPileLayout.Get("Vendor Items", vendorItems[i], 0);
                // The scale above was measured before this pose is multiplied in, so the curated
                // pose does not change the size normalization.
                orientation *= new Quaternion(pose.QX, pose.QY, pose.QZ, pose.QW);
                origin.localPosition = new Vector3(pose.X, pose.Y, pose.Z);
                Transform model = MaterialTreasureDisplay.Node("DSM_VendorModel", origin);
                model.localRotation = orientation;
                model.localScale = Vector3.one * scale;
                // Offsets the model so the scaled, rotated template bounds center lands on the
                // origin node, making the pose position the visual center.
                model.localPosition = -(orientation * (template.Bounds.center * scale));
                template.Build(model);
                stages.Add(origin);
            }
            if (stages.Count == 0) { floor = 0f; return false; }
            // Automatic fitting runs only for non-Pile styles, using the first Vendor Items preset
            // and the reference body bounds for the current style.
            if (state.Style != "Pile" && MaterialContainerVisualOptions.Automatic(state.FitMode))
                MaterialPileDisplay.FitGenericRecipe(source, stages, parent,
                    MaterialPileDisplay.Presets("Vendor Items").First(),
                    owner.ReferenceBodyBounds(state.Style),
                    state.Style == "Barrel", 0.92f, false);
            // Runs after fitting. Fitted positions are stretched per axis by BarrelScale times the
            // width, height or depth factor, and each origin's scale is multiplied by ModelScale.
            foreach (Transform stage in stages)
            {
                Vector3 p = stage.localPosition;
                stage.localPosition = new Vector3(p.x * state.BarrelScale * state.LayoutWidth,
                    p.y * state.BarrelScale * state.BarrelHeight,
                    p.z * state.BarrelScale * state.LayoutDepth);
                stage.localScale *= state.ModelScale;
            }
            // Floors are measured only after every position and scale is final.
            foreach (Transform stage in stages)
            {
                float local;
                if (MaterialGrounding.TryFloor(stage, parent, out local)) floor = Mathf.Min(floor, local);
            }
            MaterialCuratedPileSupport.Bind(source, "Vendor Items", stages);
            if (float.IsPositiveInfinity(floor)) floor = 0f;
            return true;
        }
    }
}
