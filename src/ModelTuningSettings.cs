/*
 * Binds one config section's set of model-appearance tunings: rotation, scale variation, reverse
 * chance and layout spacing, plus log-pile controls for wood groups found in the log item list.
 * Bound defaults come from a baseline snapshot, or a new one, after twist and stagger are replaced
 * for two wood groups. Every bound entry forwards its SettingChanged to the single Changed event.
 * Callers can test for untouched defaults, build a value string, reset everything or copy current
 * values into a snapshot. Because the four wood entries exist only for log groups, those members
 * treat a null woodAcross as meaning no wood controls.
 */
using BepInEx.Configuration;
using System;

namespace DynamicStorageMaterials
{
    internal sealed class ModelTuningSettings
    {
        private readonly ConfigEntry<float> pitch; private readonly ConfigEntry<float> yaw;
        private readonly ConfigEntry<float> roll; private readonly ConfigEntry<float> size;
        private readonly ConfigEntry<float> reverse; private readonly ConfigEntry<float> width;
        private readonly ConfigEntry<float> depth; private readonly AppearanceSnapshot defaults;
        private readonly ConfigEntry<int> woodAcross;
        private readonly ConfigEntry<int> woodRows;
        private readonly ConfigEntry<float> woodTwist;
        private readonly ConfigEntry<float> woodStagger;
        internal event EventHandler Changed;

        internal ModelTuningSettings(ConfigFile config, string section, bool advanced,
            AppearanceSnapshot baseline = null, string woodGroup = null)
        {
            // When a baseline is passed, the twist and stagger overrides below are written onto
            // that same object, since defaults refers to it.
            defaults = baseline ?? new AppearanceSnapshot();
            if (woodGroup == "ElderBark" ||
                woodGroup == "YggdrasilWood")
            {
                // These overrides run before any Bind call so the bound twist and stagger entries
                // take them as their default values.
                defaults.WoodStagger = MaterialLogLayoutMath.DefaultStagger(woodGroup);
                defaults.WoodTwist = MaterialLogLayoutMath.DefaultTwist(woodGroup);
            }
            // Builds the shared description for the five model entries: order 53 and above (roll
            // 53, yaw 54, pitch 55) allows -180 to the given max, while scale (order 52) gets 0 to
            // 50 and reverse chance (order 51) gets 0 to 100.
            var description = new Func<string, float, int, ConfigDescription>((help, max, order) => new ConfigDescription(
                help + " Model visuals only; native curvature, layout, fullness and storage rules remain independent.",
                new AcceptableValueRange<float>(order >= 53 ? -180f : 0f, max),
                new ConfigurationManagerAttributes { Browsable = false, IsAdvanced = advanced, Order = order }));
            pitch = config.Bind(section, "Model Pitch", defaults.ModelPitch,
                description("Forward/back model rotation in degrees, around each model centre.", 180f, 55));
            yaw = config.Bind(section, "Model Yaw", defaults.ModelYaw,
                description("Left/right model turn in degrees, around each model centre.", 180f, 54));
            roll = config.Bind(section, "Model Roll", defaults.ModelRoll,
                description("Sideways model lean in degrees, around each model centre.", 180f, 53));
            size = config.Bind(section, "Model Scale Variation %", defaults.ModelScaleVariation,
                description("Stable plus/minus uniform model-size variation, matching the Hides approach. 0% adds no variation.", 50f, 52));
            reverse = config.Bind(section, "Model 180 Degree Reverse Chance %", defaults.ModelReverseChance,
                description("Stable chance per model to turn 180 degrees. For Finewood standalone Ordered log stack piles, flips the pale cut face upward around the length axis instead of turning end-to-end; 0% keeps native face-down poses, 100% flips every piece. Other items/styles retain end-to-end reversal.", 100f, 51));
            width = config.Bind(section, "Layout Width", defaults.LayoutWidth,
                new ConfigDescription("Across-pile model spacing multiplier; 1 retains the recipe width. Models keep their own shape and size.",
                    new AcceptableValueRange<float>(.1f, 4f), new ConfigurationManagerAttributes { Browsable = false, IsAdvanced = advanced, Order = 79 }));
            depth = config.Bind(section, "Layout Depth", defaults.LayoutDepth,
                new ConfigDescription("Front/back model spacing multiplier; 1 retains the recipe depth. Models keep their own shape and size.",
                    new AcceptableValueRange<float>(.1f, 4f), new ConfigurationManagerAttributes { Browsable = false, IsAdvanced = advanced, Order = 78 }));
            // A null or unlisted group gives -1 here, so the four wood entries stay null and every
            // later member must allow for that.
            if (Array.IndexOf(MaterialExpansionCatalog.LogItems, woodGroup) >= 0)
            {
                // ElderBark accepts only even counts from 2 to 20 and FineWood only multiples of 4
                // up to 20; any other log group accepts any whole number from 1 to 20.
                AcceptableValueBase acrossChoices = woodGroup == "ElderBark"
                    ? new AcceptableValueList<int>(2, 4, 6, 8, 10, 12, 14, 16, 18, 20)
                    : (woodGroup == "FineWood"
                        ? new AcceptableValueList<int>(4, 8, 12, 16, 20)
                        : (AcceptableValueBase)new AcceptableValueRange<int>(1, 20));
                // Unlike twist and stagger, the across and rows defaults come straight from the
                // layout math rather than from the snapshot.
                woodAcross = config.Bind(section, "Logs across", MaterialLogLayoutMath.DefaultAcross(woodGroup),
                    new ConfigDescription("Bottom row width for standalone wood piles. Finewood uses four-log sections (4/8/12/16/20); Ancient Bark uses two-piece sections (2/4/6/8/10/12/14/16/18/20). Sections extend width only; height adds one row. Frozen Branch has its own normal pile design and does not use these wood controls. Does not change item size or storage capacity.", acrossChoices,
                        new ConfigurationManagerAttributes { Browsable = false, IsAdvanced = advanced, Order = 82 }));
                woodRows = config.Bind(section, "Stack height (rows)", MaterialLogLayoutMath.DefaultRows(woodGroup),
                    new ConfigDescription("Standalone stack rows. Straight rows narrow upwards; cross-stacks alternate direction. Height is limited to supported rows and display size. Ancient Bark Crate uses the same alternating pile rows on its side. No effect on other containers or storage capacity.", new AcceptableValueRange<int>(1, 12),
                        new ConfigurationManagerAttributes { Browsable = false, IsAdvanced = advanced, Order = 81 }));
                woodTwist = config.Bind(section, "Log twist %", defaults.WoodTwist,
                    new ConfigDescription("Repeatable rotation around each log length. 0% keeps the standard poses; 100% allows up to half a turn either way. Standalone wood visuals only.", new AcceptableValueRange<float>(0f, 100f),
                        new ConfigurationManagerAttributes { Browsable = false, IsAdvanced = advanced, Order = 80 }));
                woodStagger = config.Bind(section, "End stagger %", defaults.WoodStagger,
                    new ConfigDescription("Repeatable lengthwise offsets so log ends do not line up. 100% shifts each log by at most 12% of its length. Standalone wood visuals only.", new AcceptableValueRange<float>(0f, 100f),
                        new ConfigurationManagerAttributes { Browsable = false, IsAdvanced = advanced, Order = 77 }));
                // Relays the original sender and args, so Changed handlers see which config entry
                // fired.
                woodTwist.SettingChanged += (sender, args) => Changed?.Invoke(sender, args);
                woodStagger.SettingChanged += (sender, args) => Changed?.Invoke(sender, args);
                woodAcross.SettingChanged += (sender, args) => Changed?.Invoke(sender, args);
                woodRows.SettingChanged += (sender, args) => Changed?.Invoke(sender, args);
            }
            foreach (var setting in new[] { pitch, yaw, roll, size, reverse, width, depth })
                setting.SettingChanged += (sender, args) => Changed?.Invoke(sender, args);
        }

        /// <summary>
        /// Gives out defaults.Copy() rather than the stored defaults instance.
        /// </summary>
        internal AppearanceSnapshot DefinedDefaults => defaults.Copy();

        /// <summary>
        /// The wood clause passes when woodAcross is null; otherwise rows, twist and stagger are
        /// read too, on the basis that all four are bound together. Floats are compared with exact
        /// equality, so a value like 0.0001 off the default counts as changed.
        /// </summary>
        internal bool MatchesDefaults => (woodAcross == null || (woodAcross.Value == (int)woodAcross.DefaultValue
            && woodRows.Value == (int)woodRows.DefaultValue
            && woodTwist.Value == defaults.WoodTwist
            && woodStagger.Value == defaults.WoodStagger))
            && pitch.Value == defaults.ModelPitch && yaw.Value == defaults.ModelYaw
            && roll.Value == defaults.ModelRoll && size.Value == defaults.ModelScaleVariation
            && reverse.Value == defaults.ModelReverseChance
            && width.Value == defaults.LayoutWidth && depth.Value == defaults.LayoutDepth;

        /// <summary>
        /// Null wood entries add empty text, so a non-wood section ends in four bare separators
        /// after the depth value, for example "0|0|0|0|0|1|1||||" when pitch, yaw, roll, scale and
        /// reverse are 0 and width and depth are 1.
        /// </summary>
        internal string Identity => pitch.Value + "|" + yaw.Value + "|" + roll.Value + "|" + size.Value
            + "|" + reverse.Value + "|" + width.Value + "|" + depth.Value + "|" + woodAcross?.Value
            + "|" + woodRows?.Value + "|" + woodTwist?.Value + "|" + woodStagger?.Value;

        /// <summary>
        /// Each assignment that changes a value raises that entry's SettingChanged, so one Reset
        /// can raise Changed several times.
        /// </summary>
        internal void Reset()
        {
            pitch.Value = defaults.ModelPitch; yaw.Value = defaults.ModelYaw;
            roll.Value = defaults.ModelRoll; size.Value = defaults.ModelScaleVariation;
            reverse.Value = defaults.ModelReverseChance;
            width.Value = defaults.LayoutWidth; depth.Value = defaults.LayoutDepth;
            // Across and rows go back to the entry's own DefaultValue, which is the value they
            // were bound with.
            if (woodAcross != null)
            {
                woodAcross.Value = (int)woodAcross.DefaultValue;
                woodRows.Value = (int)woodRows.DefaultValue;
                woodTwist.Value = defaults.WoodTwist;
                woodStagger.Value = defaults.WoodStagger;
            }
        }

        /// <summary>
        /// Fills an existing snapshot in place rather than returning a new one.
        /// </summary>
        internal void Capture(AppearanceSnapshot value)
        {
            value.LayoutWidth = width.Value; value.LayoutDepth = depth.Value;
            value.ModelPitch = pitch.Value; value.ModelYaw = yaw.Value;
            value.ModelRoll = roll.Value; value.ModelScaleVariation = size.Value;
            value.ModelReverseChance = reverse.Value;
            // For sections without wood controls all four wood fields are set to 0, not left at
            // their earlier values.
            value.WoodBottomLogs = woodAcross?.Value ?? 0;
            value.WoodRows = woodRows?.Value ?? 0;
            value.WoodTwist = woodTwist?.Value ?? 0;
            value.WoodStagger = woodStagger?.Value ?? 0;
        }
    }
}
