/*
 * Sets up the material storage mod. Awake binds all settings, registers the dsm_log_limit console
 * command, installs Harmony patches and subscribes to Jotunn registration events, and OnDestroy
 * undoes the subscriptions and patches. When prefabs are registered, each template definition is
 * cloned from a vanilla pile into a networked Container piece whose fill stages are rebuilt from
 * native or item meshes, then added to the Hammer; when pieces are registered, icons are rendered
 * and Hammer visibility is reapplied. The static Current instance is the shared state that the
 * Harmony postfixes and other types reach through static accessors. Hover postfixes record
 * short-lived hover targets that LateUpdate reads each frame to act on debug key presses.
 */
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// The attributes make Jotunn a hard load dependency and, through Jotunn's network
    /// compatibility check, require the server and every client to run this mod with versions
    /// matching down to the patch number. Awake publishes the loaded instance as Current, and
    /// OnDestroy clears it only if it is still that same instance.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal sealed class DynamicStorageMaterialsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.gardetec.DynamicStorageMaterials";
        public const string PluginName = "Dynamic Storage Materials";
        public const string PluginVersion = "2.0.4";

        /// <summary>
        /// Owns the SetCreator placement postfix and the Container and ItemDrop hover postfixes.
        /// Whichever install method runs first creates it, and OnDestroy unpatches it.
        /// </summary>
        private Harmony placementHarmony;
        /// <summary>
        /// Owns the restriction, capacity, barrel, build-menu and optional feature patches that
        /// Awake installs. OnDestroy unpatches it.
        /// </summary>
        private Harmony restrictionHarmony;
        /// <summary>
        /// Set after the first OnPiecesRegistered starts the icon coroutines, so later registration
        /// events do not render the same icons again.
        /// </summary>
        private bool pieceIconsQueued;
        private ConfigEntry<bool> showMeshDebugHover;
        private ConfigEntry<bool> debugLogging;
        private ConfigEntry<bool> showOlderPileNotice;
        private ConfigEntry<bool> showTechnicalDebugHover;
        private ConfigEntry<bool> showDroppedModelDebugHover;
        private ConfigEntry<bool> showStorageDebugTooltip;
        /// <summary>
        /// Reads false while the entry is unbound, so the deletion override stays off until Awake
        /// has run BindDebugSettings.
        /// </summary>
        internal bool AllowDeletionOfProtectedPiles => allowDeletionOfProtectedPiles != null && allowDeletionOfProtectedPiles.Value;
        private ConfigEntry<bool> allowDeletionOfProtectedPiles;
        private ConfigEntry<bool> enableApplyConfigDebug;
        private ConfigEntry<int> orePileStorageCapacity;
        private ConfigEntry<int> ingotStackStorageCapacity;
        private ConfigEntry<int> maxVisualBarsPerStack;
        private ConfigEntry<int> maximumWoodLogs;
        /// <summary>
        /// Static, so code without a plugin reference can read the limit. It uses 100 when there is
        /// no Current instance or bound entry, and passes the value through
        /// MaterialLogLayoutMath.Limit in either case.
        /// </summary>
        internal static int CurrentMaximumWoodLogs => MaterialLogLayoutMath.Limit(Current?.maximumWoodLogs?.Value ?? 100);
        /// <summary>
        /// Accepts a new log limit only on the server and only within 1 to
        /// MaterialLogLayoutMath.MaximumModels. Otherwise it returns false without writing, and the
        /// dsm_log_limit command turns that into its usage message.
        /// </summary>
        internal bool SetMaximumWoodLogs(int limit)
        {
            if (!CanEditServerCapacity || maximumWoodLogs == null || limit < 1 || limit > MaterialLogLayoutMath.MaximumModels) return false;
            maximumWoodLogs.Value = limit; return true;
        }

        private ConfigEntry<bool> showForgeBuildPieces;
        private ConfigEntry<string> additionalMaterialPrefabs;
        /// <summary>
        /// Never null: an unbound entry reads as an empty list.
        /// </summary>
        internal string AdditionalMaterialPrefabs => additionalMaterialPrefabs?.Value ?? "";
        private ConfigEntry<KeyCode> appearanceEditorKey;
        /// <summary>
        /// Falls back to P while the entry is not yet bound.
        /// </summary>
        internal KeyCode AppearanceEditorKey => appearanceEditorKey?.Value ?? KeyCode.P;
        /// <summary>
        /// True only with a live network instance whose local player is admin or host. Both
        /// material-support edit paths check it.
        /// </summary>
        internal bool CanEditMaterialSupport => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
        /// <summary>
        /// Adds an item prefab ID to the synced support list. The ID must first pass
        /// MaterialTrialCatalog.TryValidateItem. An ID already in the validated set returns true
        /// without rewriting the config, and any other ID goes through CommitMaterialSupport.
        /// </summary>
        internal bool AddMaterialSupport(string id)
        {
            string reason;
            if (!CanEditMaterialSupport || !MaterialTrialCatalog.TryValidateItem(id, out reason)) return false;
            if (MaterialTrialCatalog.Validated.Contains(id)) return true;
            return CommitMaterialSupport(id);
        }
        /// <summary>
        /// Appends the ID to the comma-separated config value and reports whether validation then
        /// accepted it. Assigning Value raises SettingChanged, and the Awake handler for that event
        /// reruns MaterialTrialCatalog.Validate, so the final Validated check sees the refreshed
        /// set. Example: the existing value " Flint, ,Resin" plus "Ice" becomes "Flint,Resin,Ice".
        /// Blank entries are dropped, and the ordinal Distinct keeps an already-listed ID only
        /// once.
        /// </summary>
        private bool CommitMaterialSupport(string id)
        {
            string reason;
            if (additionalMaterialPrefabs == null || !MaterialTrialCatalog.TryValidateItem(id, out reason)) return false;
            string[] values = AdditionalMaterialPrefabs.Split(',').Select(x=>x.Trim()).Where(x=>x.Length>0).Concat(new[]{id}).Distinct(StringComparer.Ordinal).ToArray();
            string next = string.Join(",", values);
            // Rejects the change without writing when the joined list would exceed 4096
            // characters, leaving the current list as it was.
            if (next.Length > 4096) return false;
            additionalMaterialPrefabs.Value = next;
            return MaterialTrialCatalog.Validated.Contains(id);
        }

        /// <summary>
        /// The pile last hovered while the R-key apply tool is on. LateUpdate uses it only until
        /// configApplyHoverTargetUntil, which the hover postfix pushes 0.35 seconds ahead on every
        /// hover.
        /// </summary>
        private PlacedAppearance configApplyHoverTarget;
        private float configApplyHoverTargetUntil;
        /// <summary>
        /// The pile currently hovered for the mesh inspector. LateUpdate sends arrow, bracket and
        /// Right Ctrl presses to it while debugHoverTargetUntil has not passed.
        /// </summary>
        private PlacedAppearance debugHoverTarget;
        private float debugHoverTargetUntil;
        /// <summary>
        /// The one pile holding mesh overrides. LateUpdate clears its overrides before another pile
        /// takes them, and drops it when its refresh reports false or the inspector is turned off.
        /// </summary>
        private PlacedAppearance debugOverrideTarget;
        /// <summary>
        /// Shared by both hover postfixes, so only the first exception from either of them is
        /// logged and later failures are silent.
        /// </summary>
        private static bool hoverErrorLogged;
        /// <summary>
        /// Unscaled time at which LateUpdate next synchronizes config presets. It moves 0.1 seconds
        /// ahead after each sync.
        /// </summary>
        private float nextPresetConfigSync;
        internal const float ObsidianVisualGroundOffset = -0.0508f;
        /// <summary>
        /// The barrel whose debug keys LateUpdate forwards while genericDebugHoverUntil has not
        /// passed. The Container hover postfix sets it only when the mesh inspector is on.
        /// </summary>
        private MaterialBarrelAppearance genericDebugHoverTarget;
        private float genericDebugHoverUntil;
        /// <summary>
        /// Upper clamp for MaxVisualBarsPerStack, whatever value is configured.
        /// </summary>
        internal const int AbsoluteMaxVisualBarsPerStack = 400;

        /// <summary>
        /// Set first in Awake so the static accessors, AttachAppearance and the Harmony postfixes
        /// can reach the config. It is null before Awake and after OnDestroy.
        /// </summary>
        internal static DynamicStorageMaterialsPlugin Current { get; private set; }
        private ConfigEntry<bool> forceConfigPileAppearance;
        internal bool ForceConfigPileAppearance => forceConfigPileAppearance != null && forceConfigPileAppearance.Value;
        /// <summary>
        /// The appearance debug hover text follows the legacy R-key apply setting; there is no
        /// separate entry for it.
        /// </summary>
        internal bool ShowAppearanceDebugHover => EnableApplyConfigDebug;
        internal bool DebugLoggingEnabled => debugLogging != null && debugLogging.Value;
        internal bool ShowOlderPileNotice => showOlderPileNotice != null && showOlderPileNotice.Value;
        internal bool ShowMeshDebugHover => showMeshDebugHover != null && showMeshDebugHover.Value;
        internal bool ShowTechnicalDebugHover => showTechnicalDebugHover != null && showTechnicalDebugHover.Value;
        internal bool ShowDroppedModelDebugHover => showDroppedModelDebugHover != null && showDroppedModelDebugHover.Value;
        internal bool ShowStorageDebugTooltip => showStorageDebugTooltip != null && showStorageDebugTooltip.Value;
        internal bool EnableApplyConfigDebug => enableApplyConfigDebug != null && enableApplyConfigDebug.Value;
        /// <summary>
        /// Reads the synced slot count through NormalizeStorageCapacity, so a missing entry gives
        /// 20 and a value outside the list collapses to 20 or 60.
        /// </summary>
        internal int OrePileStorageCapacity => NormalizeStorageCapacity(orePileStorageCapacity != null ? orePileStorageCapacity.Value : 20);
        /// <summary>
        /// Only the server may change synced capacity or log limits. A client connected to a
        /// separate server gets false even as admin, unlike with CanEditMaterialSupport.
        /// </summary>
        internal bool CanEditServerCapacity => ZNet.instance != null && ZNet.instance.IsServer();
        /// <summary>
        /// Writes the slot count only on the server and only for the four offered sizes. The write
        /// raises SettingChanged, which runs OnStorageCapacityChanged to refresh placed storage and
        /// its visuals.
        /// </summary>
        internal bool SetEditorCapacity(int slots)
        {
            if (!CanEditServerCapacity || orePileStorageCapacity == null ||
                (slots != 10 && slots != 20 && slots != 40 && slots != 60)) return false;
            orePileStorageCapacity.Value = slots; return true;
        }

        /// <summary>
        /// Custom pieces whose Hammer icons are rendered once, on the first OnPiecesRegistered.
        /// Both RegisterStandalonePiece and QueueBarrelIcon add to it.
        /// </summary>
        private readonly List<CustomPiece> piecesNeedingIcons = new List<CustomPiece>();
        /// <summary>
        /// Must run before the first OnPiecesRegistered for the icon to be rendered, because the
        /// list is read only on that first run.
        /// </summary>
        internal void QueueBarrelIcon(CustomPiece piece){ piecesNeedingIcons.Add(piece); }
        /// <summary>
        /// Prefabs registered by RegisterStandalonePiece, which ApplyForgeBuildPieceVisibility adds
        /// to or removes from the Hammer table. A Contains check keeps duplicates out.
        /// </summary>
        private readonly List<GameObject> forgeBuildPiecePrefabs = new List<GameObject>();
        /// <summary>
        /// Reads true while the entry is unbound. Setting it writes the client-local entry, whose
        /// SettingChanged handler reapplies Hammer visibility at once.
        /// </summary>
        internal bool ShowLegacyPieces {
            get { return showForgeBuildPieces == null || showForgeBuildPieces.Value; }
            set { if (showForgeBuildPieces != null) showForgeBuildPieces.Value = value; }
        }
        internal int IngotStackStorageCapacity => NormalizeStorageCapacity(ingotStackStorageCapacity != null ? ingotStackStorageCapacity.Value : 20);
        /// <summary>
        /// Clamped to 10..AbsoluteMaxVisualBarsPerStack, with 120 when unbound. For example, a
        /// configured 5 becomes 10 and 1000 becomes 400.
        /// </summary>
        internal int MaxVisualBarsPerStack => Mathf.Clamp(maxVisualBarsPerStack != null ? maxVisualBarsPerStack.Value : 120, 10, AbsoluteMaxVisualBarsPerStack);
        internal static int CurrentMaxVisualBarsPerStack => Current != null ? Current.MaxVisualBarsPerStack : 120;
        /// <summary>
        /// Covers only the appearance, mesh and technical hovers. The dropped-model hover and the
        /// storage tooltip are checked on their own.
        /// </summary>
        internal bool ShowAnyDebugHover => EnableApplyConfigDebug || ShowMeshDebugHover || ShowTechnicalDebugHover;

        /// <summary>
        /// Binds configuration first, then installs patches, then subscribes to Jotunn registration
        /// events. The hover and placement postfixes and the registration callbacks read these
        /// entries through the properties above, so binding has to come first.
        /// </summary>
        private void Awake()
        {
            // Published before anything else, so static accessors and postfixes reached during the
            // rest of startup see this instance.
            Current = this;
            // Synced, range-limited entry read by both the console command below and
            // CurrentMaximumWoodLogs.
            maximumWoodLogs = Config.BindConfig("Performance", "Maximum logs per pile", 100,
                "Server/admin visual performance limit (1-512). Limits displayed logs in standalone wood piles. Stored items and storage capacity are unchanged. Complete rows are retained; saved layout sizes are kept.",
                synced:true, order:100, acceptableValues:new AcceptableValueRange<int>(1, MaterialLogLayoutMath.MaximumModels));
            // Args[0] is the command itself. With no argument it prints the current limit. With
            // exactly one integer it tries SetMaximumWoodLogs, which succeeds only on the server
            // and within the allowed range. Any other input, or a refused write, prints the usage
            // line. Example: 'dsm_log_limit 200' on a host prints the update message, while
            // 'dsm_log_limit abc' prints usage.
            new Terminal.ConsoleCommand("dsm_log_limit", "Show or set maximum visible logs per wood pile: dsm_log_limit [1-512]",
                args => {
                    if (args.Args.Length == 1) args.Context.AddString("Maximum logs per pile: " + CurrentMaximumWoodLogs);
                    else args.Context.AddString(args.Args.Length == 2 && int.TryParse(args.Args[1], out var value) && SetMaximumWoodLogs(value)
                        ? "Maximum visible logs updated to " + CurrentMaximumWoodLogs + ". Storage capacity is unchanged."
                        : "Use dsm_log_limit 1-512 on the host or server console.");
                }, false, false, true, false, false, false, null, false, false, true);
            // Reads keys from an older section layout straight from the config file, before they
            // are bound, so a saved choice becomes the default of the new entry. A missing file or
            // key falls back to 20 and false.
            int savedOreCapacity = ReadSavedInt("Storage Capacity",
                "Ore Pile Slots", 20);
            // Limits the synced entry to exactly the four sizes that GetStorageGrid maps to grids.
            AcceptableValueList<int> capacityChoices = new AcceptableValueList<int>(10, 20, 40, 60);
            bool buildMenuDefault = ReadSavedBool("Build Menu",
                "Show Material Build Pieces", false);
            // The saved value is normalized first, so an old value such as 50 becomes a default of
            // 20 and 80 becomes 60.
            orePileStorageCapacity = Config.BindConfig("General Settings",
                "Material Pile Slots",
                NormalizeStorageCapacity(savedOreCapacity),
                "Server-controlled slot count for Dynamic Storage Materials piles. Options: 10, 20, 40, or 60.",
                synced: true, order: 100, acceptableValues: capacityChoices);
            // Bound with the plain BepInEx Bind instead of the synced helper, so each client keeps
            // its own menu setting.
            showForgeBuildPieces = Config.Bind(
                "General Settings", "Show Material Build Pieces",
                buildMenuDefault,
                new ConfigDescription(
                    "Client-local only. Hides the thirteen legacy Materials blueprints from the Hammer build menu when off. New installations default to hidden; saved visibility preferences are retained. The new Material Storage stays visible. Existing placed storage remains registered and fully usable.",
                    null,
                    new ConfigurationManagerAttributes { Order = 90 }));
            // Capacity changes refresh placed storage; build-menu changes re-filter the Hammer
            // table.
            orePileStorageCapacity.SettingChanged += OnStorageCapacityChanged;
            showForgeBuildPieces.SettingChanged += OnShowForgeBuildPiecesChanged;
            MaterialBuildCosts.Bind(Config);
            additionalMaterialPrefabs = Config.BindConfig("General Settings", "Additional Material Prefab IDs", "",
                "Server/admin controlled. Exact, case-sensitive ItemDrop prefab IDs separated by commas. Keep entries while items are stored; missing entries never delete saved contents.",
                synced:true, order:85);
            // Any change to the ID list reruns catalog validation, which CommitMaterialSupport
            // relies on to see a newly added ID.
            additionalMaterialPrefabs.SettingChanged += (_, __) => MaterialTrialCatalog.Validate();
            appearanceEditorKey = Config.Bind(
                "Appearance Editor", "Editor Key", KeyCode.P,
                "Key used for the Materials Appearance Editor and hover prompt.");
            // Feature classes bind their own entries here, before their Harmony patches are
            // installed below.
            StorageViewerPreference.Bind(Config);
            MaterialPreferredStyle.Bind(Config);
            MaterialQuickBuild.Bind(Config);
            MaterialEffectsPreference.Bind(Config);
            MaterialAppearanceReset.Bind(Config);
            BindAppearanceEditorSettings();
            MaterialPileConfiguration.Bind(Config);
            BindDebugSettings();
            // Placement and hover hooks go on the lazily created appearance Harmony instance; all
            // remaining patches share restrictionHarmony.
            InstallPlacementHook();
            InstallHoverHook();
            restrictionHarmony = new Harmony("com.gardetec.DynamicStorageMaterials.restrictions");
            // A failed restriction or capacity install is only logged, and startup continues.
            // PrepareAsDynamicStorage later checks ForgeStorageCapacityPatches.ProtectionAvailable
            // to decide grid sizes.
            if (!ForgeInventoryRestrictionPatches.Install(restrictionHarmony))
            {
                Logger.LogError("One or more Materials item restriction hooks could not be installed.");
            }
            if (!ForgeStorageCapacityPatches.Install(restrictionHarmony))
                Logger.LogError("Materials storage-capacity safety hook could not be installed.");
            MaterialBarrelPatches.Install(restrictionHarmony);
            MaterialBuildMenu.Install(restrictionHarmony);
            // Each optional install is wrapped, so one that throws logs its message without
            // stopping the remaining installs or the event subscriptions below. The barrel and
            // build-menu installs above are not wrapped.
            try { MaterialPlacementCycleDebug.Install(restrictionHarmony); } catch (Exception ex) { Logger.LogError("Placement cycle debug unavailable: "+ex.GetBaseException().Message); }
            try { MaterialQuickBuild.Install(restrictionHarmony); } catch (Exception ex) { Logger.LogError("Quick storage build unavailable: "+ex.GetBaseException().Message); }
            try { MaterialBuildCosts.Install(restrictionHarmony); } catch (Exception ex) { Logger.LogError("Material Storage construction cost options unavailable: "+ex.GetBaseException().Message); }
            try { MaterialPreferredStyle.Install(restrictionHarmony); } catch (Exception ex) { Logger.LogError("Remember display style unavailable: "+ex.GetBaseException().Message); }
            // The appearance editor is a component on the plugin's own GameObject, so it is
            // created and destroyed with the plugin.
            gameObject.AddComponent<MaterialsAppearanceEditor>();
            // OnPrefabsRegistered unsubscribes itself after its first run; OnPiecesRegistered
            // stays subscribed until OnDestroy.
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;
            if (MaterialLogging.DebugEnabled) Logger.LogInfo(PluginName + " " + PluginVersion + " loaded; waiting for prefabs.");
        }
        /// <summary>
        /// Binds the legacy R-key entry through MaterialConfigMigration and binds the
        /// force-appearance entry. Auto-save is off while binding, so a migration writes the file
        /// once through the explicit Save. The finally block restores the previous SaveOnConfigSet
        /// value even if binding throws.
        /// </summary>
        private void BindAppearanceEditorSettings()
        {
            var migration = new MaterialConfigMigration(Config);
            bool saveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                // Retained only as a legacy permanent repair tool. The new P
                // window edits placed pieces directly and does not need this.
                enableApplyConfigDebug = migration.Bind(
                    "Appearance Editor",
                    "Pile Appearance Editor",
                    "Advanced Debug",
                    "Apply config to legacy pile with R", false,
                    new ConfigDescription("Legacy tool: hover a placed original fixed-material pile and press R to permanently save the current config recipe on that owned piece. Not needed for the P-key window. For temporary live tuning use Force configuration pile appearance.", null, new ConfigurationManagerAttributes { Order = 90, IsAdvanced = true }));
                forceConfigPileAppearance = Config.Bind(
                    "Advanced Debug", "Force configuration pile appearance", false,
                    new ConfigDescription("Temporary LOCAL visual override: all loaded Materials piles (including Barrel/Crate contents) use current material configuration values live. OFF restores saved per-piece appearances. No inventory or saved appearance writes; new materials are not auto-validated.", null, new ConfigurationManagerAttributes { Order = 120 }));
                // Turning the override on or off refreshes every loaded PlacedAppearance, so the
                // change shows without re-placing pieces. The Unity null check skips destroyed
                // objects still in the result.
                forceConfigPileAppearance.SettingChanged += (_, __) =>
                {
                    foreach (var appearance in FindObjectsOfType<PlacedAppearance>())
                        if (appearance) appearance.ForceAppearanceRefresh();
                };
                // Saves only when the migration moved a value, since auto-save is off at this
                // point.
                if (migration.Migrated) Config.Save();
            }
            finally { Config.SaveOnConfigSet = saveOnSet; }
        }

        /// <summary>
        /// Binds the client-local debug switches and the one synced deletion override.
        /// MaterialPlacementCycleDebug and MaterialFullnessDebug bind their own entries in between.
        /// </summary>
        private void BindDebugSettings()
        {
            debugLogging = Config.Bind("Debug", "Enable debug logging", false,
                "Print Materials informational messages, benign warnings and detailed diagnostics. OFF logs only errors. Client-local; does not change other mods or BepInEx logging.");
            showOlderPileNotice = Config.Bind("Debug", "Show older-pile notice", true,
                "Shows a short amber notice on older supported fixed-material piles. Turn OFF to hide it during testing or normal play. Client-local; does not hide real storage errors or change storage behavior.");
            // Synced, so only the server's value decides whether protected piles can be deleted.
            // AllowDeletionOfProtectedPiles reads it.
            allowDeletionOfProtectedPiles = Config.BindConfig("Advanced Debug", "Allow deletion of protected piles", false,
                "LAST RESORT. Server/admin controlled. Permits deletion of Materials piles whose saved contents cannot be loaded. Unloadable contents may be permanently lost and may not be dropped. Back up the world first and turn this OFF afterwards. Does not bypass an active inventory load.",
                synced:true, order:-100);

            MaterialPlacementCycleDebug.Bind(Config);
            MaterialFullnessDebug.Bind(Config);
            showStorageDebugTooltip = Config.Bind(
                "Advanced Debug", "Show Storage Debug Tooltip",
                false,
                new ConfigDescription(
                    "Advanced/debug only. Shows live DynamicStorage Materials capacity, grid and item-safety diagnostics in the hover text. Real storage-safety warnings remain visible even when this is disabled.",
                    null,
                    new ConfigurationManagerAttributes { Order = 110, IsAdvanced = true }));
            showMeshDebugHover = Config.Bind(
                "Debug", "Show Mesh Debug On Hover",
                false,
                new ConfigDescription(
                    "Mesh stage inspector used for Flint/Obsidian tuning. While looking at a Materials pile, [ and ] select the real fill sequence; Left/Right select a layer inside that sequence; Up locks that layer on; Down hides it; Right Ctrl resets all sequence/layer overrides.",
                    null,
                    new ConfigurationManagerAttributes { Order = 100 }));
            showTechnicalDebugHover = Config.Bind(
                "Debug", "Show Technical Debug On Hover",
                false,
                new ConfigDescription("Show snapshot and ZDO ownership troubleshooting information.",
                    null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            showDroppedModelDebugHover = Config.Bind(
                "Debug", "Show Dropped Model Debug On Hover",
                false,
                new ConfigDescription(
                    "Append DSM model-size diagnostics to supported loose/dropped items so Model Scale 1.0 can be verified against the actual world item.",
                    null,
                    new ConfigurationManagerAttributes { IsAdvanced = true }));
        }

        /// <summary>
        /// Runs whenever the synced slot count changes. Storage capacity components are refreshed
        /// before visual stacks, so the visuals redraw after the capacity refresh.
        /// </summary>
        private void OnStorageCapacityChanged(object sender, EventArgs args)
        {
            ForgeStorageCapacity.RefreshAll();
            ForgeVisualStack.RefreshAll();
            if (MaterialLogging.DebugEnabled) Logger.LogInfo($"Material pile storage capacity updated: {OrePileStorageCapacity} slots.");
        }

        private void OnMaximumVisualBarsChanged(object sender, EventArgs args)
        {
            foreach (var visuals in FindObjectsOfType<PlacedAppearance>())
            {
                if (visuals) visuals.ForceAppearanceRefresh();
            }
        }

        private void OnShowForgeBuildPiecesChanged(object sender, EventArgs args)
        {
            ApplyForgeBuildPieceVisibility();
        }

        /// <summary>
        /// Makes the Hammer table match the setting by adding or removing only this mod's
        /// registered prefabs, so a second run changes nothing. It returns early if the entry, the
        /// piece manager or the Hammer table is missing. Example: with three registered prefabs all
        /// listed and the setting off, all three are removed and changed ends at 3.
        /// </summary>
        private void ApplyForgeBuildPieceVisibility()
        {
            if (showForgeBuildPieces == null || PieceManager.Instance == null) return;
            PieceTable hammer = PieceManager.Instance.GetPieceTable(PieceTables.Hammer);
            if (!hammer || hammer.m_pieces == null) return;
            bool show = showForgeBuildPieces.Value; int changed = 0;
            foreach (GameObject prefab in forgeBuildPiecePrefabs)
            {
                // Skips prefabs destroyed since registration.
                if (!prefab) continue;
                bool listed = hammer.m_pieces.Contains(prefab);
                if (show && !listed) { hammer.m_pieces.Add(prefab); changed++; }
                else if (!show && listed) { hammer.m_pieces.Remove(prefab); changed++; }
            }
            if (MaterialLogging.DebugEnabled) Logger.LogInfo("Materials Hammer blueprints " + (show ? "shown" : "hidden") + (changed > 0 ? $" ({changed} menu entries updated)." : "."));
        }
        /// <summary>
        /// Scans the raw config file for 'key = value' under '[section]' and returns the first
        /// match trimmed, or null. The match needs the exact ' = ' spacing and an exact section
        /// name. A missing file, an IO error or an access error also returns null, which the typed
        /// readers turn into their fallback.
        /// </summary>
        private string ReadSavedValue(string section, string key)
        {
            try
            {
                if (!File.Exists(Config.ConfigFilePath)) return null;
                bool inSection = false; string prefix = key + " = ";
                foreach (string raw in File.ReadLines(Config.ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        // Every header line resets the section state, so a same-named key in a
                        // later section is not matched.
                        inSection = line.Substring(1, line.Length - 2) == section;
                    }
                    else if (inSection && line.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        return line.Substring(prefix.Length).Trim();
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>
        /// Example: a saved '40' returns 40, while a missing key or text such as 'forty' returns
        /// the fallback.
        /// </summary>
        private int ReadSavedInt(string section, string key, int fallback)
        {
            return int.TryParse(ReadSavedValue(section, key), out int value) ? value : fallback;
        }

        /// <summary>
        /// bool.TryParse accepts 'true' or 'false' in any letter case; anything else returns the
        /// fallback.
        /// </summary>
        private bool ReadSavedBool(string section, string key, bool fallback)
        {
            return bool.TryParse(ReadSavedValue(section, key), out bool value) ? value : fallback;
        }

        /// <summary>
        /// Exact, case-sensitive match. Every other value, null included, becomes 'Occupied Slots'.
        /// </summary>
        internal static string NormalizeBarFillBasis(string value)
        {
            return string.Equals(value, "Stored Bar Count", StringComparison.Ordinal) ?
                "Stored Bar Count" : "Occupied Slots";
        }

        /// <summary>
        /// Keeps only the listed choices, exactly as written. Null, '30%' or '100 %' all become
        /// '100%'.
        /// </summary>
        internal static string NormalizeBarLooksFullAt(string value)
        {
            if (string.Equals(value, "Always Full", StringComparison.Ordinal)) return "Always Full";
            if (value == "10%" || value == "25%" || value == "50%" || value == "75%" || value == "100%") return value;
            return "100%";
        }

        /// <summary>
        /// Maps the normalized choice to a percentage, with -1 for Always Full. Unknown text
        /// reaches 100 through NormalizeBarLooksFullAt.
        /// </summary>
        internal static int ParseBarLooksFullPercent(string value)
        {
            string choice = NormalizeBarLooksFullAt(value);
            if (choice == "Always Full") return -1;
            if (choice == "10%") return 10;
            if (choice == "25%") return 25;
            if (choice == "50%") return 50;
            if (choice == "75%") return 75;
            return 100;
        }
        /// <summary>
        /// Matching is case-insensitive after trimming and accepts either a bare number or the 'N
        /// slots' form for the four sizes. Null, empty or unrecognized text becomes 'Match Storage
        /// Capacity'. Example: ' 40 ' returns '40 slots', while '30 slots' returns 'Match Storage
        /// Capacity'.
        /// </summary>
        internal static string NormalizePileLooksFullAt(string value)
        {
            string text=(value??string.Empty).Trim();
            if(text.Length==0 || string.Equals(text,"Match Storage Capacity",StringComparison.OrdinalIgnoreCase)) return "Match Storage Capacity";
            if(string.Equals(text,"Always Full",StringComparison.OrdinalIgnoreCase)) return "Always Full";
            if(string.Equals(text,"10",StringComparison.OrdinalIgnoreCase) || string.Equals(text,"10 slots",StringComparison.OrdinalIgnoreCase)) return "10 slots";
            if(string.Equals(text,"20",StringComparison.OrdinalIgnoreCase) || string.Equals(text,"20 slots",StringComparison.OrdinalIgnoreCase)) return "20 slots";
            if(string.Equals(text,"40",StringComparison.OrdinalIgnoreCase) || string.Equals(text,"40 slots",StringComparison.OrdinalIgnoreCase)) return "40 slots";
            if(string.Equals(text,"60",StringComparison.OrdinalIgnoreCase) || string.Equals(text,"60 slots",StringComparison.OrdinalIgnoreCase)) return "60 slots";
            return "Match Storage Capacity";
        }
        /// <summary>
        /// Returns a positive slot count, -1 for Always Full, or 0 for Match Storage Capacity. Any
        /// positive 'N slots' value is taken first, so '5 slots' gives 5 and '40 slots' gives 40
        /// before normalization is reached. A bare '40' goes through NormalizePileLooksFullAt and
        /// also gives 40.
        /// </summary>
        internal static int ParsePileLooksFullSlots(string value)
        {
            // A slot count worked out from a percentage (e.g. "5 slots") is used as it is.
            string text = (value ?? "").Trim();
            // The six characters removed are the ' slots' suffix. NumberStyles.None rejects signs,
            // spaces and separators, so '-5 slots' falls through to normalization and ends as 0.
            // '0 slots' fails the positive check and also ends as 0.
            if (text.EndsWith(" slots", StringComparison.OrdinalIgnoreCase) && int.TryParse(text.Substring(0, text.Length - 6), NumberStyles.None, CultureInfo.InvariantCulture, out int slots) && slots > 0) return slots;
            string choice = NormalizePileLooksFullAt(value);
            if(choice=="Always Full") return -1;
            if(choice=="10 slots") return 10;
            if(choice=="20 slots") return 20;
            if(choice=="40 slots") return 40;
            if(choice=="60 slots") return 60;
            return 0;
        }

        /// <summary>
        /// Keeps the four offered sizes. Anything else becomes 60 if it is 60 or more, otherwise
        /// 20. Example: 50 becomes 20, 80 becomes 60, and 0 or a negative value becomes 20.
        /// </summary>
        internal static int NormalizeStorageCapacity(int value)
        {
            if (value == 10 || value == 20 || value == 40 || value == 60) return value;
            return value >= 60 ? 60 : 20;
        }

        /// <summary>
        /// Unlike NormalizeStorageCapacity, unknown values become 80 here, which selects the 8 by
        /// 10 fallback grid.
        /// </summary>
        private static int NormalizeSafeCapacity(int value)
        {
            if (value == 10 || value == 20 || value == 40 || value == 60) return value;
            return 80;
        }

        /// <summary>
        /// Each offered capacity maps to a grid with exactly that many cells: 10 is 5x2, 20 is 5x4,
        /// 40 is 8x5 and 60 is 6x10. Any other value gives 8x10, which is 80 cells.
        /// </summary>
        internal static void GetSafeStorageGrid(int capacity, out int width, out int height)
        {
            switch (NormalizeSafeCapacity(capacity))
            {
                case 10: width = 5; height = 2; break;
                case 20: width = 5; height = 4; break;
                case 40: width = 8; height = 5; break;
                case 60: width = 6; height = 10; break;
                default: width = 8; height = 10; break;
            }
        }

        /// <summary>
        /// Used by PrepareAsDynamicStorage; it applies the same mapping as GetSafeStorageGrid.
        /// </summary>
        internal static void GetStorageGrid(int capacity, out int width, out int height)
        {
            GetSafeStorageGrid(capacity, out width, out height);
        }

        /// <summary>
        /// Runs every frame. Each feature tick has its own try, so a tick that throws is logged and
        /// the rest still run. Config presets are then synchronized at most every 0.1 seconds, and
        /// the R-key apply tool acts on its hovered pile. Only while the mesh inspector is on do
        /// debug keys go to the hovered barrel and pile. Hover targets count only until their
        /// expiry times, which the hover postfix keeps pushing ahead.
        /// </summary>
        private void LateUpdate()
        {
            try { MaterialPreferredStyle.Tick(); } catch (Exception ex){ Logger.LogError("Remember display style: "+ex.GetBaseException().Message); }
            try { MaterialPlacementCycleDebug.Tick(); }
            catch (Exception ex) { Logger.LogError("Placement cycle debug refresh failed: " + ex.GetBaseException().Message); }
            try { MaterialQuickBuild.Tick(); }
            catch (Exception ex) { Logger.LogError("Quick storage build: " + ex.GetBaseException().Message); }
            try { MaterialAppearanceReset.Tick(); }
            catch (Exception ex) { Logger.LogError("Appearance reset: " + ex.GetBaseException().Message); }
            // Unscaled time keeps the 0.1-second throttle steady when the game's time scale
            // changes.
            if (Time.unscaledTime >= nextPresetConfigSync)
            {
                nextPresetConfigSync=Time.unscaledTime+0.1f;
                PlacedAppearance.SynchronizeConfigPresets();
            }
            // The apply tool needs the setting on, a live target and a hover no older than its
            // 0.35-second window. R then writes the current config recipe onto that piece.
            bool configHoverActive = EnableApplyConfigDebug && configApplyHoverTarget
                && Time.unscaledTime <= configApplyHoverTargetUntil;
            // Turning the tool off forgets the target, so a later re-enable cannot act on an old
            // pile.
            if (!EnableApplyConfigDebug)
            {
                configApplyHoverTarget = null;
            }
            else if (configHoverActive && Input.GetKeyDown(KeyCode.R))
            {
                configApplyHoverTarget.ApplyCurrentConfigToPlacedPiece();
            }
            // With the inspector off, any pile still holding overrides is restored and both
            // inspector targets are forgotten. The early return also skips the barrel debug keys
            // below.
            if (!ShowMeshDebugHover)
            {
                if (debugOverrideTarget) debugOverrideTarget.ClearDebugMeshOverride();
                debugOverrideTarget = null;
                debugHoverTarget = null;
                return;
            }
            // When RefreshDebugMeshOverride returns false, the pile is released and its overrides
            // are no longer tracked here.
            if (debugOverrideTarget && !debugOverrideTarget.RefreshDebugMeshOverride())
                debugOverrideTarget = null;
            if (genericDebugHoverTarget &&
                Time.unscaledTime <= genericDebugHoverUntil)
            {
                genericDebugHoverTarget.HandleDebugKeys();
            }
            // Nothing further runs unless a pile was hovered within the last 0.35 seconds.
            bool hoverActive = debugHoverTarget &&
                               Time.unscaledTime <= debugHoverTargetUntil;
            if(!hoverActive) return;
            // When both keys of a pair go down in the same frame, Right and the right bracket win.
            // Example: RightArrow alone gives meshDelta 1, and LeftBracket alone gives
            // sequenceDelta -1.
            int meshDelta = Input.GetKeyDown(KeyCode.RightArrow) ? 1 : Input.GetKeyDown(KeyCode.LeftArrow) ? -1 : 0;
            int sequenceDelta = Input.GetKeyDown(KeyCode.RightBracket) ? 1 : Input.GetKeyDown(KeyCode.LeftBracket) ? -1 : 0;
            bool show = Input.GetKeyDown(KeyCode.UpArrow);
            bool hide = Input.GetKeyDown(KeyCode.DownArrow);
            bool reset = Input.GetKeyDown(KeyCode.RightControl);
            // Frames without an inspector key leave any existing override untouched.
            if (meshDelta == 0 && sequenceDelta == 0 && !show && !hide && !reset) return;
            // Only one pile holds overrides: acting on a different pile first restores the
            // previous one.
            if (debugOverrideTarget && debugOverrideTarget != debugHoverTarget)
            {
                debugOverrideTarget.ClearDebugMeshOverride();
                debugOverrideTarget = null;
            }
            // A successful sequence change or a successful show or hide makes this pile the
            // override owner. A successful reset releases ownership if this pile held it.
            if (sequenceDelta != 0 && debugHoverTarget.DebugSelectSequence(sequenceDelta)) debugOverrideTarget=debugHoverTarget;
            if(meshDelta !=0) debugHoverTarget.DebugSelectMesh(meshDelta);
            if(reset && debugHoverTarget.DebugResetSequenceOverrides() && debugOverrideTarget==debugHoverTarget) debugOverrideTarget=null;
            if (show && debugHoverTarget.DebugSetSelectedMeshVisible(true))
                debugOverrideTarget = debugHoverTarget;
            else if (hide && debugHoverTarget.DebugSetSelectedMeshVisible(false))
                debugOverrideTarget = debugHoverTarget;
        }

        /// <summary>
        /// Releases the shared font and halo assets, unsubscribes both Jotunn events and removes
        /// every patch from both Harmony instances. Current is cleared only if no other instance
        /// has replaced it.
        /// </summary>
        private void OnDestroy()
        {
            StorageLabelFontAssets.Dispose();
            StorageLabelIconHalo.Dispose();
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
            placementHarmony?.UnpatchSelf();
            restrictionHarmony?.UnpatchSelf();
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Finds every Piece.SetCreator overload, public or not, whose first parameter is a long
        /// creator ID, and adds CaptureNewPiece as a postfix to each. If no overload matches, it
        /// logs an error and installs nothing, so placement defaults and storage initialization are
        /// not captured. An overload that fails to patch is logged, and the others are still
        /// patched.
        /// </summary>
        private void InstallPlacementHook()
        {
            MethodInfo[] creatorSetters = typeof(Piece).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(method => method.Name == "SetCreator" &&
                                 method.GetParameters().Length != 0 &&
                                 method.GetParameters()[0].ParameterType == typeof(long))
                .ToArray();
            if (creatorSetters.Length == 0)
            {
                Logger.LogError("No Piece.SetCreator overload with a long creator ID was found; appearance snapshots cannot be saved.");
                return;
            }
            // Shared with InstallHoverHook; whichever runs first creates the instance.
            placementHarmony = placementHarmony ?? new Harmony("com.gardetec.DynamicStorageMaterials.appearance");
            MethodInfo captureNewPiecePostfix = typeof(DynamicStorageMaterialsPlugin).GetMethod(
                nameof(CaptureNewPiece), BindingFlags.Static | BindingFlags.NonPublic);
            foreach (MethodInfo creatorSetter in creatorSetters)
            {
                try
                {
                    placementHarmony.Patch(creatorSetter, postfix: new HarmonyMethod(captureNewPiecePostfix));
                    if (MaterialLogging.DebugEnabled) Logger.LogInfo(
                        $"Appearance placement hook installed on Piece.{creatorSetter}.");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Could not install appearance hook on Piece.{creatorSetter}: {ex}");
                }
            }
        }

        /// <summary>
        /// Adds AddAppearanceDebugHover as a postfix to the parameterless Container.GetHoverText,
        /// which must return string. It also adds AddDroppedModelDebugHover to
        /// ItemDrop.GetHoverText when that method exists with the same shape. A missing Container
        /// method, or an exception while patching it, disables both; a missing ItemDrop method
        /// skips only the dropped-model hover.
        /// </summary>
        private void InstallHoverHook()
        {
            MethodInfo hover = typeof(Container).GetMethod(
                "GetHoverText", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                Type.EmptyTypes, null);
            if (hover == null || hover.ReturnType != typeof(string))
            {
                Logger.LogError("Container.GetHoverText() not found; appearance hover debug is unavailable.");
                return;
            }
            try
            {
                placementHarmony = placementHarmony ?? new Harmony("com.gardetec.DynamicStorageMaterials.appearance");
                placementHarmony.Patch(hover, postfix: new HarmonyMethod(typeof(DynamicStorageMaterialsPlugin).GetMethod(nameof(AddAppearanceDebugHover), BindingFlags.Static | BindingFlags.NonPublic)));
                MethodInfo itemHover = typeof(ItemDrop).GetMethod(
                    "GetHoverText", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (itemHover != null && itemHover.ReturnType == typeof(string))
                {
                    placementHarmony.Patch(
                        itemHover,
                        postfix: new HarmonyMethod(typeof(DynamicStorageMaterialsPlugin).GetMethod(
                            nameof(AddDroppedModelDebugHover), BindingFlags.Static | BindingFlags.NonPublic)));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not install appearance editor hover: {ex}");
            }
        }

        /// <summary>
        /// Harmony postfix that appends to the Container hover text. Issue diagnostics and any
        /// storage safety warning are always added. The older-pile notice appears on piles that
        /// have PlacedAppearance but no MaterialBarrelStorage, and debug sections follow their
        /// settings. While a matching debug setting is on, it also records the hovered barrel or
        /// pile, with a 0.35-second expiry, for LateUpdate's key handling.
        /// </summary>
        private static void AddAppearanceDebugHover(Container __instance, ref string __result)
        {
            if (Current == null || !__instance) return;
            try
            {
                __result = (__result ?? string.Empty) + MaterialIssueDiagnostics.ForHover(__instance.transform);
                if (Current.ShowOlderPileNotice && !__instance.GetComponent<MaterialBarrelStorage>() &&
                    __instance.GetComponent<PlacedAppearance>())
                    __result += "\n<color=#D9B46F>Older pile. New: Material Storage in the build menu.</color>";
                var storage = __instance.GetComponent<ForgeStorageCapacity>();
                if (storage)
                {
                    // A real protection warning must remain visible; tuning
                    // diagnostics are reserved for the advanced tooltip.
                    __result += storage.SafetyWarning;
                    if (Current.ShowStorageDebugTooltip) __result += storage.DebugStatus;
                }
                var barrel = __instance.GetComponent<MaterialBarrelAppearance>();
                // The barrel section also appears while Force configuration pile appearance is on,
                // even with every debug hover off.
                if (barrel && (Current.ShowAnyDebugHover || Current.ForceConfigPileAppearance))
                {
                    __result += barrel.DebugHoverText(Current.ShowAppearanceDebugHover, Current.ShowMeshDebugHover, Current.ShowTechnicalDebugHover);
                    if (Current.ShowMeshDebugHover)
                    {
                        Current.genericDebugHoverTarget = barrel;
                        Current.genericDebugHoverUntil = Time.unscaledTime + 0.35f;
                    }
                }
                // With no debug hover enabled, the PlacedAppearance text and hover targets are
                // skipped.
                if (!Current.ShowAnyDebugHover) return;
                var visuals = __instance.GetComponent<PlacedAppearance>();
                if (visuals) {
                    // Each call refreshes the expiry. LateUpdate ignores a target whose hover text
                    // has not been requested within 0.35 seconds.
                    if (Current.ShowMeshDebugHover) { Current.debugHoverTarget = visuals; Current.debugHoverTargetUntil = Time.unscaledTime + 0.35f; }
                    if (Current.EnableApplyConfigDebug) { Current.configApplyHoverTarget = visuals; Current.configApplyHoverTargetUntil = Time.unscaledTime + 0.35f; }
                    __result += visuals.GetDebugHoverText(Current.ShowAppearanceDebugHover, Current.ShowMeshDebugHover, Current.ShowTechnicalDebugHover, Current.EnableApplyConfigDebug);
                }
            }
            catch (Exception ex)
            {
                // Only the first failure from either hover postfix is logged, and any text
                // appended before the exception is kept.
                if (!hoverErrorLogged)
                {
                    Current.Logger.LogError("Materials storage/appearance hover failed: " + ex);
                    hoverErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// Harmony postfix on ItemDrop hover text, active only with the dropped-model debug
        /// setting. It works out the item's prefab name and returns unless that name maps to a
        /// supported or validated material. It then appends the measured world size and the native
        /// size at model scale 1.0, each only when it can be measured. If neither can be measured,
        /// nothing is added.
        /// </summary>
        private static void AddDroppedModelDebugHover(ItemDrop __instance, ref string __result)
        {
            if (Current == null || !Current.ShowDroppedModelDebugHover || !__instance)
                return;

            try
            {
                string prefabName = null;
                if (__instance.m_itemData != null && __instance.m_itemData.m_dropPrefab)
                    prefabName = __instance.m_itemData.m_dropPrefab.name;
                // Falls back to the scene object's name, cut at the first '(' or space, so
                // 'Flint(Clone)' becomes 'Flint'. A name starting with '(' or a space is kept
                // whole, because the cut needs an index above 0.
                if (string.IsNullOrEmpty(prefabName))
                {
                    prefabName = __instance.gameObject.name ?? string.Empty;
                    int suffix = prefabName.IndexOfAny(new[] { '(', ' ' });
                    if (suffix > 0) prefabName = prefabName.Substring(0, suffix);
                }

                // Built-in appearance settings are tried first. The validated catalog covers IDs
                // added through Additional Material Prefab IDs.
                string itemName = AppearanceSettings.ModelNameForPrefab(prefabName);
                if (string.IsNullOrEmpty(itemName) && MaterialTrialCatalog.Validated.Contains(prefabName))
                    itemName = MaterialTrialCatalog.Name(prefabName);
                if (string.IsNullOrEmpty(itemName)) return; // This instance is not a supported Materials item.

                Vector3 renderedSize, nativeSize;
                bool hasRenderedSize = ForgePileStageDefinitions.TryMeasureModelInstanceWorldSize(
                    __instance.gameObject, out renderedSize);
                bool hasNativeSize = ForgePileStageDefinitions.TryGetNativeModelWorldSize(
                    prefabName, out nativeSize);
                if (!hasRenderedSize && !hasNativeSize) return;

                var text = new StringBuilder();
                text.Append("\n<color=#8AD7FF>DSM DROPPED MODEL DEBUG — ")
                    .Append(itemName)
                    .Append("</color>");
                if (hasRenderedSize)
                    text.Append("\nDropped rendered size: ")
                        .Append(FormatDebugSize(renderedSize)).Append(" m");
                if (hasNativeSize)
                    text.Append("\nDSM Model Scale 1.0: ")
                        .Append(FormatDebugSize(nativeSize)).Append(" m");

                __result += text.ToString();
            }
            catch (Exception ex)
            {
                if (!hoverErrorLogged)
                {
                    Current.Logger.LogError("DSM dropped-model hover debug failed: " + ex);
                    hoverErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// Invariant culture keeps a decimal point in every locale, with up to three decimals and
        /// no trailing zeros. Example: (0.4301, 0.1, 1.25) prints '0.43 × 0.1 × 1.25'.
        /// </summary>
        private static string FormatDebugSize(Vector3 size)
        {
            return size.x.ToString("0.###", CultureInfo.InvariantCulture) + " × " +
                   size.y.ToString("0.###", CultureInfo.InvariantCulture) + " × " +
                   size.z.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Postfix on Piece.SetCreator. Placement defaults are saved only when a local player
        /// exists, while new-placement storage initialization runs for any piece with
        /// ForgeStorageCapacity. Exceptions are caught and logged, so they never leave this
        /// postfix.
        /// </summary>
        private static void CaptureNewPiece(Piece __instance)
        {
            try
            {
                if (__instance)
                {
                    var visuals = __instance.GetComponent<PlacedAppearance>();
                    if (visuals && Player.m_localPlayer)
                        visuals.SavePlacementDefaults();
                    var storage = __instance.GetComponent<ForgeStorageCapacity>();
                    if (storage) storage.InitializeNewPlacement();
                }
            }
            catch (Exception ex)
            {
                Current?.Logger.LogError($"Materials placement initialization failed: {ex}");
            }
        }

        /// <summary>
        /// Runs on every Jotunn pieces-registered event. Each time, the catalog is revalidated, the
        /// item census exported and Hammer visibility reapplied; icon rendering starts only on the
        /// first run.
        /// </summary>
        private void OnPiecesRegistered()
        {
            MaterialTrialCatalog.Validate();
            MaterialsItemCensus.Export();
            if (!pieceIconsQueued)
            {
                foreach (var custom in piecesNeedingIcons)
                {
                    // Each icon is rendered in its own coroutine. Entries whose prefab or Piece is
                    // missing are skipped.
                    if (custom?.PiecePrefab && custom.Piece != null) StartCoroutine(RenderPieceIcon(custom));
                }
                pieceIconsQueued = true;
            }
            ApplyForgeBuildPieceVisibility();
        }

        /// <summary>
        /// Waits one frame, then sets every ForgeVisualStack in the piece to 55 and renders a
        /// cached 64x64 isometric icon, turned -90 degrees about Y, through Jotunn's RenderManager.
        /// The stacks are set back to 100 afterwards, and the icon is stored on the piece's m_icon.
        /// </summary>
        private System.Collections.IEnumerator RenderPieceIcon(CustomPiece piece)
        {
            yield return null;
            var visuals = piece.Piece.GetComponentsInChildren<ForgeVisualStack>(true);
            foreach (var visual in visuals) if (visual) visual.SetVisualsActive(55f);
            piece.Piece.m_icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(piece.PiecePrefab) {
                Width = 64, Height = 64,
                Rotation = RenderManager.IsometricRotation * Quaternion.Euler(0f, -90f, 0f),
                UseCache = true, TargetPlugin = Info.Metadata });
            foreach (var visual in visuals) if (visual) visual.SetVisualsActive(100f);
        }

        /// <summary>
        /// Runs once, because it unsubscribes itself first. Appearance sources are cached and
        /// barrel pieces registered before any pile is built. Each definition registers inside its
        /// own try, so one that throws is logged and the rest continue. The final count covers both
        /// definition lists.
        /// </summary>
        private void OnPrefabsRegistered()
        {
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            int registered = 0;
            PlacedAppearance.CacheSources();
            MaterialBarrelRegistration.Register();

            foreach (TemplateDefinition definition in templateDefinitions)
            {
                try
                {
                    if (TryRegisterTemplatePile(definition)) registered++;
                }
                catch (Exception ex)
                {
                    Logger.LogError($"{definition.NewPrefabName}: {ex}");
                }
            }
            foreach (BarDefinition definition in barDefinitions)
            {
                try { if (TryRegisterBarStack(definition)) registered++; }
                catch (Exception ex) { Logger.LogError($"{definition.NewPrefabName}: {ex}"); }
            }

            if (MaterialLogging.DebugEnabled) Logger.LogInfo(PluginName + ": registered " + registered + " of " +
                           (barDefinitions.Count + templateDefinitions.Count) + " storage pieces.");
        }

        /// <summary>
        /// Builds a bar stack piece from a base building piece. The bar meshes come from that
        /// piece's destroyed-effect prefab and are drawn with the resource item's material. Each
        /// missing input ends through Fail with a logged reason and nothing registered. The order
        /// is fixed: clone, hide the base renderers, copy the bar meshes, prepare storage on the
        /// copied root, attach appearance, register.
        /// </summary>
        private bool TryRegisterBarStack(BarDefinition definition)
        {
            GameObject basePiece = PrefabManager.Instance.GetPrefab(definition.BasePiecePrefab);
            if (!basePiece) return Fail(definition.NewPrefabName, "base piece '" + definition.BasePiecePrefab + "' not found");
            // The effect prefab listed on the base piece's WearNTear is preferred; a global prefab
            // with the same name is the fallback.
            GameObject vfx = FindDestroyedVfx(basePiece, definition.DestroyedVfxPrefab);
            if (!vfx) vfx = PrefabManager.Instance.GetPrefab(definition.DestroyedVfxPrefab);
            if (!vfx) return Fail(definition.NewPrefabName, "destroyed VFX '" + definition.DestroyedVfxPrefab + "' not found");
            GameObject resource = PrefabManager.Instance.GetPrefab(definition.ResourceItemPrefab);
            if (!resource) return Fail(definition.NewPrefabName, "resource item '" + definition.ResourceItemPrefab + "' not found");
            MeshRenderer source = resource.GetComponentInChildren<MeshRenderer>(true);
            if (!source || !source.sharedMaterial) return Fail(definition.NewPrefabName, "resource item '" + definition.ResourceItemPrefab + "' has no bar material");

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(definition.NewPrefabName, basePiece);
            if (!clone) return Fail(definition.NewPrefabName, "CreateClonedPrefab returned null");

            MeshRenderer[] baseRenderers = clone.GetComponentsInChildren<MeshRenderer>(true);
            // Components are matched by type name, so any SimpleMeshCombine on the clone is
            // destroyed without a compile-time reference to its type.
            foreach (var combine in clone.GetComponentsInChildren<Component>(true))
                if (combine && combine.GetType().Name == "SimpleMeshCombine") Object.DestroyImmediate(combine);
            // New objects take the first base renderer's layer, or the clone's own layer when it
            // has no renderers.
            int layer = baseRenderers.Length > 0 ? baseRenderers[0].gameObject.layer : clone.layer;
            foreach (MeshRenderer renderer in baseRenderers) renderer.enabled = false;

            // The bar root copies the effect prefab's local position, rotation and scale under the
            // clone.
            Transform root = new GameObject("dynamic_bar_visuals").transform;
            root.gameObject.layer = layer;
            root.SetParent(clone.transform, false);
            root.localPosition = vfx.transform.localPosition;
            root.localRotation = vfx.transform.localRotation;
            root.localScale = vfx.transform.localScale;
            int copied = CopyBarMeshes(vfx, root, source.sharedMaterial);
            // A bar stack needs at least two copied meshes; with fewer, the piece is skipped.
            if (copied < 2) return Fail(definition.NewPrefabName,
                "destroyed VFX provided only " + copied + " usable meshes");

            // graphicsRoot limits the fill layers to the copied bars, so the hidden base renderers
            // are not picked up. Destroyed-effect stripping is off for bar stacks.
            if (!PrepareAsDynamicStorage(clone, basePiece, definition.DisplayName, true, root, false, true))
                return Fail(definition.NewPrefabName, "failed to prepare dynamic storage prefab");
            AttachAppearance(clone, definition.NewPrefabName, definition.ResourceItemPrefab, definition.DisplayName, true);
            if (!RegisterStandalonePiece(clone, definition.ResourceItemPrefab, definition.BuildCost)) return false;
            if (MaterialLogging.DebugEnabled) Logger.LogInfo("Registered " + definition.DisplayName + " with " + copied +
                           " active meshes from " + definition.DestroyedVfxPrefab + ".");
            return true;
        }

        /// <summary>
        /// Copies every mesh renderer under the effect prefab to a place beneath targetRoot. The
        /// chain of intermediate transforms is recreated with the same local position, rotation and
        /// scale, so the layout is kept. Returns the number of meshes copied.
        /// </summary>
        private static int CopyBarMeshes(GameObject vfx, Transform targetRoot, Material barMaterial)
        {
            int copied = 0;
            foreach (MeshRenderer sourceRenderer in vfx.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter sourceFilter = sourceRenderer.GetComponent<MeshFilter>();
                if (!sourceFilter || !sourceFilter.sharedMesh) continue;
                var path = new List<Transform>();
                // Walks up from the renderer to the effect root, stopping before it. A renderer on
                // the root itself gives an empty path and is skipped.
                for (Transform current = sourceRenderer.transform;
                     current && current != vfx.transform; current = current.parent) path.Add(current);
                if (path.Count == 0) continue;

                Transform parent = targetRoot;
                for (int i = path.Count - 1; i >= 0; i--)
                {
                    Transform source = path[i];
                    // Every object created for one mesh shares its index, so the fourth copied
                    // mesh produces names beginning bar_03_.
                    GameObject next = new GameObject(string.Format("bar_{0:D2}_{1}", copied, source.name));
                    next.layer = targetRoot.gameObject.layer;
                    Transform created = next.transform;
                    created.SetParent(parent, false);
                    created.localPosition = source.localPosition;
                    created.localRotation = source.localRotation;
                    created.localScale = source.localScale;
                    parent = created;
                }
                parent.gameObject.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
                var renderer = parent.gameObject.AddComponent<MeshRenderer>();
                // One bar material for each source material slot, at least one. Example: a source
                // with two materials gets [bar, bar], so each submesh draws with the bar material.
                int materialSlots = Math.Max(1, sourceRenderer.sharedMaterials.Length);
                renderer.sharedMaterials = Enumerable.Repeat(barMaterial, materialSlots).ToArray();
                renderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                renderer.receiveShadows = sourceRenderer.receiveShadows;
                renderer.enabled = true;
                copied++;
            }
            return copied;
        }

        /// <summary>
        /// Builds a material pile from a vanilla pile. It checks that the base pile, the material
        /// source and the resource item exist and that the source has a material. Then it clones
        /// the base, rescales it if asked, prepares storage, replaces the fill stages with
        /// InstallNativePileVisuals, attaches appearance and registers the piece. Any failed step
        /// ends through Fail and skips the piece.
        /// </summary>
        private bool TryRegisterTemplatePile(TemplateDefinition definition)
        {
            GameObject native = PrefabManager.Instance.GetPrefab(definition.BasePilePrefab);
            if (!native) return Fail(definition.NewPrefabName, "base pile '" + definition.BasePilePrefab + "' not found");
            GameObject itemDrop = PrefabManager.Instance.GetPrefab(definition.MaterialSourcePrefab);
            if (!itemDrop) return Fail(definition.NewPrefabName, "material source '" + definition.MaterialSourcePrefab + "' not found");
            if (!PrefabManager.Instance.GetPrefab(definition.ResourceItemPrefab))
                return Fail(definition.NewPrefabName, "resource item '" + definition.ResourceItemPrefab + "' not found");
            MeshRenderer source = itemDrop.GetComponentInChildren<MeshRenderer>(true);
            if (!source || !source.sharedMaterial) return Fail(definition.NewPrefabName, "'" + definition.MaterialSourcePrefab + "' has no usable material");

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(definition.NewPrefabName, native);
            if (!clone) return Fail(definition.NewPrefabName, "CreateClonedPrefab returned null");
            // Multiplies the cloned root's scale; the default multiplier of 1 leaves it unchanged.
            if (definition.LocalScaleMultiplier != 1f) clone.transform.localScale *= definition.LocalScaleMultiplier;
            // Must run before InstallNativePileVisuals, which needs the ForgeVisualStack created
            // here and replaces its placeholder layers.
            if (!PrepareAsDynamicStorage(clone, native, definition.DisplayName, false, null, true, false))
                return Fail(definition.NewPrefabName, "failed to prepare dynamic storage prefab");
            // The base pile name is passed as the visual layout. VisualModelPrefab, which is the
            // resource item unless a definition sets another, is passed as the item whose mesh is
            // used.
            if (!InstallNativePileVisuals(clone, definition.BasePilePrefab, definition.VisualModelPrefab, definition.ForceResourceModelGeometry))
                return Fail(definition.NewPrefabName, "could not prepare native '" + definition.BasePilePrefab + "' fill stages");
            AttachAppearance(clone, definition.NewPrefabName, definition.VisualModelPrefab, definition.ConfigSectionName, false,
                definition.BasePilePrefab, definition.DefaultShape, definition.DefaultSize, definition.DefaultHeight,
                definition.DefaultModelScale, definition.DefaultVerticalOffset, definition.DefaultMaterial);
            if (!RegisterStandalonePiece(clone, definition.ResourceItemPrefab, definition.BuildCost)) return false;
            if (MaterialLogging.DebugEnabled) Logger.LogInfo("Registered " + definition.DisplayName + " from vanilla base pile " + definition.BasePilePrefab + ".");
            return true;
        }

        /// <summary>
        /// Replaces the placeholder fill layers from PrepareAsDynamicStorage with new stage objects
        /// under one root. The layout comes from an authored renderer order when
        /// ForgePileStageDefinitions has one for this pile. Otherwise it comes from the native
        /// pile's own renderers, either copied or rebuilt with the item's geometry, and from 16
        /// generated item copies when those are unavailable or fail. Returns false when the item
        /// has no mesh, the stack or placeholders are missing, or no stages were built.
        /// </summary>
        private bool InstallNativePileVisuals(GameObject prefab, string visualPrefabName,
                                              string resourceItemPrefab,
                                              bool forceResourceModelGeometry = false)
        {
            GameObject native = PrefabManager.Instance.GetPrefab(visualPrefabName);
            GameObject item = PrefabManager.Instance.GetPrefab(resourceItemPrefab);
            // The first child renderer with a mesh supplies the item mesh for generated stages.
            MeshRenderer itemRenderer = item ? item.GetComponentsInChildren<MeshRenderer>(true)
                .FirstOrDefault(r => r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh) : null;
            if (!itemRenderer) return false;
            ForgeVisualStack visualStack = prefab.GetComponent<ForgeVisualStack>();
            if (!visualStack) return false;

            List<Transform> placeholders = visualStack.stackMeshes;
            if (placeholders == null || placeholders.Count == 0) return false;
            Material itemMaterial = null;
            // Every existing renderer on the prefab is disabled and placeholder colliders are
            // switched off, so only the stages built below are drawn.
            foreach (Component combine in prefab.GetComponentsInChildren<Component>(true))
                if (combine && combine.GetType().Name == "SimpleMeshCombine") Object.DestroyImmediate(combine);
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                renderer.enabled = false;
            foreach (Transform placeholder in placeholders) if (placeholder)
                foreach (Collider collider in placeholder.GetComponentsInChildren<Collider>(true)) collider.enabled = false;

            Transform root = new GameObject("dynamic_native_pile_visuals").transform;
            root.SetParent(prefab.transform, false);
            // Stages take the first placeholder's layer, or the prefab's layer when that
            // placeholder is gone.
            root.gameObject.layer = placeholders[0] ? placeholders[0].gameObject.layer : prefab.layer;
            // Only the obsidian_pile layout gets this fixed vertical shift of the visual root.
            if (string.Equals(visualPrefabName, "obsidian_pile", StringComparison.OrdinalIgnoreCase))
                root.localPosition += Vector3.up * ObsidianVisualGroundOffset;

            // visualPrefabName is reused from here on as a label naming the layout actually used,
            // for the summary log.
            List<Transform> layers;
            if (ForgePileStageDefinitions.HasAuthoredRendererOrder(visualPrefabName))
            {
                string message;
                // If the authored path fails, it logs an error and falls back to 16 generated
                // stages, so the piece still registers.
                if (ForgePileStageDefinitions.TryBuildAuthoredModelStages(item,
                        visualPrefabName, root, itemMaterial, root.gameObject.layer,
                        "authored_fill_", out layers, out message))
                {
                    if (MaterialLogging.DebugEnabled) Logger.LogInfo(prefab.name + ": " + message);
                    visualPrefabName = visualPrefabName + " authored layout with " + resourceItemPrefab + " model";
                }
                else
                {
                    Logger.LogError(prefab.name + ": " + message +
                                    ". Falling back to generated item stages so the storage piece remains registered.");
                    layers = BuildGeneratedItemStages(root, itemRenderer, itemMaterial, 16, root.gameObject.layer);
                    visualPrefabName = resourceItemPrefab + " emergency item fallback";
                }
            }
            else
            {
            List<MeshRenderer> nativePieces = GetNativePileCandidates(native);
            // Native layouts need at least two usable candidates; with fewer, generated stages are
            // used.
            bool canUseNative = nativePieces.Count >= 2;
            // When the definition forces the item's geometry, the native renderers serve only as
            // placement templates, in their bottom-up order. A failed rebuild falls back to
            // generated stages, not to the native meshes.
            if (forceResourceModelGeometry && canUseNative)
            {
                string message;
                List<Transform> templates = nativePieces
                    .Select(renderer => renderer.transform).ToList(); // Native vanilla fill order
                if (ForgePileStageDefinitions.TryBuildModelStagesFromTemplates(item,
                        native.transform, templates, root, itemMaterial, root.gameObject.layer,
                        "native_model_fill_", 0, out layers, out message))
                {
                    if (MaterialLogging.DebugEnabled) Logger.LogInfo(prefab.name + ": " + message);
                    visualPrefabName = visualPrefabName + " layout with " + resourceItemPrefab + " model";
                }
                else
                {
                    Logger.LogError(prefab.name + ": could not rebuild " + visualPrefabName + " templates with " +
                                     resourceItemPrefab + " geometry: " + message +
                                     ". Falling back to generated " + resourceItemPrefab + " stages; native " +
                                     visualPrefabName + " meshes will not be used.");
                    layers = BuildGeneratedItemStages(root, itemRenderer, itemMaterial, 16, root.gameObject.layer);
                    visualPrefabName = resourceItemPrefab + " generated item fallback";
                }
            }
            else if (canUseNative)
            {
                // Copies the native meshes themselves as stages, in the bottom-up order that
                // GetNativePileCandidates returns.
                layers = BuildNativeRendererStages(root, native, nativePieces, itemMaterial, root.gameObject.layer);
            }
            else
            {
                layers = BuildGeneratedItemStages(root, itemRenderer, itemMaterial, 16, root.gameObject.layer);
                visualPrefabName = resourceItemPrefab + " item fallback";
            }

            // Lists each native candidate with its LOD level, mesh, path and lowest point, only
            // when debug logging is on.
            if (canUseNative)
            {
                for (int index = 0; index < nativePieces.Count; index++)
                {
                    MeshRenderer renderer = nativePieces[index];
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (MaterialLogging.DebugEnabled) Logger.LogInfo(string.Format("{0}: native candidate {1:00}/", prefab.name, index + 1) +
                                   string.Format("{0:00} lod={1} ", nativePieces.Count, GetRendererLodLabel(native, renderer)) +
                                   "mesh=" + filter.sharedMesh.name +
                                   " path=" + RelativePath(renderer.transform, native.transform) + " " +
                                   string.Format("minY={0:0.###}", LocalMeshBoundsMinY(renderer, native.transform)));
                }
            }
            }
            // An empty result destroys the new root and fails, so the caller skips the piece.
            if (layers == null || layers.Count == 0)
            {
                Object.DestroyImmediate(root.gameObject);
                return false;
            }

            // The built stages replace the placeholders. The summary log then reports the raw
            // renderer count and the scales.
            visualStack.stackMeshes = layers;
            int rawNativeMeshCount = native
                ? native.GetComponentsInChildren<MeshRenderer>(true).Count(r => r && r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh)
                : 0;
            if (MaterialLogging.DebugEnabled) Logger.LogInfo(string.Format("{0}: {1} pile stages from ", prefab.name, layers.Count) + visualPrefabName +
                           string.Format("; renderers(raw)={0}; ", rawNativeMeshCount) +
                           "native root scale=" + (native ? FormatVector(native.transform.localScale) : "missing") +
                           "; storage root scale=" + FormatVector(prefab.transform.localScale) +
                           "; " + string.Format("visual scale={0}; visual Y offset={1:0.###}", FormatVector(root.localScale), root.localPosition.y));
            return true;
        }

        /// <summary>
        /// Creates count copies of the item mesh under holder, six to a row. Within a row, columns
        /// 0-2 and 3-5 form two lines in z, odd rows shift 0.08 in x, and each row rises 0.17.
        /// Example: index 7 is row 1, column 1, placed at (0.08, 0.17, -0.19) and turned 11 degrees
        /// about Y with no tilt. Returns an empty list when the holder, renderer or mesh is
        /// missing.
        /// </summary>
        private static List<Transform> BuildGeneratedItemStages(Transform holder, MeshRenderer itemRenderer, Material itemMaterial, int count, int layer)
        {
            var layers = new List<Transform>();
            if (!holder || !itemRenderer) return layers;
            MeshFilter sourceFilter = itemRenderer.GetComponent<MeshFilter>();
            Mesh mesh = sourceFilter ? sourceFilter.sharedMesh : null;
            if (!mesh) return layers;

            for (int index = 0; index < count; index++)
            {
                GameObject instance = new GameObject("generated_fill_" + index) { layer = layer };
                Transform slot = instance.transform;
                slot.SetParent(holder, false);
                int row = index / 6;
                int column = index % 6;
                slot.localPosition = new Vector3(
                    (column % 3 - 1) * 0.36f + (row % 2) * 0.08f,
                    row * 0.17f,
                    (column / 3 - 0.5f) * 0.38f);
                slot.localRotation = Quaternion.Euler(0f, (index * 53) % 360, (index % 3 - 1) * 12f);
                // The scale aims for a horizontal size of 0.43 units across the widest horizontal
                // side of the item's world bounds, clamped to 0.35..1.8. Example: a 0.5-wide item
                // gets 0.86, while a 0.1-wide item would need 4.3 and is clamped to 1.8.
                float maxHorizontal = Mathf.Max(itemRenderer.bounds.size.x, itemRenderer.bounds.size.z);
                slot.localScale = Vector3.one * Mathf.Clamp(0.43f / Mathf.Max(maxHorizontal, 0.01f), 0.35f, 1.8f);
                instance.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = instance.AddComponent<MeshRenderer>();
                // With no override material, the item's own materials are kept.
                if (itemMaterial)
                    renderer.sharedMaterials = Enumerable.Repeat(itemMaterial, Math.Max(1, itemRenderer.sharedMaterials.Length)).ToArray();
                else
                    renderer.sharedMaterials = itemRenderer.sharedMaterials;
                renderer.shadowCastingMode = itemRenderer.shadowCastingMode;
                renderer.receiveShadows = itemRenderer.receiveShadows;
                layers.Add(slot);
            }
            return layers;
        }

        /// <summary>
        /// Copies each native candidate's mesh into its own native_fill_N stage under holder. The
        /// transform chain from the native root to the renderer is rebuilt, so every local
        /// transform is kept. Stages follow the candidate order, skipping candidates without a
        /// mesh, and each records its path, LOD label, mesh name and vertex count in
        /// MeshDebugMetadata.
        /// </summary>
        private static List<Transform> BuildNativeRendererStages(Transform holder, GameObject native, List<MeshRenderer> nativePieces, Material itemMaterial, int layer)
        {
            var stages = new List<Transform>();
            if (!holder || !native || nativePieces == null) return stages;
            for (int index = 0; index < nativePieces.Count; index++)
            {
                MeshRenderer source = nativePieces[index];
                MeshFilter sourceFilter = source ? source.GetComponent<MeshFilter>() : null;
                Mesh mesh = sourceFilter ? sourceFilter.sharedMesh : null;
                if (!source || !mesh) continue;

                // Preserve all native authored transforms between the renderer
                // and the copied native root. Do not normalize scale: Meadows,
                // Black Forest and Mistlands rocks have different native sizes.
                GameObject stage = new GameObject("native_fill_" + index);
                stage.layer = layer;
                Transform slot = stage.transform;
                slot.SetParent(holder, false);

                var path = new List<Transform>();
                for (Transform t = source.transform; t && t != native.transform; t = t.parent)
                    path.Add(t);
                Transform parent = slot;
                for (int i = path.Count - 1; i >= 0; i--)
                {
                    Transform src = path[i];
                    GameObject child = new GameObject(src.name);
                    child.layer = stage.layer;
                    Transform created = child.transform;
                    created.SetParent(parent, false);
                    created.localPosition = src.localPosition;
                    created.localRotation = src.localRotation;
                    created.localScale = src.localScale;
                    parent = created;
                }
                // A renderer on the native root itself leaves the chain empty, so a plain child
                // holds the mesh instead of the stage root.
                if (parent == slot)
                {
                    Transform created = new GameObject("native_pile_mesh").transform;
                    created.SetParent(slot, false);
                    created.gameObject.layer = stage.layer;
                    parent = created;
                }
                parent.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = parent.gameObject.AddComponent<MeshRenderer>();
                if (itemMaterial)
                    renderer.sharedMaterials = Enumerable.Repeat(itemMaterial, Math.Max(1, source.sharedMaterials.Length)).ToArray();
                else
                    renderer.sharedMaterials = source.sharedMaterials;
                renderer.shadowCastingMode = source.shadowCastingMode;
                renderer.receiveShadows = source.receiveShadows;
                stage.AddComponent<MeshDebugMetadata>().Setup(RelativePath(source.transform, native.transform),
                    GetRendererLodLabel(native, source), mesh.name, mesh.vertexCount);
                stages.Add(slot);
            }
            return stages;
        }

        /// <summary>
        /// Chooses the native renderers that become fill stages, ordered bottom-up. Renderers
        /// outside any LODGroup are preferred when there are at least two; otherwise LOD0 renderers
        /// are allowed back in, and renderers listed only at higher LOD levels stay out. Renderers
        /// at the same spot, rounded to centimetres in native-root space, are merged keeping the
        /// highest vertex count. The result is sorted by each mesh's lowest bounds point.
        /// </summary>
        internal static List<MeshRenderer> GetNativePileCandidates(GameObject native)
        {
            if (!native) return new List<MeshRenderer>();
            var usable = native.GetComponentsInChildren<MeshRenderer>(true).Where(r => r && r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh).ToList();
            var lodControlled = new HashSet<Renderer>();
            var lodZero = new HashSet<Renderer>();
            foreach (LODGroup group in native.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int level = 0; level < lods.Length; level++)
                    foreach (Renderer renderer in lods[level].renderers)
                        if (renderer)
                        {
                            lodControlled.Add(renderer);
                            if (level == 0) lodZero.Add(renderer);
                        }
            }
            // Native stage roots may sit directly beside an LOD object. Do not
            // build fill stages from LODs that we are about to discard.
            var uncontrolled = usable.Where(r => !lodControlled.Contains(r)).ToList();
            // Example: a pile whose renderers all sit inside one LODGroup has no uncontrolled
            // candidates, so its LOD0 renderers are used.
            var source = uncontrolled.Count >= 2
                ? uncontrolled
                : usable.Where(r => !lodControlled.Contains(r) || lodZero.Contains(r)).ToList();
            return source.GroupBy(r => {
                    // Same native fill position can be repeated by two renderer
                    // paths. Keep the higher-detail mesh as the dedupe winner.
                    Vector3 local = native.transform.InverseTransformPoint(r.transform.position);
                    // Example key: a local position of (0.123, 0.456, -0.789) becomes '12:46:-79'.
                    return Mathf.RoundToInt(local.x * 100) + ":" + Mathf.RoundToInt(local.y * 100) + ":" + Mathf.RoundToInt(local.z * 100);
                })
                .Select(g => g.OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.vertexCount).First())
                .OrderBy(r => LocalMeshBoundsMinY(r, native.transform))
                .ToList();
        }

        /// <summary>
        /// Returns 'LOD' plus the first level that lists the renderer, searching LODGroups in
        /// hierarchy order, or 'none' if no level lists it.
        /// </summary>
        internal static string GetRendererLodLabel(GameObject root, Renderer target)
        {
            if (!root || !target) return "none";
            foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int level = 0; level < lods.Length; level++)
                    if (lods[level].renderers.Any(renderer => renderer == target)) return "LOD" + level;
            }
            return "none";
        }

        private static string FormatVector(Vector3 value)
        {
            return string.Format("({0:0.###},{1:0.###},{2:0.###})", value.x, value.y, value.z);
        }

        /// <summary>
        /// Joins names from the child up to root, leaving root out, as in 'A/B/C'. When child is
        /// root the result is empty. When root is not an ancestor, the path runs to the top of the
        /// hierarchy.
        /// </summary>
        internal static string RelativePath(Transform child, Transform root)
        {
            if (!child) return "missing";
            var parts = new List<string>();
            for (Transform t = child; t && t != root; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Moves the eight corners of the mesh's local bounds into world space and then into
        /// relativeTo space, and returns the lowest Y. This accounts for rotation and scale along
        /// the chain. Returns NaN when the renderer, the reference or the mesh is missing.
        /// </summary>
        internal static float LocalMeshBoundsMinY(MeshRenderer renderer, Transform relativeTo)
        {
            if (!renderer || !relativeTo) return float.NaN;
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            if (!mesh) return float.NaN;
            Bounds b = mesh.bounds;
            Vector3 center = b.center, ext = b.extents;
            float min = float.PositiveInfinity;
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 local = center + Vector3.Scale(ext, new Vector3(x, y, z));
                        Vector3 world = renderer.transform.TransformPoint(local);
                        float rel = relativeTo.InverseTransformPoint(world).y;
                        min = Mathf.Min(min, rel);
                    }
            return min;
        }

        /// <summary>
        /// Looks up the legacy section name of the template whose new prefab name matches. Returns
        /// null when there is no Current instance or no match.
        /// </summary>
        private static string FindLegacyConfigSection(string prefabName)
        {
            return Current?.templateDefinitions.FirstOrDefault(entry => entry.NewPrefabName == prefabName)?.LegacyConfigSectionName;
        }

        /// <summary>
        /// Adds PlacedAppearance to the prefab and registers its AppearanceSettings under the
        /// prefab name. Non-bar piles also get a ForgePileCollisionProxy if they lack one, since
        /// PrepareAsDynamicStorage disabled their colliders earlier. The default shape falls back
        /// to the template prefab's native shape. Settings bind to Current's config, so this needs
        /// Awake to have run.
        /// </summary>
        private static void AttachAppearance(GameObject prefab, string prefabName, string materialPrefab, string displayName, bool isBar,
                                             string templatePrefab = null, string defaultShape = null,
                                             float defaultSize = 1f, float defaultHeight = 1f,
                                             float defaultModelScale = 1f,
                                             float defaultVerticalOffset = 0f,
                                             string defaultMaterial = null)
        {
            var appearance = prefab.AddComponent<PlacedAppearance>();
            appearance.Setup(prefabName, materialPrefab, isBar, templatePrefab);
            if (!isBar && !prefab.GetComponent<ForgePileCollisionProxy>()) prefab.AddComponent<ForgePileCollisionProxy>();
            PlacedAppearance.RegisterSettings(prefabName, new AppearanceSettings(
                Current.Config, displayName, isBar,
                PlacedAppearance.GetNativeShape(templatePrefab),
                defaultShape ?? PlacedAppearance.GetNativeShape(templatePrefab),
                materialPrefab, defaultSize, defaultHeight,
                FindLegacyConfigSection(prefabName), defaultModelScale,
                defaultVerticalOffset, defaultMaterial));
        }

        /// <summary>
        /// Strips ' (Storage)', then a trailing ' Pile' or ' Stack', from the display name.
        /// Example: 'Flint Pile (Storage)' gives 'Storage for Flint. Hold E to quickly stack
        /// matching items.' A null or empty name uses 'matching materials'.
        /// </summary>
        private static string BuildStorageDescription(string displayName)
        {
            string resource = string.IsNullOrEmpty(displayName) ? "matching materials" : displayName.Replace(" (Storage)", string.Empty).Trim();
            if (resource.EndsWith(" Pile", StringComparison.Ordinal)) resource = resource.Substring(0, resource.Length - " Pile".Length);
            else if (resource.EndsWith(" Stack", StringComparison.Ordinal)) resource = resource.Substring(0, resource.Length - " Stack".Length);
            return "Storage for " + resource + ". Hold E to quickly stack matching items.";
        }

        /// <summary>
        /// Turns a cloned prefab into networked storage. It ensures a persistent ZNetView, a Piece
        /// and a WearNTear, copying any missing one from the base, rebuilds the Container and
        /// ForgeVisualStack, sizes the grid from the configured slots and gathers fill layers from
        /// the renderers. It returns false with an error logged when a required component cannot be
        /// supplied or too few mesh layers are found.
        /// </summary>
        private bool PrepareAsDynamicStorage(GameObject prefab, GameObject basePiece, string displayName, bool requireMultipleMeshes,
                                            Transform graphicsRoot = null, bool stripDestroyedVfx = true, bool isBarStack=false)
        {
            // Native rocks can instantiate VFX/particle children through
            // Gibber and TimedDestruction. Materials pile prefabs must contain
            // only their storage/visual components, never inherited
            // destroyed-stone effects.
            if (stripDestroyedVfx) StripDestroyedVfxBehaviour(prefab);

            ZNetView clonedView = prefab.GetComponent<ZNetView>();
            if (!clonedView)
            {
                ZNetView baseView = basePiece.GetComponent<ZNetView>();
                if (!baseView)
                {
                    Logger.LogError(prefab.name + ": no ZNetView on clone or base piece.");
                    return false;
                }
                prefab.AddComponentCopy<ZNetView>(baseView);
                clonedView = prefab.GetComponent<ZNetView>();
                if (!clonedView)
                {
                    Logger.LogError(prefab.name + ": failed to copy ZNetView.");
                    return false;
                }
            }
            // Marked persistent so the game keeps the pile's network object saved with the world.
            clonedView.m_persistent = true;

            Piece basePieceComponent = basePiece.GetComponent<Piece>();
            WearNTear basePieceWear = basePiece.GetComponent<WearNTear>();
            if (!prefab.GetComponent<Piece>())
            {
                if (!basePieceComponent) { Logger.LogError(prefab.name + ": base prefab has no Piece."); return false; }
                prefab.AddComponentCopy<Piece>(basePieceComponent);
            }
            if (!prefab.GetComponent<WearNTear>())
            {
                if (!basePieceWear) { Logger.LogError(prefab.name + ": base prefab has no WearNTear."); return false; }
                prefab.AddComponentCopy<WearNTear>(basePieceWear);
            }
            var wear = prefab.GetComponent<WearNTear>();
            if (wear) wear.m_autoCreateFragments = false;
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = displayName;
            piece.m_description = BuildStorageDescription(displayName);
            // Any Container, ForgeVisualStack or ForgeItemRestriction inherited from the base is
            // removed, so fresh ones are configured below and in RegisterStandalonePiece.
            RemoveComponentIfPresent<Container>(prefab);
            RemoveComponentIfPresent<ForgeVisualStack>(prefab);
            RemoveComponentIfPresent<ForgeItemRestriction>(prefab);
            // ForgeStorageCapacity is reused if present, otherwise added, and is told whether this
            // is a bar stack before the Container is created.
            var storageCapacity = prefab.GetComponent<ForgeStorageCapacity>() ?? prefab.AddComponent<ForgeStorageCapacity>();
            storageCapacity.Setup(isBarStack);
            Container container = prefab.AddComponent<Container>();
            container.m_name = displayName;
            // Bar stacks and piles read separate capacity settings, and both are normalized to 10,
            // 20, 40 or 60.
            int slotCount = isBarStack ? IngotStackStorageCapacity : OrePileStorageCapacity;
            int width, height;
            // Example: 40 slots with protection available gives an 8x5 grid.
            if (ForgeStorageCapacityPatches.ProtectionAvailable)
            {
                GetStorageGrid(slotCount, out width, out height);
            }
            else
            {
                // Never expose a grid if live Valheim inventory size-control
                // fields are unavailable. Use the original size until safe
                // capacity protection is confirmed.
                width = 10;
                height = 10;
            }
            container.m_width = width;
            container.m_height = height;

            // All pile colliders are disabled. Bar stacks keep theirs and get box colliders below.
            if (!isBarStack) foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                if (collider) collider.enabled = false;

            var meshesUsedAsLayers = new List<Transform>();
            // Only active objects are searched, but disabled renderers are still found. For
            // template piles, the cloned renderers therefore become placeholder layers that
            // InstallNativePileVisuals replaces.
            MeshRenderer[] renderers = (graphicsRoot ? graphicsRoot : prefab.transform).GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer renderer in renderers)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                // Each bar mesh without a collider gets a BoxCollider matching its mesh bounds.
                if (isBarStack && !renderer.gameObject.GetComponent<Collider>())
                {
                    var collider = renderer.gameObject.AddComponent<BoxCollider>();
                    collider.center = filter.sharedMesh.bounds.center;
                    collider.size = filter.sharedMesh.bounds.size;
                }
                if (!meshesUsedAsLayers.Contains(renderer.transform)) meshesUsedAsLayers.Add(renderer.transform);
            }
            // Zero layers always fails, and a bar stack needs at least two. Template piles pass
            // with a single placeholder.
            if (meshesUsedAsLayers.Count == 0 || (requireMultipleMeshes && meshesUsedAsLayers.Count < 2))
            {
                Logger.LogError(prefab.name + ": found " + meshesUsedAsLayers.Count +
                                " distinct mesh " + "stages; dynamic fill requires at least two.");
                return false;
            }
            var visualStack = prefab.AddComponent<ForgeVisualStack>();
            visualStack.stackMeshes = meshesUsedAsLayers;
            if (MaterialLogging.DebugEnabled) Logger.LogDebug($"{prefab.name}: ForgeVisualStack has {meshesUsedAsLayers.Count} mesh stages.");
            return true;
        }

        /// <summary>
        /// Removes Gibber, TimedDestruction and every ParticleSystem and its renderer from the
        /// clone. It then removes the root collider and a direct child named 'collider'.
        /// </summary>
        private static void StripDestroyedVfxBehaviour(GameObject prefab)
        {
            RemoveComponentIfPresent<Gibber>(prefab);
            RemoveComponentIfPresent<TimedDestruction>(prefab);
            foreach (var system in prefab.GetComponentsInChildren<ParticleSystem>(true)) Object.DestroyImmediate(system);
            foreach (var renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true)) Object.DestroyImmediate(renderer);
            // Remove the base collider and the nested "collider" child.
            var own = prefab.GetComponent<Collider>();
            if (own) Object.DestroyImmediate(own);
            Transform nested = prefab.transform.Find("collider");
            if (nested) Object.DestroyImmediate(nested.gameObject);
        }

        /// <summary>
        /// Returns the destroyed-effect prefab with exactly the given name from the base piece's
        /// WearNTear. Returns null when the component, the effect list or the name is missing.
        /// </summary>
        private static GameObject FindDestroyedVfx(GameObject basePiece, string vfxName)
        {
            WearNTear wear = basePiece.GetComponent<WearNTear>();
            if (!wear)
                return null;
            if (wear.m_destroyedEffect == null || wear.m_destroyedEffect.m_effectPrefabs == null)
                return null;
            foreach (var effect in wear.m_destroyedEffect.m_effectPrefabs)
            {
                if (effect.m_prefab && effect.m_prefab.name == vfxName) return effect.m_prefab;
            }
            return null;
        }

        /// <summary>
        /// Restricts the storage to the resource item and registers a Hammer piece in the Misc
        /// category that costs buildCost of that same item. It also records the prefab for icon
        /// rendering and menu visibility. If Jotunn rejects the piece, or anything throws, it
        /// returns false, and the caller's registered count leaves the piece out.
        /// </summary>
        private bool RegisterStandalonePiece(GameObject prefab, string resourceItemPrefab, int buildCost)
        {
            try
            {
                ForgeItemRestriction restriction = prefab.GetComponent<ForgeItemRestriction>() ?? prefab.AddComponent<ForgeItemRestriction>();
                restriction.Setup(resourceItemPrefab);

                PieceConfig config = new PieceConfig
                {
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                };
                config.AddRequirement(new RequirementConfig(resourceItemPrefab, buildCost, 0, true));
                // The piece is built without Jotunn fixing references. config.Apply writes the
                // requirements onto the prefab, and FixReferences is then called on the Piece
                // directly.
                CustomPiece custom = new CustomPiece(prefab, config.PieceTable, false) { Category = config.Category, Usage = config.Usage };
                config.Apply(prefab);
                prefab.GetComponent<Piece>().FixReferences();

                if (!PieceManager.Instance.AddPiece(custom))
                {
                    Logger.LogError(prefab.name + ": Jotunn PieceManager rejected the piece.");
                    return false;
                }
                piecesNeedingIcons.Add(custom);
                if (!forgeBuildPiecePrefabs.Contains(prefab)) forgeBuildPiecePrefabs.Add(prefab);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"{prefab.name}: standalone registration failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Logs the skip reason and returns false, so callers can write 'return Fail(...)'.
        /// </summary>
        private bool Fail(string prefabName, string reason)
        {
            Logger.LogError(prefabName + ": " + reason + "; skipping piece.");
            return false;
        }

        /// <summary>
        /// Destroys immediately, so a later GetComponent on the same prefab in the same step no
        /// longer finds the component.
        /// </summary>
        private static void RemoveComponentIfPresent<T>(GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            if (component) Object.DestroyImmediate(component);
        }

        private readonly List<BarDefinition> barDefinitions = new List<BarDefinition>();

        /// <summary>
        /// Material piles built when prefabs are registered. The positional arguments are the base
        /// vanilla pile, the material source item, the resource item, the new prefab name, the
        /// display name and the build cost; the named arguments seed appearance defaults. With no
        /// visualModelPrefab, each pile's model is its resource item and its config section is its
        /// display name.
        /// </summary>
        private readonly List<TemplateDefinition> templateDefinitions = new List<TemplateDefinition>
        {
            new TemplateDefinition("flint_pile", "Flint", "Flint", "DSM_FlintPile", "Flint Pile (Storage)", 10,
                defaultShape: "Grausten", defaultSize: 0.7f, defaultHeight: 0.62f, defaultVerticalOffset: -0.13f),
            new TemplateDefinition("flint_pile", "Obsidian", "Obsidian", "DSM_ObsidianPile", "Obsidian Pile (Storage)", 10,
                defaultShape: "Flint - Experimental", defaultSize: 0.75f, defaultHeight: 1.1f, defaultVerticalOffset: -0.15f,
                defaultMaterial: "Obsidian", forceResourceModelGeometry: true),
            new TemplateDefinition("coal_pile", "Resin", "Resin", "DSM_ResinPile", "Resin Pile (Storage)", 10,
                defaultShape: "Coal", defaultSize: 0.85f, defaultHeight: 0.75f, defaultModelScale: 1.3f, defaultVerticalOffset: -0.28f),
            new TemplateDefinition("stone_pile", "GreydwarfEye", "GreydwarfEye", "DSM_GreydwarfEyePile", "Greydwarf Eye Pile (Storage)", 10,
                defaultShape: "Coal", defaultSize: 0.8f, defaultHeight: 0.7f, defaultModelScale: 0.8f, defaultVerticalOffset: -0.11f),
            new TemplateDefinition("coal_pile", "SurtlingCore", "SurtlingCore", "DSM_SurtlingCorePile", "Surtling Core Pile (Storage)", 5,
                defaultShape: "Coal", defaultSize: 1f, defaultHeight: 0.83f, defaultVerticalOffset: -0.12f),
            new TemplateDefinition("stone_pile", "Crystal", "Crystal", "DSM_CrystalPile", "Crystal Pile (Storage)", 5,
                defaultShape: "Obsidian - Experimental", defaultSize: 0.9f, defaultHeight: 1.5f, defaultModelScale: 1.15f, defaultVerticalOffset: -0.22f),
            new TemplateDefinition("stone_pile", "FreezeGland", "FreezeGland", "DSM_FreezeGlandPile", "Freeze Gland Pile (Storage)", 5,
                defaultShape: "Stone", defaultSize: 1f, defaultHeight: 0.9f, defaultModelScale: 1.1f, defaultVerticalOffset: -0.19f),
            new TemplateDefinition("coal_pile", "Needle", "Needle", "DSM_NeedlePile", "Needle Pile (Storage)", 10,
                defaultShape: "Grausten", defaultSize: 0.5f, defaultHeight: 0.5f, defaultModelScale: 0.5f, defaultVerticalOffset: -0.06f),
            new TemplateDefinition("stone_pile", "Softtissue", "Softtissue", "DSM_SoftTissuePile", "Soft Tissue Pile (Storage)", 10,
                defaultShape: "Black Marble", defaultSize: 1.08f, defaultHeight: 0.93f, defaultVerticalOffset: -0.37f),
            new TemplateDefinition("coal_pile", "BlackCore", "BlackCore", "DSM_BlackCorePile", "Black Core Pile (Storage)", 3,
                defaultShape: "Settled diamond pile", defaultSize: 1f, defaultHeight: 1f, defaultVerticalOffset: -0.18f),
            new TemplateDefinition("stone_pile", "SulfurStone", "SulfurStone", "DSM_SulfurPile", "Sulfur Pile (Storage)", 10,
                defaultShape: "Coal", defaultSize: 0.73f, defaultHeight: 0.5f, defaultVerticalOffset: -0.14f),
            new TemplateDefinition("stone_pile", "Ice", "Ice", "DSM_IcePile", "Ice Pile (Storage)", 10,
                defaultShape: "Obsidian - Experimental", defaultSize: 0.69f, defaultHeight: 1.35f, defaultVerticalOffset: -0.16f),
            new TemplateDefinition("coal_pile", "FrostCore", "FrostCore", "DSM_FrostcorePile", "Frostcore Pile (Storage)", 3,
                defaultShape: "Grausten", defaultSize: 0.5f, defaultHeight: 0.74f, defaultVerticalOffset: -0.44f),
        };

        /// <summary>
        /// Inputs for one bar stack piece: the base piece, the effect prefab that supplies the bar
        /// meshes, the stored item, the new prefab name, the display name and the build cost.
        /// </summary>
        private sealed class BarDefinition
        {
            public string BasePiecePrefab { get; }
            public string DestroyedVfxPrefab { get; }
            public string ResourceItemPrefab { get; }
            public string NewPrefabName { get; }
            public string DisplayName { get; }
            public int BuildCost { get; }

            public BarDefinition(string basePiecePrefab, string destroyedVfxPrefab,
                                 string resourceItemPrefab, string newPrefabName,
                                 string displayName, int buildCost)
            {
                BasePiecePrefab = basePiecePrefab;
                DestroyedVfxPrefab = destroyedVfxPrefab;
                ResourceItemPrefab = resourceItemPrefab;
                NewPrefabName = newPrefabName;
                DisplayName = displayName;
                BuildCost = buildCost;
            }
        }

        /// <summary>
        /// Inputs for one template pile. The constructor fills unset optional values from the other
        /// arguments.
        /// </summary>
        private sealed class TemplateDefinition
        {
            public string BasePilePrefab { get; }
            public string MaterialSourcePrefab { get; }
            public string ResourceItemPrefab { get; }
            public string NewPrefabName { get; }
            public string DisplayName { get; }
            public int BuildCost { get; }
            public float LocalScaleMultiplier { get; }
            public string DefaultShape { get; }
            public float DefaultSize { get; }
            public float DefaultHeight { get; }
            public float DefaultModelScale { get; }
            public float DefaultVerticalOffset { get; }
            public string VisualModelPrefab { get; }
            public string DefaultMaterial { get; }
            public bool ForceResourceModelGeometry { get; }
            public string ConfigSectionName { get; }
            public string LegacyConfigSectionName { get; }

            public TemplateDefinition(string basePilePrefab, string materialSourcePrefab,
                                      string resourceItemPrefab, string newPrefabName, string displayName,
                                      int buildCost, float localScaleMultiplier = 1f,
                                      string defaultShape = null, float defaultSize = 1f,
                                      float defaultHeight = 1f, string configSectionName = null,
                                      string legacyConfigSectionName = null,
                                      float defaultModelScale = 1f,
                                      float defaultVerticalOffset = 0f,
                                      string visualModelPrefab = null,
                                      string defaultMaterial = null,
                                      bool forceResourceModelGeometry = false)
            {
                BasePilePrefab = basePilePrefab;
                MaterialSourcePrefab = materialSourcePrefab;
                ResourceItemPrefab = resourceItemPrefab;
                NewPrefabName = newPrefabName;
                DisplayName = displayName;
                BuildCost = buildCost;
                LocalScaleMultiplier = localScaleMultiplier;
                DefaultShape = defaultShape;
                DefaultSize = defaultSize;
                DefaultHeight = defaultHeight;
                DefaultModelScale = defaultModelScale;
                DefaultVerticalOffset = defaultVerticalOffset;
                // Null or empty values fall back: VisualModelPrefab to the resource item,
                // DefaultMaterial to 'Model Default' and ConfigSectionName to the display name.
                VisualModelPrefab = string.IsNullOrEmpty(visualModelPrefab)
                    ? resourceItemPrefab : visualModelPrefab;
                DefaultMaterial = string.IsNullOrEmpty(defaultMaterial) ? "Model Default" : defaultMaterial;
                ForceResourceModelGeometry = forceResourceModelGeometry;
                ConfigSectionName = string.IsNullOrEmpty(configSectionName) ? displayName : configSectionName;
                LegacyConfigSectionName = legacyConfigSectionName;
            }
        }
    }
}
