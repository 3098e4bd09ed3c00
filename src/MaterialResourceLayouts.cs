/*
 * Builds the on-screen pile or stack for a stored resource: one "stage" transform per display slot
 * under the holder, each with a rotated, scaled copy of a captured model template. It resolves the
 * layout, captures a template (the native log capture for some log styles, otherwise the fabric
 * template) and picks a base rotation and a uniform scale from the template's bounds. It then
 * walks every slot index, places a stage at the slot and offsets the model so its rotated bounds
 * rest on the slot height. Indexes owned by other members become null entries, so the list stays
 * aligned with the full count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMaterials;

internal static class MaterialResourceLayouts
{
    /// <summary>
    /// On return, stages holds exactly count entries when true, with null for indexes assigned to a
    /// different memberIndex out of members; on false it is empty and diagnostic explains why.
    /// </summary>
    internal static bool Build(GameObject model, Transform holder, AppearanceSnapshot tuning, string layout, string style, out List<Transform> stages, out string diagnostic, int memberIndex = 0, int members = 1)
    {
        stages = new List<Transform>();
        diagnostic = "";
        // Resolve may change the layout based on the model name, and every later layout comparison
        // uses the resolved value.
        layout = MaterialResourceLayoutMath.Resolve(layout, model.name);
        var branch = layout == "Frozen branch pile";
        var logLayout = layout == "Ordered log stack";
        var boneLayout = layout == "Ordered bone stack";
        var nativePath = logLayout && MaterialLogLayoutMath.NativeRoundLog(model.name, style);
        var template = nativePath
            ? MaterialNativeWoodLog.Capture(holder, out diagnostic, model.name == "Wood" ? null : model)
            : MaterialFabricTemplate.Capture(model);
        if (template == null)
        {
            // A message already set by the native capture is kept; the generic text is used only
            // when none was given.
            if (string.IsNullOrEmpty(diagnostic)) diagnostic = "Native resource display mesh unavailable; stored items remain accessible.";
            return false;
        }
        var sidewaysBark = logLayout && MaterialLogLayoutMath.SidewaysBark(model.name, style);
        // Sideways bark inserts an extra node turned 90 degrees about X, so every stage below
        // rotates with it; its slots and counts then use the "Pile" style.
        if (sidewaysBark)
        {
            holder = Node("DSM_SidewaysBarkPacket", holder).transform;
            holder.localRotation = Quaternion.Euler(90f, 0f, 0f);
        }
        var logStyle = sidewaysBark ? "Pile" : style;
        var count = logLayout
            ? MaterialLogLayoutMath.Count(model.name, logStyle, tuning.WoodBottomLogs, tuning.WoodRows, DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs)
            : MaterialResourceLayoutMath.Count(layout, style);
        var rotation = Quaternion.identity;
        // The template's longest bounds axis is turned onto the log axis, with ties preferring x,
        // then y. Example: size (0.2, 1.5, 0.3) gives up, rotated onto forward, or onto up for
        // upright log styles.
        if (logLayout || boneLayout)
        {
            var source = template.Bounds.size;
            var sourceAxis = source.x >= source.y && source.x >= source.z ? Vector3.right : source.y >= source.z ? Vector3.up : Vector3.forward;
            var logAxis = logLayout && MaterialLogLayoutMath.UprightLogs(logStyle) ? Vector3.up : Vector3.forward;
            rotation = Quaternion.FromToRotation(sourceAxis, logAxis);
        }
        // Branches lie flat first, then roll by the style's side angle around whichever horizontal
        // axis is longer once flat.
        if (branch)
        {
            rotation = template.FlatRotation;
            var flat = template.Measure(rotation);
            var lengthAxis = flat.size.x >= flat.size.z ? Vector3.right : Vector3.forward;
            rotation = Quaternion.AngleAxis(MaterialResourceLayoutMath.BranchSideAngle(style), lengthAxis) * rotation;
        }
        else if (layout == "Coin layers" || layout == "Mixed seed stack") rotation = template.FlatRotation;
        var bounds = template.Measure(rotation);
        // The 0.001 floor keeps the scale division finite for a degenerate, zero-size template.
        var longestSide = Mathf.Max(0.001f, bounds.size.x, bounds.size.y, bounds.size.z);
        // Target longest side in local units; scale = length / longestSide. Example: "Coin layers"
        // with a longest side of 0.6 gives 0.18 / 0.6 = 0.3.
        var length = branch ? MaterialResourceLayoutMath.BranchLength(style)
            : boneLayout ? style == "Pile" ? 0.43f : 0.32f
            : layout == "Coin layers" ? 0.18f
            : layout == "Mixed seed stack" ? 0.30f
            : layout == "Mixed summoning stack" ? model.name == "DragonEgg" ? 0.38f : 0.29f
            : layout == "Mixed reward stack" ? 0.28f : 0.30f;
        // Barrel style shrinks non-log, non-branch items, for example 0.30 to 0.234.
        if (!logLayout && !branch && style == "Barrel") length *= 0.78f;
        var scale = logLayout ? MaterialLogLayoutMath.Unit(style, longestSide) : length / longestSide;
        var scaledWidth = bounds.size.x * scale;
        var scaledHeight = bounds.size.y * scale;
        var scaledDepth = bounds.size.z * scale;
        var logsAcross = logLayout ? MaterialLogLayoutMath.Across(model.name, tuning.WoodBottomLogs, DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs) : 0;
        var nativeFinewood = logLayout && style == "Pile" && model.name == "FineWood"
            ? MaterialNativeFinewoodPose.Capture(model)
            : null;
        for (var index = 0; index < count; index++)
        {
            // When members is greater than 1, each member builds only the indexes Member assigns
            // to it; the null keeps later indexes in their positions.
            if (MaterialComponentsDisplay.Member(index, count, members) != memberIndex) { stages.Add(null); continue; }
            var slot = logLayout
                ? MaterialLogLayoutMath.Slot(
                    model.name,
                    logStyle,
                    index,
                    scaledWidth,
                    scaledHeight,
                    scaledDepth,
                    tuning.WoodBottomLogs,
                    tuning.WoodRows,
                    DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs)
                : MaterialResourceLayoutMath.Slot(layout, style, index);
            var stage = Node("DSM_ResourceStage_" + (index + 1).ToString("00"), holder);
            // variation folds the base scale and the per-index size jitter into one factor, used
            // for the model scale and for the lift.
            var variation = scale * ModelTuning.Size(model.name, index, count, tuning.ModelScaleVariation);
            // FineWood piles get no random reversal here; their flip comes from faceFlip added to
            // the roll angle instead.
            var reverseChance = logLayout && style == "Pile" && model.name == "FineWood" ? 0f : tuning.ModelReverseChance;
            var faceFlip = logLayout
                ? MaterialLogLayoutMath.FinewoodFaceFlip(model.name, style, index, tuning.ModelReverseChance)
                : 0f;
            // Quaternions apply right to left: the base rotation first, then the slot yaw, then
            // the tuning rotation.
            var itemRotation = ModelTuning.Rotation(tuning, model.name, index, reverseChance) * Quaternion.Euler(0f, slot.Yaw, 0f) * rotation;
            if (layout == "Mixed seed stack")
            {
                itemRotation = ModelTuning.Rotation(tuning, model.name, index, reverseChance)
                    * Quaternion.Euler(
                        MaterialFabricStackMath.Signed(model.name, index, 84) * 12f,
                        slot.Yaw,
                        MaterialFabricStackMath.Signed(model.name, index, 85) * 10f)
                    * rotation;
            }
            // After the base rotation, the log length lies along forward, so rolling about forward
            // turns each log about its own length. The stagger slides the log along its yawed
            // length, changing only X and Z.
            if (logLayout && logStyle == "Pile")
            {
                var rollAngle = MaterialLogLayoutMath.Twist(model.name, index, tuning.WoodTwist);
                if (model.name == "FineWood")
                    rollAngle += MaterialLogLayoutMath.FinewoodRoll(index) + faceFlip;
                itemRotation = ModelTuning.Rotation(tuning, model.name, index, reverseChance)
                    * Quaternion.Euler(0f, slot.Yaw, 0f)
                    * Quaternion.AngleAxis(rollAngle, Vector3.forward)
                    * rotation;
                var travel = Quaternion.Euler(0f, slot.Yaw, 0f)
                    * new Vector3(
                        0f,
                        0f,
                        MaterialLogLayoutMath.Stagger(model.name, index, tuning.WoodStagger, scaledDepth));
                slot = new ResourceSlot(
                    slot.X + travel.x,
                    slot.Y,
                    slot.Z + travel.z,
                    slot.Yaw);
            }
            // Natural container styles replace the rotation built so far with per-axis angles (0,
            // 1, 2) and jitter X and Z by shifts scaled to the item's size.
            if (logLayout && MaterialLogLayoutMath.NaturalContainer(model.name, style))
            {
                itemRotation = ModelTuning.Rotation(tuning, model.name, index, reverseChance)
                    * Quaternion.Euler(
                        MaterialLogLayoutMath.ContainerAngle(model.name, style, index, 0),
                        slot.Yaw + MaterialLogLayoutMath.ContainerAngle(model.name, style, index, 1),
                        MaterialLogLayoutMath.ContainerAngle(model.name, style, index, 2))
                    * rotation;
                slot = new ResourceSlot(
                    slot.X + MaterialLogLayoutMath.ContainerShift(model.name, style, index, 0, scaledWidth),
                    slot.Y,
                    slot.Z + MaterialLogLayoutMath.ContainerShift(model.name, style, index, 1, scaledDepth),
                    slot.Yaw);
            }
            if (logLayout && MaterialLogLayoutMath.NaturalHeight(model.name, style))
                slot = new ResourceSlot(
                    slot.X,
                    slot.Y - MaterialLogLayoutMath.ContainerSink(model.name, style, index, scaledHeight),
                    slot.Z,
                    slot.Yaw);
            // For logs, branches and seeds, the lift is the distance from the rotated bounds
            // centre down to the lowest geometry point. Other layouts assume a centred box and
            // lift by half its measured height.
            var settled = logLayout || branch || layout == "Mixed seed stack" ? template.MeasureGeometry(itemRotation) : template.Measure(itemRotation);
            var liftFromCentre = logLayout || branch || layout == "Mixed seed stack"
                ? (itemRotation * template.Bounds.center).y - settled.min.y
                : settled.size.y * 0.5f;
            stage.transform.localPosition = new Vector3(slot.X, slot.Y + liftFromCentre * variation, slot.Z);
            var modelNode = Node("DSM_ResourceModel", stage.transform);
            modelNode.transform.localRotation = itemRotation;
            modelNode.transform.localScale = Vector3.one * variation;
            // Offsetting the model by its rotated, scaled bounds centre puts that centre at the
            // stage origin, so the earlier lift sets the model's bottom on slot.Y. Example: centre
            // (0, 0.1, 0), variation 2 and no rotation put the model at y = -0.2.
            modelNode.transform.localPosition = -(itemRotation * (template.Bounds.center * variation));
            // A captured FineWood pose replaces the shared template for this item: its own
            // template, scale, rotation and position overwrite the stage values set above.
            if (nativeFinewood != null)
            {
                // Groups hold logsAcross logs each, in sets of four sides. With logsAcross 8 and index
                // 13: group 1, across 1, side 1. logsAcross must be non-zero here.
                var group = index / logsAcross;
                var across = index % logsAcross / 4;
                var side = index % 4;
                var pose = nativeFinewood[MaterialLogLayoutMath.NativePoseIndex(group, side)];
                var nativeScale = pose.Scale
                    * ModelTuning.Size(model.name, index, count, tuning.ModelScaleVariation);
                var nativeBounds = pose.Template.Bounds.size;
                var nativeAxis = nativeBounds.x >= nativeBounds.y && nativeBounds.x >= nativeBounds.z
                    ? Vector3.right : nativeBounds.y >= nativeBounds.z ? Vector3.up : Vector3.forward;
                var nativeLength = Mathf.Max(nativeBounds.x, nativeBounds.y, nativeBounds.z) * pose.Scale;
                // The twist here turns about the pose template's longest axis rather than forward,
                // because pose templates are not put through the base rotation.
                var nativeRotation = ModelTuning.Rotation(tuning, model.name, index, reverseChance)
                    * pose.Rotation
                    * Quaternion.AngleAxis(
                        MaterialLogLayoutMath.Twist(model.name, index, tuning.WoodTwist) + faceFlip,
                        nativeAxis);
                var travel = pose.Rotation * (nativeAxis * MaterialLogLayoutMath.Stagger(
                    model.name, index, tuning.WoodStagger, nativeLength));
                var sectionAlong = MaterialLogLayoutMath.SectionOffset(
                    across,
                    MaterialLogLayoutMath.Sections(model.name, logsAcross),
                    pose.SectionWidth);
                // Each further group is raised by the pose's two-row rise times the extra pairs
                // reported for that group.
                var rowStep = MaterialLogLayoutMath.NativeExtraPairs(group) * pose.TwoRowRise;
                var centre = MaterialLogLayoutMath.JoinedAcross(
                    pose.Centre.x,
                    pose.RowMinX,
                    pose.RowMaxX,
                    pose.SectionWidth,
                    MaterialLogLayoutMath.Sections(model.name, logsAcross))
                    + sectionAlong;
                stage.transform.localPosition = new Vector3(
                    centre,
                    pose.Centre.y + rowStep,
                    pose.Centre.z)
                    + travel;
                modelNode.transform.localRotation = nativeRotation;
                modelNode.transform.localScale = Vector3.one * nativeScale;
                modelNode.transform.localPosition = -(nativeRotation * (pose.Template.Bounds.center * nativeScale));
                pose.Template.Build(modelNode.transform);
            }
            else template.Build(modelNode.transform);
            stages.Add(stage.transform);
        }
        return true;
    }

    /// <summary>
    /// The node takes its parent's layer, and SetParent with false keeps an identity local
    /// transform under the parent.
    /// </summary>
    private static GameObject Node(string name, Transform parent)
    {
        var node = new GameObject(name) { layer = parent.gameObject.layer };
        node.transform.SetParent(parent, false);
        return node;
    }
}
