/*
 * Drives the visible fill of a placed storage piece. It swaps the native stage meshes of the
 * piece's ForgeVisualStack for a chosen layout of model or bar meshes, recolours them, and stores
 * the choice in the piece's ZDO so every client rebuilds the same look. Update polls every half
 * second, or as soon as a queued editor refresh is due, and CheckAppearance picks one snapshot
 * from live config, an editor preview, a pending placement snapshot or the saved ZDO entries, then
 * hands it to Apply. Apply compares an identity string with the last one it built; only when it
 * differs does it restore the native stages, materials and render-only helpers and then build and
 * fill the new visuals. Static tables shared by all instances are filled through CacheSources and
 * RegisterSettings, Setup records the prefab names and scale that later checks rely on, and a set
 * of debug methods pins single stage meshes on or off per fill sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
    public sealed class PlacedAppearance : MonoBehaviour
    {
        /// <summary>
        /// Prefix for every snapshot entry stored on the ZDO. The "Version" entry under it is what
        /// the rest of the class tests: 0 means no snapshot was ever saved, 1 or more means Read
        /// can rebuild one, and values below 16 are rewritten by the owner on the next check.
        /// </summary>
        private const string Key = "DSM.Appearance.";

        /// <summary>
        /// SerializeField keeps the values written by Setup on copies made with Instantiate.
        /// appearancePrefab is the key into settingsByPrefab and prefixes every log line.
        /// </summary>
        [SerializeField] private string appearancePrefab;
        [SerializeField] private string defaultMaterialPrefab;
        /// <summary>
        /// Prefab name of the native pile template. NativeShape reverse-looks it up in shapes, and
        /// Apply compares it with a shape's source prefab to decide whether the native stages can
        /// be reused.
        /// </summary>
        [SerializeField] private string originalTemplatePrefab;
        /// <summary>
        /// Selects the bar-stack path throughout: a fixed Default shape and model, generated bar
        /// grids instead of pile layouts, and no pile scale or offset controls.
        /// </summary>
        [SerializeField] private bool barStack;
        /// <summary>
        /// Captured by Setup from localScale. Apply resets the transform to it before every rebuild
        /// so pile scaling never compounds, and TryMakeShape divides a template prefab's scale by
        /// it.
        /// </summary>
        [SerializeField] private Vector3 originalScale;

        /// <summary>
        /// Filled lazily by EnsureStages; originalStages becoming non-null marks that the native
        /// capture happened, and it is never repeated.
        /// </summary>
        private ForgeVisualStack visualStack;
        private List<Transform> originalStages;
        /// <summary>
        /// Root of the generated visuals currently on show; Apply destroys it before installing the
        /// next one.
        /// </summary>
        private Transform additionalVisuals;
        /// <summary>
        /// Each native renderer's materials as first seen. Apply writes them back before every
        /// recolour, so tints and finishes start from the native look instead of stacking on the
        /// previous one.
        /// </summary>
        private readonly Dictionary<MeshRenderer, Material[]> initialMaterials = new Dictionary<MeshRenderer, Material[]>();
        /// <summary>
        /// Renderers across the whole piece, captured once. Colliders are only recorded for bar
        /// stacks, because EnsureStages switches pile colliders off instead.
        /// </summary>
        private readonly Dictionary<MeshRenderer, bool> originalRendererEnabled = new Dictionary<MeshRenderer, bool>();
        private readonly Dictionary<Collider, bool> originalColliderEnabled = new Dictionary<Collider, bool>();
        /// <summary>
        /// Native stage positions and scales at capture time, restored before every rebuild because
        /// ApplyPileVisualControls moves and scales stages in place.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> originalStageLocalPositions = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<Transform, Vector3> originalStageLocalScales = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Material copies this component created for tint or finish; destroyed on the next Apply
        /// and in OnDestroy.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// Shared by all instances: source prefab name to the material taken from its first mesh
        /// renderer. Filled by CacheSources; while an entry is missing, a material override falls
        /// back to a native material.
        /// </summary>
        private static readonly Dictionary<string, Material> sourceMaterials = new Dictionary<string, Material>(StringComparer.Ordinal);
        /// <summary>
        /// Shared by all instances and keyed by appearance prefab name; RegisterSettings replaces
        /// any earlier entry for the same name.
        /// </summary>
        private static readonly Dictionary<string, AppearanceSettings> settingsByPrefab =
            new Dictionary<string, AppearanceSettings>(StringComparer.Ordinal);
        /// <summary>
        /// Editor saves and effect refreshes ask for a rebuild through this queue. While a request
        /// is pending, Update waits for TryTake instead of running its half-second poll.
        /// </summary>
        private readonly AppearanceRefreshQueue editorRefresh = new AppearanceRefreshQueue();
        /// <summary>
        /// Identity string of the last state Apply built. Setting it to null is how callers force
        /// the next Apply to rebuild even when nothing in the snapshot changed.
        /// </summary>
        private string appliedIdentity;
        /// <summary>
        /// Time.time before which Update skips its poll; 0 makes the next frame check at once.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Set in Start. CheckAppearance gives a piece 8 seconds to gain a saved snapshot before
        /// falling back to the native appearance and disabling itself.
        /// </summary>
        private float startedAt;
        /// <summary>
        /// Readable result of the last Apply, shown in the technical hover text; GetMeshDebugName
        /// uses the part before " (".
        /// </summary>
        private string visualShapeStatus = "Not applied on this client";
        /// <summary>
        /// Debug cursor over stage indices. A sequence index of -1 means no sequence has been
        /// chosen yet, and PrepareDebugMeshSession then seeds it from the current fill.
        /// </summary>
        private int debugSelectedStageIndex;
        private int debugSelectedSequenceIndex = -1;
        private int debugBaselineVisibleStages = -1;
        /// <summary>
        /// True once a debug action has taken manual control of how many stages show; until then
        /// the sequence follows the inventory fill.
        /// </summary>
        private bool debugSequenceOverrideActive;
        /// <summary>
        /// Per debug sequence index, the stage indices pinned on or hidden.
        /// DebugSetSelectedMeshVisible keeps an index in at most one of the two sets for a given
        /// sequence.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> debugForcedOnBySequence =
            new Dictionary<int, HashSet<int>>();
        private readonly Dictionary<int, HashSet<int>> debugForcedOffBySequence =
            new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Result of the last ApplyCurrentConfigToPlacedPiece call, shown in the hover text until
        /// configApplyStatusUntil in unscaled time.
        /// </summary>
        private string configApplyStatus;
        private bool configApplyStatusSuccess;
        private float configApplyStatusUntil;
        /// <summary>
        /// Config captured at placement, waiting for this client to own a valid ZDO. It is dropped
        /// once written, once the ZDO turns out to hold a snapshot already, or when
        /// pendingPlacementSnapshotDeadline passes.
        /// </summary>
        private AppearanceSnapshot pendingPlacementSnapshot;
        /// <summary>
        /// Render-only helpers for container masking, rotation, model tuning and legacy container
        /// styles. Each is restored at the start of every rebuild and applied again at its end, and
        /// each exposes a warning text.
        /// </summary>
        private readonly RenderOnlyContainerMask editorContainerMask = new RenderOnlyContainerMask();
        private readonly RenderOnlyRotation editorRotationMeshes = new RenderOnlyRotation();
        private readonly RenderOnlyModelTuning editorModelMeshes = new RenderOnlyModelTuning();
        private readonly LegacyMaterialStyleVisuals editorStyleMeshes = new LegacyMaterialStyleVisuals();
        /// <summary>
        /// Unsaved editor choices. When set they win over the ZDO values in Apply and
        /// CheckAppearance; SaveFromEditor and ClearEditorPreview reset all three together.
        /// </summary>
        private AppearanceSnapshot editorPreview;
        private float? editorRotationPreview;
        private string editorStylePreview;
        private float pendingPlacementSnapshotDeadline;

        /// <summary>
        /// Null when Setup has not named a prefab or RegisterSettings never registered that name;
        /// most callers then fall back to fixed defaults.
        /// </summary>
        private AppearanceSettings Settings =>
            appearancePrefab != null && settingsByPrefab.TryGetValue(appearancePrefab, out AppearanceSettings settings)
                ? settings
                : null;

        /// <summary>
        /// First non-empty warning in the order container mask, style, model tuning, rotation. The
        /// rotation helper's text is returned last whatever it holds, so callers test Length to see
        /// whether any warning exists.
        /// </summary>
        internal string EditorVisualWarning =>
            editorContainerMask.Warning.Length > 0 ? editorContainerMask.Warning :
            editorStyleMeshes.Warning.Length > 0 ? editorStyleMeshes.Warning :
            editorModelMeshes.Warning.Length > 0 ? editorModelMeshes.Warning :
            editorRotationMeshes.Warning;

        internal string EditorStyle
        {
            get
            {
                // A missing or invalid ZDO, or any stored value other than Barrel or Crate, reads
                // as Pile.
                ZNetView view = GetComponent<ZNetView>();
                string style = view != null && view.IsValid() && view.GetZDO() != null
                    ? view.GetZDO().GetString("DSM.Editor.VisualStyle", "Pile")
                    : "Pile";
                return style == "Barrel" || style == "Crate" ? style : "Pile";
            }
        }

        /// <summary>
        /// Normalised the same way as the saved value. Nothing is rebuilt here; the style is part
        /// of Apply's identity string, so the next Apply notices the change.
        /// </summary>
        internal void PreviewEditorStyle(string style) =>
            editorStylePreview = style == "Barrel" || style == "Crate"
                ? style : "Pile";

        internal float EditorRotation
        {
            get
            {
                // The saved value is clamped on read, so a stored 270 appears as 180; a missing
                // ZDO reads as 0.
                ZNetView view = GetComponent<ZNetView>();
                return view == null || !view.IsValid() || view.GetZDO() == null ? 0f
                    : Mathf.Clamp(view.GetZDO().GetFloat("DSM.Editor.VisualRotation", 0f), -180f, 180f);
            }
        }

        /// <summary>
        /// Same clamp as the saved value; the preview rotation wins over the saved one in Apply
        /// until cleared.
        /// </summary>
        internal void PreviewEditorRotation(float rotation) =>
            editorRotationPreview = Mathf.Clamp(rotation, -180f, 180f);

        /// <summary>
        /// Writes nothing and returns false unless this client owns a valid ZDO. Otherwise rotation
        /// and style are stored first, then the snapshot through SaveFromEditor, whose result is
        /// returned.
        /// </summary>
        internal bool SaveEditorAppearance(AppearanceSnapshot choice, float rotation, string style)
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null) return false;
            view.GetZDO().Set("DSM.Editor.VisualRotation", Mathf.Clamp(rotation, -180f, 180f));
            view.GetZDO().Set("DSM.Editor.VisualStyle",
                style == "Barrel" || style == "Crate" ? style : "Pile");
            return SaveFromEditor(choice);
        }

        /// <summary>
        /// Without registered settings the editor sees no presets and only the piece's native
        /// layout.
        /// </summary>
        internal IReadOnlyList<PileAppearancePreset> EditorPresets =>
            Settings == null ? new List<PileAppearancePreset>() : Settings.EditorPresets;
        internal string[] EditorLayouts =>
            Settings == null ? new[] { NativeShape } : Settings.EditorLayouts;
        internal string EditorMaterialId => defaultMaterialPrefab;

        /// <summary>
        /// Exposes the pyramid template builder to other callers; it only creates transforms under
        /// root and does not touch this component's state.
        /// </summary>
        internal static void BuildDisplayPyramidTemplates(Transform root, List<Transform> templates) =>
            BuildGeneratedPyramidTemplates(root, templates);

        internal AppearanceSnapshot DefinedDefaults() => Settings?.DefinedDefaults();
        internal AppearanceSnapshot ConfigurationSnapshot() => Settings?.Capture();

        /// <summary>
        /// Once a snapshot is saved (Version above 0) the editor starts from it; before that it
        /// starts from the current config, or from a default snapshot when no settings are
        /// registered.
        /// </summary>
        internal AppearanceSnapshot EditorSnapshot()
        {
            ZNetView view = GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null || zdo.GetInt(Key + "Version", 0) <= 0
                ? Settings == null ? new AppearanceSnapshot() : Settings.Capture()
                : Read(zdo);
        }

        /// <summary>
        /// Apply writes normalised fields such as Shape and Model back into the snapshot it
        /// receives, so the stored preview and the applied one come from separate Copy() calls.
        /// Clearing appliedIdentity forces the rebuild, and enabling the component restarts polling
        /// if a timeout or error had stopped it.
        /// </summary>
        internal void PreviewFromEditor(AppearanceSnapshot choice)
        {
            editorPreview = choice.Copy();
            appliedIdentity = null;
            enabled = true;
            Apply(choice.Copy(), false);
        }

        /// <summary>
        /// Drops all three previews; the saved appearance comes back on the next poll, which
        /// ForceAppearanceRefresh makes immediate.
        /// </summary>
        internal void ClearEditorPreview()
        {
            editorPreview = null;
            editorRotationPreview = null;
            editorStylePreview = null;
            ForceAppearanceRefresh();
        }

        /// <summary>
        /// Only the ZDO owner may write. When a render-only helper reports a warning,
        /// appliedIdentity is cleared so the saved choice rebuilds even if its identity matches
        /// what is on screen. The rebuild itself is left to Update through editorRefresh.
        /// </summary>
        internal bool SaveFromEditor(AppearanceSnapshot choice)
        {
            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null) return false;
            if (EditorVisualWarning.Length > 0) appliedIdentity = null;
            WriteSnapshot(view.GetZDO(), choice);
            editorPreview = null; editorRotationPreview = null; editorStylePreview = null;
            editorRefresh.Request(Time.unscaledTime);
            enabled = true;
            return true;
        }

        /// <summary>
        /// Rebuilds the shared material table. Distinct avoids repeat lookups when several material
        /// names map to one prefab; prefabs without a renderer or shared material get no entry, so
        /// the lookup in Apply simply misses.
        /// </summary>
        internal static void CacheSources()
        {
            sourceMaterials.Clear();
            foreach (string prefabName in AppearanceSettings.MaterialSources.Values.Distinct(StringComparer.Ordinal))
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
                // The true argument includes inactive children, so a disabled mesh can still
                // supply the material.
                MeshRenderer renderer = prefab ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (renderer && renderer.sharedMaterial) sourceMaterials[prefabName] = renderer.sharedMaterial;
            }
        }

        /// <summary>
        /// Records what every later check relies on: the settings key, the default model's material
        /// prefab, the native template and the scale at this moment.
        /// </summary>
        internal void Setup(string prefabName, string materialPrefab, bool isBar, string templatePrefab)
        {
            appearancePrefab = prefabName;
            defaultMaterialPrefab = materialPrefab;
            originalTemplatePrefab = templatePrefab;
            barStack = isBar;
            originalScale = transform.localScale;
        }

        /// <summary>
        /// Reverse lookup of shapes: the first entry whose prefab matches. A null or unknown
        /// template matches nothing, the default pair's Key is null, and the result is "Default".
        /// </summary>
        internal static string GetNativeShape(string templatePrefab) =>
            shapes.FirstOrDefault(pair => pair.Value == templatePrefab).Key ?? "Default";

        private string NativeShape => GetNativeShape(originalTemplatePrefab);

        /// <summary>
        /// Model name registered for the default material prefab, or "Default" when there is none.
        /// </summary>
        private string DefaultModelName =>
            AppearanceSettings.ModelNameForPrefab(defaultMaterialPrefab) ?? "Default";

        internal static void RegisterSettings(string prefabName, AppearanceSettings settings)
        {
            settingsByPrefab[prefabName] = settings;
        }

        /// <summary>
        /// Lets each registered settings object refresh its preset choice; null entries are
        /// skipped.
        /// </summary>
        internal static void SynchronizeConfigPresets()
        {
            foreach (AppearanceSettings settings in settingsByPrefab.Values)
            {
                settings?.SynchronizePresetSelection();
            }
        }

        /// <summary>
        /// Bounds of the legacy container produced by the style helper during the last Apply.
        /// </summary>
        internal Bounds LabelContainerBounds => editorStyleMeshes.ContainerBounds;

        private void Start()
        {
            // Starts the 8-second window CheckAppearance uses to decide that a piece will never
            // receive a saved snapshot.
            startedAt = Time.time;
            SafeCheckAppearance();
            StorageWorldLabel.Ensure(transform);
        }

        private void Update()
        {
            // A pending editor refresh replaces the regular poll. Until TryTake allows it, the
            // method returns without polling at all; once taken, the check runs and the next
            // regular poll is pushed half a second out.
            if (editorRefresh.Pending)
            {
                if (!editorRefresh.TryTake(Time.unscaledTime)) return;
                nextCheck = Time.time + 0.5f;
                SafeCheckAppearance();
                StorageWorldLabel.Ensure(transform);
                return;
            }
            // Regular poll, at most once every half second of game time.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 0.5f;
            SafeCheckAppearance();
            StorageWorldLabel.Ensure(transform);
        }

        /// <summary>
        /// Any exception disables the component so the same failure is not logged every half
        /// second; ForceAppearanceRefresh, PreviewFromEditor, SaveFromEditor and
        /// ApplyCurrentConfigToPlacedPiece enable it again.
        /// </summary>
        private void SafeCheckAppearance()
        {
            try
            {
                CheckAppearance();
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogError(appearancePrefab + ": appearance failed: " + exception);
                enabled = false;
            }
        }

        /// <summary>
        /// Chooses the one snapshot to show, in this order: live config for a non-bar piece with
        /// settings while live tuning is on; else an editor preview; else, without a usable ZDO,
        /// the pending placement snapshot or config as a preview; else the saved snapshot.
        /// </summary>
        private void CheckAppearance()
        {
            bool synchronizeWithConfig = MaterialLiveTuning.Enabled && !barStack && Settings != null;
            // Live tuning outranks an editor preview, so while it is on, a preview for a non-bar
            // piece has no visible effect here.
            if (!synchronizeWithConfig && editorPreview != null)
            {
                Apply(editorPreview.Copy(), false);
                return;
            }

            // Runs before the live-config branch, so a placement snapshot still reaches the ZDO
            // while live tuning decides what is shown.
            TryCommitPendingPlacementSnapshot();

            if (synchronizeWithConfig)
            {
                Apply(Settings.Capture(), false);
                return;
            }

            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                // No usable network object yet. The preview flag makes UpdateFill show every stage
                // instead of a fill level.
                AppearanceSnapshot preview = pendingPlacementSnapshot ?? (Settings != null ? Settings.Capture() : null);
                if (preview != null) Apply(preview, true);
                return;
            }

            ZDO zdo = view.GetZDO();
            int version = zdo.GetInt(Key + "Version", 0);
            if (version >= 1)
            {
                AppearanceSnapshot saved = Read(zdo);
                // Read already applies the migrations for older versions. Writing the result back
                // stamps it with version 16; only the owner may write, so other clients keep
                // migrating on each read until then.
                if (version < 16 && view.IsOwner()) WriteSnapshot(zdo, saved);
                Apply(saved, false);
            }
            else if (pendingPlacementSnapshot == null && Time.time - startedAt > 8f)
            {
                ApplyOriginal();
                enabled = false;
            }
        }

        /// <summary>
        /// Captures config at placement time and gives this client 15 seconds to obtain an owned
        /// ZDO; CheckAppearance retries the commit on each poll.
        /// </summary>
        internal void SavePlacementDefaults()
        {
            if (Settings == null) return;
            pendingPlacementSnapshot = Settings.Capture();
            pendingPlacementSnapshotDeadline = Time.time + 15f;
            TryCommitPendingPlacementSnapshot();
        }

        /// <summary>
        /// Returns false while nothing is pending, after timing out, or while the ZDO is not yet
        /// owned and valid, and true once the pending snapshot has been handled. A ZDO that already
        /// carries a version keeps it, and the pending snapshot is then discarded unwritten.
        /// </summary>
        private bool TryCommitPendingPlacementSnapshot()
        {
            if (pendingPlacementSnapshot == null) return false;
            // Past the deadline the snapshot is logged and dropped; the piece then follows the
            // ordinary no-snapshot path.
            if (Time.time > pendingPlacementSnapshotDeadline)
            {
                Jotunn.Logger.LogError(appearancePrefab +
                    ": placement appearance snapshot timed out before a writable owned ZDO became available.");
                pendingPlacementSnapshot = null;
                return false;
            }

            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null || !view.IsOwner()) return false;
            ZDO zdo = view.GetZDO();
            if (zdo.GetInt(Key + "Version", 0) == 0)
            {
                AppearanceSnapshot snapshot = pendingPlacementSnapshot;
                WriteSnapshot(zdo, snapshot);
                appliedIdentity = null;
                Apply(snapshot, false);
                if (MaterialLogging.DebugEnabled)
                {
                    Jotunn.Logger.LogInfo(appearancePrefab + ": placement appearance snapshot saved after ZDO/ownership became ready.");
                }
            }
            pendingPlacementSnapshot = null;
            return true;
        }

        /// <summary>
        /// Writes the snapshot so Read can recover it. Several values go under two key names,
        /// Layout and Shape, LayoutScale and Scale, LayoutHeight and Height, VisualVerticalOffset
        /// and VisualYOffset, BarAcross and BarColumns, BarLayers and BarRows, matching the
        /// fallbacks Read looks through. Version is written last.
        /// </summary>
        private void WriteSnapshot(ZDO zdo, AppearanceSnapshot choice)
        {
            if (zdo == null || choice == null) return;
            // Bar stacks always store the Default shape and model and the Custom preset, whatever
            // the choice says.
            string shape = barStack ? "Default" : choice.Shape;
            zdo.Set(Key + "Layout", shape);
            zdo.Set(Key + "Shape", shape);
            zdo.Set(Key + "Model", barStack ? "Default" : choice.Model);
            zdo.Set(Key + "Preset", barStack ? "Custom" : choice.Preset);
            zdo.Set(Key + "Material", choice.Material);
            if (!barStack)
            {
                zdo.Set(Key + "LayoutScale", choice.LayoutScale);
                zdo.Set(Key + "LayoutHeight", choice.LayoutHeight);
                zdo.Set(Key + "ModelScale", choice.ModelScale);
                zdo.Set(Key + "VisualVerticalOffset", choice.VisualVerticalOffset);
                zdo.Set(Key + "VisualYOffset", choice.VisualVerticalOffset);
                zdo.Set(Key + "Scale", choice.LayoutScale);
                zdo.Set(Key + "Height", choice.LayoutHeight);
            }
            zdo.Set(Key + "Tint", choice.Tint);
            zdo.Set(Key + "Finish", choice.Finish);
            zdo.Set(Key + "BarArrangement", choice.BarArrangement);
            // Null fill settings are replaced by the same defaults Read uses when the key is
            // absent.
            zdo.Set(Key + "FillBasis", choice.FillBasis ?? "Occupied Slots");
            zdo.Set(Key + "LooksFullAt", choice.LooksFullAt ?? (barStack ? "100%" : "Match Storage Capacity"));
            if (barStack)
            {
                // Clamped to the same ranges Read enforces: 1 to 12 across and deep, 1 to 20
                // layers, so a choice of 25 layers is stored as 20.
                zdo.Set(Key + "BarAcross", Mathf.Clamp(choice.BarAcross, 1, 12));
                zdo.Set(Key + "BarDeep", Mathf.Clamp(choice.BarDeep, 1, 12));
                zdo.Set(Key + "BarLayers", Mathf.Clamp(choice.BarLayers, 1, 20));
                zdo.Set(Key + "BarColumns", Mathf.Clamp(choice.BarAcross, 1, 12));
                zdo.Set(Key + "BarRows", Mathf.Clamp(choice.BarLayers, 1, 20));
            }
            // Model tuning lives under its own key prefix and is read back by ModelTuning.Read at
            // the end of Read.
            ModelTuning.Write(zdo, "DSM.Editor.ModelTune.", choice);
            zdo.Set(Key + "Version", 16);
        }

        /// <summary>
        /// Pushes the current config onto this placed piece for every client. Each failure returns
        /// false and leaves a status message for the hover text. On success the debug overrides are
        /// cleared, since the stage list can change, and the rebuild runs at once instead of on the
        /// next poll.
        /// </summary>
        internal bool ApplyCurrentConfigToPlacedPiece()
        {
            if (Settings == null)
            {
                SetConfigApplyStatus("No config section is registered for this piece.", false);
                return false;
            }

            ZNetView view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                SetConfigApplyStatus("Placed piece has no writable ZDO.", false);
                return false;
            }

            if (!view.IsOwner())
            {
                SetConfigApplyStatus("Cannot apply: this client is not the ZDO owner.", false);
                return false;
            }

            AppearanceSnapshot snapshot = Settings.Capture();
            WriteSnapshot(view.GetZDO(), snapshot);
            enabled = true;
            nextCheck = Time.time + 0.5f;
            appliedIdentity = null;
            ClearDebugMeshState(true);
            Apply(snapshot, false);
            SetConfigApplyStatus("Applied current " + Settings.SectionName + " configuration.", true);
            if (MaterialLogging.DebugEnabled)
            {
                Jotunn.Logger.LogInfo(appearancePrefab + ": applied current config to placed piece.");
            }
            return true;
        }

        /// <summary>
        /// Makes the next poll rebuild: the identity is cleared, the half-second wait is skipped
        /// and polling resumes if it had stopped.
        /// </summary>
        internal void ForceAppearanceRefresh()
        {
            appliedIdentity = null;
            nextCheck = 0f;
            enabled = true;
        }

        private void SetConfigApplyStatus(string message, bool success)
        {
            configApplyStatus = message;
            configApplyStatusSuccess = success;
            // Uses unscaled time so the 2.5-second message still expires while game time is paused
            // or slowed.
            configApplyStatusUntil = Time.unscaledTime + 2.5f;
        }

        /// <summary>
        /// Builds rich-text lines for up to four sections chosen by the flags. Saved values are
        /// read fresh from the ZDO on each call, and the mesh section reads the live stage list and
        /// debug state without changing them.
        /// </summary>
        internal string GetDebugHoverText(bool showAppearance, bool showMesh, bool showTechnical, bool showConfigApply)
        {
            System.Text.StringBuilder lines = new System.Text.StringBuilder();
            ZNetView view = GetComponent<ZNetView>();
            bool hasView = view != null && view.IsValid() && view.GetZDO() != null;
            ZDO zdo = hasView ? view.GetZDO() : null;

            if (showAppearance)
            {
                lines.Append("\n<color=#5EC8FF><b>PILE APPEARANCE EDITOR</b></color>");
                lines.Append(barStack ? "\n<color=#AAB4BC>BAR STACK</color>" : "\n<color=#AAB4BC>ORE / RESOURCE PILE</color>");
                if (!hasView)
                {
                    lines.Append("\n<color=#FFB86C>Saved appearance unavailable</color>");
                }
                else if (zdo.GetInt(Key + "Version", 0) == 0)
                {
                    lines.Append("\n<color=#FF6B6B>Saved appearance snapshot missing</color>");
                }
                else
                {
                    AppearanceSnapshot snapshot = Read(zdo);
                    if (barStack)
                    {
                        int displayed = AppearanceSettings.CalculateBarVisualCount(snapshot.BarArrangement,
                            snapshot.BarAcross, snapshot.BarDeep,
                            snapshot.BarLayers);
                        lines.Append("\n<color=#8AD7FF>Arrangement:</color> <color=#FFFFFF>").Append(snapshot.BarArrangement).Append("</color>");
                        lines.Append("\n<color=#8AD7FF>Dimensions:</color> <color=#FFFFFF>")
                            .Append(snapshot.BarAcross).Append(" across × ")
                            .Append(snapshot.BarDeep).Append(" deep × ")
                            .Append(snapshot.BarLayers).Append(" high</color>")
                            .Append(" <color=#AAB4BC>(").Append(displayed).Append(" visual bars)</color>");
                        lines.Append("\n<color=#8AD7FF>Visual fill:</color> <color=#FFFFFF>")
                            .Append(snapshot.FillBasis)
                            .Append(" · ").Append(FormatLooksFullAt(snapshot.LooksFullAt, true)).Append("</color>");
                        lines.Append("\n<color=#AAB4BC>Material:</color> ").Append(snapshot.Material).Append(" <color=#AAB4BC>· Finish:</color> ").Append(snapshot.Finish);
                    }
                    else
                    {
                        lines.Append("\n<color=#8AD7FF>Preset:</color> <color=#FFFFFF>").Append(snapshot.Preset).Append("</color>");
                        lines.Append("\n<color=#8AD7FF>Layout:</color> <color=#FFFFFF>").Append(snapshot.Shape).Append("</color> <color=#AAB4BC>· Model:</color> ").Append(snapshot.Model);
                        lines.Append("\n<color=#8AD7FF>Scale:</color> <color=#FFFFFF>")
                            .Append(snapshot.LayoutScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" layout · ")
                            .Append(snapshot.LayoutHeight.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" height · ")
                            .Append(snapshot.ModelScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))
                            .Append(" model</color>");
                        lines.Append("\n<color=#8AD7FF>Vertical offset:</color> <color=#FFFFFF>")
                            .Append(snapshot.VisualVerticalOffset.ToString("+0.###;-0.###;0", System.Globalization.CultureInfo.InvariantCulture))
                            .Append("</color>");
                        lines.Append("\n<color=#8AD7FF>Visual fill:</color> <color=#FFFFFF>")
                            .Append(FormatLooksFullAt(snapshot.LooksFullAt, false))
                            .Append("</color>");
                        lines.Append("\n<color=#AAB4BC>Material:</color> ").Append(snapshot.Material).Append(" <color=#AAB4BC>· Finish:</color> ").Append(snapshot.Finish);
                    }
                }
            }

            if (showMesh)
            {
                lines.Append("\n<color=#8AD7FF>MESH DEBUG — ").Append(GetMeshDebugName()).Append("</color>");
                List<Transform> stages = GetCurrentStages();
                if (stages == null || stages.Count == 0)
                {
                    lines.Append("\n<color=#FFB86C>No Materials visual stages available</color>");
                }
                else
                {
                    // Visibility precedence for the selected layer: pinned on beats hidden, which
                    // beats the natural count. With 10 stages, a fill of 4 and the cursor on index
                    // 5, the layer shows OFF; if index 5 is pinned on for this sequence it shows
                    // LOCKED ON.
                    int normal = GetExpectedVisibleStageCount(stages);
                    int cursor = Mathf.Clamp(debugSelectedStageIndex, 0, Mathf.Max(0, stages.Count - 1));
                    int sequence = GetDisplayedDebugSequenceIndex(stages, normal);
                    // In manual mode the requested count is the sequence number itself, so
                    // sequence index 2 asks for 3 stages.
                    int requested = debugSequenceOverrideActive
                        ? Mathf.Clamp(sequence + 1, 1, stages.Count) : normal;
                    HashSet<int> addOverrides = GetDebugSequenceOverrides(debugForcedOnBySequence, sequence, false);
                    HashSet<int> removeOverrides = GetDebugSequenceOverrides(debugForcedOffBySequence, sequence, false);
                    bool naturallyVisible = cursor < requested;
                    bool forced = addOverrides != null && addOverrides.Contains(cursor);
                    bool suppressed = removeOverrides != null && removeOverrides.Contains(cursor);
                    string state = forced ? "LOCKED ON" : suppressed ? "HIDDEN" : naturallyVisible ? "ON" : "OFF";
                    string stateColor = forced ? "#7CFC98" : suppressed ? "#FF8A72" : naturallyVisible ? "#D8E2EA" : "#AAB4BC";
                    lines.Append("\nSequence: <color=#FFD166>").Append(sequence + 1).Append('/').Append(stages.Count).Append("</color>")
                        .Append(debugSequenceOverrideActive ? " <color=#FFD166>[MANUAL]</color>" : " [follows fill]")
                        .Append(" | Actual fill: ").Append(normal).Append('/').Append(stages.Count);
                    lines.Append("\nLayer: <color=#FFD166>").Append(cursor + 1).Append('/').Append(stages.Count).Append("</color> ")
                        .Append("<color=").Append(stateColor).Append(">[").Append(state).Append("]</color>");
                    lines.Append("\nThis sequence overrides: <color=#7CFC98>+ ")
                        .Append(addOverrides != null && addOverrides.Count > 0 ? FormatDebugIndices(addOverrides) : "—")
                        .Append("</color> | <color=#FF8A72>- ")
                        .Append(removeOverrides != null && removeOverrides.Count > 0 ? FormatDebugIndices(removeOverrides) : "—")
                        .Append("</color>");
                    // Only stages carrying a MeshDebugMetadata component add the source line.
                    MeshDebugMetadata metadata = stages[cursor] ? stages[cursor].GetComponent<MeshDebugMetadata>() : null;
                    if (metadata)
                    {
                        lines.Append("\nSource: <color=#D8E2EA>").Append(metadata.LodLabel).Append(" | ").Append(metadata.MeshName)
                            .Append(" | ").Append(metadata.VertexCount).Append(" verts</color>");
                    }
                    lines.Append("\nYaw: <color=#FFD166>")
                        .Append(transform.eulerAngles.y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
                        .Append("°</color>");
                    lines.Append("\n[ / ] Sequence | ←/→ Layer | ↑ Lock ON | ↓ Hide | RCtrl Reset");
                    lines.Append("\n<color=#AAB4BC>Layer overrides are stored separately for each debug sequence.</color>");
                }
            }

            if (showConfigApply)
            {
                // The status line disappears once its expiry passes, while the apply prompt below
                // it is always shown in this section.
                if (!string.IsNullOrEmpty(configApplyStatus) && Time.unscaledTime <= configApplyStatusUntil)
                {
                    lines.Append("\n<color=")
                        .Append(configApplyStatusSuccess ? "#7CFC98" : "#FF8A72")
                        .Append("><b>")
                        .Append(configApplyStatus)
                        .Append("</b></color>");
                }
                string pileName = Settings != null ? Settings.SectionName : appearancePrefab;
                lines.Append("\n<color=#FFD166><b>R</b></color> <color=#FFFFFF>Apply current ")
                    .Append(pileName)
                    .Append(" config to this placed piece</color>");
                lines.Append("\n<color=#AAB4BC>Placed appearance is saved on this piece and shared with other clients.</color>");
            }

            if (showTechnical)
            {
                lines.Append("\n<color=#8AD7FF>DSF TECHNICAL</color>");
                if (!hasView)
                {
                    lines.Append("\nSnapshot: <color=#FFB86C>unavailable</color> | ZDO: unavailable");
                }
                else
                {
                    int snapshotVersion = zdo.GetInt(Key + "Version", 0);
                    lines.Append("\nSnapshot: ");
                    // Any positive version counts as OK; a negative stored value is shown raw.
                    if (snapshotVersion >= 1)
                    {
                        lines.Append("<color=#7CFC98>OK (v").Append(snapshotVersion).Append(")</color>");
                    }
                    else if (snapshotVersion == 0)
                    {
                        lines.Append("<color=#FF6B6B>MISSING</color>");
                    }
                    else
                    {
                        lines.Append("<color=#FFB86C>v").Append(snapshotVersion).Append("</color>");
                    }
                    lines.Append(" | ZDO: ").Append(view.IsOwner() ? "<color=#7CFC98>Owner</color>" : "Remote");
                    lines.Append("\nVisual: ").Append(visualShapeStatus);
                    if (!barStack)
                    {
                        // Reads the model straight from the ZDO key instead of through Read, so no
                        // normalisation happens before the lookup.
                        string modelName = zdo.GetString(Key + "Model", DefaultModelName);
                        if (AppearanceSettings.ModelSources.TryGetValue(modelName, out string modelPrefab) &&
                            ForgePileStageDefinitions.TryGetNativeModelWorldSize(modelPrefab, out Vector3 modelSize))
                        {
                            lines.Append("\nDropped-world reference @ 1.0: ")
                                .Append(modelSize.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" × ")
                                .Append(modelSize.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" × ")
                                .Append(modelSize.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" m");
                        }
                    }
                }
            }

            return lines.ToString();
        }

        /// <summary>
        /// Adds the "Full at" prefix to values such as "75%", giving "Full at 75%". "Match Storage
        /// Capacity" passes through only for piles; a bar stack holding it shows "Full at Match
        /// Storage Capacity".
        /// </summary>
        private static string FormatLooksFullAt(string value, bool barStack)
        {
            if (string.Equals(value, "Always Full", StringComparison.Ordinal)) return "Always Full";
            if (!barStack && string.Equals(value, "Match Storage Capacity", StringComparison.Ordinal))
            {
                return "Match Storage Capacity";
            }
            return "Full at " + value;
        }

        /// <summary>
        /// Keeps the text before the first " (", so "Default (12 stages)" becomes "Default". The
        /// index must be above 0, so a status starting with " (" is kept whole.
        /// </summary>
        private string GetMeshDebugName()
        {
            if (string.IsNullOrEmpty(visualShapeStatus))
            {
                return "Materials stack";
            }
            int suffix = visualShapeStatus.IndexOf(" (", StringComparison.Ordinal);
            return suffix > 0 ? visualShapeStatus.Substring(0, suffix) : visualShapeStatus;
        }

        /// <summary>
        /// Returns the list the visual stack is currently driving, which after Apply is the
        /// generated stage list rather than originalStages.
        /// </summary>
        private List<Transform> GetCurrentStages()
        {
            if (!EnsureStages() || !visualStack) return null;
            return visualStack.stackMeshes;
        }

        /// <summary>
        /// Without a container or inventory the fill is taken as 0; otherwise the same fill rules
        /// as the live display decide the count.
        /// </summary>
        private int GetExpectedVisibleStageCount(List<Transform> stages)
        {
            if (stages == null || stages.Count == 0) return 0;
            Container container = GetComponent<Container>();
            Inventory inventory = container ? container.GetInventory() : null;
            return ForgeVisualStack.CalculateVisibleStageCount(
                inventory != null ? GetVisualFillPercentage(inventory) : 0f,
                stages.Count,
                !barStack);
        }

        /// <summary>
        /// Shows the first count stages and hides the rest, never fewer than one: a count of 0 over
        /// 8 stages still shows stage 0.
        /// </summary>
        private static void ForceVisibleStageCount(List<Transform> stages, int count)
        {
            if (stages == null || stages.Count == 0) return;
            count = Mathf.Clamp(count, 1, stages.Count);
            for (int index = 0; index < stages.Count; index++)
            {
                if (stages[index]) stages[index].gameObject.SetActive(index < count);
            }
        }

        /// <summary>
        /// Sorted and 1-based for display: {4, 0, 2} becomes "1,3,5".
        /// </summary>
        private static string FormatDebugIndices(IEnumerable<int> indices)
        {
            return string.Join(",", indices.OrderBy(index => index).Select(index => (index + 1).ToString()).ToArray());
        }

        /// <summary>
        /// Common start of each debug action: keeps the layer cursor in range after the stage count
        /// changed and seeds an unset or out-of-range sequence from the fill. A fill of 0 stages
        /// seeds sequence index 0, matching the one-stage minimum elsewhere.
        /// </summary>
        private int PrepareDebugMeshSession(List<Transform> stages)
        {
            int normal = GetExpectedVisibleStageCount(stages);
            debugSelectedStageIndex = Mathf.Clamp(debugSelectedStageIndex, 0, Mathf.Max(0, stages.Count - 1));
            debugBaselineVisibleStages = normal;
            if (debugSelectedSequenceIndex < 0 || debugSelectedSequenceIndex >= stages.Count)
            {
                debugSelectedSequenceIndex = Mathf.Clamp(Math.Max(1, normal) - 1, 0, stages.Count - 1);
            }
            return normal;
        }

        /// <summary>
        /// In manual mode the chosen sequence; otherwise the fill count minus one, so 4 visible
        /// stages map to index 3.
        /// </summary>
        private int GetDisplayedDebugSequenceIndex(List<Transform> stages, int normal)
        {
            if (stages == null || stages.Count == 0) return 0;
            return debugSequenceOverrideActive
                ? Mathf.Clamp(debugSelectedSequenceIndex, 0, stages.Count - 1)
                : Mathf.Clamp(Math.Max(1, normal) - 1, 0, stages.Count - 1);
        }

        /// <summary>
        /// Looks up the set for one sequence. With create set, an empty set is added and returned,
        /// so write paths never see null while read paths leave the maps unchanged.
        /// </summary>
        private static HashSet<int> GetDebugSequenceOverrides(
            Dictionary<int, HashSet<int>> map, int sequenceIndex, bool create)
        {
            if (map == null) return null;
            if (map.TryGetValue(sequenceIndex, out HashSet<int> values)) return values;
            if (!create) return null;
            values = new HashSet<int>();
            map[sequenceIndex] = values;
            return values;
        }

        /// <summary>
        /// Starts from the requested count and then applies pins; hides are applied after pins, so
        /// an index present in both sets ends up hidden.
        /// </summary>
        private void ApplyDebugMeshOverrides(List<Transform> stages, int normal)
        {
            if (stages == null || stages.Count == 0) return;
            int sequence = GetDisplayedDebugSequenceIndex(stages, normal);
            int requested = debugSequenceOverrideActive
                ? Mathf.Clamp(sequence + 1, 1, stages.Count) : Mathf.Clamp(normal, 1, stages.Count);
            HashSet<int> addOverrides = GetDebugSequenceOverrides(debugForcedOnBySequence, sequence, false);
            HashSet<int> removeOverrides = GetDebugSequenceOverrides(debugForcedOffBySequence, sequence, false);
            for (int index = 0; index < stages.Count; index++)
            {
                if (!stages[index]) continue;
                bool visible = index < requested;
                if (addOverrides != null && addOverrides.Contains(index)) visible = true;
                if (removeOverrides != null && removeOverrides.Contains(index)) visible = false;
                stages[index].gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Steps the manual sequence with wrap-around. The C# remainder keeps the sign of the
        /// dividend, so from index 0 with delta -1 over 8 stages it is -1, and adding the count
        /// gives 7.
        /// </summary>
        internal bool DebugSelectSequence(int delta)
        {
            List<Transform> stages = GetCurrentStages();
            if (stages == null || stages.Count == 0) return false;
            int normal = PrepareDebugMeshSession(stages);
            if (!debugSequenceOverrideActive)
            {
                // Seed the manual sequence at the currently displayed count so
                // entering sequence mode causes no visible jump.
                debugSelectedSequenceIndex = Mathf.Clamp(Math.Max(1, normal) - 1, 0, stages.Count - 1);
                debugSequenceOverrideActive = true;
            }
            int target = (debugSelectedSequenceIndex + delta) % stages.Count;
            if (target < 0) target += stages.Count;
            debugSelectedSequenceIndex = target;
            ApplyDebugMeshOverrides(stages, normal);
            if (MaterialLogging.DebugEnabled)
            {
                Jotunn.Logger.LogInfo(appearancePrefab + ": Mesh debug selected sequence " +
                    (debugSelectedSequenceIndex + 1) + "/" + stages.Count + "; layer " +
                    (debugSelectedStageIndex + 1) + "/" + stages.Count + ".");
            }
            return true;
        }

        /// <summary>
        /// Only moves the layer cursor, wrapping the same way; stage visibility is unchanged until
        /// a pin or hide is set.
        /// </summary>
        internal bool DebugSelectMesh(int delta)
        {
            List<Transform> stages = GetCurrentStages();
            if (stages == null || stages.Count == 0) return false;
            int normal = PrepareDebugMeshSession(stages);
            int target = (debugSelectedStageIndex + delta) % stages.Count;
            if (target < 0) target += stages.Count;
            debugSelectedStageIndex = target;
            int displayedSequence = GetDisplayedDebugSequenceIndex(stages, normal);
            if (MaterialLogging.DebugEnabled)
            {
                Jotunn.Logger.LogInfo(appearancePrefab + ": Mesh debug sequence " +
                    (displayedSequence + 1) + "/" + stages.Count + ", selected layer " +
                    (debugSelectedStageIndex + 1) + "/" + stages.Count + ".");
            }
            return true;
        }

        /// <summary>
        /// Pins or hides the selected layer for the current sequence, entering manual mode first if
        /// needed. Moving the index from one set to the other keeps it in at most one set for that
        /// sequence.
        /// </summary>
        internal bool DebugSetSelectedMeshVisible(bool visible)
        {
            List<Transform> stages = GetCurrentStages();
            if (stages == null || stages.Count == 0) return false;
            int normal = PrepareDebugMeshSession(stages);
            if (!debugSequenceOverrideActive)
            {
                debugSelectedSequenceIndex = Mathf.Clamp(Math.Max(1, normal) - 1, 0, stages.Count - 1);
                debugSequenceOverrideActive = true;
            }
            int sequence = Mathf.Clamp(debugSelectedSequenceIndex, 0, stages.Count - 1);
            int index = Mathf.Clamp(debugSelectedStageIndex, 0, stages.Count - 1);
            HashSet<int> addOverrides = GetDebugSequenceOverrides(debugForcedOnBySequence, sequence, true);
            HashSet<int> removeOverrides = GetDebugSequenceOverrides(debugForcedOffBySequence, sequence, true);
            if (visible)
            {
                removeOverrides.Remove(index);
                addOverrides.Add(index);
            }
            else
            {
                addOverrides.Remove(index);
                removeOverrides.Add(index);
            }
            ApplyDebugMeshOverrides(stages, normal);
            if (MaterialLogging.DebugEnabled)
            {
                Jotunn.Logger.LogInfo(appearancePrefab + ": Mesh debug sequence " +
                    (sequence + 1) + "/" + stages.Count + ", layer " +
                    (index + 1) + "/" + stages.Count + " " + (visible ? "locked ON" : "hidden") + ".");
            }
            return true;
        }

        /// <summary>
        /// Returns whether any debug state existed before the reset. The stages go back to the
        /// fill-driven count and the sequence is reseeded from it; the layer cursor is left where
        /// it was.
        /// </summary>
        internal bool DebugResetSequenceOverrides()
        {
            List<Transform> stages = GetCurrentStages();
            bool hadState = debugSequenceOverrideActive || debugForcedOnBySequence.Count > 0 ||
                debugForcedOffBySequence.Count > 0;
            ClearDebugMeshState(false);
            if (stages != null && stages.Count > 0)
            {
                int normal = GetExpectedVisibleStageCount(stages);
                ForceVisibleStageCount(stages, normal);
                debugSelectedSequenceIndex = Mathf.Clamp(Math.Max(1, normal) - 1, 0, stages.Count - 1);
            }
            if (hadState && MaterialLogging.DebugEnabled)
            {
                Jotunn.Logger.LogInfo(appearancePrefab + ": Mesh debug sequence/layer overrides reset.");
            }
            return hadState;
        }

        /// <summary>
        /// Reapplies pins and the manual count after something else, such as a fill update, changed
        /// stage visibility. Returns false and does nothing when no debug state exists; if the
        /// stages have gone, the debug state is cleared.
        /// </summary>
        internal bool RefreshDebugMeshOverride()
        {
            if (!(debugSequenceOverrideActive || debugForcedOnBySequence.Count > 0 || debugForcedOffBySequence.Count > 0)) return false;
            List<Transform> stages = GetCurrentStages();
            if (stages == null || stages.Count == 0)
            {
                ClearDebugMeshState(false);
                return false;
            }
            int normal = PrepareDebugMeshSession(stages);
            ApplyDebugMeshOverrides(stages, normal);
            return true;
        }

        /// <summary>
        /// Unlike DebugResetSequenceOverrides, this also moves the layer cursor back to 0.
        /// </summary>
        internal void ClearDebugMeshOverride()
        {
            List<Transform> stages = GetCurrentStages();
            ClearDebugMeshState(true);
            if (stages != null && stages.Count > 0)
            {
                ForceVisibleStageCount(stages, GetExpectedVisibleStageCount(stages));
            }
        }

        private void ClearDebugMeshState(bool resetSelection)
        {
            debugForcedOnBySequence.Clear();
            debugForcedOffBySequence.Clear();
            debugSequenceOverrideActive = false;
            debugBaselineVisibleStages = -1;
            debugSelectedSequenceIndex = -1;
            if (resetSelection) debugSelectedStageIndex = 0;
        }

        /// <summary>
        /// Rebuilds a snapshot from the ZDO, checking each value and falling back through older key
        /// names. A ZDO holding only Scale 2 and no Layout reads with LayoutScale 2, ModelScale 2,
        /// LayoutHeight 1 and the native shape, because Layout falls back to Shape and then to
        /// NativeShape.
        /// </summary>
        private AppearanceSnapshot Read(ZDO zdo)
        {
            string shape = AppearanceSettings.NormalizeGeneratedLayout(
                zdo.GetString(Key + "Layout", zdo.GetString(Key + "Shape", NativeShape)));
            string finish = zdo.GetString(Key + "Finish", "As Material");
            string model = zdo.GetString(Key + "Model", DefaultModelName);
            float rememberedScale = Mathf.Clamp(zdo.GetFloat(Key + "Scale", 1f), 0.5f, 3f);
            float rememberedHeight = Mathf.Clamp(zdo.GetFloat(Key + "Height", 1f), 0.5f, 1.5f);
            // Fill settings missing from the ZDO default to the current config rather than to
            // constants, so a piece saved without them follows config changes.
            AppearanceSnapshot defaults = Settings != null ? Settings.Capture() : null;
            string looksFullAt = defaults != null
                ? defaults.LooksFullAt
                : barStack
                    ? "100%"
                    : "Match Storage Capacity";
            string fillBasis = defaults != null ? defaults.FillBasis : "Occupied Slots";

            // Older bar keys supply defaults of 2 columns and 5 rows for BarAcross and BarLayers
            // when the newer keys are absent.
            int legacyColumns = Mathf.Clamp(zdo.GetInt(Key + "BarColumns", 2), 1, 12);
            int legacyRows = Mathf.Clamp(zdo.GetInt(Key + "BarRows", 5), 1, 20);
            int version = zdo.GetInt(Key + "Version", 0);
            // Bar stacks get fixed pile values (Custom preset, native shape, Default model, scales
            // 1, offset 0) and piles get fixed bar values (2 by 2 by 5, Occupied Slots); unknown
            // shape, model or material names fall back to the piece's defaults.
            AppearanceSnapshot choice = new AppearanceSnapshot
            {
                Preset = barStack ? "Custom" : zdo.GetString(Key + "Preset", "Custom"),
                Shape = !barStack && shapes.ContainsKey(shape) ? shape : NativeShape,
                Model = !barStack && AppearanceSettings.ModelSources.ContainsKey(model)
                    ? model
                    : barStack
                        ? "Default"
                        : DefaultModelName,
                Material = NormalizeMaterialChoice(zdo.GetString(Key + "Material", barStack ? "Default" : "Model Default"), barStack),
                Scale = barStack ? 1f : rememberedScale,
                LayoutScale = barStack ? 1f : Mathf.Clamp(zdo.GetFloat(Key + "LayoutScale", rememberedScale), 0.5f, 3f),
                LayoutHeight = barStack
                    ? 1f
                    : Mathf.Clamp(zdo.GetFloat(Key + "LayoutHeight", rememberedHeight), 0.1f, 8f),
                ModelScale = barStack
                    ? 1f
                    : Mathf.Clamp(zdo.GetFloat(Key + "ModelScale", rememberedScale), 0.25f, 3f),
                VisualVerticalOffset = barStack
                    ? 0f
                    : Mathf.Clamp(
                        zdo.GetFloat(Key + "VisualVerticalOffset",
                            zdo.GetFloat(Key + "VisualYOffset", 0f)),
                        -0.5f,
                        0.5f),
                Tint = AppearanceSnapshot.NormalizeTint(zdo.GetString(Key + "Tint", "#FFFFFF")),
                Finish = NormalizeFinish(finish),
                BarArrangement = NormalizeBarArrangement(zdo.GetString(Key + "BarArrangement", "Vanilla Cross-Stacked")),
                BarAcross = barStack ? Mathf.Clamp(zdo.GetInt(Key + "BarAcross", legacyColumns), 1, 12) : 2,
                BarDeep = barStack ? Mathf.Clamp(zdo.GetInt(Key + "BarDeep", 2), 1, 12) : 2,
                BarLayers = barStack ? Mathf.Clamp(zdo.GetInt(Key + "BarLayers", legacyRows), 1, 20) : 5,
                FillBasis = barStack
                    ? DynamicStorageMaterialsPlugin.NormalizeBarFillBasis(
                        zdo.GetString(Key + "FillBasis", fillBasis))
                    : "Occupied Slots",
                LooksFullAt = barStack
                    ? DynamicStorageMaterialsPlugin.NormalizeBarLooksFullAt(zdo.GetString(Key + "LooksFullAt", looksFullAt))
                    : DynamicStorageMaterialsPlugin.NormalizePileLooksFullAt(
                        zdo.GetString(Key + "LooksFullAt", looksFullAt))
            };
            // Piece-specific remaps. The black core and frostcore remaps of Pyramid apply at every
            // version, so those two pieces never keep the Pyramid layout.
            if (!barStack && string.Equals(appearancePrefab, "DSM_ObsidianPile", StringComparison.Ordinal))
            {
                // Appearances saved before version 15 used the flint model for
                // this pile; move them to the obsidian model.
                if (version < 15 && string.Equals(choice.Model, "Flint", StringComparison.Ordinal))
                {
                    choice.Model = "Obsidian";
                }
            }
            else if (!barStack && string.Equals(appearancePrefab, "DSM_BlackCorePile", StringComparison.Ordinal) &&
                     string.Equals(choice.Shape, "Pyramid", StringComparison.Ordinal))
            {
                choice.Shape = "Flint - Experimental";
            }
            else if (!barStack && string.Equals(appearancePrefab, "DSM_FrostcorePile", StringComparison.Ordinal) &&
                     string.Equals(choice.Shape, "Pyramid", StringComparison.Ordinal))
            {
                choice.Shape = "Grausten";
            }
            if (barStack)
            {
                // Version 6 used the old fixed 2 columns x 1 deep x 5 rows
                // default. Migrate only that exact old value; every other
                // saved bar arrangement wins.
                if (version == 6 &&
                    choice.BarArrangement == "Vanilla Cross-Stacked" &&
                    choice.BarAcross == 2 && choice.BarDeep == 1 && choice.BarLayers == 5)
                {
                    choice.BarDeep = 2;
                }
                // The saved dimensions are then cut to the current visual bar limit, which can
                // shrink a stored layout when the limit is lower.
                ClampBarDimensionsToVisualLimit(choice);
            }
            ModelTuning.Read(zdo, "DSM.Editor.ModelTune.", choice);
            return choice;
        }

        /// <summary>
        /// Bar stacks call the untouched material "Default" and piles "Model Default"; "Default"
        /// given for a pile becomes "Model Default", and names missing from MaterialSources fall
        /// back to the matching default.
        /// </summary>
        private static string NormalizeMaterialChoice(string value, bool isBarStack)
        {
            if (isBarStack)
            {
                return string.Equals(value, "Default", StringComparison.Ordinal) ? "Default" :
                    AppearanceSettings.MaterialSources.ContainsKey(value) ? value : "Default";
            }
            if (string.IsNullOrEmpty(value) || string.Equals(value, "Default", StringComparison.Ordinal) || string.Equals(value, "Model Default", StringComparison.Ordinal))
            {
                return "Model Default";
            }
            return AppearanceSettings.MaterialSources.ContainsKey(value) ? value : "Model Default";
        }

        /// <summary>
        /// Captures the native state once. At least two native stages are required; with fewer,
        /// every call returns false and Apply builds nothing. Once captured, it returns true
        /// without looking again.
        /// </summary>
        private bool EnsureStages()
        {
            if (originalStages != null) return true;
            visualStack = GetComponent<ForgeVisualStack>();
            if (!visualStack) return false;
            List<Transform> stages = visualStack.stackMeshes;
            if (stages == null || stages.Count < 2) return false;

            // Copied because visualStack.stackMeshes is later replaced by generated stage lists,
            // while this list must keep naming the native stages.
            originalStages = new List<Transform>(stages);
            foreach (Transform stage in originalStages)
            {
                if (!stage) continue;
                originalStageLocalPositions[stage] = stage.localPosition;
                originalStageLocalScales[stage] = stage.localScale;
                // Shared materials are recorded, and later recolouring assigns new arrays instead
                // of editing these assets.
                foreach (MeshRenderer renderer in stage.GetComponentsInChildren<MeshRenderer>(true))
                    initialMaterials[renderer] = renderer.sharedMaterials;
                foreach (Collider collider in stage.GetComponentsInChildren<Collider>(true))
                {
                    if (!collider) continue;
                    if (barStack)
                    {
                        originalColliderEnabled[collider] = collider.enabled;
                    }
                    else
                    {
                        // A template/model swap replaces the visible stage
                        // meshes. Keep the original native model collider from
                        // blocking entry or casting shadows, but retain it in
                        // the list so the native stages can be restored.
                        collider.enabled = false;
                    }
                }
            }
            // Taken across the whole piece once; renderers added later by generated layouts are
            // not in this table, so Apply's enable pass only touches native ones.
            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
                originalRendererEnabled[renderer] = renderer.enabled;
            return true;
        }

        /// <summary>
        /// Removes item effects now and queues a rebuild through editorRefresh; the cleared
        /// identity makes that rebuild run even if the snapshot is unchanged.
        /// </summary>
        internal void RefreshEffects()
        {
            MaterialItemEffects.Clear(transform);
            appliedIdentity = null;
            editorRefresh.Request(Time.unscaledTime);
        }

        /// <summary>
        /// If no appearance was ever applied, only item effects are attached to the native pile
        /// stages; otherwise a default snapshot is applied to undo the earlier one.
        /// </summary>
        private void ApplyOriginal()
        {
            if (appliedIdentity == null)
            {
                ForgeVisualStack stacking = GetComponent<ForgeVisualStack>();
                if (!barStack && stacking && stacking.stackMeshes != null)
                    AttachItemEffects(stacking.stackMeshes, defaultMaterialPrefab, false);
                return;
            }
            Apply(new AppearanceSnapshot(), false);
        }

        /// <summary>
        /// Turns a snapshot into visuals, changing the snapshot in place as it is normalised. The
        /// preview flag shows all stages instead of the inventory fill and is kept apart in the
        /// identity.
        /// </summary>
        private void Apply(AppearanceSnapshot choice, bool preview)
        {
            // Without usable native stages nothing is built and only the status text changes.
            if (!EnsureStages()) { visualShapeStatus = "Unavailable (no Materials visual stages)"; return; }
            if (barStack)
            {
                choice.Shape = "Default";
                choice.Model = "Default";
            }
            else
            {
                if (choice.Shape == "Default") choice.Shape = NativeShape;
                if (!AppearanceSettings.ModelSources.ContainsKey(choice.Model)) choice.Model = DefaultModelName;
            }
            float visualRotation = editorRotationPreview ?? EditorRotation;
            string visualStyle = editorStylePreview ?? EditorStyle;
            if (MaterialLiveTuning.Enabled && visualStyle != "Pile")
            {
                // The legacy barrel/crate silhouettes are much smaller than the
                // authored pile silhouettes. Keep the saved offset, but do not
                // lift the placeholder above its generated floor while tuning.
                choice.VisualVerticalOffset = 0f;
            }
            // Everything that changes the result goes into the identity: the snapshot's own
            // identity, preview or piece, rotation, style and, for containers, the container
            // state. An unchanged identity returns here, which keeps the half-second poll cheap.
            string identity = choice.Identity + (preview ? "|preview" : "|piece")
                + "|rotation=" + visualRotation.ToString()
                + "|style=" + visualStyle
                + "|container=" + (visualStyle == "Pile" ? "" : LegacyPropAppearance.Effective(transform, visualStyle).Identity);
            if (appliedIdentity == identity) return;
            // Effects and all render-only helpers are undone before rebuilding, so each Apply
            // starts from the native piece.
            MaterialItemEffects.Clear(transform);
            editorContainerMask.Restore();
            editorRotationMeshes.Restore();
            editorModelMeshes.Restore();
            editorStyleMeshes.Restore();
            // Repeated editor previews can leave the tinted native stage meshes
            // as the current parent hierarchy. Restore the original piece shell
            // before replacing the visual set so no native stage can accumulate
            // on top of a generated layout.
            RestoreOriginalStageTransforms();
            // Pile controls scale stage transforms, not the root, so the root goes back to its
            // placed scale before rebuilding.
            if (!barStack) transform.localScale = originalScale;

            List<Transform> stages = originalStages;
            Transform additional = null;
            // Bar stacks count as using the default model; the bar branch below sets its own
            // stages.
            bool usesDefaultModel = barStack || string.Equals(choice.Model, DefaultModelName, StringComparison.Ordinal);
            visualShapeStatus = "Default (" + originalStages.Count + " stages)";
            if (!barStack)
            {
                // Shortcut: when the chosen shape's source prefab is this piece's native template,
                // the layout is neither generated nor independent and the model is the default,
                // the native stages are shown as they are. For a piece whose template is
                // coal_pile, Coal with the default model takes this path; Shape "Default" keeps
                // the native stages active below.
                if (!(AppearanceSettings.IsGeneratedPyramidLayout(choice.Shape)
                    || AppearanceSettings.IsIndependentPileLayout(choice.Shape)) && shapes.TryGetValue(choice.Shape, out string sourceShape)
                    && sourceShape == originalTemplatePrefab && usesDefaultModel)
                {
                    visualShapeStatus = choice.Shape + " layout | " + choice.Model +
                        " model (native, " + originalStages.Count + " stages)";
                    choice.Shape = "Default";
                }
                else if (!TryMakeShape(choice.Shape, choice.Model, out additional, out stages, out string failure, out string sourcePrefab))
                {
                    visualShapeStatus = "Default (" + choice.Shape + " / " + choice.Model + " unavailable: " + failure + ")";
                    Jotunn.Logger.LogError(appearancePrefab + ": pile layout/model " + choice.Shape + " / " + choice.Model + " unavailable: " + failure);
                    choice.Shape = "Default";
                    choice.Model = DefaultModelName;
                    stages = originalStages;
                }
                else
                {
                    visualShapeStatus = choice.Shape + " layout | " + choice.Model + " model (" + stages.Count + " stages from " + sourcePrefab + ")";
                }
            }
            // Dimensions are clamped again here because previews and live config arrive without
            // passing through Read.
            if (barStack)
            {
                choice.BarArrangement = NormalizeBarArrangement(choice.BarArrangement);
                choice.BarAcross = Mathf.Clamp(choice.BarAcross, 1, 12);
                choice.BarDeep = Mathf.Clamp(choice.BarDeep, 1, 12);
                choice.BarLayers = Mathf.Clamp(choice.BarLayers, 1, 20);
                ClampBarDimensionsToVisualLimit(choice);
                if (TryMakeBarLayout(choice.BarArrangement, choice.BarAcross, choice.BarDeep, choice.BarLayers,
                    out Transform barAdditional, out List<Transform> barStages))
                {
                    additional = barAdditional;
                    stages = barStages;
                    choice.Shape = choice.BarArrangement;
                    visualShapeStatus = $"Bars ({choice.BarArrangement}, {choice.BarAcross}x{choice.BarDeep}x{choice.BarLayers}, {stages.Count} stages)";
                }
                else
                {
                    // The native stages stay in use; Shape "Default" keeps them visible below.
                    choice.Shape = "Default";
                    visualShapeStatus = "Bars (native fallback; generated layout unavailable)";
                }
            }
            // Destroy takes effect at the end of the frame, so the old root is deactivated first
            // to vanish at once instead of rendering beside the new one.
            if (additionalVisuals) { additionalVisuals.gameObject.SetActive(false); Destroy(additionalVisuals.gameObject); additionalVisuals = null; }

            // Every native renderer gets its captured materials back before any override, and the
            // previous copies are destroyed.
            foreach (KeyValuePair<MeshRenderer, Material[]> entry in initialMaterials)
                if (entry.Key) entry.Key.sharedMaterials = entry.Value;
            ClearOwnedMaterials();
            string materialName = NormalizeMaterialChoice(choice.Material, barStack);
            bool overrideMaterials = barStack
                ? !string.Equals(materialName, "Default", StringComparison.Ordinal)
                : !string.Equals(materialName, "Model Default", StringComparison.Ordinal);
            // Starts as the first material of the first captured renderer and becomes the cached
            // source material when an override name resolves. If it does not resolve, an override
            // fills every slot with this native material.
            Material fallback = initialMaterials.Count > 0 ?
                initialMaterials.Values.FirstOrDefault()?.FirstOrDefault() : null;
            if (overrideMaterials && AppearanceSettings.MaterialSources.TryGetValue(materialName, out string materialSourcePrefab) &&
                sourceMaterials.TryGetValue(materialSourcePrefab, out Material source))
            {
                fallback = source;
            }
            // Tint is compared as the exact string "#FFFFFF", so only that value counts as
            // untinted.
            bool tinted = choice.Tint != "#FFFFFF";
            string finish = NormalizeFinish(choice.Finish);
            bool hasFinish = finish != "As Material";
            // For each renderer on the stages in use, every slot is filled from the override or
            // its own material. With tint or finish, each distinct source material is copied once
            // and the copy is shared by every slot and renderer that used it, so two renderers
            // with the same material get one copy. Without them the source is assigned directly.
            if (overrideMaterials || tinted || hasFinish)
            {
                Color color = Color.white;
                if (tinted) ColorUtility.TryParseHtmlString(choice.Tint, out color);
                Dictionary<Material, Material> replacements = new Dictionary<Material, Material>();
                HashSet<MeshRenderer> appearanceRenderers = new HashSet<MeshRenderer>();
                foreach (Transform stage in stages)
                {
                    if (!stage) continue;
                    foreach (MeshRenderer renderer in stage.GetComponentsInChildren<MeshRenderer>(true))
                        if (renderer) appearanceRenderers.Add(renderer);
                }
                foreach (MeshRenderer renderer in appearanceRenderers)
                {
                    Material[] rendererMaterials = renderer.sharedMaterials;
                    // At least one slot, so a renderer with no materials still receives the
                    // override.
                    int count = Math.Max(1, rendererMaterials != null ? rendererMaterials.Length : 0);
                    Material[] replaced = new Material[count];
                    bool changedMaterial = false;
                    for (int slot = 0; slot < count; slot++)
                    {
                        Material sourceMaterial = overrideMaterials ? fallback :
                            rendererMaterials != null && slot < rendererMaterials.Length ? rendererMaterials[slot] : null;
                        if (!sourceMaterial) continue;
                        Material renderMaterial = sourceMaterial;
                        if ((tinted || hasFinish) && !replacements.TryGetValue(sourceMaterial, out renderMaterial))
                        {
                            renderMaterial = new Material(sourceMaterial);
                            ownedMaterials.Add(renderMaterial);
                            ApplyMaterialAppearance(renderMaterial, tinted, color, finish);
                            replacements[sourceMaterial] = renderMaterial;
                        }
                        replaced[slot] = renderMaterial;
                        changedMaterial = true;
                    }
                    if (changedMaterial) renderer.sharedMaterials = replaced;
                }
            }

            // Native stages are active only while the shape is "Default"; renderers and colliders
            // get their captured states back, or are switched off while a generated layout
            // replaces them.
            foreach (Transform stage in originalStages)
                if (stage) stage.gameObject.SetActive(choice.Shape == "Default");
            foreach (KeyValuePair<MeshRenderer, bool> entry in originalRendererEnabled)
                if (entry.Key) entry.Key.enabled = choice.Shape == "Default" && entry.Value;
            foreach (KeyValuePair<Collider, bool> entry in originalColliderEnabled)
                if (entry.Key) entry.Key.enabled = choice.Shape == "Default" && entry.Value;

            additionalVisuals = additional;
            // Handing the list to the visual stack lets its fill logic drive the new meshes.
            visualStack.stackMeshes = stages;
            if (barStack)
            {
                transform.localScale = originalScale;
            }
            else
            {
                transform.localScale = originalScale;
                // Stage scale and placement controls only exist for piles.
                ApplyPileVisualControls(
                    stages,
                    choice.LayoutScale,
                    choice.LayoutHeight,
                    choice.ModelScale,
                    choice.VisualVerticalOffset);
            }
            // Fill runs after stage placement, so visibility is set on the final stage list.
            UpdateFill(stages, preview, choice);
            if (!barStack)
            {
                string modelPrefab = AppearanceSettings.ModelSources.TryGetValue(choice.Model, out string modelName) ? modelName : defaultMaterialPrefab;
                AttachItemEffects(stages, modelPrefab, true);
            }
            // The container mask runs last among the helpers and is sized from the container
            // bounds the style helper produced in this same pass.
            editorStyleMeshes.Apply(transform, stages, visualStyle);
            if (!barStack)
            {
                editorModelMeshes.Apply(transform, stages, defaultMaterialPrefab, choice);
            }
            editorRotationMeshes.Apply(transform, stages, visualRotation);
            if (!barStack && editorStyleMeshes.HasContainer)
            {
                LegacyPropState state = LegacyPropAppearance.Effective(transform, visualStyle);
                editorContainerMask.Apply(transform, stages,
                    MaterialContainerVisualOptions.MaskBounds(editorStyleMeshes.ContainerBounds, state.MaskFootprint),
                    visualRotation, state.MaskStrength, visualStyle == "Barrel", true);
            }
            // Item effects were attached with deferred motion; motion is finished here, after all
            // helpers have moved the stages.
            if (!barStack) foreach (Transform stage in stages) if (stage) MaterialItemEffects.FinishMotion(stage);
            // Stored only after the whole build; if an exception escapes earlier, the stored
            // identity still differs from this one, so a later Apply rebuilds.
            appliedIdentity = identity;
            MaterialIssueDiagnostics.Visual(transform, EditorVisualWarning);
        }

        /// <summary>
        /// The third argument to Attach is true until the first stage for which Attach reports
        /// success; with stages A and B where A succeeds, B receives false. Null stages are
        /// skipped.
        /// </summary>
        private static void AttachItemEffects(IEnumerable<Transform> stages, string modelId, bool deferMotion)
        {
            bool attached = false;
            foreach (Transform stage in stages)
            {
                if (stage && MaterialItemEffects.Attach(modelId, stage, !attached, deferMotion)) attached = true;
            }
        }

        private static string NormalizeBarArrangement(string arrangement)
        {
            return AppearanceSettings.NormalizeBarArrangement(arrangement);
        }

        /// <summary>
        /// Maps empty or "Original" to "As Material" and "Shiny" to "Glossy"; any name outside the
        /// six known finishes also becomes "As Material".
        /// </summary>
        private static string NormalizeFinish(string finish)
        {
            if (string.IsNullOrEmpty(finish) || string.Equals(finish, "Original", StringComparison.Ordinal))
                return "As Material";
            if (string.Equals(finish, "Shiny", StringComparison.Ordinal)) return "Glossy";
            return finish == "Matte" || finish == "Satin" || finish == "Glossy" ||
                finish == "Metallic" || finish == "Polished Metal" || finish == "Debug Emissive"
                ? finish : "As Material";
        }

        private void ClearOwnedMaterials()
        {
            foreach (Material material in ownedMaterials)
                if (material) Destroy(material);
            ownedMaterials.Clear();
        }

        /// <summary>
        /// Colours are multiplied into the existing values, so applying twice to one material would
        /// compound; Apply only passes fresh copies. Both colour property names are handled because
        /// a shader may use either.
        /// </summary>
        internal static void ApplyMaterialAppearance(Material material, bool tinted, Color tint, string finish)
        {
            if (!material) return;
            if (tinted)
            {
                if (material.HasProperty("_Color")) material.SetColor("_Color", material.GetColor("_Color") * tint);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", material.GetColor("_BaseColor") * tint);
            }
            ApplyFinish(material, finish);
        }

        /// <summary>
        /// Sets fixed smoothness and metallic values per finish, for example Satin smoothness 0.45
        /// and Polished Metal metallic 1 with smoothness 0.94. Debug Emissive replaces the textures
        /// with white and sets a strong magenta emission.
        /// </summary>
        private static void ApplyFinish(Material material, string finish)
        {
            finish = NormalizeFinish(finish);
            if (!material || finish == "As Material") return;
            if (finish == "Matte") { SetSmoothness(material, 0.08f); }
            else if (finish == "Satin") { SetSmoothness(material, 0.45f); }
            else if (finish == "Glossy") { SetSmoothness(material, 0.90f); }
            else if (finish == "Metallic") { SetMetallic(material, 0.90f); SetSmoothness(material, 0.62f); }
            else if (finish == "Polished Metal") { SetMetallic(material, 1f); SetSmoothness(material, 0.94f); }
            else if (finish == "Debug Emissive")
            {
                Color debugColor = new Color(1f, 0f, 1f, 1f);
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", Texture2D.whiteTexture);
                if (material.HasProperty("_Color")) material.SetColor("_Color", debugColor);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", debugColor);
                if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                if (material.HasProperty("_EmissionColor"))
                {
                    material.SetColor("_EmissionColor", new Color(8f, 0f, 8f, 1f));
                    material.EnableKeyword("_EMISSION");
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                SetMetallic(material, 1f);
                SetSmoothness(material, 1f);
            }
        }

        /// <summary>
        /// Writes each smoothness property the shader has, so one call covers shaders that name it
        /// differently; values are clamped to 0..1.
        /// </summary>
        private static void SetSmoothness(Material material, float value)
        {
            value = Mathf.Clamp01(value);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", value);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", value);
            if (material.HasProperty("_GlossMapScale")) material.SetFloat("_GlossMapScale", value);
        }

        /// <summary>
        /// Sets every metallic property present. When one was set, the metallic gloss map and its
        /// keyword are removed so the map does not replace the scalar. Otherwise the specular
        /// colour moves towards white by value × 0.85: a value of 0.9 moves it 76.5 percent of the
        /// way.
        /// </summary>
        private static void SetMetallic(Material material, float value)
        {
            value = Mathf.Clamp01(value);
            bool changed = false;
            if (material.HasProperty("_Metallic")) { material.SetFloat("_Metallic", value); changed = true; }
            if (material.HasProperty("_MetallicStrength")) { material.SetFloat("_MetallicStrength", value); changed = true; }
            if (material.HasProperty("_MetallicScale")) { material.SetFloat("_MetallicScale", value); changed = true; }
            if (changed && material.HasProperty("_MetallicGlossMap"))
            {
                material.SetTexture("_MetallicGlossMap", null);
                material.DisableKeyword("_METALLICGLOSSMAP");
            }
            // When no ordinary metallic property exists, nudge the specular
            // colour towards white instead.
            if (!changed && material.HasProperty("_SpecColor"))
            {
                Color spec = material.GetColor("_SpecColor");
                material.SetColor("_SpecColor", Color.Lerp(spec, Color.white, Mathf.Clamp01(value * 0.85f)));
            }
        }

        /// <summary>
        /// Undoes ApplyPileVisualControls on the native stages; generated stages are rebuilt each
        /// time and need no restore.
        /// </summary>
        private void RestoreOriginalStageTransforms()
        {
            foreach (KeyValuePair<Transform, Vector3> entry in originalStageLocalPositions)
                if (entry.Key) entry.Key.localPosition = entry.Value;
            foreach (KeyValuePair<Transform, Vector3> entry in originalStageLocalScales)
                if (entry.Key) entry.Key.localScale = entry.Value;
        }

        /// <summary>
        /// Per stage: positions spread by layoutScale, and vertically also by layoutHeight; meshes
        /// grow by modelScale; then the stage shifts so its mesh bounds centre lands on the spread
        /// original centre. A stage at (0.2, 0.1, 0) with layout scale 2 and height 1.5 moves to
        /// (0.4, 0.3, 0). The vertical offset is added last, along the piece's up axis in world
        /// units.
        /// </summary>
        private void ApplyPileVisualControls(
            List<Transform> stages,
            float layoutScale,
            float layoutHeight,
            float modelScale,
            float visualYOffset)
        {
            if (stages == null) return;

            layoutScale = Mathf.Clamp(layoutScale, 0.5f, 3f);
            layoutHeight = Mathf.Clamp(layoutHeight, 0.1f, 8f);
            modelScale = Mathf.Clamp(modelScale, 0.25f, 3f);
            visualYOffset = Mathf.Clamp(visualYOffset, -0.5f, 0.5f);

            foreach (Transform stage in stages)
            {
                // Stages without a parent are skipped because bounds are measured in the parent's
                // space.
                if (!stage || !stage.parent) continue;

                Transform parent = stage.parent;
                bool hasCombinedBounds = TryGetCombinedMeshBounds(new[] { stage }, parent, out Bounds stageBounds);
                Vector3 stageLocalCenterBefore = hasCombinedBounds
                    ? new Vector3(
                        stageBounds.center.x * layoutScale,
                        stageBounds.center.y * layoutScale * layoutHeight,
                        stageBounds.center.z * layoutScale)
                    : Vector3.zero;
                Vector3 localPosition = stage.localPosition;
                stage.localPosition = new Vector3(
                    localPosition.x * layoutScale,
                    localPosition.y * layoutScale * layoutHeight,
                    localPosition.z * layoutScale);
                stage.localScale *= modelScale;

                if (hasCombinedBounds && TryGetCombinedMeshBounds(new[] { stage }, parent, out Bounds adjustedBounds))
                {
                    // Keep each stage's mesh bounds centred on its scaled
                    // original centre after the model scale is applied.
                    stage.localPosition += stageLocalCenterBefore - adjustedBounds.center;
                }

                if (!Mathf.Approximately(visualYOffset, 0f))
                {
                    stage.position += transform.up * visualYOffset;
                }
            }
        }

        /// <summary>
        /// Picks the snapshot in the order live config, editor preview, the ZDO, config, defaults.
        /// A valid ZDO is read even before a snapshot has been saved, in which case Read supplies
        /// its own defaults.
        /// </summary>
        internal float GetVisualFillPercentage(Inventory inventory)
        {
            if (inventory == null) return 0f;
            ZNetView view = GetComponent<ZNetView>();
            AppearanceSnapshot choice =
                MaterialLiveTuning.Enabled && !barStack && Settings != null ? Settings.Capture() :
                editorPreview ?? (view != null && view.IsValid() && view.GetZDO() != null
                    ? Read(view.GetZDO()) : Settings != null ? Settings.Capture() : new AppearanceSnapshot());
            return GetVisualFillPercentage(inventory, choice);
        }

        /// <summary>
        /// With a ForgeStorageCapacity the snapshot's fill basis and full point decide the fill;
        /// without one the plain share of used slots is used. The result passes through
        /// MaterialFullnessDebug.Fill last.
        /// </summary>
        private float GetVisualFillPercentage(Inventory inventory, AppearanceSnapshot choice)
        {
            if (inventory == null) return 0f;
            ForgeStorageCapacity capacity = GetComponent<ForgeStorageCapacity>();
            float filled = capacity
                ? capacity.GetVisualFillPercentage(
                    inventory,
                    choice != null ? choice.FillBasis : "Occupied Slots",
                    choice != null
                        ? choice.LooksFullAt
                        : barStack
                            ? "100%"
                            : "Match Storage Capacity")
                : inventory.SlotsUsedPercentage();
            return MaterialFullnessDebug.Fill(inventory, filled);
        }

        /// <summary>
        /// A preview fills to 100, so every stage shows. Otherwise the inventory fill goes to the
        /// visual stack, which receives the stage list first so it drives the right meshes.
        /// </summary>
        private void UpdateFill(List<Transform> stages, bool preview, AppearanceSnapshot choice)
        {
            float filled = 0f;
            if (!preview)
            {
                Container container = GetComponent<Container>();
                Inventory inventory = container ? container.GetInventory() : null;
                if (inventory != null)
                {
                    filled = GetVisualFillPercentage(inventory, choice);
                }
            }
            if (visualStack)
            {
                visualStack.stackMeshes = stages;
                visualStack.SetVisualsActive(preview ? 100f : filled);
                return;
            }

            int visible = preview
                ? stages.Count
                : ForgeVisualStack.CalculateVisibleStageCount(filled, stages.Count, !barStack);

            for (int index = 0; index < stages.Count; index++)
                if (stages[index]) stages[index].gameObject.SetActive(preview || index < visible);

            ForgePileCollisionProxy collisionProxy = GetComponent<ForgePileCollisionProxy>();
            if (collisionProxy) collisionProxy.RefreshFromStages(stages);
        }

        /// <summary>
        /// Applies the current per-stack bar cap to the snapshot's dimensions through local copies
        /// that are written back afterwards.
        /// </summary>
        private static void ClampBarDimensionsToVisualLimit(AppearanceSnapshot choice)
        {
            if (choice == null) return;

            int across = choice.BarAcross;
            int deep = choice.BarDeep;
            int layers = choice.BarLayers;
            AppearanceSettings.SanitizeBarDimensionsToLimit(
                choice.BarArrangement, ref across, ref deep, ref layers,
                DynamicStorageMaterialsPlugin.CurrentMaxVisualBarsPerStack);
            choice.BarAcross = across;
            choice.BarDeep = deep;
            choice.BarLayers = layers;
        }

        /// <summary>
        /// Clones the largest native bar mesh into a grid. Sizes come from that mesh in piece
        /// space, and its axes are sorted so the long axis lies along local x in the normal pose
        /// and along z in the transverse pose.
        /// </summary>
        private bool TryMakeBarLayout(string arrangement, int across, int deep, int layers, out Transform visualRoot, out List<Transform> stages)
        {
            visualRoot = null;
            stages = originalStages;
            arrangement = NormalizeBarArrangement(arrangement);
            // Never rely on callers having sanitized the dimensions. A saved
            // appearance may be larger than this server's current cap.
            AppearanceSettings.SanitizeBarDimensionsToLimit(
                arrangement, ref across, ref deep, ref layers,
                DynamicStorageMaterialsPlugin.CurrentMaxVisualBarsPerStack);
            int expectedCount = AppearanceSettings.CalculateBarVisualCount(arrangement, across, deep, layers);
            int maximumAllowed = DynamicStorageMaterialsPlugin.CurrentMaxVisualBarsPerStack;
            if (expectedCount > maximumAllowed)
            {
                if (MaterialLogging.DebugEnabled)
                {
                    Jotunn.Logger.LogWarning(appearancePrefab +
                        ": bar layout requested " + expectedCount +
                        " visual bars; server maximum is " + maximumAllowed + ".");
                }
                return false;
            }

            // The template is the renderer whose mesh bounds have the longest diagonal in piece
            // space.
            MeshRenderer source = originalStages.Where(stage => stage)
                .SelectMany(stage => stage.GetComponentsInChildren<MeshRenderer>(true))
                .Where(renderer => renderer.GetComponent<MeshFilter>() && renderer.GetComponent<MeshFilter>().sharedMesh)
                .OrderByDescending(renderer => MeshBoundsMagnitudeInSpace(renderer, transform)).FirstOrDefault();
            if (!source) return false;

            Mesh mesh = source.GetComponent<MeshFilter>().sharedMesh;
            // Bar scale relative to the piece root, per axis; an axis whose root scale is near
            // zero uses 1 instead of dividing by it.
            Vector3 relativeScale = new Vector3(
                Mathf.Abs(transform.lossyScale.x) > 0.0001f ? source.transform.lossyScale.x / transform.lossyScale.x : 1f,
                Mathf.Abs(transform.lossyScale.y) > 0.0001f ? source.transform.lossyScale.y / transform.lossyScale.y : 1f,
                Mathf.Abs(transform.lossyScale.z) > 0.0001f ? source.transform.lossyScale.z / transform.lossyScale.z : 1f);

            Vector3 localSize = Vector3.Scale(mesh.bounds.size, relativeScale);
            float longAxis = Mathf.Max(localSize.x, Mathf.Max(localSize.y, localSize.z));
            float shortAxis = Mathf.Min(localSize.x, Mathf.Min(localSize.y, localSize.z));
            // The middle axis is what remains of the sum: for a 0.6 × 0.1 × 0.2 mesh, long 0.6,
            // short 0.1, middle 0.2.
            float middleAxis = localSize.x + localSize.y + localSize.z - longAxis - shortAxis;
            // Lays the longest axis along local x: a mesh tallest in y is rolled -90° about z, one
            // longest in z is turned 90° about y, and otherwise it is already aligned. The
            // transverse pose adds a further 90° yaw.
            Quaternion normalModel = localSize.y >= localSize.x && localSize.y >= localSize.z ? Quaternion.Euler(0f, 0f, -90f)
                : localSize.z >= localSize.x ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            Quaternion transverseModel = Quaternion.Euler(0f, 90f, 0f) * normalModel;

            // Layer height uses the short axis and row steps the middle and long axes, each padded
            // by 4 percent and clamped. The 0.6 × 0.1 × 0.2 mesh gives 0.104 layer spacing, 0.208
            // same-direction spacing, 0.624 cross spacing and a split offset of max(0.208, 0.312)
            // = 0.312.
            float spacing = Mathf.Clamp(shortAxis * 1.04f, 0.045f, 0.26f);
            float sameSpacing = Mathf.Clamp(middleAxis * 1.04f, 0.08f, 0.52f);
            float otherSpacing = Mathf.Clamp(longAxis * 1.04f, 0.18f, 1.3f);
            float splitCenteringOffset = Mathf.Max(sameSpacing, otherSpacing * 0.5f);
            float nativeJitter = Mathf.Clamp(longAxis * 0.010f, 0.0015f, 0.010f);
            float nativeSideJitter = Mathf.Clamp(middleAxis * 0.012f, 0.0015f, 0.010f);
            // Seed from the piece's world position, so the misaligned jitter is the same on every
            // client and after reloads.
            int appearanceSeed = StableBarAppearanceSeed(transform.position);

            GameObject holder = new GameObject("DSM_bar_layout_visuals");
            holder.layer = source.gameObject.layer;
            visualRoot = holder.transform;
            visualRoot.SetParent(transform, false);
            stages = new List<Transform>(expectedCount);
            bool crossStacked = AppearanceSettings.IsCrossStackedArrangement(arrangement);
            bool brickStacked = AppearanceSettings.IsBrickStackedArrangement(arrangement);
            bool sideways = AppearanceSettings.IsBrickStackedSidewaysArrangement(arrangement);
            bool misaligned = AppearanceSettings.IsMisalignedArrangement(arrangement);
            if (brickStacked) deep = AppearanceSettings.NormalizeBrickDeepDimension(deep);
            float misalignMultiplier = misaligned ? 1.12f : 1f;
            float effectiveSpacing = sameSpacing * misalignMultiplier;
            float effectiveOtherSpacing = otherSpacing * misalignMultiplier;
            float effectiveSplitOffset = splitCenteringOffset * misalignMultiplier;
            int barIndex = 0;

            // Cross-stacked layers place bars in pairs: each group spans two columns and two rows
            // and holds two bars, side by side on even layers and turned on odd ones. If
            // normalisation leaves 4 across and 4 deep, each layer holds 2 × 2 × 2 = 8 bars, and
            // group 0 centres at (0.5 - 1.5) × offset, one split offset left of centre.
            if (crossStacked)
            {
                across = AppearanceSettings.NormalizeCrossStackDimension(across);
                deep = AppearanceSettings.NormalizeCrossStackDimension(deep);
                int crossAcross = across / 2;
                int crossDeep = deep / 2;
                float groupCenter = (across - 1) * 0.5f;
                float crossCenter = (deep - 1) * 0.5f;
                for (int layer = 0; layer < layers; layer++)
                {
                    bool oddLayer = (layer & 1) != 0;
                    for (int bay = 0; bay < crossDeep; bay++)
                    {
                        for (int group = 0; group < crossAcross; group++)
                        {
                            for (int half = 0; half < 2; half++)
                            {
                                float primaryAxis;
                                float secondaryAxis;
                                Quaternion rotation;
                                if (!oddLayer)
                                {
                                    primaryAxis = group * 2f + 0.5f;
                                    secondaryAxis = bay * 2f + half;
                                    rotation = normalModel;
                                }
                                else
                                {
                                    primaryAxis = group * 2f + half;
                                    secondaryAxis = bay * 2f + 0.5f;
                                    rotation = transverseModel;
                                }

                                Vector3 localPosition = new Vector3(
                                    (primaryAxis - groupCenter) * effectiveSplitOffset,
                                    layer * spacing,
                                    (secondaryAxis - crossCenter) * effectiveSplitOffset);
                                // Misaligned layouts add small position noise and up to 8° of yaw,
                                // all from StableBarNoise with fixed salts, so each bar keeps its
                                // offset between rebuilds.
                                if (misaligned)
                                {
                                    localPosition.x += StableBarNoise(appearanceSeed, barIndex, 11) * (nativeJitter * 0.35f);
                                    localPosition.z += StableBarNoise(appearanceSeed, barIndex, 29) * (nativeSideJitter * 0.35f);
                                    float yaw = StableBarNoise(appearanceSeed, barIndex, 47) * 8f;
                                    rotation = Quaternion.Euler(0f, yaw, 0f) * rotation;
                                }
                                AddGeneratedBar(holder, visualRoot, source, relativeScale, localPosition, rotation, barIndex++, stages);
                            }
                        }
                    }
                }
            }
            else
            {
                // Plain and brick layouts: a grid of across by deep bars per layer. Brick layouts
                // drop one row on odd layers, which moves the remaining rows half a step so they
                // straddle the joints below.
                for (int layer = 0; layer < layers; layer++)
                {
                    bool splitAlternateLayer = brickStacked && (layer & 1) != 0;
                    int layerAcross = across;
                    int layerDeep = deep;
                    if (splitAlternateLayer)
                    {
                        if (sideways)
                        {
                            if (across > 1) layerAcross--;
                        }
                        else if (deep > 1)
                        {
                            layerDeep--;
                        }
                    }
                    float layerAcrossCenter = (layerAcross - 1) * 0.5f;
                    float layerDeepCenter = (layerDeep - 1) * 0.5f;

                    for (int bay = 0; bay < layerDeep; bay++)
                    {
                        for (int slot = 0; slot < layerAcross; slot++)
                        {
                            float sameAxis = slot - layerAcrossCenter;
                            float otherAxis = bay - layerDeepCenter;
                            Vector3 localPosition = new Vector3(otherAxis * effectiveOtherSpacing, layer * spacing, sameAxis * effectiveSpacing);
                            Quaternion rotation = normalModel;
                            if (misaligned)
                            {
                                localPosition.x += StableBarNoise(appearanceSeed, barIndex, 61) * (nativeJitter * 0.3f);
                                localPosition.z += StableBarNoise(appearanceSeed, barIndex, 79) * (nativeSideJitter * 0.3f);
                                float yawRange = brickStacked ? 7f : 8f;
                                int yawSalt = brickStacked ? 313 : 97;
                                float yaw = StableBarNoise(appearanceSeed, barIndex, yawSalt) * yawRange;
                                rotation = Quaternion.Euler(0f, yaw, 0f) * normalModel;
                            }
                            AddGeneratedBar(holder, visualRoot, source, relativeScale, localPosition, rotation, barIndex++, stages);
                        }
                    }
                    // The shortened brick layer leaves gaps at the edges, filled by completion
                    // bars: pairs at both ends of the across axis for the sideways variant,
                    // otherwise transverse bars at both ends of the deep axis.
                    if (brickStacked && splitAlternateLayer &&
                        ((sideways && across > 1) || (!sideways && deep > 1)))
                    {
                        if (sideways)
                        {
                            float deepCenter = (deep - 1) * 0.5f;
                            float acrossOffset = (across - 1) * 0.5f * effectiveSpacing;
                            int completionCount = deep / 2;
                            for (int half = 0; half < completionCount; half++)
                            {
                                float otherAxis = (half * 2f + 0.5f - deepCenter) * effectiveOtherSpacing;
                                for (int side = -1; side <= 1; side += 2)
                                {
                                    Vector3 localPosition = new Vector3(
                                        otherAxis,
                                        layer * spacing,
                                        side * acrossOffset);
                                    Quaternion completionRotation = normalModel;
                                    if (misaligned)
                                    {
                                        localPosition.x += StableBarNoise(appearanceSeed, barIndex, 401) * (nativeJitter * 0.25f);
                                        localPosition.z += StableBarNoise(appearanceSeed, barIndex, 409) * (nativeSideJitter * 0.25f);
                                        float yaw = StableBarNoise(appearanceSeed, barIndex, 419) * 6.5f;
                                        completionRotation = Quaternion.Euler(0f, yaw, 0f) * completionRotation;
                                    }
                                    AddGeneratedBar(holder, visualRoot, source, relativeScale,
                                        localPosition, completionRotation, barIndex++, stages);
                                }
                            }
                        }
                        else
                        {
                            float transverseCoverage = (deep - 1) * 0.5f * effectiveOtherSpacing + longAxis * 0.5f;
                            float alignedHalfCoverage = middleAxis * 0.5f;
                            // Places the transverse bars just outside the aligned ones, never
                            // closer than the centre.
                            float transverseOffset = Mathf.Max(0f, transverseCoverage - alignedHalfCoverage);
                            // Worked case: 3 across, 2 deep. The odd layer keeps 1 row of 3, then
                            // (3 + 1) / 2 = 2 half positions, 0.5 and min(2.5, 2) = 2, each placed
                            // on both sides, adding 4 bars for 7 on that layer.
                            int transverseHalfCount = (across + 1) / 2;
                            float middleCenter = (across - 1) * 0.5f;
                            for (int half = 0; half < transverseHalfCount; half++)
                            {
                                float nudgedHalf = Mathf.Min(half * 2f + 0.5f, across - 1);
                                float sameAxis = (nudgedHalf - middleCenter) * effectiveSpacing;
                                for (int side = -1; side <= 1; side += 2)
                                {
                                    Vector3 localPosition = new Vector3(
                                        side * transverseOffset,
                                        layer * spacing,
                                        sameAxis);
                                    Quaternion completionRotation = transverseModel;
                                    if (misaligned)
                                    {
                                        localPosition.x += StableBarNoise(appearanceSeed, barIndex, 421) * (nativeJitter * 0.25f);
                                        localPosition.z += StableBarNoise(appearanceSeed, barIndex, 431) * (nativeSideJitter * 0.25f);
                                        float yaw = StableBarNoise(appearanceSeed, barIndex, 439) * 6.5f;
                                        completionRotation = Quaternion.Euler(0f, yaw, 0f) * completionRotation;
                                    }
                                    AddGeneratedBar(holder, visualRoot, source, relativeScale,
                                        localPosition, completionRotation, barIndex++, stages);
                                }
                            }
                        }
                    }
                }
            }

            // Returns false when no bar was produced.
            visualRoot.localScale = Vector3.one;
            return stages.Count > 0;
        }

        /// <summary>
        /// Rounds the position to tenths before mixing, so tiny float differences between clients
        /// give the same seed: (12.34, 5.0, -3.06) uses 123, 50 and -31. unchecked lets the
        /// products wrap.
        /// </summary>
        private static int StableBarAppearanceSeed(Vector3 worldPosition)
        {
            int x = Mathf.RoundToInt(worldPosition.x * 10f);
            int y = Mathf.RoundToInt(worldPosition.y * 10f);
            int z = Mathf.RoundToInt(worldPosition.z * 10f);
            return unchecked(((17 * 31 + x) * 31 + y) * 31 + z);
        }

        /// <summary>
        /// Returns a value from -1 to 1: the low 24 bits range from 0 to 16777215, and dividing by
        /// 8388607.5 then subtracting 1 maps 0 to -1 and 16777215 to 1. Different salts give
        /// separate values for the same bar.
        /// </summary>
        private static float StableBarNoise(int seed, int index, int salt)
        {
            // Small avalanche hash. This is stable across reloads and server
            // joins for the same placed container, without per-layer copying.
            unchecked
            {
                int value = seed ^ index * 374761393 ^ salt * 668265263;
                value = (value ^ (int)((uint)value >> 13)) * 1274126177;
                return ((value ^ (int)((uint)value >> 16)) & 0x00ffffff) / 8388607.5f - 1f;
            }
        }

        /// <summary>
        /// Each bar is a new object sharing the source mesh and material array by reference, with
        /// the source's shadow settings.
        /// </summary>
        private static void AddGeneratedBar(GameObject holder, Transform visualRoot, MeshRenderer source,
            Vector3 scale, Vector3 position, Quaternion rotation, int index, List<Transform> stages)
        {
            GameObject stage = new GameObject("DSM_bar_" + index) { layer = holder.layer };
            Transform stageTransform = stage.transform;
            stageTransform.SetParent(visualRoot, false);
            stageTransform.localPosition = position;
            stageTransform.localRotation = rotation;
            stageTransform.localScale = scale;
            MeshFilter meshFilter = stage.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
            MeshRenderer renderer = stage.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = source.sharedMaterials;
            renderer.shadowCastingMode = source.shadowCastingMode;
            renderer.receiveShadows = source.receiveShadows;

            // Generated bars carry their own per-bar collider; the native model
            // collider remains disabled while this layout is active.
            BoxCollider collider = stage.AddComponent<BoxCollider>();
            // The box matches the mesh bounds in the bar's own space, so it follows the bar's
            // position, rotation and scale.
            collider.center = meshFilter.sharedMesh.bounds.center;
            collider.size = meshFilter.sharedMesh.bounds.size;
            stages.Add(stageTransform);
        }

        /// <summary>
        /// Ranks template candidates; renderers without a mesh rank as 0.
        /// </summary>
        private static float MeshBoundsMagnitudeInSpace(MeshRenderer renderer, Transform relativeTo)
        {
            return TryGetRendererMeshBounds(renderer, relativeTo, out Bounds bounds) ? bounds.size.magnitude : 0f;
        }

        /// <summary>
        /// Union of all renderer bounds under the roots, expressed in relativeTo's space; returns
        /// false when no renderer has a mesh.
        /// </summary>
        private static bool TryGetCombinedMeshBounds(IEnumerable<Transform> roots, Transform relativeTo, out Bounds combined)
        {
            combined = default;
            bool found = false;
            if (roots == null || !relativeTo) return false;
            foreach (Transform root in roots)
            {
                if (!root) continue;
                foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!TryGetRendererMeshBounds(renderer, relativeTo, out Bounds rendererBounds)) continue;
                    if (!found)
                    {
                        combined = rendererBounds;
                        found = true;
                    }
                    else
                    {
                        combined.Encapsulate(rendererBounds.min);
                        combined.Encapsulate(rendererBounds.max);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// A mesh turned 45° about y gives a box in relativeTo space wider than the mesh itself,
        /// since its rotated corners reach further out along the axes.
        /// </summary>
        private static bool TryGetRendererMeshBounds(MeshRenderer renderer, Transform relativeTo, out Bounds result)
        {
            result = default;
            if (!renderer || !relativeTo) return false;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            if (!mesh) return false;

            // Convert all eight mesh-bound corners. This correctly accounts
            // for any number of nested local scales/translations without
            // approximating from lossyScale.
            Bounds local = mesh.bounds;
            Vector3 center = local.center;
            Vector3 extents = local.extents;
            bool found = false;
            for (int xSign = -1; xSign <= 1; xSign += 2)
            for (int ySign = -1; ySign <= 1; ySign += 2)
            for (int zSign = -1; zSign <= 1; zSign += 2)
            {
                Vector3 corner = center + Vector3.Scale(extents, new Vector3(xSign, ySign, zSign));
                Vector3 worldCorner = renderer.transform.TransformPoint(corner);
                Vector3 rootCorner = relativeTo.InverseTransformPoint(worldCorner);
                if (!found)
                {
                    result = new Bounds(rootCorner, Vector3.zero);
                    found = true;
                }
                else
                {
                    result.Encapsulate(rootCorner);
                }
            }
            return found;
        }

        /// <summary>
        /// Builds a throwaway set of pyramid templates, turns them into model stages under a new
        /// root and trims them for the current container style. The finally block destroys the
        /// template holder on every path; on failure the new root is destroyed too and the native
        /// stages are returned.
        /// </summary>
        private bool TryMakeGeneratedPyramidShape(string layoutName, GameObject modelPrefab, out Transform visualRoot,
            out List<Transform> stages, out string failureReason, out string sourcePrefab)
        {
            visualRoot = null;
            stages = originalStages;
            failureReason = "generated layout unavailable";
            sourcePrefab = "generated " + layoutName;

            GameObject templateHolder = new GameObject("DSM_pyramid_layout_templates");
            List<Transform> templates = new List<Transform>();
            try
            {
                BuildGeneratedPyramidTemplates(templateHolder.transform, templates);
                if (templates.Count == 0)
                {
                    failureReason = "generated layout produced no stages";
                    return false;
                }

                GameObject holder = new GameObject("DSM_appearance_visuals");
                // The root takes the layer of the first native stage, or the piece's own layer
                // when that stage is missing.
                holder.layer = originalStages[0] ? originalStages[0].gameObject.layer : gameObject.layer;
                visualRoot = holder.transform;
                visualRoot.SetParent(transform, false);
                visualRoot.localScale = Vector3.one;

                if (ForgePileStageDefinitions.TryBuildModelStagesFromTemplates(
                    modelPrefab, templateHolder.transform, templates, visualRoot, null, holder.layer,
                    "DSM_fill_", 16, out stages, out string debugSummary))
                {
                    MaterialPyramidBarrel.Trim(stages, layoutName, editorStylePreview ?? EditorStyle);
                    sourcePrefab = sourcePrefab + " + " + modelPrefab.name + " model";
                    if (MaterialLogging.DebugEnabled) Jotunn.Logger.LogDebug(debugSummary);
                    return true;
                }
                failureReason = debugSummary;
                Destroy(holder);
                visualRoot = null;
                stages = originalStages;
                return false;
            }
            finally
            {
                Destroy(templateHolder);
            }
        }

        /// <summary>
        /// Builds 30 template stages in four square levels of 4, 3, 2 and 1 per side (16 + 9 + 4 +
        /// 1), each level 0.22 higher and stepped 0.30 apart, so neighbouring 0.34 cubes overlap.
        /// </summary>
        private static void BuildGeneratedPyramidTemplates(Transform root, List<Transform> templates)
        {
            const float width = 0.34f;
            const float length = 0.34f;
            const float height = 0.22f;
            const float stepX = 0.30f;
            const float stepZ = 0.30f;
            int index = 0;

            void AddStage(Vector3 position, Vector3 size, Quaternion rotation)
            {
                GameObject holder = new GameObject("DSM_pyramid_template_" + index++);
                Transform stage = holder.transform;
                stage.SetParent(root, false);
                stage.localPosition = position;
                stage.localRotation = rotation;

                // Each template carries a scaled cube only for its bounds; the cube's collider is
                // removed immediately so it never takes part in physics.
                GameObject bounds = GameObject.CreatePrimitive(PrimitiveType.Cube);
                bounds.name = "bounds";
                UnityEngine.Object.DestroyImmediate(bounds.GetComponent<Collider>());
                bounds.transform.SetParent(stage, false);
                bounds.transform.localPosition = Vector3.zero;
                bounds.transform.localRotation = Quaternion.identity;
                bounds.transform.localScale = size;
                templates.Add(stage);
            }

            int[] rows = { 4, 3, 2, 1 };
            for (int level = 0; level < rows.Length; level++)
            {
                int across = rows[level];
                int deep = rows[level];
                float center = (across - 1) * 0.5f;
                float depthCenter = (deep - 1) * 0.5f;
                for (int z = 0; z < deep; z++)
                {
                    for (int x = 0; x < across; x++)
                    {
                        Vector3 position = new Vector3((x - center) * stepX, level * height,
                            (z - depthCenter) * stepZ);
                        // Base items get an irregular yaw from a fixed formula, upper items
                        // multiples of 90°. Base item x 0, z 0 gets 1 × 3 × 31.17 = 93.51°; level
                        // 1 item x 1, z 2 with 3 across gets (1 + 6 + 1) % 4 = 0, so 0°.
                        float yaw = level == 0
                            ? Mathf.Repeat(x * 127.13f + z * 53.71f + (x + 1) * (z + 3) * 31.17f, 360f)
                            : ((x + z * across + level) % 4) * 90f;
                        AddStage(position, new Vector3(width, length, width), Quaternion.Euler(0f, yaw, 0f));
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the model, then builds from the first route that applies: independent pile
        /// layouts, the generated pyramid, or a pile prefab from shapes. Pile prefabs use an
        /// authored stage set, the Grausten stage set, or templates from a registered source prefab
        /// or from the prefab's own renderers. Every failure returns the native stages with a
        /// reason.
        /// </summary>
        private bool TryMakeShape(string shape, string modelName, out Transform visualRoot, out List<Transform> stages,
            out string failureReason, out string sourcePrefab)
        {
            visualRoot = null;
            stages = originalStages;
            failureReason = "unknown shape";
            sourcePrefab = "";
            if (!AppearanceSettings.ModelSources.TryGetValue(modelName, out string modelPrefabName))
            {
                failureReason = "unknown model " + modelName;
                return false;
            }
            GameObject modelPrefab = PrefabManager.Instance.GetPrefab(modelPrefabName);
            if (!modelPrefab)
            {
                failureReason = "model prefab " + modelPrefabName + " missing";
                return false;
            }
            bool generatedPyramid = AppearanceSettings.IsGeneratedPyramidLayout(shape);
            if (AppearanceSettings.IsIndependentPileLayout(shape))
            {
                GameObject independentHolder = new GameObject("DSM_appearance_visuals");
                independentHolder.layer = originalStages[0] ? originalStages[0].gameObject.layer : gameObject.layer;
                independentHolder.transform.SetParent(transform, false);
                AppearanceSnapshot layoutChoice = new AppearanceSnapshot();
                // Selects a builder by name: packed layouts, the settled diamond pile, the fabric
                // stack, and otherwise the neat pyramid, whose two flags pick the 2 × 3 and 2 × 2
                // variants. Each receives a fresh default snapshot.
                bool independentBuilt = MaterialPackedLayouts.Contains(shape) ? MaterialPackedLayouts.Build(
                        modelPrefab, independentHolder.transform, layoutChoice, shape,
                        editorStylePreview ?? EditorStyle, out stages, out string independentFailure) :
                    shape == "Settled diamond pile" ? MaterialSettledDiamondPile.Build(modelPrefab,
                        independentHolder.transform, layoutChoice, out stages, out independentFailure) :
                    shape == "Fabric stack" ? MaterialFabricStack.Build(modelPrefab,
                        independentHolder.transform, null, layoutChoice, out stages,
                        out independentFailure) : MaterialNeatPyramid.Build(
                        modelPrefab, independentHolder.transform, layoutChoice, out stages,
                        out independentFailure, shape == "Neat pyramid 2 x 3",
                        shape == "Neat pyramid 2 x 2");
                if (independentBuilt)
                {
                    visualRoot = independentHolder.transform;
                    sourcePrefab = shape + " + " + modelPrefabName + " model";
                    return true;
                }
                // Deactivated before Destroy so a half-built root does not render for the rest of
                // the frame.
                independentHolder.SetActive(false);
                Destroy(independentHolder);
                stages = originalStages;
                failureReason = independentFailure;
                return false;
            }
            if (generatedPyramid)
            {
                return TryMakeGeneratedPyramidShape(shape, modelPrefab, out visualRoot, out stages, out failureReason,
                    out sourcePrefab);
            }
            // A name missing from shapes fails with the initial "unknown shape" reason.
            if (!shapes.TryGetValue(shape, out string prefabName))
                return false;
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (!prefab)
            {
                failureReason = "vanilla pile " + prefabName + " missing";
                return false;
            }

            bool authoredLayout = ForgePileStageDefinitions.HasAuthoredRendererOrder(prefabName);
            bool graustenLayout = ForgePileStageDefinitions.IsGrausten(prefabName);
            GameObject layoutSource = prefab;
            List<Transform> templates = null;
            bool allStagesRegistered = false;
            if (!authoredLayout && !graustenLayout)
            {
                // A registered source is preferred only if its visual stack lists at least two
                // stages, all under that prefab and without repeats; otherwise the prefab's own
                // native candidates are used, and fewer than two of them fails.
                registeredShapeSources.TryGetValue(shape, out string registeredSourcePrefab);
                GameObject registeredSource = string.IsNullOrEmpty(registeredSourcePrefab)
                    ? null : PrefabManager.Instance.GetPrefab(registeredSourcePrefab);
                ForgeVisualStack registeredVisualStack = registeredSource
                    ? registeredSource.GetComponent<ForgeVisualStack>() : null;
                if (registeredSource && registeredVisualStack != null && registeredVisualStack.stackMeshes != null
                    && registeredVisualStack.stackMeshes.Count >= 2
                    && registeredVisualStack.stackMeshes.All(stage => stage && stage.IsChildOf(registeredSource.transform))
                    && registeredVisualStack.stackMeshes.Distinct().Count() == registeredVisualStack.stackMeshes.Count)
                {
                    layoutSource = registeredSource;
                    templates = new List<Transform>(registeredVisualStack.stackMeshes);
                    allStagesRegistered = true;
                    sourcePrefab = registeredSource.name;
                }
                else
                {
                    List<MeshRenderer> templateRenderers = DynamicStorageMaterialsPlugin.GetNativePileCandidates(prefab);
                    if (templateRenderers == null || templateRenderers.Count < 2)
                    {
                        failureReason = prefab.name + " has fewer than two usable native layout renderers";
                        return false;
                    }
                    templates = templateRenderers.Select(renderer => renderer.transform).ToList();
                    sourcePrefab = prefab.name;
                }
            }
            else if (graustenLayout)
            {
                sourcePrefab = prefab.name + " (authored 27-stage layout)";
            }
            else
            {
                sourcePrefab = prefab.name + " (authored layout)";
            }

            GameObject visualHolder = new GameObject("DSM_appearance_visuals");
            visualHolder.layer = originalStages[0] ? originalStages[0].gameObject.layer : gameObject.layer;
            visualRoot = visualHolder.transform;
            visualRoot.SetParent(transform, false);
            // Obsidian layouts built from the prefab itself are lifted by the configured ground
            // offset; stages from a registered source are not.
            if (!allStagesRegistered && (string.Equals(shape, "Obsidian", StringComparison.Ordinal) ||
                string.Equals(shape, "Obsidian - Experimental", StringComparison.Ordinal)))
            {
                visualRoot.localPosition += Vector3.up * DynamicStorageMaterialsPlugin.ObsidianVisualGroundOffset;
            }
            // The visual root takes the template prefab's scale relative to the piece's placed
            // scale, so stages keep the template's size; near-zero axes use 1.
            Vector3 relativeScale = new Vector3(
                Mathf.Abs(originalScale.x) > 0.0001f ? layoutSource.transform.localScale.x / originalScale.x : 1f,
                Mathf.Abs(originalScale.y) > 0.0001f ? layoutSource.transform.localScale.y / originalScale.y : 1f,
                Mathf.Abs(originalScale.z) > 0.0001f ? layoutSource.transform.localScale.z / originalScale.z : 1f);
            visualRoot.localScale = relativeScale;

            bool built;
            string debugSummary;
            if (authoredLayout)
            {
                built = ForgePileStageDefinitions.TryBuildAuthoredModelStages(
                    modelPrefab, prefabName, visualRoot, null, visualHolder.layer, "DSM_fill_", out stages, out debugSummary);
            }
            else if (graustenLayout)
            {
                built = ForgePileStageDefinitions.TryBuildGraustenModelStages(
                    modelPrefab, visualRoot, null, visualHolder.layer, "DSM_fill_", out stages, out debugSummary);
            }
            else
            {
                built = ForgePileStageDefinitions.TryBuildModelStagesFromTemplates(
                    modelPrefab, layoutSource.transform, templates, visualRoot, null,
                    visualHolder.layer, "DSM_fill_", 0, out stages, out debugSummary);
            }
            if (built)
            {
                sourcePrefab = sourcePrefab + " + " + modelPrefabName + " model";
                if (MaterialLogging.DebugEnabled)
                {
                    Jotunn.Logger.LogDebug(debugSummary);
                }
                return true;
            }
            failureReason = debugSummary;
            Destroy(visualHolder);
            visualRoot = null;
            stages = originalStages;
            return false;
        }

        private static bool BelongsToStage(Transform mesh, Transform stage, HashSet<Transform> allStages)
        {
            for (Transform current = mesh; current; current = current.parent)
            {
                if (allStages.Contains(current)) return current == stage;
            }
            return false;
        }

        /// <summary>
        /// Undoes effects and helpers and destroys the material copies when the piece goes away;
        /// generated roots are children of this transform and are destroyed with it.
        /// </summary>
        private void OnDestroy()
        {
            MaterialItemEffects.Clear(transform);
            editorContainerMask.Restore();
            editorRotationMeshes.Restore();
            editorModelMeshes.Restore();
            editorStyleMeshes.Restore();
            ClearOwnedMaterials();
        }

        /// <summary>
        /// Layout name to the pile prefab that supplies stages or scale. Read only accepts names
        /// listed here, GetNativeShape looks names up in reverse, and several layouts share one
        /// prefab.
        /// </summary>
        private static readonly Dictionary<string, string> shapes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Coal", "coal_pile" }, { "Stone", "stone_pile" }, { "Black Marble", "blackmarble_pile" },
            { "Grausten", "grausten_pile" }, { "Flint", "flint_pile" },
            { "Flint - Experimental", "flint_pile" }, { "Obsidian", "obsidian_pile" },
            { "Obsidian - Experimental", "obsidian_pile" },
            { "Pyramid", "coal_pile" }, { "Neat pyramid", "coal_pile" },
            { "Neat pyramid 2 x 3", "coal_pile" },
            { "Neat pyramid 2 x 2", "coal_pile" }, { "Fabric stack", "coal_pile" },
            { "Settled diamond pile", "coal_pile" }, { "Packed jute rolls", "coal_pile" },
            { "Thread rows 4 x 2 x 2", "coal_pile" }, { "Packed serpent scales", "coal_pile" },
            { "Packed carapace shells", "coal_pile" }, { "Tucked strap rolls", "coal_pile" }
        };
        /// <summary>
        /// Per shape, a prefab whose own visual stack is preferred as the stage template source
        /// when it passes the checks in TryMakeShape.
        /// </summary>
        private static readonly Dictionary<string, string> registeredShapeSources = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Coal", "DSM_ResinPile" }, { "Stone", "DSM_GreydwarfEyePile" },
            { "Flint", "DSM_FlintPile" }, { "Flint - Experimental", "DSM_FlintPile" }
        };
    }
}
