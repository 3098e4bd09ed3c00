/*
 * Drives how one material storage piece looks. It reads tuning values from the piece's ZDO, or
 * from an in-memory preview, and rebuilds a hierarchy of pile stages under the piece. Each refresh
 * then switches on as many stages as the inventory's fullness calls for. Save writes the values,
 * mostly clamped to the ranges Read applies, and stamps a version so Read stops using defaults; it
 * then queues a refresh. Update polls Refresh every quarter second, and Refresh calls Rebuild only
 * when a fingerprint of group and state changes, retrying a failed build after one second. Setup
 * must run first, since Refresh does nothing until shell is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Synchronized pile appearance for one assigned material.
    /// </summary>
    public sealed class MaterialBarrelAppearance : MonoBehaviour
    {
        /// <summary>
        /// Prefix for the ZDO keys this component reads and writes. Save spells several keys out in
        /// full with the same prefix, so renaming the prefix means changing both forms.
        /// </summary>
        private const string Key = "DSM.Appearance.";
        /// <summary>
        /// The piece's own body, recorded by Setup. Refresh returns at once while it is unset.
        /// BodyBounds and EnsureStyleBodies read its MeshFilter mesh, so that mesh must exist.
        /// </summary>
        [SerializeField] private Transform shell = null!;
        /// <summary>
        /// Body transform captured by Setup, with the position already recentred in XZ. Refresh
        /// rebuilds shell's transform from these values every time, so tuning never compounds.
        /// ReferenceBodyBounds uses them as the untuned body.
        /// </summary>
        [SerializeField] private Vector3 baseScale;
        [SerializeField] private Vector3 basePosition;
        [SerializeField] private Quaternion baseRotation;
        /// <summary>
        /// Applied by Rebuild for Barrel and Crate styles. It is restored at the start of every
        /// Rebuild and in OnDestroy, so the previous build's masking does not carry over.
        /// </summary>
        private readonly RenderOnlyContainerMask containerMask = new RenderOnlyContainerMask();
        private readonly MaterialSpecialItemPreview itemPreview = new MaterialSpecialItemPreview();
        /// <summary>
        /// crate is the alternate body, created by EnsureStyleBodies. emptyMarker shows only for
        /// Pile style with no stage visible. displayRoot parents every pile stage and is replaced
        /// on each Rebuild. fillSurface is active only while a stage is visible.
        /// </summary>
        private GameObject? crate, emptyMarker, displayRoot, fillSurface;
        /// <summary>
        /// The crate's transform as built, so that Refresh reapplies tuning from a fixed origin
        /// instead of from the last tuned values.
        /// </summary>
        private Vector3 crateBaseScale, crateBasePosition;
        private Quaternion crateBaseRotation;
        /// <summary>
        /// When true and a group is set, Refresh treats the storage as 100 percent full, so all
        /// stages the fill rules allow are shown.
        /// </summary>
        private bool fullPreview;
        private MaterialCuratedPileSupport? curatedSupport;
        /// <summary>
        /// Built once by GetBoardMesh and shared by every instance. It is never added to
        /// ownedDisplayMeshes, so neither Rebuild nor OnDestroy destroys it.
        /// </summary>
        private static Mesh? boardMesh;
        /// <summary>
        /// Latest display problem text. Rebuild resets it to empty and later steps overwrite it, so
        /// only the most recent message remains. It is shown in the technical hover and passed to
        /// MaterialIssueDiagnostics.
        /// </summary>
        internal string VisualWarning { get; private set; } = "";
        /// <summary>
        /// Materials created for this display only; Rebuild and OnDestroy destroy each one.
        /// Anything taken from a prefab or otherwise shared must not be added here.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// Meshes created for this display, such as baked skinned meshes and fill surface meshes,
        /// which Rebuild and OnDestroy destroy.
        /// </summary>
        private readonly List<Mesh> ownedDisplayMeshes = new List<Mesh>();
        /// <summary>
        /// Pile stages in the order MaterialPileDisplay.Build returned them. Index i is stage i for
        /// the fill sequence and for the mesh debug keys.
        /// </summary>
        private readonly List<GameObject> piles = new List<GameObject>();
        /// <summary>
        /// State that replaces Read while the editor previews. Save and ClearPreview set it back to
        /// null.
        /// </summary>
        private MaterialBarrelAppearanceState? preview;
        /// <summary>
        /// identity is the fingerprint of the last successful build, and attemptedIdentity the last
        /// one tried, whether or not it succeeded. loggedFailure stops the same group and warning
        /// from being logged on every retry.
        /// </summary>
        private string? placementPreviewGroup, identity, attemptedIdentity, loggedFailure;
        /// <summary>
        /// Item shown by a placement preview; only the Vendor Items branch of Refresh reads it.
        /// </summary>
        private ItemDrop.ItemData? placementPreviewItem;
        /// <summary>
        /// Save and RefreshEffects request a refresh through this queue. Update refreshes only once
        /// TryTake accepts the request.
        /// </summary>
        private readonly AppearanceRefreshQueue editorRefresh = new AppearanceRefreshQueue();
        /// <summary>
        /// Unscaled times. nextBuildRetry gates another attempt at a fingerprint that already
        /// failed; nextRefresh gates the quarter-second poll.
        /// </summary>
        private float nextBuildRetry, nextRefresh;
        /// <summary>
        /// debugVisible of -1 means the stage count is not overridden. debugSelected indexes piles.
        /// debugOn and debugOff hold stage indices forced shown or hidden; HandleDebugKeys never
        /// leaves an index in both.
        /// </summary>
        private int debugVisible = -1, debugSelected;
        private readonly HashSet<int> debugOn = new HashSet<int>(), debugOff = new HashSet<int>();

        // Tuning/debug output. These strings describe the synchronized state,
        // rendered meshes and component source so testers can compare behaviour.
        internal string DebugHoverText(bool appearance, bool mesh, bool technical)
        {
            // Storage is looked up on every call; when it is absent, the group is empty.
            MaterialBarrelStorage? storage = GetComponent<MaterialBarrelStorage>();
            string group = storage != null ? storage.Assignment : "";
            // Shows the state as live tuning renders it, which can differ from what Read finds in
            // the ZDO.
            MaterialBarrelAppearanceState state = MaterialLiveTuning.Effective(group, Read());
            var sb = new System.Text.StringBuilder();
            if (MaterialLiveTuning.Enabled)
            {
                sb.Append("\n<color=#8AD7FF>LIVE CONFIG TUNING | " + MaterialTrialCatalog.Name(group) + " | saved appearance retained</color>");
            }

            if (appearance)
            {
                sb.Append("\n<color=#8AD7FF>PILE APPEARANCE | " + state.Style + " | " + state.Layout + " | " + MaterialItemNames.Caption(state.Model) + "\n" +
                    "Layout " + state.BarrelScale.ToString("0.00") + " / " + state.BarrelHeight.ToString("0.00") + " | Model " + state.ModelScale.ToString("0.00") +
                    " | " + state.Fullness + "</color>");
            }

            if (mesh)
            {
                // The first figure counts stages whose own active flag is set. The DISPLAY line
                // below uses activeInHierarchy, which is also false when a parent is inactive.
                sb.Append("\n<color=#8AD7FF>MESH DEBUG | " + piles.Count(p => p && p.activeSelf) + " / " + piles.Count +
                    " stages | selected " + (debugSelected + 1) + "\n" +
                    "[ / ] fill sequence | arrows select/show/hide layer | Right Ctrl reset</color>");
            }

            if (technical)
            {
                ZNetView? view = GetComponent<ZNetView>();
                // The version reads 0 when there is no valid view, so unsaved or detached pieces
                // show v0.
                sb.Append("\n<color=#8AD7FF>TECHNICAL DEBUG | " + MaterialTrialCatalog.Name(group) + " | ID " + group + "\n" +
                    "Owner " + (view != null && view.IsValid() && view.IsOwner()) + " | inventory observed " + (storage != null && storage.CompletedObservation) +
                    " | saved appearance v" + (view != null && view.IsValid() ? view.GetZDO()?.GetInt("DSM.Appearance.Version", 0) : 0) + "</color>");
                // Counts mesh filters with a mesh under the display root, including those on
                // inactive stages.
                int meshes = displayRoot != null ? displayRoot.GetComponentsInChildren<MeshFilter>(true).Count(f => f.sharedMesh) : 0;
                sb.Append("\n<color=#8AD7FF>DISPLAY | " + piles.Count(p => p && p.activeInHierarchy) + " / " + piles.Count + " active stages | " + meshes + " meshes</color>");
                // TryBoundsIn includes inactive objects, so this size covers every stage that was
                // built, shown or hidden.
                if (displayRoot && TryBoundsIn(displayRoot.transform, transform, out Bounds bounds))
                {
                    sb.Append("\n<color=#8AD7FF>Piece-local display centre " + bounds.center + " | size " + bounds.size + "</color>");
                }
                if (VisualWarning.Length > 0) sb.Append("\n<color=#FFAA55>" + VisualWarning + "</color>");
            }
            return sb.ToString();
        }
        internal void HandleDebugKeys()
        {
            // With no stages, no keys are read and no refresh happens.
            if (piles.Count == 0) return;
            // Right Ctrl drops every override, returning to the stage count driven by fill.
            if (Input.GetKeyDown(KeyCode.RightControl)) { debugVisible = -1; debugOn.Clear(); debugOff.Clear(); }
            int step = Input.GetKeyDown(KeyCode.RightBracket) ? 1 : Input.GetKeyDown(KeyCode.LeftBracket) ? -1 : 0;
            // The first bracket press starts from the number of stages currently active. Example:
            // 8 stages with 3 active, pressing ] gives 4. [ at 0 stays at 0, and ] at 8 stays at
            // 8.
            if (step != 0) debugVisible = Mathf.Clamp((debugVisible < 0 ? piles.Count(p => p && p.activeSelf) : debugVisible) + step, 0, piles.Count);
            // Selection stays within 0 to piles.Count - 1.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) debugSelected = Mathf.Max(0, debugSelected - 1);
            if (Input.GetKeyDown(KeyCode.RightArrow)) debugSelected = Mathf.Min(piles.Count - 1, debugSelected + 1);
            // Up forces the selected stage on and down forces it off; each also removes the
            // opposite entry.
            if (Input.GetKeyDown(KeyCode.UpArrow)) { debugOn.Add(debugSelected); debugOff.Remove(debugSelected); }
            if (Input.GetKeyDown(KeyCode.DownArrow)) { debugOff.Add(debugSelected); debugOn.Remove(debugSelected); }
            // Runs on every call, not only after a key press, so overrides show at once.
            Refresh();
        }

        /// <summary>
        /// Records the body the display is built around and recentres it in XZ. It must be called
        /// before Refresh can do anything, and before BodyBounds runs.
        /// </summary>
        internal void Setup(Transform body)
        {
            shell = body;
            baseScale = body.localScale;
            basePosition = body.localPosition;
            baseRotation = body.localRotation;
            // Bounds of the body mesh after the body's own transform, in piece space. Their centre
            // goes to CenterXZ so the stored base position is aligned from the mesh rather than
            // from the pivot.
            Bounds bounds = BodyBounds(basePosition, baseRotation, baseScale);
            basePosition = MaterialVisualAlignment.CenterXZ(basePosition, bounds.center);
            body.localPosition = basePosition;
        }

        /// <summary>
        /// Builds the effective saved state: defaults when nothing has been saved, otherwise the
        /// stored keys, clamped. A generic profile is swapped in when the saved group no longer
        /// matches the assignment.
        /// </summary>
        internal MaterialBarrelAppearanceState Read()
        {
            ZNetView view = GetComponent<ZNetView>();
            // The bool cast uses Unity's object check, so a missing or destroyed view yields no
            // ZDO.
            ZDO? zdo = (bool)view && view.IsValid() ? view.GetZDO() : null;
            MaterialBarrelStorage storage = GetComponent<MaterialBarrelStorage>();
            AppearanceSnapshot d = MaterialPileDisplay.Defaults(storage != null ? storage.Assignment : "");
            // NaN marks a percentage that was never stored. The stored-state Fullness default
            // below uses it: a stored 62.5 becomes the text "62.5%", while NaN falls back to the
            // default text.
            float fullness = zdo == null ? float.NaN : zdo.GetFloat(Key + "BarrelLooksFullAt", float.NaN);
            // No ZDO, or a ZDO that Save never stamped with a version, gives defaults. The style
            // then comes from the stored StorageStyle when a ZDO exists, or from the ghost's
            // preferred style for a piece not yet placed.
            if (zdo == null || zdo.GetInt(Key + "Version", 0) == 0)
            {
                MaterialBarrelAppearanceState placeholder = new MaterialBarrelAppearanceState
                {
                    Style = NormalizeStyle(zdo != null ? zdo.GetString(Key + "StorageStyle", "Barrel") : MaterialPreferredStyle.GhostStyle(gameObject)),
                    Preset = d.Preset, Layout = d.Shape, Model = d.Model, Material = d.Material, Finish = d.Finish,
                    BarrelScale = d.LayoutScale, BarrelHeight = d.LayoutHeight, ModelScale = d.ModelScale, TopOffset = 0f,
                    Fullness = d.LooksFullAt, LayoutWidth = d.LayoutWidth, LayoutDepth = d.LayoutDepth,
                    ModelPitch = d.ModelPitch, ModelYaw = d.ModelYaw, ModelRoll = d.ModelRoll,
                    ModelScaleVariation = d.ModelScaleVariation, ModelReverseChance = d.ModelReverseChance,
                    StrapOuterRotation = d.StrapOuterRotation, WoodBottomLogs = d.WoodBottomLogs,
                    WoodRows = d.WoodRows, WoodTwist = d.WoodTwist, WoodStagger = d.WoodStagger
                };
                // Before it is returned, the placeholder is adjusted by the container
                // configuration captured for this group and style.
                MaterialContainerConfiguration.Capture(storage != null ? storage.Assignment : "", placeholder.Style).Apply(placeholder);
                return placeholder;
            }
            // Each number is clamped on read. Layout scale and height, height offset, model scale,
            // top offset and looks-full are stored by Save without clamping, so these clamps are
            // the only bound on them.
            var read = new MaterialBarrelAppearanceState
            {
                BarrelScale = Mathf.Clamp(zdo.GetFloat(Key + "LayoutScale", d.LayoutScale),
                    0.5f, 3f),
                BarrelHeight = Mathf.Clamp(zdo.GetFloat(Key + "LayoutHeight", d.LayoutHeight),
                    0.1f, 8f),
                HeightOffset = Mathf.Clamp(zdo.GetFloat(Key + "BarrelHeightOffset", 0f),
                    -0.5f, 0.5f),
                FitMode = MaterialContainerVisualOptions.NormalizeFit(zdo.GetString(Key + "ContainerTune.FitMode", "Automatic")),
                MaskFootprint = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.MaskFootprint", 1f), 0.1f, 1.5f),
                StrawColour = MaterialStrawOptions.NormalizeColour(zdo.GetString(Key + "ContainerTune.StrawColour", "Natural")),
                StrawTextureScale = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.StrawTextureScale", 2f), 0.5f, 8f),
                StrawBumpStrength = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.StrawBumpStrength", 1f), 0f, 3f),
                StrawRelief = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.StrawRelief", 0.012f), 0f, 0.04f),
                StrawBrightness = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.StrawBrightness", 0.85f), 0.3f, 1.5f),
                NestStrength = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.NestStrength", 0f), 0f, 1f),
                NestHeight = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.NestHeight", 0.05f), 0f, 0.15f),
                NestWidth = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.NestWidth", 0.35f), 0.1f, 0.8f),
                MaskStrength = Mathf.Clamp01(zdo.GetFloat(Key + "ContainerTune.MaskStrength", 0f)),
                PileScale = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.PileScale", 1f), 0.1f, 3f),
                PileOffset = Mathf.Clamp(zdo.GetFloat(Key + "ContainerTune.PileOffset", 0f), -2f, 2f),
                PlaneSurface = MaterialFillSurface.Normalize(zdo.GetString(Key + "ContainerTune.PlaneSurface", "Neutral fill")),
                FillHeight = Mathf.Clamp(zdo.GetFloat(Key + "FillHeight", 0f),
                    -1f, 1f),
                FillScale = Mathf.Clamp(zdo.GetFloat(Key + "FillScale", 1f),
                    0.1f, 1.5f),
                PropScale = Mathf.Clamp(zdo.GetFloat(Key + "PropScale", 1f), 0.5f, 3f),
                PropHeight = Mathf.Clamp(zdo.GetFloat(Key + "PropHeight", 1f), 0.5f, 3f),
                ModelScale = Mathf.Clamp(zdo.GetFloat(Key + "ModelScale", d.ModelScale), 0.25f, 3f),
                LayoutWidth = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "LayoutWidth", 0.1f, 4f, 1f),
                LayoutDepth = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "LayoutDepth", 0.1f, 4f, 1f),
                ModelPitch = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "ModelPitch", -180f, 180f, 0f),
                ModelYaw = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "ModelYaw", -180f, 180f, 0f),
                ModelRoll = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "ModelRoll", -180f, 180f, 0f),
                ModelScaleVariation = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "ModelScaleVariation", 0f, 50f, 0f),
                ModelReverseChance = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "ModelReverseChance", 0f, 100f, 0f),
                StrapOuterRotation = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "StrapOuterRotation", 0f, 360f, 180f),
                WoodBottomLogs = ModelTuning.ReadCount(zdo, Key + "ModelTune.", "WoodBottomLogs", MaterialLogLayoutMath.MaximumAcross),
                WoodRows = ModelTuning.ReadCount(zdo, Key + "ModelTune.", "WoodRows", MaterialLogLayoutMath.MaximumRows),
                WoodTwist = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "WoodTwist", 0f, 100f, 0f),
                WoodStagger = ModelTuning.ReadFloat(zdo, Key + "ModelTune.", "WoodStagger", 0f, 100f, 0f),
                TopOffset = Mathf.Clamp(zdo.GetFloat(Key + "VisualVerticalOffset", d.VisualVerticalOffset),
                    -0.5f, 0.5f),
                LooksFullAt = Mathf.Clamp(zdo.GetFloat(Key + "BarrelLooksFullAt", 50f),
                    10f, 100f),
                Style = NormalizeStyle(zdo.GetString(Key + "StorageStyle", "Barrel")),
                Preset = zdo.GetString(Key + "StoragePreset", d.Preset),
                Layout = zdo.GetString(Key + "StorageLayout", d.Shape),
                Model = zdo.GetString(Key + "StorageModel", d.Model),
                Material = zdo.GetString(Key + "StorageMaterial", d.Material),
                Finish = zdo.GetString(Key + "StorageFinish", d.Finish),
                Rotation = Mathf.Clamp(zdo.GetFloat(Key + "StorageRotation", 0f), -180f, 180f),
                CustomScale = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.CustomScale", 1f), 0.05f, 5f),
                Length = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.Length", 1f), 0.25f, 3f),
                Width = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.Width", 1f), 0.25f, 3f),
                Thickness = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.Thickness", 1f), 0.25f, 3f),
                CustomRotationX = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.CustomRotationX", 0f), -180f, 180f),
                CustomRotationY = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.CustomRotationY", 0f), -180f, 180f),
                CustomRotationZ = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.CustomRotationZ", 0f), -180f, 180f),
                CustomHeight = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.CustomHeight", 0f), -2f, 2f),
                AnchorX = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.AnchorX", 0f), -1f, 1f),
                AnchorY = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.AnchorY", 0f), -1f, 1f),
                AnchorZ = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.AnchorZ", 0f), -1f, 1f),
                RotationVariation = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.RotationVariation", 0f), 0f, 180f),
                HeightVariation = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.HeightVariation", 0f), 0f, 0.3f),
                ScaleVariation = Mathf.Clamp(zdo.GetFloat(Key + "CustomTune.ScaleVariation", 0f), 0f, 0.5f),
                Fullness = zdo.GetString(
                    Key + "StorageFullness",
                    float.IsNaN(fullness) ? d.LooksFullAt : fullness.ToString("0.##", CultureInfo.InvariantCulture) + "%")
            };
            // The current assignment, compared with the group the appearance was saved for.
            string current = storage != null ? storage.Assignment : "";
            // RecipeGroup defaults to the current group, so a missing key never triggers a switch.
            // The generic profile is adopted only when the piece was saved for another group and
            // its preset still starts with "Default"; any other preset is kept as read.
            if (zdo.GetString(Key + "RecipeGroup", current) != current && (read.Preset ?? "").StartsWith("Default", StringComparison.Ordinal))
            {
                // SwitchGeneric supplies the profile for the new group and style. The lines after
                // it copy the stored prop, fill, straw, nest, mask and pile tuning back in, so
                // those carry over across the switch.
                MaterialBarrelAppearanceState adopted = MaterialStyleProfiles.SwitchGeneric(zdo, current, read.Style, read);
                adopted.PropScale = read.PropScale; adopted.PropHeight = read.PropHeight; adopted.HeightOffset = read.HeightOffset;
                adopted.FillHeight = read.FillHeight; adopted.FillScale = read.FillScale;
                adopted.FitMode = read.FitMode; adopted.MaskFootprint = read.MaskFootprint;
                adopted.StrawColour = read.StrawColour; adopted.StrawTextureScale = read.StrawTextureScale;
                adopted.StrawBumpStrength = read.StrawBumpStrength; adopted.StrawRelief = read.StrawRelief;
                adopted.StrawBrightness = read.StrawBrightness; adopted.NestStrength = read.NestStrength;
                adopted.NestHeight = read.NestHeight; adopted.NestWidth = read.NestWidth; adopted.MaskStrength = read.MaskStrength;
                adopted.PileScale = read.PileScale;
                adopted.PileOffset = read.PileOffset;
                adopted.PlaneSurface = read.PlaneSurface;
                return adopted;
            }
            return read;
        }

        /// <summary>
        /// Stores state.Copy() rather than the caller's object. Clearing identity makes the Refresh
        /// that follows rebuild even when the fingerprint matches the last build.
        /// </summary>
        internal void Preview(MaterialBarrelAppearanceState state)
        {
            preview = state.Copy();
            identity = null;
            Refresh();
        }

        /// <summary>
        /// Also clears special item preview selections, then rebuilds from saved state.
        /// </summary>
        internal void ClearPreview()
        {
            itemPreview.Clear();
            preview = null;
            identity = null;
            Refresh();
        }

        /// <summary>
        /// Shows a given group instead of the assignment, at full, optionally with one item. Only
        /// the Vendor Items branch of Refresh uses that item.
        /// </summary>
        internal void PreviewPlacement(string group, MaterialBarrelAppearanceState state, ItemDrop.ItemData? item = null)
        {
            placementPreviewGroup = group;
            placementPreviewItem = item;
            fullPreview = true;
            Preview(state);
        }

        /// <summary>
        /// Undoes PreviewPlacement and restores the piece's name.
        /// </summary>
        internal void ClearPlacementPreview()
        {
            placementPreviewGroup = null;
            placementPreviewItem = null;
            fullPreview = false;
            ClearPreview();
            Piece piece = GetComponent<Piece>();
            if (piece) piece.m_name = "Material Storage";
        }

        internal bool Save(MaterialBarrelAppearanceState state)
        {
            ZNetView view = GetComponent<ZNetView>();
            // Only the owner of a valid ZDO writes. Any other caller gets false, and nothing
            // changes.
            if (!(bool)view || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null) return false;
            var zdo = view.GetZDO();
            MaterialBarrelStorage storage = GetComponent<MaterialBarrelStorage>();
            string group = storage != null ? storage.Assignment : "";
            // Read before any write, so it reflects the appearance being replaced.
            MaterialBarrelAppearanceState previous = Read();
            // On a style change the outgoing state is filed through SaveGeneric before it is
            // overwritten. The new state is filed the same way near the end.
            if (previous.Style != state.Style) MaterialStyleProfiles.SaveGeneric(zdo, group, previous);
            zdo.Set("DSM.Appearance.ContainerTune.FitMode", MaterialContainerVisualOptions.NormalizeFit(state.FitMode));
            zdo.Set("DSM.Appearance.ContainerTune.MaskFootprint", Mathf.Clamp(state.MaskFootprint, 0.1f, 1.5f));
            zdo.Set("DSM.Appearance.ContainerTune.StrawColour", MaterialStrawOptions.NormalizeColour(state.StrawColour));
            zdo.Set("DSM.Appearance.ContainerTune.StrawTextureScale", Mathf.Clamp(state.StrawTextureScale, 0.5f, 8f));
            zdo.Set("DSM.Appearance.ContainerTune.StrawBumpStrength", Mathf.Clamp(state.StrawBumpStrength, 0f, 3f));
            zdo.Set("DSM.Appearance.ContainerTune.StrawRelief", Mathf.Clamp(state.StrawRelief, 0f, 0.04f));
            zdo.Set("DSM.Appearance.ContainerTune.StrawBrightness", Mathf.Clamp(state.StrawBrightness, 0.3f, 1.5f));
            zdo.Set("DSM.Appearance.ContainerTune.NestStrength", Mathf.Clamp(state.NestStrength, 0f, 1f));
            zdo.Set("DSM.Appearance.ContainerTune.NestHeight", Mathf.Clamp(state.NestHeight, 0f, 0.15f));
            zdo.Set("DSM.Appearance.ContainerTune.NestWidth", Mathf.Clamp(state.NestWidth, 0.1f, 0.8f));
            zdo.Set("DSM.Appearance.ContainerTune.MaskStrength", Mathf.Clamp01(state.MaskStrength));
            zdo.Set("DSM.Appearance.ContainerTune.PileScale", Mathf.Clamp(state.PileScale, 0.1f, 3f));
            zdo.Set("DSM.Appearance.ContainerTune.PileOffset", Mathf.Clamp(state.PileOffset, -2f, 2f));
            zdo.Set("DSM.Appearance.ContainerTune.PlaneSurface", MaterialFillSurface.Normalize(state.PlaneSurface));
            zdo.Set("DSM.Appearance.FillHeight", Mathf.Clamp(state.FillHeight, -1f, 1f));
            // The group this appearance belongs to; Read compares it with the current assignment.
            zdo.Set("DSM.Appearance.RecipeGroup", group);
            zdo.Set("DSM.Appearance.FillScale", Mathf.Clamp(state.FillScale, 0.1f, 1.5f));
            // These six values are written unclamped; Read clamps them when loading.
            zdo.Set(Key + "LayoutScale", state.BarrelScale);
            zdo.Set(Key + "LayoutHeight", state.BarrelHeight);
            zdo.Set(Key + "BarrelHeightOffset", state.HeightOffset);
            zdo.Set(Key + "ModelScale", state.ModelScale);
            zdo.Set(Key + "PropScale", Mathf.Clamp(state.PropScale, 0.5f, 3f));
            zdo.Set(Key + "PropHeight", Mathf.Clamp(state.PropHeight, 0.5f, 3f));
            zdo.Set(Key + "VisualVerticalOffset", state.TopOffset);
            zdo.Set(Key + "BarrelLooksFullAt", state.LooksFullAt);
            zdo.Set(Key + "StorageStyle", NormalizeStyle(state.Style));
            zdo.Set(Key + "StoragePreset", state.Preset);
            zdo.Set(Key + "StorageLayout", state.Layout);
            zdo.Set(Key + "StorageModel", state.Model);
            zdo.Set(Key + "StorageMaterial", state.Material);
            zdo.Set(Key + "StorageFinish", state.Finish);
            zdo.Set(Key + "StorageRotation", Mathf.Clamp(state.Rotation, -180f, 180f));
            zdo.Set(Key + "StorageFullness", state.Fullness);
            zdo.Set(Key + "CustomTune.CustomScale", Mathf.Clamp(state.CustomScale, 0.05f, 5f));
            zdo.Set(Key + "CustomTune.Length", Mathf.Clamp(state.Length, 0.25f, 3f));
            zdo.Set(Key + "CustomTune.Width", Mathf.Clamp(state.Width, 0.25f, 3f));
            zdo.Set(Key + "CustomTune.Thickness", Mathf.Clamp(state.Thickness, 0.25f, 3f));
            zdo.Set(Key + "CustomTune.CustomRotationX", Mathf.Clamp(state.CustomRotationX, -180f, 180f));
            zdo.Set(Key + "CustomTune.CustomRotationY", Mathf.Clamp(state.CustomRotationY, -180f, 180f));
            zdo.Set(Key + "CustomTune.CustomRotationZ", Mathf.Clamp(state.CustomRotationZ, -180f, 180f));
            zdo.Set(Key + "CustomTune.CustomHeight", Mathf.Clamp(state.CustomHeight, -2f, 2f));
            zdo.Set(Key + "CustomTune.AnchorX", Mathf.Clamp(state.AnchorX, -1f, 1f));
            zdo.Set(Key + "CustomTune.AnchorY", Mathf.Clamp(state.AnchorY, -1f, 1f));
            zdo.Set(Key + "CustomTune.AnchorZ", Mathf.Clamp(state.AnchorZ, -1f, 1f));
            zdo.Set(Key + "CustomTune.RotationVariation", Mathf.Clamp(state.RotationVariation, 0f, 180f));
            zdo.Set(Key + "CustomTune.HeightVariation", Mathf.Clamp(state.HeightVariation, 0f, 0.3f));
            zdo.Set(Key + "CustomTune.ScaleVariation", Mathf.Clamp(state.ScaleVariation, 0f, 0.5f));
            // Model tuning keys go through ModelTuning, which Read also uses with the same prefix.
            ModelTuning.Write(zdo, Key + "ModelTune.", ModelTuning.From(state));
            MaterialStyleProfiles.SaveGeneric(zdo, group, state);
            // Written after the other keys. Any non-zero version makes Read use the stored keys
            // instead of defaults.
            zdo.Set(Key + "Version", 18);
            // Saved values now come from Read, so the preview is dropped and a queued refresh
            // shows them.
            preview = null;
            editorRefresh.Request(Time.unscaledTime);
            Container container = GetComponent<Container>();
            // The container display name is updated after every successful save.
            if (container) MaterialBarrelPatches.UpdateDisplayName(container);
            return true;
        }
        /// <summary>
        /// Switches the forced full display and refreshes at once.
        /// </summary>
        internal void SetFullPreview(bool enabled) { fullPreview = enabled; Refresh(); }

        // Client-only visual polling at a low frequency; editor saves are
        // applied through the queued refresh.
        private void Update()
        {
            // A pending editor refresh takes priority over polling. While TryTake refuses, nothing
            // refreshes this frame.
            if (editorRefresh.Pending)
            {
                if (!editorRefresh.TryTake(Time.unscaledTime)) return;
                // After the queued refresh, the poll timer restarts so the next poll comes a
                // quarter second later.
                nextRefresh = Time.unscaledTime + 0.25f; Refresh(); return;
            }
            // A quarter-second unscaled poll picks up inventory and ZDO changes. Costly work
            // happens only when the fingerprint changes.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.25f;
            Refresh();
        }
        internal void RefreshEffects()
        {
            // Clearing both fingerprints makes the next refresh rebuild immediately, without the
            // one-second retry wait.
            identity = null; attemptedIdentity = null; editorRefresh.Request(Time.unscaledTime);
        }

        /// <summary>
        /// Refresh works in two phases. It rebuilds transforms and the display only when the
        /// fingerprint changes. On every call it recomputes fill and stage visibility, and
        /// refreshes collision.
        /// </summary>
        private void Refresh()
        {
            // Nothing happens until Setup has assigned shell.
            if (!shell) return;
            StorageWorldLabel.Ensure(transform);
            MaterialBarrelStorage storage = GetComponent<MaterialBarrelStorage>();
            // A placement preview's group takes precedence over the storage assignment.
            string group = placementPreviewGroup ?? (storage != null ? storage.Assignment : "");
            MaterialBarrelAppearanceState state = MaterialLiveTuning.Effective(group, preview ?? Read());
            MaterialSpecialPreviewSettings.Apply(group, itemPreview, placementPreviewGroup == null && storage != null && storage.CompletedObservation);
            // Fingerprint of everything that needs a rebuild. For Boss Rewards it includes the
            // settings revision, and for ordered log stack piles the current log limit, so
            // changing those also rebuilds.
            string fingerprint = group + "|" + state.Identity + (group == "Boss Rewards" ? "|BossMini:" + MaterialBossMiniSettings.Revision : "") +
                (state.Style == "Pile" && state.Layout == "Ordered log stack" ? "|LogLimit:" + DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs : "");
            // Rebuild when the fingerprint differs from the last success, and either it has not
            // been tried yet or its retry time has passed. Example: a build fails at t=10, so
            // nextBuildRetry becomes 11; polls at 10.25 to 10.75 skip the rebuild and the poll at
            // 11 tries again.
            if (fingerprint != identity && (fingerprint != attemptedIdentity || Time.unscaledTime >= nextBuildRetry))
            {
                // Recorded before building, so a failure is remembered and waits for the retry
                // time.
                attemptedIdentity = fingerprint;
                // Scale starts from the base. X and Z are scaled by PropScale, Y by PropScale
                // times PropHeight. Example: base (1,1,1), PropScale 1.2, PropHeight 1.5 gives
                // (1.2, 1.8, 1.2).
                shell.localScale = Vector3.Scale(baseScale, new Vector3(
                    state.PropScale, state.PropScale * state.PropHeight, state.PropScale));
                shell.localPosition = basePosition + Vector3.up * state.HeightOffset;
                // Yaw multiplies on the left, so the body turns about the piece's vertical axis.
                shell.localRotation = Quaternion.Euler(0f, state.Rotation, 0f) * baseRotation;
                // Bounds of the tuned body, used to recentre it in XZ and seat its bottom.
                Bounds translatedBody = BodyBounds(shell.localPosition, shell.localRotation, shell.localScale);
                shell.localPosition = MaterialVisualAlignment.CenterXZ(shell.localPosition, translatedBody.center);
                // Lifts the body so its lowest point sits at the untuned barrel bottom plus
                // HeightOffset. Example: reference min.y 0, HeightOffset 0.2, tuned min.y -0.1
                // moves it up by 0.3.
                shell.localPosition += Vector3.up * (ReferenceBodyBounds("Barrel").min.y + state.HeightOffset - translatedBody.min.y);
                // Creates the crate and the empty marker if either is missing.
                EnsureStyleBodies();
                if (crate)
                {
                    Quaternion rotation = Quaternion.Euler(0f, state.Rotation, 0f);
                    crate.transform.localScale = Vector3.Scale(crateBaseScale, new Vector3(
                        state.PropScale, state.PropScale * state.PropHeight, state.PropScale));
                    // The base offset is rotated by yaw, so the crate turns about the piece origin
                    // like the display does.
                    crate.transform.localPosition = rotation * crateBasePosition + Vector3.up * state.HeightOffset;
                    crate.transform.localRotation = rotation * crateBaseRotation;
                    // Same XZ recentring and bottom seating as the barrel body, measured against
                    // the crate reference bounds.
                    if (TryBoundsIn(crate.transform, transform, out Bounds crateExtents))
                    {
                        crate.transform.localPosition = MaterialVisualAlignment.CenterXZ(crate.transform.localPosition, crateExtents.center);
                        crate.transform.localPosition += Vector3.up * (ReferenceBodyBounds("Crate").min.y + state.HeightOffset - crateExtents.min.y);
                    }
                }
                // The barrel body renders for Barrel style, and for Crate style when no crate
                // exists. For Pile it is hidden.
                shell.GetComponent<MeshRenderer>().enabled = NormalizeStyle(state.Style) == "Barrel" ||
                    (state.Style == "Crate" && !crate);
                // The crate is active only for Crate style.
                if (crate) crate.SetActive(NormalizeStyle(state.Style) == "Crate");
                // The neutral bin remains pickable; the separate visual body
                // shows the requested type. If that body is unavailable the
                // storage remains usable.
                bool built = Rebuild(group, state);
                // Set after Rebuild because Rebuild clears VisualWarning.
                if (state.Style == "Crate" && !crate) VisualWarning = "Native crate box unavailable; displaying the barrel base. Stored items remain accessible.";
                MaterialIssueDiagnostics.Visual(transform, VisualWarning);
                // Only a successful build records the fingerprint, which stops further rebuilds
                // until something changes.
                if (built)
                {
                    identity = fingerprint;
                    loggedFailure = null;
                }
                else
                {
                    // A failed build is tried again no sooner than one second later.
                    nextBuildRetry = Time.unscaledTime + 1f;
                    string report = group + "|" + VisualWarning;
                    // Logs only when the group or the warning text changes, not on every retry.
                    if (report != loggedFailure)
                    {
                        loggedFailure = report;
                        Jotunn.Logger.LogError("Materials display build deferred for " + MaterialItemNames.Caption(group) + ": " + VisualWarning);
                    }
                }
            }

            Inventory? inventory = storage != null ? storage.Inventory : null;
            float fill = 0f;
            // Fill counts only with an assignment, an inventory and a completed observation.
            // Before that no stage is shown, unless full preview applies.
            bool occupied = group.Length > 0 && inventory != null && storage != null && storage.CompletedObservation;
            if (occupied)
            {
                string? looksFullAt = state.Fullness;
                // Percentage text such as "50%" parses to 50 and is turned into a slot count. Text
                // that does not parse is passed on unchanged.
                if (float.TryParse((looksFullAt ?? "").TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float percent))
                {
                    // Example: an 8×4 inventory at 50% gives 16 slots. At 5% the clamp to 10 gives
                    // ceil(3.2) = 4. The result is never below one slot.
                    int slots = Mathf.Max(1, Mathf.CeilToInt(inventory.GetWidth() * inventory.GetHeight() * Mathf.Clamp(percent, 10f, 100f) / 100f));
                    looksFullAt = slots + " slots";
                }
                ForgeStorageCapacity? capacity = GetComponent<ForgeStorageCapacity>();
                // Without a ForgeStorageCapacity component, fill stays at 0.
                fill = capacity ? capacity.GetVisualFillPercentage(inventory, "Occupied Slots", looksFullAt) : 0f;
            }
            // MaterialFullnessDebug.Fill may replace the computed fill for occupied storage.
            if (occupied) fill = MaterialFullnessDebug.Fill(inventory, fill);
            // Full preview overrides whatever fill was computed.
            if (fullPreview && group.Length > 0) fill = 100f;
            // The stage count comes from fill and the number of stages. It is zero when the
            // storage is neither occupied nor in full preview.
            int visible = occupied || (fullPreview && group.Length > 0)
                ? ForgeVisualStack.CalculateVisibleStageCount(fill, piles.Count, true)
                : 0;
            bool meshDebugHover = DynamicStorageMaterialsPlugin.Current != null && DynamicStorageMaterialsPlugin.Current.ShowMeshDebugHover;
            // With the mesh debug hover off, overrides are cleared so they do not reappear when it
            // is turned on again.
            if (!meshDebugHover) { debugVisible = -1; debugOn.Clear(); debugOff.Clear(); }
            // The bracket count replaces the fill-driven count only while the hover is on.
            if (meshDebugHover && debugVisible >= 0) visible = debugVisible;
            // Coins hide every stage, whatever the fill.
            if (group == "Coins")
            {
                visible = 0;
                foreach (GameObject pile in piles) if (pile) pile.SetActive(visible > 0);
            }
            else if (group == "Vendor Items")
            {
                // Vendor stages show per item rather than by fill: a stage appears when its prefab
                // is stored, is the placement preview item, or is selected in the item preview.
                var itemIds = new HashSet<string>(StringComparer.Ordinal);
                if (placementPreviewItem != null && placementPreviewItem.m_stack > 0 && placementPreviewItem.m_dropPrefab)
                    itemIds.Add(placementPreviewItem.m_dropPrefab.name);
                if (occupied)
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                        if (item != null && item.m_stack > 0 && item.m_dropPrefab) itemIds.Add(item.m_dropPrefab.name);
                visible = 0;
                foreach (GameObject pile in piles)
                {
                    if (!pile) continue;
                    // Strips the DSM_Vendor_ prefix, leaving the prefab name that is compared
                    // against itemIds.
                    string? id = pile.name.Substring("DSM_Vendor_".Length);
                    bool show = itemIds.Contains(id) || itemPreview.Selected(group, id);
                    pile.SetActive(show);
                    if (show) visible++;
                }
            }
            else if (MaterialBossDisplayRules.IsGroup(group))
            {
                // Boss groups count stored stacks by prefab name, passing no items when
                // unoccupied. A stage shows when the boss rules allow it or the item preview
                // selects it.
                var counts = MaterialBossDisplayRules.Count(group,
                    occupied ? inventory!.GetAllItems() : null,
                    item => item != null && item.m_dropPrefab ? item.m_dropPrefab!.name : "",
                    item => item == null ? 0 : item.m_stack);
                visible = 0;
                foreach (GameObject pile in piles)
                {
                    if (!pile) continue;
                    bool show = MaterialBossDisplayRules.Visible(group, pile!.name, counts, occupied) || itemPreview.BossStage(group, pile!.name);
                    pile.SetActive(show);
                    if (show) visible++;
                }
            }
            else for (int i = 0; i < piles.Count; i++)
                if (piles[i]) piles[i].SetActive((!meshDebugHover || !debugOff.Contains(i)) && (i < visible || (meshDebugHover && debugOn.Contains(i))));
            // Applied after stage visibility is settled.
            if (curatedSupport) curatedSupport.Apply();
            // The fill surface appears only while at least one stage is visible.
            if (fillSurface) fillSurface.SetActive(visible > 0);
            if (emptyMarker) emptyMarker.SetActive(NormalizeStyle(state.Style) == "Pile" && visible == 0);
            MaterialStorageCollision? collision = GetComponent<MaterialStorageCollision>();
            // Collision is added on first need, then refreshed on every call with the current
            // stages and bodies.
            if (!collision) collision = gameObject.AddComponent<MaterialStorageCollision>();
            collision.Refresh(piles, shell, crate, fillSurface);
        }

        /// <summary>
        /// Tears down the previous display and builds a new one. Returning false tells Refresh to
        /// retry later; an empty group counts as success.
        /// </summary>
        private bool Rebuild(string group, MaterialBarrelAppearanceState state)
        {
            // Effects are cleared and the mask restored while the old stages still exist.
            if (displayRoot) MaterialItemEffects.Clear(displayRoot.transform);
            containerMask.Restore();
            if (fillSurface)
            {
                // Deactivated first because Destroy takes effect only at the end of the frame;
                // this hides the object at once.
                fillSurface.SetActive(false);
                Destroy(fillSurface);
                fillSurface = null;
            }
            if (displayRoot)
            {
                displayRoot.SetActive(false);
                Destroy(displayRoot);
            }
            piles.Clear();
            VisualWarning = "";
            // Only objects this component created are destroyed; shared materials and meshes are
            // left alone.
            foreach (Material owned in ownedMaterials) if (owned) Destroy(owned);
            ownedMaterials.Clear();
            foreach (Mesh mesh in ownedDisplayMeshes) if (mesh) Destroy(mesh);
            ownedDisplayMeshes.Clear();
            // With no group, an empty display is the correct result, so there is no retry.
            if (group.Length == 0) return true;
            displayRoot = new GameObject("DSM_MaterialDisplay");
            displayRoot.layer = shell.gameObject.layer;
            displayRoot.transform.SetParent(transform, false);
            // Yaw on the root makes all stages turn with the body.
            displayRoot.transform.localRotation = Quaternion.Euler(0f, state.Rotation, 0f);
            // sourceBottomY is multiplied by the root's vertical scale below, so it is a height in
            // the root's own units.
            if (!MaterialPileDisplay.Build(group, state, displayRoot.transform, this, out List<Transform> sources, out string warning, out float sourceBottomY))
            {
                VisualWarning = warning;
                return false;
            }
            // A warning can accompany a successful build and is kept.
            VisualWarning = warning;
            curatedSupport = displayRoot.GetComponentInChildren<MaterialCuratedPileSupport>(true);
            // Coins with no stages is a success that skips sizing, placement and masking.
            if (group == "Coins" && sources.Count == 0) return true;
            foreach (Transform pile in sources)
            {
                // Materials are applied before a stage is recorded, so every stage in piles has
                // them.
                ApplyDisplayMaterials(pile.gameObject, state);
                piles.Add(pile.gameObject);
            }
            // Piles scale only by the prop values. Containers also apply PileScale, and PropHeight
            // does not stretch piles inside a container. Example: Barrel, PropScale 1.2, PileScale
            // 0.5 gives 0.6 on every axis; Pile, PropScale 1.2, PropHeight 1.5 gives 1.2 across
            // and 1.8 up.
            float sourceScale = state.Style == "Pile" ? 1f : Mathf.Clamp(state.PileScale, 0.1f, 3f);
            float shapeScale = state.PropScale * (state.Style == "Pile" ? state.PropHeight : 1f) * sourceScale;
            displayRoot.transform.localScale = new Vector3(
                state.PropScale * sourceScale, shapeScale, state.PropScale * sourceScale);
            // Piece-space bounds of the built stages. Without them the display cannot be placed,
            // and the build fails below.
            if (TryBoundsIn(displayRoot.transform, transform, out Bounds bounds))
            {
                Bounds reference = BodyBounds(shell.localPosition, shell.localRotation, shell.localScale);
                // For Crate style with a crate present, the crate's bounds replace the barrel's.
                if (state.Style == "Crate" && crate) TryBoundsIn(crate.transform, transform, out reference);
                // Piles sit on the barrel base; containers seat the pile just
                // below the top of their body.
                float containerBottom = state.Style == "Pile" ? ReferenceBodyBounds("Barrel").min.y :
                    reference.max.y - reference.size.y * 0.18f;
                // Example: body from 0 to 1 gives containerBottom 0.82; with sourceBottomY -0.1
                // and shapeScale 0.6, origin y is 0.88, plus TopOffset and, for containers,
                // PileOffset.
                Vector3 origin = Vector3.up * (containerBottom - sourceBottomY * shapeScale +
                    state.TopOffset + (state.Style == "Pile" ? 0f : state.PileOffset));
                // Custom groups get an X/Z anchor expressed in the root's rotated, scaled space
                // and converted to piece space.
                Vector3 customAnchor = MaterialTrialCatalog.IsCustom(group)
                    ? transform.InverseTransformVector(displayRoot.transform.TransformVector(new Vector3(state.AnchorX, 0f, state.AnchorZ)))
                    : Vector3.zero;
                // Boss Rewards keep their own horizontal layout; every other group is recentred on
                // its bounds.
                displayRoot.transform.localPosition = (group == "Boss Rewards" ? origin : MaterialVisualAlignment.CenterXZ(origin, bounds.center)) + customAnchor;
                if (state.Style != "Pile")
                {
                    // The mask box comes from the untuned reference body, scaled by prop values.
                    Bounds body = ReferenceBodyBounds(state.Style);
                    Vector3 bodySize = Vector3.Scale(body.size, new Vector3(
                        state.PropScale, state.PropScale * state.PropHeight, state.PropScale));
                    // The centre is lifted by HeightOffset like the body. Example: body from 0 to
                    // 1, PropScale 1, PropHeight 1.5 gives a box 1.5 tall centred at 0.75 +
                    // HeightOffset.
                    Bounds maskBounds = new Bounds(new Vector3(
                        body.center.x * state.PropScale,
                        body.min.y + bodySize.y * 0.5f + state.HeightOffset,
                        body.center.z * state.PropScale), bodySize);
                    // The box is built unrotated, so yaw is passed separately.
                    containerMask.Apply(transform, sources, MaterialContainerVisualOptions.MaskBounds(maskBounds, state.MaskFootprint),
                        state.Rotation, state.MaskStrength, state.Style == "Barrel", false);
                    // A mask warning replaces any earlier one.
                    if (containerMask.Warning.Length > 0) VisualWarning = containerMask.Warning;
                    Mesh? fillMesh;
                    Material? fillMaterial;
                    // The first enabled renderer with a material, from any stage, or null when
                    // there is none.
                    MeshRenderer? supportRenderer = sources.SelectMany(pile => pile.GetComponentsInChildren<MeshRenderer>(true))
                        .FirstOrDefault(r => r.enabled && r.sharedMaterial);
                    fillSurface = MaterialFillSurface.Build(transform, state.Style, maskBounds,
                        state.FillHeight, state.FillScale, supportRenderer, out fillMesh, out fillMaterial, state.PlaneSurface,
                        MaterialStrawOptions.From(state));
                    if (fillSurface)
                    {
                        // The fill surface is turned by yaw about the piece origin, in both
                        // position and rotation, to match the crate and display.
                        fillSurface.transform.localPosition = Quaternion.Euler(0f, state.Rotation, 0f) * fillSurface.transform.localPosition;
                        fillSurface.transform.localRotation = Quaternion.Euler(0f, state.Rotation, 0f);
                        // The surface's mesh and material are owned, so the next Rebuild destroys
                        // them.
                        ownedDisplayMeshes.Add(fillMesh);
                        ownedMaterials.Add(fillMaterial);
                    }
                    else if (state.PlaneSurface != "None") VisualWarning = "Fill surface material unavailable; pile display and stored items remain accessible.";
                }
            }
            else
            {
                VisualWarning = "Display mesh bounds unavailable; stored items remain accessible.";
                return false;
            }
            // Carapace layouts are seated only inside containers. The stored item or default model
            // maps to the group name; any other model maps to its prefab name.
            if (group == "Carapace" && (state.Layout == "Packed carapace shells" || state.Layout == "Neat pyramid"))
            {
                if (state.Style != "Pile") MaterialCarapaceLayout.Seat(sources, transform, fillSurface,
                    state.Model == "Stored item" || state.Model == "Default" ? group : MaterialItemNames.Prefab(state.Model));
            }
            // Runs after the stages are positioned.
            foreach (Transform pile in sources) if (pile) MaterialItemEffects.FinishMotion(pile);
            return true;
        }

        /// <summary>
        /// Untuned body bounds in piece space, from Setup's transform only.
        /// </summary>
        internal Bounds ReferenceBodyBounds(string style)
        {
            Bounds transformedBarrel = BodyBounds(basePosition, baseRotation, baseScale);
            // Any style but Crate, or Crate without native bounds, uses the barrel bounds.
            // Example: barrel min.y 0 and native height 0.8 give a crate box centred at y 0.4.
            if (style != "Crate" || !MaterialCrateVisuals.TryNativeBodyBounds(out Bounds nativeBody)) return transformedBarrel;
            // Keep the barrel's XZ centre while letting the native crate box
            // sit on the piece base.
            return new Bounds(
                new Vector3(transformedBarrel.center.x, transformedBarrel.min.y + nativeBody.size.y * .5f, transformedBarrel.center.z),
                nativeBody.size);
        }
        // The guide is a rotated, transformed mesh; its bounds enclose all
        // eight transformed corners of the mesh bounds.
        private Bounds BodyBounds(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // Mesh bounds before any transform.
            Bounds local = shell.GetComponent<MeshFilter>().sharedMesh.bounds;
            Matrix4x4 matrix = Matrix4x4.TRS(position, rotation, scale);
            // Starts at the transformed centre, which lies inside the result, so only the corners
            // widen it.
            var bounds = new Bounds(matrix.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the sign on x, y and z. i=0 is all negative, i=5 is
                // (+,-,+), i=7 is all positive, so all eight corners are covered.
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                bounds.Encapsulate(matrix.MultiplyPoint3x4(corner));
            }
            return bounds;
        }
        /// <summary>
        /// Pile and Crate pass through; anything else, null included, becomes Barrel.
        /// </summary>
        private static string NormalizeStyle(string? style) => style == "Pile" || style == "Crate" ? style : "Barrel";
        private void EnsureStyleBodies()
        {
            // Returns early only when both bodies exist, so a missing crate is attempted again on
            // each rebuild.
            if (crate && emptyMarker) return;
            Bounds original = shell.GetComponent<MeshFilter>().sharedMesh.bounds;
            if (!crate)
            {
                // The crate is parented to the piece and sized from the crate reference bounds.
                crate = MaterialCrateVisuals.Build(transform, ReferenceBodyBounds("Crate"), shell.gameObject.layer, false);
                if (crate)
                {
                    // Base values are stored once, right after creation.
                    crateBaseScale = crate.transform.localScale;
                    crateBasePosition = crate.transform.localPosition;
                    crateBaseRotation = crate.transform.localRotation;
                }
            }
            // The marker is parented to the shell and sized from the raw mesh bounds, so it
            // follows the shell's tuned transform.
            if (!emptyMarker) emptyMarker = MaterialCrateVisuals.Build(shell, original, shell.gameObject.layer, true);
            if (!crate) VisualWarning = "Native crate box unavailable; stored items remain accessible.";
        }

        /// <summary>
        /// Lazily builds a cube with edge 1 centred on the origin; callers scale it.
        /// </summary>
        internal static Mesh GetBoardMesh()
        {
            if (!boardMesh)
            {
                boardMesh = new Mesh { name = "DSM_CrateBoardMesh" };
                // Corners 0 to 3 lie at z -0.5 and corners 4 to 7 at z +0.5.
                Vector3[] corners =
                {
                    new Vector3(-.5f,-.5f,-.5f), new Vector3(.5f,-.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(-.5f,.5f,-.5f),
                    new Vector3(-.5f,-.5f,.5f), new Vector3(.5f,-.5f,.5f), new Vector3(.5f,.5f,.5f), new Vector3(-.5f,.5f,.5f)
                };
                // Each run of four indices is one face's corners.
                int[] faces = { 0,3,2,1, 5,6,7,4, 4,7,3,0, 1,2,6,5, 3,7,6,2, 4,0,1,5 };
                // Each face has its own four vertices, 24 in all, so RecalculateNormals gives flat
                // faces and each face maps the full 0 to 1 UV square.
                var vertices = new Vector3[24]; var uvs = new Vector2[24]; var triangles = new int[36];
                for (int face = 0; face < 6; face++)
                {
                    // UVs in vertex order are (0,0), (1,0), (1,1), (0,1).
                    for (int v = 0; v < 4; v++) { vertices[face * 4 + v] = corners[faces[face * 4 + v]]; uvs[face * 4 + v] = new Vector2(v == 1 || v == 2 ? 1 : 0, v >= 2 ? 1 : 0); }
                    int start = face * 4, t = face * 6;
                    // Each face is split into the triangles (start, +1, +2) and (start, +2, +3).
                    triangles[t] = start; triangles[t + 1] = start + 1; triangles[t + 2] = start + 2; triangles[t + 3] = start;
                    triangles[t + 4] = start + 2; triangles[t + 5] = start + 3;
                }
                boardMesh.vertices = vertices; boardMesh.uv = uvs; boardMesh.triangles = triangles; boardMesh.RecalculateNormals(); boardMesh.RecalculateBounds();
            }
            return boardMesh;
        }

        /// <summary>
        /// Replaces every material slot under a stage. The source is either one chosen item
        /// material or the slot's own material, used directly for "As Material" or as a tinted
        /// private copy otherwise.
        /// </summary>
        private void ApplyDisplayMaterials(GameObject display, MaterialBarrelAppearanceState state)
        {
            Material? selected = null;
            // A named material maps to an item prefab. That prefab's first MeshRenderer material
            // is used for every slot.
            if (AppearanceSettings.MaterialSources.TryGetValue(state.Material, out string prefab))
            {
                var source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                var renderer = source ? source!.GetComponentInChildren<MeshRenderer>(true) : null;
                selected = renderer ? renderer!.sharedMaterial : null;
                // On failure each slot keeps its own material as the source.
                if (!selected) VisualWarning = "Chosen material unavailable; using the model's native material.";
            }
            foreach (MeshRenderer renderer in display.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Unity's sharedMaterials getter returns a new array, so the edited array is
                // assigned back below.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // With no chosen material, each slot's current material is the source.
                    Material? source = selected ? selected : materials[i];
                    if (!source) continue;
                    if (state.Finish == "As Material")
                    {
                        // The chosen native material is already the exact finish.
                        // Keep it unchanged instead of recoloring or flipping it.
                        materials[i] = source!;
                        continue;
                    }
                    // A private copy prevents tinting/culling a shared prefab
                    // while still leaving the original item's material untouched.
                    var copy = new Material(source);
                    // Owned, so the next Rebuild or OnDestroy destroys it.
                    ownedMaterials.Add(copy);
                    PlacedAppearance.ApplyMaterialAppearance(copy, false, Color.white, state.Finish);
                    materials[i] = copy;
                }
                // Assigning the array back is what applies the edited slots.
                renderer.sharedMaterials = materials;
            }
        }
        /// <summary>
        /// Releases what Rebuild would tear down. The display objects are children of this piece
        /// and go with it; the shared board mesh is kept.
        /// </summary>
        private void OnDestroy()
        {
            if (displayRoot) MaterialItemEffects.Clear(displayRoot.transform);
            containerMask.Restore();
            foreach (Material material in ownedMaterials) if (material) Destroy(material);
            ownedMaterials.Clear();
            foreach (Mesh mesh in ownedDisplayMeshes) if (mesh) Destroy(mesh);
            ownedDisplayMeshes.Clear();
        }

        /// <summary>
        /// Recursively recreates a hierarchy with only transforms and renderers, so the copy
        /// carries no other components. Static meshes are referenced, and skinned meshes are baked
        /// into owned meshes.
        /// </summary>
        internal void CopyRenderOnly(Transform source, Transform parent, bool root, int layer)
        {
            var target = new GameObject(source.name);
            target.layer = layer;
            target.transform.SetParent(parent, false);
            target.transform.localPosition = source.localPosition;
            target.transform.localRotation = source.localRotation;
            target.transform.localScale = source.localScale;
            // The root is always active; children keep their own active flag.
            target.SetActive(root || source.gameObject.activeSelf);
            MeshFilter meshFilter = source.GetComponent<MeshFilter>();
            MeshRenderer meshRenderer = source.GetComponent<MeshRenderer>();
            // The mesh and material references are shared with the source, not duplicated.
            if (meshFilter && meshFilter.sharedMesh && meshRenderer)
            {
                target.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                MeshRenderer copiedRenderer = target.AddComponent<MeshRenderer>();
                copiedRenderer.sharedMaterials = meshRenderer.sharedMaterials;
                copiedRenderer.enabled = meshRenderer.enabled;
                copiedRenderer.shadowCastingMode = meshRenderer.shadowCastingMode;
                copiedRenderer.receiveShadows = meshRenderer.receiveShadows;
            }
            else
            {
                SkinnedMeshRenderer skinned = source.GetComponent<SkinnedMeshRenderer>();
                if (skinned && skinned.sharedMesh)
                {
                    // A render-only snapshot bakes the current skinned pose so
                    // the display holds no live Animator.
                    var baked = new Mesh { name = "DSM_RenderOnlyBaked_" + source.name };
                    try
                    {
                        skinned.BakeMesh(baked);
                        // An empty bake is destroyed and the node stays without a renderer.
                        if (baked.vertexCount > 0)
                        {
                            // The baked mesh is owned and destroyed with the display.
                            ownedDisplayMeshes.Add(baked);
                            target.AddComponent<MeshFilter>().sharedMesh = baked;
                            MeshRenderer copiedRenderer = target.AddComponent<MeshRenderer>();
                            copiedRenderer.sharedMaterials = skinned.sharedMaterials;
                            copiedRenderer.enabled = skinned.enabled;
                            copiedRenderer.shadowCastingMode = skinned.shadowCastingMode;
                            copiedRenderer.receiveShadows = skinned.receiveShadows;
                        }
                        else Destroy(baked);
                    }
                    catch (Exception ex)
                    {
                        // On failure the partial mesh is released and a warning recorded. Children
                        // are still copied below.
                        Destroy(baked);
                        VisualWarning = "Animated display mesh unavailable; inventory remains accessible.";
                        Jotunn.Logger.LogError("Materials display bake skipped: " + ex.Message);
                        MaterialIssueDiagnostics.VisualException(transform, VisualWarning, ex);
                    }
                }
            }
            // Children are copied with root false, so they keep their own active state.
            for (int i = 0; i < source.childCount; i++) CopyRenderOnly(source.GetChild(i), target.transform, false, layer);
        }
        /// <summary>
        /// Axis-aligned bounds, in space's local frame, of every enabled renderer with a mesh under
        /// root, inactive objects included. Returns false with default bounds when none qualify.
        /// </summary>
        internal static bool TryBoundsIn(Transform root, Transform space, out Bounds bounds)
        {
            bounds = default; bool found = false;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (!filter.sharedMesh || !renderer || !renderer.enabled) continue;
                Bounds local = filter.sharedMesh.bounds;
                // Maps mesh space to world and then into space's local frame.
                Matrix4x4 matrix = space.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 point = matrix.MultiplyPoint3x4(corner);
                    // The first corner starts the bounds, so space's origin is never included.
                    if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                    else bounds.Encapsulate(point);
                }
            }
            return found;
        }
    }
}
