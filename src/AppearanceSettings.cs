/*
 * Holds the configuration for the look of one storage section, either a material pile or a bar
 * stack, and turns it into an AppearanceSnapshot for the next placement. The constructor binds
 * BepInEx entries in a fixed order. It reads raw saved text first so that older keys, sections and
 * value names can seed the new entries, and it runs one-time migrations. For piles, named presets
 * and the individual entries are kept in step through SettingChanged handlers, guard flags and a
 * polled signature, so choosing a preset fills in the values and editing a value renames the
 * preset. For bars, every change clamps across, deep and layers so the bar count stays under the
 * server-wide cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace DynamicStorageMaterials
{
    internal sealed class AppearanceSettings
    {
        /// <summary>
        /// Maps each display name to a prefab id for material overrides. Its keys follow the first
        /// "Model Default" or "Default" entry in the Material choice list. Wolf Fang appears here
        /// but not in ModelSources.
        /// </summary>
        internal static readonly Dictionary<string, string> MaterialSources = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Flint", "Flint" },
            { "Obsidian", "Obsidian" },
            { "Resin", "Resin" },
            { "Greydwarf Eye", "GreydwarfEye" },
            { "Surtling Core", "SurtlingCore" },
            { "Crystal", "Crystal" },
            { "Freeze Gland", "FreezeGland" },
            { "Needle", "Needle" },
            { "Soft Tissue", "Softtissue" },
            { "Black Core", "BlackCore" },
            { "Sulfur", "SulfurStone" },
            { "Ice", "Ice" },
            { "Frostcore", "FrostCore" },
            { "Wolf Fang", "WolfFang" },
            { "Coal", "Coal" },
            { "Stone", "Stone" },
            { "Black Marble", "BlackMarble" },
            { "Grausten", "Grausten" }
        };

        /// <summary>
        /// Maps each model display name to a prefab id. This static dictionary is shared by every
        /// instance and is grown at run time by ExpandModelSources, so its keys must be complete
        /// before any Model entry is bound.
        /// </summary>
        internal static readonly Dictionary<string, string> ModelSources = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Flint", "Flint" },
            { "Obsidian", "Obsidian" },
            { "Resin", "Resin" },
            { "Greydwarf Eye", "GreydwarfEye" },
            { "Surtling Core", "SurtlingCore" },
            { "Crystal", "Crystal" },
            { "Freeze Gland", "FreezeGland" },
            { "Needle", "Needle" },
            { "Soft Tissue", "Softtissue" },
            { "Black Core", "BlackCore" },
            { "Sulfur", "SulfurStone" },
            { "Ice", "Ice" },
            { "Frostcore", "FrostCore" },
            { "Coal", "Coal" },
            { "Stone", "Stone" },
            { "Black Marble", "BlackMarble" },
            { "Grausten", "Grausten" }
        };

        /// <summary>
        /// Display names for the raw "Flint" and "Obsidian" layouts. DisplayLayoutName maps the raw
        /// names to these, and saved layouts are compared in this form.
        /// </summary>
        internal const string FlintExperimentalLayout = "Flint - Experimental";
        internal const string ObsidianExperimentalLayout = "Obsidian - Experimental";
        internal const string PyramidLayout = "Pyramid";
        internal const string ModelDefaultMaterial = "Model Default";

        private readonly bool isBar;
        private readonly ModelTuningSettings modelTuning;
        private readonly ConfigEntry<string> preset;
        private readonly ConfigEntry<string> shape;
        private readonly ConfigEntry<string> model;
        private readonly ConfigEntry<string> material;
        private readonly ConfigEntry<float> layoutScale;
        private readonly ConfigEntry<float> layoutHeight;
        private readonly ConfigEntry<float> modelScale;
        private readonly ConfigEntry<float> visualVerticalOffset;
        private readonly ConfigEntry<string> finish;
        private readonly ConfigEntry<string> barArrangement;
        private readonly ConfigEntry<int> barAcross;
        private readonly ConfigEntry<int> barDeep;
        private readonly ConfigEntry<int> barLayers;
        private readonly ConfigEntry<string> fillBasis;
        private readonly ConfigEntry<string> looksFullAt;
        private readonly List<PileAppearancePreset> pilePresets = new List<PileAppearancePreset>();
        /// <summary>
        /// True while this class writes preset or appearance entries itself. Each write raises
        /// SettingChanged, and the flag stops those events from running preset matching again
        /// halfway through.
        /// </summary>
        private bool updatingPreset;
        /// <summary>
        /// Preset name and appearance signature as last seen by RememberObservedPresetState.
        /// SynchronizePresetSelection compares against them to find changes that no handler
        /// reported.
        /// </summary>
        private string observedPresetValue;
        private string observedAppearanceSignature;
        /// <summary>
        /// Re-entry guard for SanitizeBarDimensions, whose four write-backs each raise
        /// SettingChanged on a bar entry.
        /// </summary>
        private bool updatingBarDimensions;

        /// <summary>
        /// Only the exact raw names "Flint" and "Obsidian" are renamed. Any other layout, including
        /// null, is returned unchanged.
        /// </summary>
        internal static string DisplayLayoutName(string layout)
        {
            if (string.Equals(layout, "Flint", StringComparison.Ordinal)) return FlintExperimentalLayout;
            if (string.Equals(layout, "Obsidian", StringComparison.Ordinal)) return ObsidianExperimentalLayout;
            return layout;
        }

        /// <summary>
        /// Evaluated lazily on each enumeration. It keeps a model only if its prefab's group is
        /// selectable and the pair is not a legacy alias, so it reflects whatever ModelSources
        /// holds at that moment.
        /// </summary>
        internal static IEnumerable<string> VisibleModelChoices => ModelSources
            .Where(pair => MaterialDisplayScope.Selectable(MaterialAdmissionPolicy.Group(pair.Value)) &&
                !MaterialItemNames.IsLegacyModelAlias(pair.Key, pair.Value))
            .Select(pair => pair.Key);

        /// <summary>
        /// Runs at the start of every constructor. A catalog prefab that no existing entry points
        /// to is added under its fallback display name. Legacy model ids are also added with the id
        /// as its own key. A second call with the same catalog changes nothing, because the first
        /// check then finds the prefab among the values.
        /// </summary>
        internal static void ExpandModelSources()
        {
            foreach (string prefab in MaterialCatalogIds.All)
            {
                if (!ModelSources.Values.Contains(prefab)) ModelSources[MaterialItemNames.Fallback(prefab)] = prefab;
                if (MaterialItemNames.LegacyModelIds.Contains(prefab)) ModelSources[prefab] = prefab;
            }
        }

        internal static bool IsGeneratedPyramidLayout(string layout)
        {
            return string.Equals(layout, PyramidLayout, StringComparison.Ordinal);
        }

        /// <summary>
        /// A layout counts as independent if MaterialPackedLayouts contains it or if it is one of
        /// the five named pyramid, fabric or diamond layouts. The comparison is exact and
        /// case-sensitive.
        /// </summary>
        internal static bool IsIndependentPileLayout(string layout)
        {
            return MaterialPackedLayouts.Contains(layout) || layout == "Neat pyramid" || layout == "Neat pyramid 2 x 3" || layout == "Neat pyramid 2 x 2" || layout == "Fabric stack" || layout == "Settled diamond pile";
        }

        /// <summary>
        /// The native shape comes first, in display form, followed by the keys of
        /// MaterialPileDisplay.Layouts. Distinct drops a repeat, so a native "Flint" appears once
        /// as "Flint - Experimental" at the front.
        /// </summary>
        internal static string[] PileLayoutChoices(string nativeShape)
        {
            return new[] { DisplayLayoutName(nativeShape) }
                .Concat(MaterialPileDisplay.Layouts.Keys.Select(DisplayLayoutName))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// The two older stacked layout names both collapse to the generated Pyramid layout.
        /// Everything else passes through, so a saved value from before that rename still matches a
        /// choice.
        /// </summary>
        internal static string NormalizeGeneratedLayout(string layout)
        {
            if (string.Equals(layout, "Neat Stacked", StringComparison.Ordinal) || string.Equals(layout, "Misaligned Stacked", StringComparison.Ordinal)) return PyramidLayout;
            return layout;
        }

        /// <summary>
        /// Reverse lookup in enumeration order. When a prefab has two keys, such as a fallback name
        /// and a legacy id added by ExpandModelSources, the first one found is returned. Returns
        /// null when no entry points to the prefab.
        /// </summary>
        internal static string ModelNameForPrefab(string prefabName)
        {
            foreach (KeyValuePair<string, string> pair in ModelSources)
            {
                if (string.Equals(pair.Value, prefabName, StringComparison.Ordinal)) return pair.Key;
            }
            return null;
        }

        internal IReadOnlyList<PileAppearancePreset> EditorPresets => pilePresets;
        /// <summary>
        /// Reads the acceptable values back from the Layout entry. Bar sections never bind that
        /// entry, so they get a single "Default".
        /// </summary>
        internal string[] EditorLayouts => (shape?.Description.AcceptableValues as AcceptableValueList<string>)?.AcceptableValues ?? new[] { "Default" };
        internal string SectionName { get; }

        /// <summary>
        /// Optional values such as defaultMaterial may be null; CreateDefaultPreset then
        /// substitutes Model Default.
        /// </summary>
        internal AppearanceSettings(ConfigFile config, string section, bool isBar, string nativeShape, string defaultShape, string defaultModelPrefab, float defaultSize, float defaultHeight, string legacySection = null, float defaultModelScale = 1f, float defaultVerticalOffset = 0f, string defaultMaterial = null)
        {
            ExpandModelSources();
            this.isBar = isBar;
            SectionName = section;
            // Only piles get tuning settings. The Black Core and Sulfur sections get their own
            // tuning defaults, and every other section passes null.
            if (!isBar) modelTuning = new ModelTuningSettings(config, section, true, section == "Black Core Pile (Storage)" ? MaterialSettledDiamondPile.ApprovedTuning() : section == "Sulfur Pile (Storage)" ? new AppearanceSnapshot { ModelScaleVariation = 3.33f, ModelReverseChance = 25f } : null, null);
            // Lookups try the current section first and then legacy section, if one is given.
            // Because the raw file is read, null means the key was never saved, which Bind alone
            // cannot tell apart from a default.
            Func<string, string> read = key => ReadSavedValue(config, section, key) ??
                (!string.IsNullOrEmpty(legacySection) ? ReadSavedValue(config, legacySection, key) : null);
            Func<string, float?> readFloat = key =>
            {
                float? value = ReadSavedFloat(config, section, key);
                return value.HasValue || string.IsNullOrEmpty(legacySection) ? value : ReadSavedFloat(config, legacySection, key);
            };
            // If the default prefab has no model name, the first key enumerated from ModelSources
            // is used instead.
            string defaultModel = ModelNameForPrefab(defaultModelPrefab) ?? ModelSources.Keys.First();
            bool isObsidianPile = string.Equals(section, "Obsidian Pile (Storage)", StringComparison.Ordinal);
            PileAppearancePreset defaultPreset = null;
            if (!isBar)
            {
                // The default preset is built before any entry is bound, because the defaults for
                // Layout, Model, Material, the scales and Finish are all taken from it. It is
                // always the first element of pilePresets, and DefinedDefaults relies on that.
                defaultPreset = CreateDefaultPreset(section, string.IsNullOrEmpty(defaultShape) ? nativeShape : defaultShape, defaultModel, defaultSize, defaultHeight, defaultModelScale, defaultVerticalOffset, defaultMaterial);
                pilePresets.Add(defaultPreset);
                AddAdditionalPresets(section, pilePresets);
            }
            if (!isBar)
            {
                string[] choices = PileLayoutChoices(nativeShape);
                // The newer "Layout" key wins over the older "Mesh Shape" key. The saved text is
                // moved to display form and then to the Pyramid rename. Example: a saved "Neat
                // Stacked" becomes "Pyramid". If nothing is saved, null reaches Contains, fails,
                // and the default preset's layout is used.
                string savedShape = NormalizeGeneratedLayout(DisplayLayoutName(read("Layout") ?? read("Mesh Shape")));
                string selectedShape = choices.Contains(savedShape) ? savedShape : defaultPreset.Layout;
                shape = config.Bind(section, "Layout", selectedShape, new ConfigDescription(
                    "Pile placement / fill framework for the next pile. This changes where models sit, not which model is used.",
                    new AcceptableValueList<string>(choices.ToArray()),
                    new ConfigurationManagerAttributes { Browsable = false, Order = 90 }));
            }
            else
            {
                string savedArrangement = read("Bar Arrangement");
                barArrangement = config.Bind(
                    section,
                    "Bar Arrangement",
                    "Vanilla Cross-Stacked",
                    new ConfigDescription("Visual arrangement saved into each newly placed bar stack. Cross-stacked styles alternate each layer by 90 degrees; Parallel Rows keeps every bar facing the same direction. Brick Stacked alternates full layers with centered N-1 layers so bars bridge the joins below instead of hanging over empty space. The Sideways brick variants use the same bond on the other horizontal axis. Misaligned variants keep the same structure but add small deterministic hand-stacked variation.", new AcceptableValueList<string>("Vanilla Cross-Stacked", "Misaligned Cross-Stacked", "Parallel Rows", "Misaligned Parallel Rows", "Brick Stacked", "Misaligned Brick Stacked", "Brick Stacked Sideways", "Misaligned Brick Stacked Sideways"), new ConfigurationManagerAttributes { Browsable = false, Order = 100 }));
                // The raw saved text, when present, is normalized so older names carry over.
                // Example: a saved "Side by Side" becomes "Parallel Rows", and an unrecognised
                // value becomes "Vanilla Cross-Stacked".
                barArrangement.Value = NormalizeBarArrangement(string.IsNullOrEmpty(savedArrangement) ? barArrangement.Value : savedArrangement);
                string savedAcross = read("Bars Across");
                string savedDeep = read("Bars Deep");
                string savedLayers = read("Layers High");
                barAcross = config.Bind(section, "Bars Across", 2, new ConfigDescription("Horizontal footprint from left to right. Cross-stacked arrangements use 2x2 woven modules, so odd values are rounded down to the nearest even value (minimum 2). The server-wide visual bar cap is set in General Settings.", new AcceptableValueRange<int>(1, 12), new ConfigurationManagerAttributes { Browsable = false, Order = 90 }));
                barDeep = config.Bind(section, "Bars Deep", 2, new ConfigDescription("Horizontal footprint from front to back. Cross-stacked and Brick Stacked arrangements require an even depth, so odd values are rounded down to the nearest even value (minimum 2). Other arrangements can use any value from 1 to 12. The server-wide visual bar cap is set in General Settings.", new AcceptableValueRange<int>(1, 12), new ConfigurationManagerAttributes { Browsable = false, Order = 80 }));
                barLayers = config.Bind(section, "Layers High", 5, new ConfigDescription("Number of vertical layers when the visual is full. The server-wide visual bar cap is set in General Settings.", new AcceptableValueRange<int>(1, 20), new ConfigurationManagerAttributes { Browsable = false, Order = 70 }));
                int savedAcrossValue;
                // The older "Columns" key seeds Bars Across only when no "Bars Across" value was
                // saved, clamped to 1–12. The older "Rows" key feeds Layers High the same way,
                // clamped to 1–20.
                if (string.IsNullOrEmpty(savedAcross) && int.TryParse(read("Columns"), out savedAcrossValue)) barAcross.Value = Mathf.Clamp(savedAcrossValue, 1, 12);
                int savedLayersValue;
                if (string.IsNullOrEmpty(savedLayers) && int.TryParse(read("Rows"), out savedLayersValue)) barLayers.Value = Mathf.Clamp(savedLayersValue, 1, 20);
                // With no saved depth, depth is forced to 2 whatever Bind produced.
                if (string.IsNullOrEmpty(savedDeep)) barDeep.Value = 2;
                barArrangement.Value = NormalizeBarArrangement(barArrangement.Value);
                // The dimensions are sanitized once before the handlers are attached. The handlers
                // run SanitizeBarDimensions again on each later change, so every combination stays
                // under the cap.
                SanitizeBarDimensions();
                barArrangement.SettingChanged += OnBarLayoutValueChanged;
                barAcross.SettingChanged += OnBarLayoutValueChanged;
                barDeep.SettingChanged += OnBarLayoutValueChanged;
                barLayers.SettingChanged += OnBarLayoutValueChanged;
            }
            if (!isBar)
            {
                // The choice list is built from ModelSources after ExpandModelSources, so added
                // catalog models can be selected.
                model = config.Bind(section, "Model", defaultPreset.Model, new ConfigDescription("Actual item model repeated through the selected pile layout for the next placement.", new AcceptableValueList<string>(ModelSources.Keys.ToArray()), new ConfigurationManagerAttributes { Browsable = false, Order = 60, IsAdvanced = true }));
                if (isObsidianPile)
                {
                    // The marker lives in a shared "Internal Migrations" section. Once it is true,
                    // the rewrite below is never repeated, so a later deliberate choice of Flint
                    // on the Obsidian pile survives.
                    ConfigEntry<bool> migrated = config.Bind(
                        "Internal Migrations",
                        "Obsidian Model POC Migrated 0.2.9",
                        false,
                        new ConfigDescription("Internal one-time migration marker.", null, new ConfigurationManagerAttributes { Browsable = false }));
                    if (!migrated.Value)
                    {
                        // Only Obsidian-section selections of "Flint" are moved
                        // to "Obsidian". Other sections may still legitimately
                        // use their own "Flint" preset and must not be rewritten.
                        if (string.Equals(model.Value, "Flint", StringComparison.Ordinal)) model.Value = "Obsidian";
                        migrated.Value = true;
                    }
                }
            }

            if (isBar)
            {
                // For bars, the order is this section's key, then the older shared Storage
                // Capacity key, then a literal default. The plugin's normalizer turns the result
                // into one of the listed choices.
                string savedFillBasis = read("Fill Based On") ?? ReadSavedValue(config, "Storage Capacity", "Ingot Stack Fill Based On") ?? "Occupied Slots";
                string savedLooksFullAt = read("Looks Full At") ?? ReadSavedValue(config, "Storage Capacity", "Ingot Stack Looks Full At") ?? "100%";
                fillBasis = config.Bind(section, "Fill Based On", DynamicStorageMaterialsPlugin.NormalizeBarFillBasis(savedFillBasis), new ConfigDescription("How this stack's visual growth is measured. Occupied Slots counts used inventory slots; Stored Bar Count uses the actual number of ingots stored. Saved into each placed stack.", new AcceptableValueList<string>("Occupied Slots", "Stored Bar Count"), new ConfigurationManagerAttributes { Browsable = false, Order = 50 }));
                looksFullAt = config.Bind(section, "Looks Full At", DynamicStorageMaterialsPlugin.NormalizeBarLooksFullAt(savedLooksFullAt), new ConfigDescription("How quickly this stack reaches its fully configured visual. 50% means the visual is full at half of the selected fill basis; Always Full disables dynamic visual fill. Saved into each placed stack.", new AcceptableValueList<string>("10%", "25%", "50%", "75%", "100%", "Always Full"), new ConfigurationManagerAttributes { Browsable = false, Order = 45 }));
            }
            else
            {
                string savedLooksFullAt = read("Looks Full At");
                // The old generic storage-capacity value is still read as a
                // fallback so existing saved values continue to hydrate; an
                // inherited Always Full becomes Match Storage Capacity. Selected
                // pile sections migrate a saved Always Full once; later explicit
                // Always Full choices are left untouched.
                string savedStorageCapacityDefault = ReadSavedValue(config, "Storage Capacity", "Ore Pile Looks Full At");
                // A value saved in this section is used as it stands. Only the inherited shared
                // value goes through the Always Full mapping. Example: a shared "Always Full" with
                // no section value becomes "Match Storage Capacity".
                string fallbackLooksFullAt = savedLooksFullAt;
                if (string.IsNullOrEmpty(fallbackLooksFullAt))
                {
                    string normalizedDefault = DynamicStorageMaterialsPlugin.NormalizePileLooksFullAt(savedStorageCapacityDefault);
                    fallbackLooksFullAt = string.Equals(normalizedDefault, "Always Full", StringComparison.Ordinal)
                        ? "Match Storage Capacity"
                        : normalizedDefault;
                }
                looksFullAt = config.Bind(
                    section,
                    "Looks Full At",
                    DynamicStorageMaterialsPlugin.NormalizePileLooksFullAt(fallbackLooksFullAt),
                    new ConfigDescription("How quickly this pile reaches its full visual. Match Storage Capacity follows the real slot capacity; 10/20/40/60 slots reaches full at that many occupied slots; Always Full disables dynamic visual fill. Saved into each placed pile.", new AcceptableValueList<string>("Match Storage Capacity", "10 slots", "20 slots", "40 slots", "60 slots", "Always Full"), new ConfigurationManagerAttributes { Browsable = false, Order = 10 }));
                // Only these three pile sections run the one-time Always Full migration below.
                // Each has its own marker key, built from the section name.
                bool isExperimentalPile = string.Equals(section, "Flint Pile (Storage)", StringComparison.Ordinal)
                    || string.Equals(section, "Obsidian Pile (Storage)", StringComparison.Ordinal)
                    || string.Equals(section, "Frostcore Pile (Storage)", StringComparison.Ordinal);
                if (isExperimentalPile)
                {
                    string capacityMigrationKey = section + " Looks Full At Migrated 1.0.1";
                    ConfigEntry<bool> migrated = config.Bind(
                        "Internal Migrations",
                        capacityMigrationKey,
                        false,
                        new ConfigDescription("Internal one-time migration marker.", null, new ConfigurationManagerAttributes { Browsable = false }));
                    if (!migrated.Value)
                    {
                        // This runs before the handlers are attached, so the rewrite does not
                        // recompute the preset yet. RefreshPresetFromValues picks it up later in
                        // the constructor.
                        if (string.Equals(looksFullAt.Value, "Always Full", StringComparison.Ordinal)) looksFullAt.Value = "Match Storage Capacity";
                        migrated.Value = true;
                    }
                }
            }
            // Bars offer "Default" and piles offer "Model Default" as the first choice, followed
            // by every MaterialSources key in order.
            List<string> materials = new List<string> { isBar ? "Default" : ModelDefaultMaterial };
            materials.AddRange(MaterialSources.Keys);
            material = config.Bind(section, "Material", isBar ? "Default" : defaultPreset.Material, new ConfigDescription(isBar ? "Vanilla material for the next placement. Default keeps the stack's native material." : "Material override for the next placement. Model Default uses the native material of whichever Model is selected.", new AcceptableValueList<string>(materials.ToArray()), new ConfigurationManagerAttributes { Browsable = false, Order = 40, IsAdvanced = true }));
            // A pile that saved the older bar-style "Default" is moved to Model Default, which is
            // the pile equivalent.
            if (!isBar && string.Equals(read("Material"), "Default", StringComparison.Ordinal))
                material.Value = ModelDefaultMaterial;
            if (!isBar)
            {
                // Each float falls back through a chain: the new key, then the older Size or
                // Height key, then the default preset. Example: with no "Layout Scale" but a saved
                // "Size = 1.5", Layout Scale starts at 1.5.
                float defaultSizeValue = readFloat("Size") ?? defaultPreset.LayoutScale;
                float defaultHeightValue = readFloat("Height") ?? defaultPreset.LayoutHeight;
                float layoutScaleDefault = readFloat("Layout Scale") ?? defaultSizeValue;
                float layoutHeightDefault = readFloat("Layout Height") ?? defaultHeightValue;
                float modelScaleDefault = readFloat("Model Scale") ?? defaultPreset.ModelScale;
                layoutScale = config.Bind(section, "Layout Scale", layoutScaleDefault, new ConfigDescription("Scales the spacing / footprint of the pile layout without enlarging the individual models.", new AcceptableValueRange<float>(0.5f, 3f), new ConfigurationManagerAttributes { Browsable = false, Order = 80 }));
                layoutHeight = config.Bind(section, "Layout Height", layoutHeightDefault, new ConfigDescription("Scales only the vertical spacing of the pile layout. The individual item models are not stretched.", new AcceptableValueRange<float>(0.1f, 8f), new ConfigurationManagerAttributes { Browsable = false, Order = 70 }));
                modelScale = config.Bind(section, "Model Scale", modelScaleDefault, new ConfigDescription("Uniformly scales each repeated item model without changing the pile layout spacing. 1.0 matches that item's native dropped-world size.", new AcceptableValueRange<float>(0.25f, 3f), new ConfigurationManagerAttributes { Browsable = false, Order = 50 }));
                // The newer "Visual Vertical Offset" key wins over the older "Visual Y Offset"
                // key, with the preset's offset used last.
                float visualVerticalOffsetDefault = readFloat("Visual Vertical Offset") ?? readFloat("Visual Y Offset") ?? defaultPreset.VisualVerticalOffset;
                visualVerticalOffset = config.Bind(
                    section,
                    "Visual Vertical Offset",
                    visualVerticalOffsetDefault,
                    new ConfigDescription("Moves only the pile visuals vertically after layout/model scaling. Negative values sink floating models; the piece root and container stay in place.", new AcceptableValueRange<float>(-0.5f, 0.5f), new ConfigurationManagerAttributes { Browsable = false, Order = 20 }));
            }

            string savedFinish = read("Finish");
            finish = config.Bind(section, "Finish", isBar ? "As Material" : defaultPreset.Finish, new ConfigDescription("Advanced material finish for the visible models. Matte/Satin/Glossy adjust smoothness; Metallic and Polished Metal also force a metallic response. Debug Emissive is an intentionally extreme bright test used to verify that finish changes are reaching the rendered model.", new AcceptableValueList<string>("As Material", "Matte", "Satin", "Glossy", "Metallic", "Polished Metal", "Debug Emissive"), new ConfigurationManagerAttributes { Browsable = false, Order = 30, IsAdvanced = true }));
            // Older finish names are mapped onto current choices: "Original" becomes As Material
            // and "Shiny" becomes Glossy. This happens before handlers exist, so it raises no
            // preset change.
            if (savedFinish == "Original") finish.Value = "As Material";
            if (savedFinish == "Shiny") finish.Value = "Glossy";

            if (!isBar)
            {
                // "Custom" is always the last choice. RefreshPresetFromValues selects it whenever
                // no preset matches the current values.
                List<string> presetNames = pilePresets.Select(entry => entry.Name).ToList();
                presetNames.Add("Custom");
                // Preset is bound after every value entry exists, because RefreshPresetFromValues
                // reads all of them. A saved preset name is then corrected to whatever the values
                // actually match.
                preset = config.Bind(section, "Preset", defaultPreset.Name, new ConfigDescription("Curated appearance recipe. Selecting a preset populates the settings below; changing any individual value automatically changes this to Custom.", new AcceptableValueList<string>(presetNames.ToArray()), new ConfigurationManagerAttributes { Browsable = false, Order = 100 }));
                RefreshPresetFromValues();
                modelTuning.Changed += OnAppearanceValueChanged;
                preset.SettingChanged += OnPresetChanged;
                shape.SettingChanged += OnAppearanceValueChanged;
                model.SettingChanged += OnAppearanceValueChanged;
                material.SettingChanged += OnAppearanceValueChanged;
                layoutScale.SettingChanged += OnAppearanceValueChanged;
                layoutHeight.SettingChanged += OnAppearanceValueChanged;
                modelScale.SettingChanged += OnAppearanceValueChanged;
                visualVerticalOffset.SettingChanged += OnAppearanceValueChanged;
                finish.SettingChanged += OnAppearanceValueChanged;
                looksFullAt.SettingChanged += OnAppearanceValueChanged;
                // The baseline is recorded only after all handlers are attached, so
                // SynchronizePresetSelection measures later changes against the state the
                // constructor left.
                RememberObservedPresetState();
                // Every pile entry, including those bound without IsAdvanced, is flagged advanced
                // on its ConfigurationManager attributes.
                foreach (ConfigEntryBase entry in new ConfigEntryBase[] { preset, shape, model, material, layoutScale, layoutHeight, modelScale, visualVerticalOffset, finish, looksFullAt })
                {
                    foreach (ConfigurationManagerAttributes attributes in entry.Description.Tags.OfType<ConfigurationManagerAttributes>()) attributes.IsAdvanced = true;
                }
            }
        }

        /// <summary>
        /// An empty fallback layout becomes "Stone" and an empty material becomes Model Default.
        /// The preset is named after its layout, such as "Default (Pyramid)", and it uses Match
        /// Storage Capacity.
        /// </summary>
        private static PileAppearancePreset CreateDefaultPreset(string section, string fallbackLayout, string defaultModel, float defaultLayoutScale, float defaultLayoutHeight, float defaultModelScale, float defaultVerticalOffset, string defaultMaterial)
        {
            string layout = DisplayLayoutName(string.IsNullOrEmpty(fallbackLayout) ? "Stone" : fallbackLayout);
            string material = string.IsNullOrEmpty(defaultMaterial) ? ModelDefaultMaterial : defaultMaterial;
            return new PileAppearancePreset("Default (" + layout + ")", layout, defaultModel, material, "As Material", defaultLayoutScale, defaultLayoutHeight, defaultModelScale, defaultVerticalOffset, "Match Storage Capacity");
        }

        private static void AddAdditionalPresets(string section, List<PileAppearancePreset> presets)
        {
            // Only the Black Core pile gets an extra preset, appended after the default preset.
            if (section == "Black Core Pile (Storage)") presets.Add(MaterialSettledDiamondPile.Preset());
        }

        /// <summary>
        /// A new preset choice overwrites the value entries, unless this class itself is writing
        /// the preset.
        /// </summary>
        private void OnPresetChanged(object sender, EventArgs args)
        {
            if (updatingPreset || isBar || preset == null) return;
            ApplySelectedPresetOrRefresh();
            RememberObservedPresetState();
        }

        /// <summary>
        /// A changed value re-derives the preset name. The guard skips the events raised by
        /// ApplyPreset's own writes; without it, the first write would switch the preset to Custom
        /// in the middle of applying it.
        /// </summary>
        private void OnAppearanceValueChanged(object sender, EventArgs args)
        {
            if (updatingPreset) return;
            RefreshPresetFromValues();
            RememberObservedPresetState();
        }

        /// <summary>
        /// Polling path for changes that raised no handler. If both the preset and the values
        /// differ from the last observed state, the preset wins and its values are applied over the
        /// edited ones.
        /// </summary>
        internal void SynchronizePresetSelection()
        {
            if (updatingPreset || isBar || preset == null) return;
            string currentPresetValue = preset.Value;
            string currentAppearanceSignature = BuildAppearanceSignature();
            bool presetChanged = !string.Equals(currentPresetValue, observedPresetValue, StringComparison.Ordinal);
            bool valuesChanged = !string.Equals(currentAppearanceSignature, observedAppearanceSignature, StringComparison.Ordinal);
            if (!presetChanged && !valuesChanged) return;
            if (presetChanged) ApplySelectedPresetOrRefresh();
            else RefreshPresetFromValues();
            RememberObservedPresetState();
        }

        private void ApplySelectedPresetOrRefresh()
        {
            // Selecting Custom does not touch the values. Matching runs again, so Custom snaps
            // back to a preset name if the values still equal one.
            if (string.Equals(preset.Value, "Custom", StringComparison.Ordinal))
            {
                RefreshPresetFromValues();
                return;
            }
            // An unknown name, such as a preset that no longer exists, is treated like Custom, and
            // the name is corrected from the values.
            PileAppearancePreset selected = pilePresets.FirstOrDefault(entry => string.Equals(entry.Name, preset.Value, StringComparison.Ordinal));
            if (selected == null)
            {
                RefreshPresetFromValues();
                return;
            }
            ApplyPreset(selected);
        }

        private void ApplyPreset(PileAppearancePreset selected)
        {
            if (selected == null) return;
            // All writes happen under the guard so the SettingChanged events they raise are
            // ignored. The finally block clears the guard even if a write throws.
            updatingPreset = true;
            try
            {
                // MatchesPreset recognises a preset only while modelTuning reports
                // MatchesDefaults, so tuning is reset together with the preset values.
                modelTuning.Reset();
                shape.Value = selected.Layout;
                model.Value = selected.Model;
                material.Value = selected.Material;
                layoutScale.Value = selected.LayoutScale;
                layoutHeight.Value = selected.LayoutHeight;
                modelScale.Value = selected.ModelScale;
                visualVerticalOffset.Value = selected.VisualVerticalOffset;
                finish.Value = selected.Finish;
                // The Settled diamond pile preset leaves the current Looks Full At in place.
                // MatchesPreset likewise ignores that value for this layout.
                if (selected.Layout != "Settled diamond pile") looksFullAt.Value = selected.LooksFullAt;
                // The preset name is written last, after the values it describes are in place.
                preset.Value = selected.Name;
            }
            finally { updatingPreset = false; }
        }

        private void RefreshPresetFromValues()
        {
            if (isBar || preset == null) return;
            // Presets are tried in list order and the first match wins, so the default preset
            // takes precedence over any later preset with the same values.
            PileAppearancePreset match = pilePresets.FirstOrDefault(MatchesPreset);
            string expected = match != null ? match.Name : "Custom";
            // Skipping an unchanged value avoids a pointless write and the SettingChanged event it
            // would raise.
            if (string.Equals(preset.Value, expected, StringComparison.Ordinal)) return;
            updatingPreset = true;
            try { preset.Value = expected; }
            finally { updatingPreset = false; }
        }

        private void RememberObservedPresetState()
        {
            if (isBar || preset == null) return;
            observedPresetValue = preset.Value;
            observedAppearanceSignature = BuildAppearanceSignature();
        }

        private string BuildAppearanceSignature()
        {
            if (isBar) return string.Empty;
            // Floats use round-trip "R" formatting in the invariant culture, so any float change
            // at all alters the signature, unlike the tolerance in MatchesPreset. Tuning identity
            // is included so that tuning edits are detected too.
            return string.Join("|",
                modelTuning?.Identity ?? string.Empty,
                shape.Value ?? string.Empty,
                model.Value ?? string.Empty,
                material.Value ?? string.Empty,
                finish.Value ?? string.Empty,
                layoutScale.Value.ToString("R", CultureInfo.InvariantCulture),
                layoutHeight.Value.ToString("R", CultureInfo.InvariantCulture),
                modelScale.Value.ToString("R", CultureInfo.InvariantCulture),
                visualVerticalOffset.Value.ToString("R", CultureInfo.InvariantCulture),
                looksFullAt.Value ?? string.Empty);
        }

        private bool MatchesPreset(PileAppearancePreset candidate)
        {
            if (candidate == null) return false;
            // Floats match within 0.0005. Example: a layout scale of 1.0004 matches a preset's
            // 1.0, but 1.001 does not. Any non-default tuning rules out every preset.
            return (modelTuning == null || modelTuning.MatchesDefaults) &&
                string.Equals(shape.Value, candidate.Layout, StringComparison.Ordinal) &&
                string.Equals(model.Value, candidate.Model, StringComparison.Ordinal) &&
                string.Equals(material.Value, candidate.Material, StringComparison.Ordinal) &&
                string.Equals(finish.Value, candidate.Finish, StringComparison.Ordinal) &&
                Mathf.Abs(layoutScale.Value - candidate.LayoutScale) <= 0.0005f &&
                Mathf.Abs(layoutHeight.Value - candidate.LayoutHeight) <= 0.0005f &&
                Mathf.Abs(modelScale.Value - candidate.ModelScale) <= 0.0005f &&
                Mathf.Abs(visualVerticalOffset.Value - candidate.VisualVerticalOffset) <= 0.0005f &&
                (candidate.Layout == "Settled diamond pile" || string.Equals(looksFullAt.Value, candidate.LooksFullAt, StringComparison.Ordinal));
        }

        /// <summary>
        /// Maps null, empty and older names onto the eight current arrangements. Example:
        /// "Irregular" or "Misaligned" becomes "Misaligned Parallel Rows", and any other unknown
        /// text becomes "Vanilla Cross-Stacked".
        /// </summary>
        internal static string NormalizeBarArrangement(string value)
        {
            if (string.IsNullOrEmpty(value)) return "Vanilla Cross-Stacked";
            if (string.Equals(value, "Vanilla", StringComparison.Ordinal)) return "Vanilla Cross-Stacked";
            if (string.Equals(value, "Irregular", StringComparison.Ordinal) || string.Equals(value, "Misaligned", StringComparison.Ordinal)) return "Misaligned Parallel Rows";
            if (string.Equals(value, "Aligned", StringComparison.Ordinal) || string.Equals(value, "Side by Side", StringComparison.Ordinal) || string.Equals(value, "Long Side by Side", StringComparison.Ordinal)) return "Parallel Rows";
            switch (value)
            {
                case "Vanilla Cross-Stacked":
                case "Misaligned Cross-Stacked":
                case "Misaligned Parallel Rows":
                case "Misaligned Brick Stacked":
                case "Parallel Rows":
                case "Brick Stacked":
                case "Brick Stacked Sideways":
                case "Misaligned Brick Stacked Sideways":
                    return value;
                default:
                    return "Vanilla Cross-Stacked";
            }
        }
        /// <summary>
        /// Each arrangement test normalizes first, so older names such as "Vanilla" are classified
        /// the same as their current names.
        /// </summary>
        internal static bool IsCrossStackedArrangement(string arrangement)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            return arrangement == "Vanilla Cross-Stacked" || arrangement == "Misaligned Cross-Stacked";
        }

        internal static bool IsBrickStackedArrangement(string arrangement)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            return arrangement == "Brick Stacked" || arrangement == "Misaligned Brick Stacked" || arrangement == "Brick Stacked Sideways" || arrangement == "Misaligned Brick Stacked Sideways";
        }

        internal static bool IsBrickStackedSidewaysArrangement(string arrangement)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            return arrangement == "Brick Stacked Sideways" || arrangement == "Misaligned Brick Stacked Sideways";
        }

        internal static bool IsMisalignedArrangement(string arrangement)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            return arrangement == "Misaligned Cross-Stacked" || arrangement == "Misaligned Parallel Rows" || arrangement == "Misaligned Brick Stacked" || arrangement == "Misaligned Brick Stacked Sideways";
        }

        /// <summary>
        /// Forces an even value between 2 and 12. Example: 1 becomes 2, 7 becomes 6, and 13 becomes
        /// 12.
        /// </summary>
        internal static int NormalizeCrossStackDimension(int value)
        {
            value = Mathf.Clamp(value, 2, 12);
            if ((value & 1) != 0) value--;
            return Mathf.Max(2, value);
        }

        internal static int NormalizeBrickDeepDimension(int value)
        {
            value = Mathf.Clamp(value, 2, 12);
            if ((value & 1) != 0) value--;
            return Mathf.Max(2, value);
        }

        /// <summary>
        /// Cross-stacked arrangements place half a bar per footprint cell on each layer. Example:
        /// across 3, deep 5, layers 5 normalize to 2 and 4, giving 2*4/2*5 = 20 bars. Other
        /// non-brick arrangements fill every cell: across * deep * layers.
        /// </summary>
        internal static int CalculateBarVisualCount(string arrangement, int across, int deep, int layers)
        {
            across = Mathf.Clamp(across, 1, 12);
            deep = Mathf.Clamp(deep, 1, 12);
            layers = Mathf.Clamp(layers, 1, 20);
            arrangement = NormalizeBarArrangement(arrangement);
            if (IsCrossStackedArrangement(arrangement))
            {
                across = NormalizeCrossStackDimension(across);
                deep = NormalizeCrossStackDimension(deep);
                return across * deep / 2 * layers;
            }
            if (IsBrickStackedArrangement(arrangement))
            {
                deep = NormalizeBrickDeepDimension(deep);
                bool sideways = IsBrickStackedSidewaysArrangement(arrangement);
                // For brick stacks, odd layers are full and even layers are offset. Example: five
                // layers give three full layers and two offset layers.
                int fullLayers = (layers + 1) / 2;
                int offsetLayers = layers / 2;
                int fullLayerPieces = across * deep;
                int offsetPieces;
                int separators = 0;
                if (sideways)
                {
                    // Sideways bricks drop one bar across on offset layers and add one separator
                    // per row of depth. Example: across 3, deep 4, layers 5 gives 3*12 + 2*(8+4) =
                    // 60 bars.
                    offsetPieces = (across > 1 ? across - 1 : across) * deep;
                    if (across > 1) separators = deep;
                }
                else
                {
                    // Standard bricks drop one row of depth on offset layers and add separators
                    // equal to across rounded up to even. Example: across 3, deep 4, layers 5
                    // gives 3*12 + 2*(9+4) = 62 bars.
                    offsetPieces = across * (deep > 1 ? deep - 1 : deep);
                    if (deep > 1) separators = (across + 1) / 2 * 2;
                }
                return fullLayers * fullLayerPieces + offsetLayers * (offsetPieces + separators);
            }
            return across * deep * layers;
        }

        internal static void SanitizeBarDimensionsToLimit(string arrangement, ref int across, ref int deep, ref int layers, int maxVisualBars)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            bool crossStacked = IsCrossStackedArrangement(arrangement);
            bool brickStacked = IsBrickStackedArrangement(arrangement);
            across = Mathf.Clamp(across, 1, 12);
            deep = Mathf.Clamp(deep, 1, 12);
            layers = Mathf.Clamp(layers, 1, 20);
            if (crossStacked)
            {
                across = NormalizeCrossStackDimension(across);
                deep = NormalizeCrossStackDimension(deep);
            }
            else if (brickStacked) deep = NormalizeBrickDeepDimension(deep);
            // The cap is at least 10. The smallest footprint of any arrangement yields at most 2
            // bars, so the loops below always end at or under the cap.
            maxVisualBars = Mathf.Clamp(maxVisualBars, 10, DynamicStorageMaterialsPlugin.AbsoluteMaxVisualBarsPerStack);
            // Height is cut first, then depth and then width. Depth and width shrink in steps of 2
            // where an even size is required, stopping at their minimums. Example: Parallel Rows
            // 4x4x20 with a cap of 50 drops to 3 layers, which gives 48 bars.
            while (layers > 1 && CalculateBarVisualCount(arrangement, across, deep, layers) > maxVisualBars)
                layers--;
            while (deep > (crossStacked || brickStacked ? 2 : 1) &&
                CalculateBarVisualCount(arrangement, across, deep, layers) > maxVisualBars)
                deep -= crossStacked || brickStacked ? 2 : 1;
            while (across > (crossStacked ? 2 : 1) &&
                CalculateBarVisualCount(arrangement, across, deep, layers) > maxVisualBars)
                across -= crossStacked ? 2 : 1;
            // A final pass trims layers again if the count is still over the cap after the
            // footprint shrinks.
            while (layers > 1 && CalculateBarVisualCount(arrangement, across, deep, layers) > maxVisualBars)
                layers--;
        }

        private void OnBarLayoutValueChanged(object sender, EventArgs args)
        {
            if (updatingBarDimensions) return;
            SanitizeBarDimensions();
        }

        private void SanitizeBarDimensions()
        {
            // Pile sections and half-built bar sections leave all entries as they are.
            if (!isBar || barAcross == null || barDeep == null || barLayers == null || barArrangement == null) return;
            updatingBarDimensions = true;
            try
            {
                barArrangement.Value = NormalizeBarArrangement(barArrangement.Value);
                int across = barAcross.Value;
                int deep = barDeep.Value;
                int layers = barLayers.Value;
                // The server-wide cap is read at the time of the change, and the trimmed values
                // are written back to the entries.
                SanitizeBarDimensionsToLimit(barArrangement.Value, ref across, ref deep, ref layers, DynamicStorageMaterialsPlugin.CurrentMaxVisualBarsPerStack);
                barAcross.Value = across;
                barDeep.Value = deep;
                barLayers.Value = layers;
            }
            finally { updatingBarDimensions = false; }
        }

        /// <summary>
        /// Scans the raw config file rather than bound entries, which lets the constructor read old
        /// keys and sections that are never bound. Section headers must match exactly. A key
        /// matches only in the exact form "key = ", and the first match is returned, trimmed. A
        /// missing file or an IO or access error gives null.
        /// </summary>
        private static string ReadSavedValue(ConfigFile config, string section, string key)
        {
            try
            {
                if (!File.Exists(config.ConfigFilePath)) return null;
                bool inSection = false;
                string prefix = key + " = ";
                foreach (string raw in File.ReadLines(config.ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        inSection = line.Substring(1, line.Length - 2) == section;
                        continue;
                    }
                    if (inSection && line.StartsWith(prefix, StringComparison.Ordinal))
                        return line.Substring(prefix.Length).Trim();
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        private static float? ReadSavedFloat(ConfigFile config, string section, string key)
        {
            string text = ReadSavedValue(config, section, key);
            if (string.IsNullOrEmpty(text)) return null;
            // The invariant culture is tried first, matching how BepInEx writes floats. The
            // current culture is tried after that, so a value written with a comma decimal still
            // parses.
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float invariant))
                return invariant;
            if (float.TryParse(text, out float current)) return current;
            return null;
        }

        /// <summary>
        /// Bar sections have no presets and get null. For piles, the first preset is the default
        /// preset added by the constructor, and it is laid over the tuning defaults. Looks Full At
        /// is not set here.
        /// </summary>
        internal AppearanceSnapshot DefinedDefaults()
        {
            PileAppearancePreset defaults = pilePresets.FirstOrDefault();
            if (defaults == null) return null;
            AppearanceSnapshot snapshot = modelTuning != null ? modelTuning.DefinedDefaults : new AppearanceSnapshot();
            snapshot.Preset = defaults.Name;
            snapshot.Shape = defaults.Layout;
            snapshot.Model = defaults.Model;
            snapshot.Material = defaults.Material;
            snapshot.Finish = defaults.Finish;
            snapshot.LayoutScale = defaults.LayoutScale;
            snapshot.LayoutHeight = defaults.LayoutHeight;
            snapshot.ModelScale = defaults.ModelScale;
            snapshot.VisualVerticalOffset = defaults.VisualVerticalOffset;
            return snapshot;
        }

        internal AppearanceSnapshot Capture()
        {
            AppearanceSnapshot snapshot = new AppearanceSnapshot
            {
                Preset = preset == null ? "Custom" : preset.Value,
                Shape = shape == null ? "Default" : shape.Value,
                Model = model == null ? "Default" : model.Value,
                Material = material.Value,
                Tint = "#FFFFFF",
                Finish = finish.Value,
                BarArrangement = barArrangement == null ? "Vanilla Cross-Stacked" : NormalizeBarArrangement(barArrangement.Value),
                BarAcross = barAcross == null ? 2 : Mathf.Clamp(barAcross.Value, 1, 12),
                BarDeep = barDeep == null ? 2 : Mathf.Clamp(barDeep.Value, 1, 12),
                BarLayers = barLayers == null ? 5 : Mathf.Clamp(barLayers.Value, 1, 20),
                FillBasis = isBar && fillBasis != null ? DynamicStorageMaterialsPlugin.NormalizeBarFillBasis(fillBasis.Value) : "Occupied Slots",
                LooksFullAt = isBar ? DynamicStorageMaterialsPlugin.NormalizeBarLooksFullAt(looksFullAt != null ? looksFullAt.Value : "100%") : DynamicStorageMaterialsPlugin.NormalizePileLooksFullAt(looksFullAt != null ? looksFullAt.Value : "Match Storage Capacity")
            };
            if (isBar)
            {
                snapshot.Scale = 1f;
                int across = snapshot.BarAcross;
                int deep = snapshot.BarDeep;
                int layers = snapshot.BarLayers;
                // The bar dimensions are clamped, then trimmed to the cap in force now, even if
                // the saved entries were sanitized under an older cap.
                SanitizeBarDimensionsToLimit(snapshot.BarArrangement, ref across, ref deep, ref layers, DynamicStorageMaterialsPlugin.CurrentMaxVisualBarsPerStack);
                snapshot.BarAcross = across;
                snapshot.BarDeep = deep;
                snapshot.BarLayers = layers;
            }
            else
            {
                // The pile floats are clamped to the same ranges as their acceptable values, as a
                // guard on whatever the entries hold.
                snapshot.LayoutScale = Mathf.Clamp(layoutScale.Value, 0.5f, 3f);
                snapshot.LayoutHeight = Mathf.Clamp(layoutHeight.Value, 0.1f, 8f);
                snapshot.ModelScale = Mathf.Clamp(modelScale.Value, 0.25f, 3f);
                snapshot.VisualVerticalOffset = Mathf.Clamp(visualVerticalOffset.Value, -0.5f, 0.5f);
            }
            // Tuning exists only for piles and writes its own fields into the snapshot last.
            modelTuning?.Capture(snapshot);
            return snapshot;
        }
    }
}
