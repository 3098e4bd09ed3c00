/*
 * Builds packed display piles out of repeated item models and binds the per-group appearance
 * settings that feed them. MaterialPackedLayouts.Build sends each layout and style pair either to
 * a dedicated builder or to a generic loop. That loop captures a template from the model, asks
 * Pose where each of the Count(layout, style) slots goes, and hangs a tuned, scaled anchor under
 * every slot node. MaterialPileConfiguration.Bind creates one Settings per pile definition, with
 * automatic saving turned off, and saves once if migration moved any values. Each Settings keeps
 * its preset entry in step with the other entries, and Capture turns the current values into an
 * AppearanceSnapshot for new displays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Static helpers that map a packed layout name, plus a container style, to slot counts, poses
    /// and built slot hierarchies.
    /// </summary>
    internal static class MaterialPackedLayouts
    {
        /// <summary>
        /// Straps is deliberately absent from this list, so anything enumerating Layouts never
        /// offers it, even though Contains and Build still accept it.
        /// </summary>
        internal static readonly string[] Layouts = { Jute, Thread, Scales, Shells, "Inward strap rolls", "Stacked wolf fangs" };
        internal const string Jute = "Packed jute rolls", Thread = "Thread rows 4 x 2 x 2", Scales = "Packed serpent scales", Shells = "Packed carapace shells", Straps = "Tucked strap rolls";
        /// <summary>
        /// True for any name in Layouts and also for Straps, which is checked separately because it
        /// is not in the array.
        /// </summary>
        internal static bool Contains(string layout) { return Array.IndexOf(Layouts, layout) >= 0 || layout == Straps; }

        /// <summary>
        /// The checks run in order and the first match returns, so reordering them changes which
        /// builder a layout gets. Jute only reaches the generic loop in the Barrel style. Scales
        /// reaches it in every style except Pile. Thread always does. On the generic path the
        /// result is false, with a diagnostic and an empty stages list, when no template can be
        /// captured.
        /// </summary>
        internal static bool Build(GameObject model, Transform holder, AppearanceSnapshot tuning, string layout, string style,
            out List<Transform> stages, out string diagnostic)
        {
            if (layout == "Stacked wolf fangs") return MaterialFangPile.Build(model, holder, tuning, out stages, out diagnostic);
            if (layout == "Inward strap rolls") return MaterialLeatherStrapsLayout.Build(model, holder, tuning, style, out stages, out diagnostic);
            if (layout == Jute && style != "Barrel") return MaterialFabricStack.Build(model, holder, null, tuning, out stages, out diagnostic);
            if (layout == Scales && style == "Pile") return MaterialNeatPyramid.Build(model, holder, tuning, out stages, out diagnostic, rectangular: false, square: true);
            if (layout == Shells && style == "Pile") return MaterialNeatPyramid.Build(model, holder, tuning, out stages, out diagnostic, rectangular: false, square: false);
            if (layout == Straps) return MaterialNeatPyramid.Build(model, holder, tuning, out stages, out diagnostic, rectangular: false, square: false);
            if (layout == Shells && style != "Pile") return MaterialCarapaceLayout.Build(model, holder, tuning, style, out stages, out diagnostic);
            // Generic path. Each slot becomes a node placed at the Pose position, and its child
            // anchor carries the rotation and scale so the node itself stays unrotated.
            stages = new List<Transform>();
            diagnostic = "";
            MaterialFabricTemplate template = MaterialFabricTemplate.Capture(model);
            if (template == null)
            {
                diagnostic = "Packed display model unavailable; stored items remain accessible.";
                return false;
            }
            if (layout == Jute)
            {
                // Jute swaps the captured template for a display tube built under the holder, and
                // fails the same way if that tube cannot be produced.
                template = template.DisplayJuteTube(holder);
                if (template == null)
                {
                    diagnostic = "Display roll mesh unavailable; stored items remain accessible.";
                    return false;
                }
            }
            int count = Count(layout, style);
            for (int i = 0; i < count; i++)
            {
                Vector3 position; Quaternion rotation;
                // Pose works from the template bounds, so spacing follows the model's own size
                // rather than fixed distances.
                Pose(layout, style, i, template.Bounds, model.name, out position, out rotation);
                bool carapaceNeat = layout == Shells && style == "Barrel";
                if (carapaceNeat) rotation = Quaternion.Euler(-27f, 0f, 0f) * template.FlatRotation;
                // The tuning rotation multiplies on the left, so it is applied on top of the
                // layout pose, varying per slot index and possibly reversing by
                // ModelReverseChance.
                Quaternion tunedRotation = ModelTuning.Rotation(tuning, model.name, i, tuning.ModelReverseChance) * rotation;
                if (carapaceNeat) { Quaternion stepRotation = ModelTuning.Rotation(tuning, model.name, 0, 0f) * rotation;
                    // For a stacked carapace, height comes from the geometry under the untuned
                    // slot-0 rotation. The step is 45% of that height, with 0.025 as the minimum.
                    position = new Vector3(0f, i * Mathf.Max(0.025f, template.MeasureGeometry(stepRotation).size.y * 0.45f), 0f); }
                float scale = ModelTuning.Size(model.name, i, count, tuning.ModelScaleVariation);
                // Bounds are measured under the final rotation so the anchor offset below matches
                // what will actually be drawn.
                Bounds rotated = template.MeasureGeometry(tunedRotation);
                // Slot names are zero-padded to two digits, giving DSM_PackedSlot_01 through, for
                // example, DSM_PackedSlot_19.
                GameObject node = Node("DSM_PackedSlot_" + (i + 1).ToString("00"), holder);
                node.transform.localPosition = position;
                GameObject model_anchor = Node("DSM_PackedModelAnchor", node.transform);
                model_anchor.transform.localRotation = tunedRotation;
                model_anchor.transform.localScale = Vector3.one * scale;
                // Recentres the rotated geometry on the node in x and z and puts its lowest point
                // at the node's height. The bounds are scaled because the anchor's own scale
                // enlarges them. Example: center (0.1, 0.3, -0.05), min.y 0.02 and scale 2 give an
                // anchor at (-0.2, -0.04, 0.1).
                model_anchor.transform.localPosition = new Vector3(-rotated.center.x * scale, -rotated.min.y * scale, -rotated.center.z * scale);
                template.Build(model_anchor.transform);
                // Stages are kept in slot order, index i matching slot i + 1, so callers can
                // reveal them progressively.
                stages.Add(node.transform);
            }
            return true;
        }

        /// <summary>
        /// Counts must match the index ranges Pose assumes. In Barrel, Jute has 12, Thread 19,
        /// Scales 12 and Shells 7, with 3 for anything else. Otherwise Shells has 9, Thread 16,
        /// Scales 18, and anything else 12. Inward strap rolls uses 18 for Crate, 19 for Barrel,
        /// and the pyramid count for any other style.
        /// </summary>
        internal static int Count(string layout, string style)
        {
            if (layout == "Stacked wolf fangs") return 24;
            if (layout == "Inward strap rolls") return style == "Crate" ? 18 : style == "Barrel" ? 19 : MaterialNeatPyramid.Count;
            if (layout == Straps) return MaterialNeatPyramid.Count;
            if (style == "Barrel") return layout == Jute ? 12 : layout == Thread ? 19 : layout == Scales ? 12 : layout == Shells ? 7 : 3;
            return layout == Shells ? 9 : layout == Thread ? 16 : layout == Scales ? 18 : 12;
        }
        /// <summary>
        /// Ties favour y, then x over z. A size of (0.4, 0.1, 0.4) gives Vector3.right, and (0.2,
        /// 0.5, 0.2) gives up.
        /// </summary>
        internal static Vector3 LongAxis(Bounds bounds)
        {
            Vector3 size = bounds.size;
            return size.y >= size.x && size.y >= size.z ? Vector3.up : size.x >= size.z ? Vector3.right : Vector3.forward;
        }
        /// <summary>
        /// Returns a zero position and identity rotation for any layout and style it does not
        /// handle. The id only seeds the random yaw of barrel jute.
        /// </summary>
        internal static void Pose(string layout, string style, int i, Bounds bounds, string id, out Vector3 position, out Quaternion rotation)
        {
            Vector3 s = bounds.size; position = Vector3.zero; rotation = Quaternion.identity;
            if (style == "Barrel")
            {
                if (layout == Jute)
                {
                    // Slots 0–2 form an inner ring at 0, 120 and 240 degrees. Slots 3–11 fill an
                    // outer ring of nine 40-degree steps starting at 20 degrees, taken in the arc
                    // order so neighbouring slots land apart. For example, i=3 goes to 20°, i=4 to
                    // 140°, i=5 to 260° and i=6 to 60°.
                    bool interior = i < 3; int[] arc = { 0, 3, 6, 1, 4, 7, 2, 5, 8 };
                    float angle = interior ? i * 120f : 20f + arc[i - 3] * 40f; float radius = Mathf.Max(s.x, s.y) * (interior ? 0.6f : 1.55f);
                    float rad = angle * Mathf.Deg2Rad; position = new Vector3(Mathf.Cos(rad) * radius, 0f, -Mathf.Sin(rad) * radius);
                    // Each roll stands its long axis upright, then turns by a yaw derived from the
                    // model id and slot index.
                    rotation = Quaternion.Euler(0f, MaterialFabricStackMath.Unit(id, i, 47) * 360f, 0f) * Quaternion.FromToRotation(LongAxis(bounds), Vector3.up); return;
                }
                // Shells in Barrel stack straight up, each step 45% of the height with a 0.025
                // minimum, every one pitched -27 degrees.
                if (layout == Shells) { position = Vector3.up * (i * Mathf.Max(0.025f, s.y * 0.45f)); rotation = Quaternion.Euler(-27f, 0f, 0f); return; }
                // Scales in Barrel alternate between two columns by parity, with rows i/2 rising
                // and running from z = -2.5 to +2.5 row steps. Pitch grows 4 degrees per row, and
                // the left column is turned 180 degrees. Example: i=5 gives row 2 and side +1, so
                // position (0.24 s.x, 0.44 s.y, -0.24 s.y) and rotation (66, 0, 8).
                if (layout == Scales) { int row = i / 2; float side = (i % 2 == 0) ? -1 : 1; position = new Vector3(side * s.x * 0.24f, row * s.y * 0.22f, (row - 2.5f) * s.y * 0.48f); rotation = Quaternion.Euler(58 + row * 4, side < 0 ? 180 : 0, side * 8f); return; }
                int n = Count(layout, style);
                // For Thread, slot 0 is a centre hub, slots 1–6 an inner ring of six, and slots
                // 7–18 an outer ring of twelve. Other layouts spread all n slots evenly on one
                // ring.
                bool hub = layout == Thread && i == 0; bool outerRing = layout == Thread && i >= 7; int ring = layout == Thread ? (outerRing ? 12 : 6) : n;
                float ang = (layout == Thread ? (outerRing ? i - 7 : i - 1) : i) * 360f / ring, rd = ang * Mathf.Deg2Rad;
                // Thread ring radii use the smallest dimension, 1.3 times it for the inner ring
                // and 2.45 times it for the outer, so the rings clear the hub.
                float ringRadius = layout == Jute ? Mathf.Max(s.x, s.y) * 0.85f : layout == Thread ? Mathf.Min(s.x, Mathf.Min(s.y, s.z)) * (outerRing ? 2.45f : 1.3f) : layout == Shells ? s.x * 0.28f : s.y * 0.4f;
                if (!hub) position = new Vector3(Mathf.Cos(rd) * ringRadius, 0f, -Mathf.Sin(rd) * ringRadius);
                if (layout == Shells) { rotation = Quaternion.Euler(68f, ang, 0f); return; }
                Vector3 axis = layout == Straps ? Vector3.forward : LongAxis(bounds);
                // Read right to left: stand the chosen axis upright, roll it 8 degrees except for
                // Thread and Jute, then yaw it to its ring angle. The hub gets no yaw.
                rotation = Quaternion.Euler(0f, hub ? 0f : ang, 0f) * Quaternion.Euler(0f, 0f, layout == Thread || layout == Jute ? 0 : 8) * Quaternion.FromToRotation(axis, Vector3.up); return;
            }
            // Thread outside Barrel lays each roll along z in layers of eight, four across x by
            // two in z. The order table fills the middle columns before the outer ones. Example:
            // i=5 gives c=5 and column 2, so x = 0.5 r.x·1.04, y = 0, z = 0.5 r.z·1.02.
            if (layout == Thread)
            {
                // Spacing uses the bounds after rotation, because turning the long axis onto z
                // swaps which size lies along each axis.
                rotation = Quaternion.FromToRotation(LongAxis(bounds), Vector3.forward); Bounds r = RotateBounds(bounds, rotation);
                int c = i % 8; int[] order = { 1, 2, 0, 3 };
                position = new Vector3((order[c % 4] - 1.5f) * r.size.x * 1.04f, (i / 8) * r.size.y * 0.94f, (c / 4 - 0.5f) * r.size.z * 1.02f); return;
            }
            if (layout == Scales)
            {
                // Scales outside Barrel fill layers of nine on a 3×3 grid, centre first, then the
                // sides, with layer i/9 stacked upward. Eighteen slots make two layers.
                int c = i % 9; int[] x = { 0, -1, 1 }; int[] z = { 0, -1, 1 };
                position = new Vector3(x[c % 3] * s.x * 0.8f, (i / 9) * s.y * 0.85f, z[c / 3] * s.z * 0.52f); rotation = Quaternion.Euler(18f, 0f, 0f); return;
            }
        }
        /// <summary>
        /// Returns the axis-aligned box around all eight rotated corners. Bits 0–2 of i pick the
        /// sign of each extent, and starting from a zero-size box at the rotated centre keeps the
        /// result tight.
        /// </summary>
        private static Bounds RotateBounds(Bounds b, Quaternion q)
        {
            Bounds r = new Bounds(q * b.center, Vector3.zero);
            for (int i = 0; i < 8; i++) r.Encapsulate(q * (b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return r;
        }
        /// <summary>
        /// The new object takes the parent's layer. Passing false to SetParent keeps the local
        /// transform at identity under the parent.
        /// </summary>
        private static GameObject Node(string name, Transform parent)
        {
            GameObject g = new GameObject(name) { layer = parent.gameObject.layer };
            g.transform.SetParent(parent, false);
            return g;
        }
    }

    /// <summary>
    /// Holds the bound appearance settings for every defined pile group and serves their defaults
    /// and current snapshots.
    /// </summary>
    internal static class MaterialPileConfiguration
    {
        /// <summary>
        /// Filled only by Bind, so Capture returns null until Bind has run.
        /// </summary>
        private static readonly Dictionary<string, Settings> Entries = new Dictionary<string, Settings>(StringComparer.Ordinal);
        /// <summary>
        /// Membership marks a group's entries as advanced, changes their status text, and is passed
        /// on to model tuning.
        /// </summary>
        private static readonly HashSet<string> ValidatedGroups = new HashSet<string>(StringComparer.Ordinal)
        {
            "Seeds", "Vendor Items", "Boss Rewards", "UndeadBjornRibcage", "YggdrasilWood", "Bilebag", "Bloodbag", "AskBladder", "BjornPaw",
            "GiantBloodSack", "GemstoneRed", "BonemawSerpentScale", "BonemawSerpentTooth", "Carapace", "CelestialFeather", "CeramicPlate",
            "Chain", "CharcoalResin", "CharredCogwheel", "Chitin", "Components", "OozeMork", "Ectoplasm", "ElakingHairBundle", "FaderEmber",
            "Feathers", "WolfClaw", "WolfHairBundle", "OrbFrostFire", "GemstoneBlue", "GemstoneGreen", "LeatherScraps", "Leatherstraps",
            "LinenThread", "FrozenFuel", "MoleClaws", "HatefulBlood", "Mandible", "MemorialCoal", "MoltenCore", "MooseSinew", "MorgenHeart",
            "MorgenSinew", "NornThread", "ProustitePowder", "Eitr", "Root", "SerpentScale", "Tar", "OrbThunderBlood", "Wisp", "WolfFang",
            "WrithanRoots"
        };

        internal static void Bind(ConfigFile config)
        {
            // Model sources are expanded first because the Model option list built in Settings
            // reads AppearanceSettings.ModelSources.
            AppearanceSettings.ExpandModelSources();
            Entries.Clear();
            MaterialConfigMigration migration = new MaterialConfigMigration(config);
            // Turning off save-on-set stops every Bind call from rewriting the file. The finally
            // block restores the setting even if a bind throws.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                MaterialContainerConfiguration.Bind(config);
                MaterialBossMiniSettings.Bind(config);
                foreach (EstimatedPileDefinitions.Definition definition in EstimatedPileDefinitions.All)
                    Entries.Add(definition.Group, new Settings(config, migration, definition, ValidatedGroups.Contains(definition.Group)));
                // The file is saved once, and only when migration actually moved values from old
                // sections.
                if (migration.Migrated) config.Save();
            }
            finally { config.SaveOnConfigSet = saveOnSet; }
        }

        /// <summary>
        /// Built from the definition alone, ignoring any saved config. Returns null for an unknown
        /// group, and, unlike Capture, leaves Tint, LooksFullAt and the strap rotation unset.
        /// </summary>
        internal static AppearanceSnapshot DefinedDefaults(string group)
        {
            EstimatedPileDefinitions.Definition definition = EstimatedPileDefinitions.All.FirstOrDefault(x => x.Group == group);
            if (definition == null) return null;
            return new AppearanceSnapshot
            {
                Preset = "Default", Shape = definition.Layout, Model = group == "WolfFang" ? "Bonemaw Tooth" : "Stored item",
                Material = group == "WolfFang" ? "Wolf Fang" : "Model Default", Finish = "As Material",
                LayoutScale = definition.LayoutScale, LayoutHeight = definition.LayoutHeight, ModelScale = definition.ModelScale,
                VisualVerticalOffset = definition.Offset, WoodTwist = MaterialLogLayoutMath.DefaultTwist(group),
                WoodStagger = MaterialLogLayoutMath.DefaultStagger(group), LayoutWidth = definition.LayoutWidth,
                LayoutDepth = definition.LayoutDepth, ModelPitch = definition.ModelPitch, ModelYaw = definition.ModelYaw,
                ModelRoll = definition.ModelRoll, ModelScaleVariation = definition.ModelScaleVariation,
                ModelReverseChance = definition.ModelReverseChance
            };
        }

        internal static AppearanceSnapshot Capture(string group)
        {
            Settings settings;
            // A null group is mapped to an empty string so the dictionary lookup does not throw,
            // and then finds nothing.
            return Entries.TryGetValue(group ?? "", out settings) ? settings.Capture() : null;
        }

        /// <summary>
        /// One group's config entries. It keeps the preset entry reading Default while every visual
        /// value equals the definition, and Custom otherwise.
        /// </summary>
        private sealed class Settings
        {
            private readonly EstimatedPileDefinitions.Definition estimate;
            private readonly string defaultModel;
            private readonly string defaultMaterial;
            private readonly ConfigEntry<string> preset;
            private readonly ConfigEntry<string> layout;
            private readonly ConfigEntry<string> model;
            private readonly ConfigEntry<string> material;
            private readonly ConfigEntry<string> finish;
            private readonly ConfigEntry<string> fullness;
            private readonly ConfigEntry<float> layoutScale;
            private readonly ConfigEntry<float> layoutHeight;
            private readonly ConfigEntry<float> modelScale;
            private readonly ConfigEntry<float> offset;
            private readonly ConfigEntry<float> strapOuterRotation;
            private readonly ModelTuningSettings modelTuning;
            /// <summary>
            /// Set while this class writes entries itself, so the change handlers do not react to
            /// its own writes.
            /// </summary>
            private bool settingPreset;

            internal Settings(ConfigFile config, MaterialConfigMigration migration, EstimatedPileDefinitions.Definition definition, bool validated)
            {
                estimate = definition;
                defaultModel = definition.Group == "WolfFang" ? "Bonemaw Tooth" : "Stored item";
                defaultMaterial = definition.Group == "WolfFang" ? "Wolf Fang" : "Model Default";
                // The old section name is what migration reads previous values from before they
                // move into the new section.
                string section = MaterialItemNames.Section(definition.Group), oldSection = "Pile tuning - " + definition.Group;
                MaterialSpecialPreviewSettings.Bind(config, definition.Group);
                modelTuning = new ModelTuningSettings(config, section, validated, new AppearanceSnapshot
                {
                    LayoutWidth = definition.LayoutWidth, LayoutDepth = definition.LayoutDepth, ModelPitch = definition.ModelPitch,
                    ModelYaw = definition.ModelYaw, ModelRoll = definition.ModelRoll,
                    ModelScaleVariation = definition.ModelScaleVariation, ModelReverseChance = definition.ModelReverseChance
                }, definition.Group);
                string status = validated ? "User-validated pile template. " : "Recipe awaiting final in-game approval. ";
                // Shared description builder. Order sorts the entries, IsAdvanced follows the
                // validated flag, and Browsable false hides them from the configuration manager.
                Func<string, AcceptableValueBase, int, ConfigDescription> description = (text, values, order) =>
                    new ConfigDescription("Prefab/group ID: " + definition.Group + ". " + status + text +
                        " Local appearance template for new displays and explicit Default/reset actions; saved placed appearances are retained.", values,
                        new ConfigurationManagerAttributes { Order = order, IsAdvanced = validated, Browsable = false });
                // Only the Leatherstraps group gets this entry. Everywhere else it stays null, and
                // the code below treats null as the 180-degree default.
                if (definition.Group == "Leatherstraps") strapOuterRotation = config.Bind(section, "Outer column rotation", 180f,
                    description("Degrees around each coil body for ONLY the outward-tail column of the Inward strap rolls Pile." +
                    "180 keeps the accepted inward pose;0 restores its original direction. No effect on Crate or Barrel.", new AcceptableValueRange<float>(0, 360), 53));
                preset = migration.Bind(oldSection, "Pile preset", section, "Pile preset", "Default", description("Default restores the defined visual recipe below. Custom reports individual tuning. Neither changes Looks Full At or marks the item validated.",
                    new AcceptableValueList<string>("Default", "Custom"), 100));
                layout = migration.Bind(oldSection, "Layout", section, "Layout", definition.Layout,
                    description("Placement framework; changes spacing rather than the item model.", new AcceptableValueList<string>(MaterialPileDisplay.Layouts.Keys.ToArray()), 90));
                layoutScale = migration.Bind(oldSection, "Layout Scale", section, "Layout Scale", definition.LayoutScale,
                    description("Pile footprint / horizontal spacing.", new AcceptableValueRange<float>(0.5f, 3f), 80));
                layoutHeight = migration.Bind(oldSection, "Layout Height", section, "Layout Height", definition.LayoutHeight,
                    description("Vertical spacing between models; does not stretch them.", new AcceptableValueRange<float>(0.1f, 8f), 70));
                // Stored item is listed first, and the ordinal Distinct keeps the first occurrence
                // of any repeated name.
                string[] modelOptions = new[] { "Stored item" }.Concat(AppearanceSettings.ModelSources.Keys)
                    .Concat(MaterialCatalogIds.All.Where(id => MaterialDisplayScope.Selectable(MaterialAdmissionPolicy.Group(id))).Select(MaterialItemNames.Fallback)).Distinct(StringComparer.Ordinal).ToArray();
                model = migration.Bind(oldSection, "Model", section, "Model", defaultModel,
                    description("Stored item uses this group's actual item model. Mixed groups use their supported member models; the visual mix does not represent individual item quantities. Other models affect visuals only and require a live item prefab.",
                        new AcceptableValueList<string>(modelOptions), 60), MaterialItemNames.Fallback);
                modelScale = migration.Bind(oldSection, "Model Scale", section, "Model Scale", definition.ModelScale,
                    description("Scales models within this recipe. 1.00 retains the recipe base size; Layout Scale controls spacing.", new AcceptableValueRange<float>(0.25f, 3f), 50));
                material = migration.Bind(oldSection, "Material", section, "Material", defaultMaterial,
                    description("Model Default preserves the selected item's own material.", new AcceptableValueList<string>(new[] { "Model Default" }.Concat(AppearanceSettings.MaterialSources.Keys).ToArray()), 40));
                finish = migration.Bind(oldSection, "Finish", section, "Finish", "As Material",
                    description("Material finish for the repeated pile models.", new AcceptableValueList<string>("As Material", "Matte", "Satin", "Glossy", "Metallic", "Polished Metal", "Debug Emissive"), 30));
                offset = migration.Bind(oldSection, "Visual Vertical Offset", section, "Visual Vertical Offset", definition.Offset,
                    description("Moves pile visuals up/down without moving the storage anchor. Configurable storage collision follows visible meshes.", new AcceptableValueRange<float>(-0.5f, 0.5f), 20));
                fullness = migration.Bind(oldSection, "Looks Full At", section, "Looks Full At", "Match Storage Capacity",
                    description("Visual growth threshold only; does not change actual slot capacity. Preset selection preserves this value.",
                        new AcceptableValueList<string>("Match Storage Capacity","10 slots","20 slots","40 slots","60 slots","Always Full"), 10));
                // The status is computed before any handler is attached, so this first write to
                // preset cannot trigger OnPresetChanged.
                RefreshPresetStatus();
                modelTuning.Changed += OnVisualChanged;
                if (strapOuterRotation != null) strapOuterRotation.SettingChanged += OnVisualChanged;
                preset.SettingChanged += OnPresetChanged;
                foreach (ConfigEntry<string> entry in new[] { layout, model, material, finish })
                    entry.SettingChanged += OnVisualChanged;
                foreach (ConfigEntry<float> entry in new[] { layoutScale, layoutHeight, modelScale, offset })
                    entry.SettingChanged += OnVisualChanged;
            }

            /// <summary>
            /// Ignored while a preset is being applied, so the status is refreshed once at the end
            /// instead of after every write.
            /// </summary>
            private void OnVisualChanged(object sender, EventArgs args) { if (!settingPreset) RefreshPresetStatus(); }
            /// <summary>
            /// Choosing Custom only re-evaluates the status, so it reverts to Default if every
            /// value still matches. Choosing Default writes each defined value back under the
            /// guard, then refreshes once. Looks Full At is left as it is.
            /// </summary>
            private void OnPresetChanged(object sender, EventArgs args)
            {
                if (settingPreset) return;
                if (preset.Value != "Default") { RefreshPresetStatus(); return; }
                settingPreset = true;
                try
                {
                    modelTuning.Reset();
                    if (strapOuterRotation != null) strapOuterRotation.Value = 180f;
                    layout.Value = estimate.Layout;
                    layoutScale.Value = estimate.LayoutScale;
                    layoutHeight.Value = estimate.LayoutHeight;
                    model.Value = defaultModel;
                    modelScale.Value = estimate.ModelScale;
                    material.Value = defaultMaterial;
                    finish.Value = "As Material";
                    offset.Value = estimate.Offset;
                }
                finally { settingPreset = false; }
                RefreshPresetStatus();
            }

            private void RefreshPresetStatus()
            {
                // Floats are compared with a tolerance of 0.0001 so values round-tripped through
                // the config file still count as defaults.
                bool matches = (strapOuterRotation == null || Math.Abs(strapOuterRotation.Value - 180f) < .0001f) &&
                    modelTuning.MatchesDefaults && layout.Value == estimate.Layout && model.Value == defaultModel &&
                    material.Value == defaultMaterial && finish.Value == "As Material" &&
                    Math.Abs(layoutScale.Value - estimate.LayoutScale) < .0001f &&
                    Math.Abs(layoutHeight.Value - estimate.LayoutHeight) < .0001f &&
                    Math.Abs(modelScale.Value - estimate.ModelScale) < .0001f &&
                    Math.Abs(offset.Value - estimate.Offset) < .0001f;
                // The guard stops this write from re-entering OnPresetChanged and resetting
                // everything.
                settingPreset = true;
                try { preset.Value = matches ? "Default" : "Custom"; }
                finally { settingPreset = false; }
            }

            /// <summary>
            /// The snapshot always says Preset Default, with a white tint, whatever the preset
            /// entry reads. The strap rotation falls back to 180 for groups without that entry.
            /// </summary>
            internal AppearanceSnapshot Capture()
            {
                var snapshot = new AppearanceSnapshot { Preset = "Default", Shape = layout.Value, Model = model.Value, Material = material.Value,
                    Finish = finish.Value, Tint = "#FFFFFF", LayoutScale = layoutScale.Value, LayoutHeight = layoutHeight.Value,
                    ModelScale = modelScale.Value, VisualVerticalOffset = offset.Value, LooksFullAt = fullness.Value };
                modelTuning.Capture(snapshot);
                snapshot.StrapOuterRotation = strapOuterRotation?.Value ?? 180f;
                return snapshot;
            }
        }
    }
}
