using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Immutable set of named appearance values. LooksFullAt keeps the result of the plugin's
    /// normalizer, not the raw argument, so its stored form depends on that helper.
    /// </summary>
    internal sealed class PileAppearancePreset
    {
        internal string Name { get; }
        internal string Layout { get; }
        internal string Model { get; }
        internal string Material { get; }
        internal string Finish { get; }
        internal float LayoutScale { get; }
        internal float LayoutHeight { get; }
        internal float ModelScale { get; }
        internal float VisualVerticalOffset { get; }
        internal string LooksFullAt { get; }

        /// <summary>
        /// When looksFullAt is omitted, "Match Storage Capacity" is passed to the normalizer.
        /// </summary>
        internal PileAppearancePreset(string name, string layout, string model, string material, string finish, float layoutScale, float layoutHeight, float modelScale, float visualVerticalOffset, string looksFullAt = "Match Storage Capacity")
        {
            Name = name;
            Layout = layout;
            Model = model;
            Material = material;
            Finish = finish;
            LayoutScale = layoutScale;
            LayoutHeight = layoutHeight;
            ModelScale = modelScale;
            VisualVerticalOffset = visualVerticalOffset;
            LooksFullAt = DynamicStorageMaterialsPlugin.NormalizePileLooksFullAt(looksFullAt);
        }
    }

    /// <summary>
    /// Mutable appearance settings whose field initializers act as the defaults for a fresh
    /// snapshot, for example white tint, scale 1 and five bar layers.
    /// </summary>
    internal sealed class AppearanceSnapshot
    {
        internal string Preset = "Custom";
        internal string Shape = "Default";
        internal string Model = "Default";
        internal string Material = "Default";
        internal float Scale = 1f;
        internal float LayoutScale = 1f;
        internal float LayoutHeight = 1f;
        internal float LayoutWidth = 1f;
        internal float LayoutDepth = 1f;
        internal float ModelScale = 1f;
        internal float ModelPitch;
        internal float ModelYaw;
        internal float ModelRoll;
        internal float ModelScaleVariation;
        internal float ModelReverseChance;
        internal int WoodBottomLogs;
        internal int WoodRows;
        internal float WoodTwist;
        internal float WoodStagger;
        internal float StrapOuterRotation = 180f;
        internal float VisualVerticalOffset;
        internal string Tint = "#FFFFFF";
        internal string Finish = "As Material";
        internal string BarArrangement = "Vanilla Cross-Stacked";
        internal int BarAcross = 2;
        internal int BarDeep = 2;
        internal int BarLayers = 5;
        internal string FillBasis = "Occupied Slots";
        internal string LooksFullAt = "Match Storage Capacity";

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every field is a number or an immutable string, so
        /// changing a field on the copy never changes the original.
        /// </summary>
        internal AppearanceSnapshot Copy()
        {
            return (AppearanceSnapshot)MemberwiseClone();
        }

        internal static string NormalizeTint(string value)
        {
            // A null value becomes empty and then has '#' prepended. Colour parsing then fails, so
            // the method returns "#FFFFFF".
            string text = (value ?? "").Trim();
            if (!text.StartsWith("#", System.StringComparison.Ordinal))
            {
                text = "#" + text;
            }

            Color color;
            // ToHtmlStringRGB writes six uppercase hex digits and drops alpha. For example,
            // "ff8800" becomes "#ff8800" and then "#FF8800", and "#FF880080" also yields
            // "#FF8800". Any text the parser rejects falls back to white.
            return ColorUtility.TryParseHtmlString(text, out color) ? "#" + ColorUtility.ToHtmlStringRGB(color) : "#FFFFFF";
        }

        /// <summary>
        /// A pipe-joined key built from the fields below. Preset is not part of it, so snapshots
        /// that differ only in preset name share an identity.
        /// </summary>
        internal string Identity
        {
            get
            {
                // Floats use the "R" format with the invariant culture. Values round-trip exactly,
                // and a comma-decimal locale cannot change the key.
                return Shape + "|" + Model + "|" + Material + "|" +
                    Scale.ToString("R", CultureInfo.InvariantCulture) + "|" +
                    LayoutScale.ToString("R", CultureInfo.InvariantCulture) + "|" +
                    LayoutHeight.ToString("R", CultureInfo.InvariantCulture) + "|" +
                    ModelScale.ToString("R", CultureInfo.InvariantCulture) + "|" +
                    VisualVerticalOffset.ToString("R", CultureInfo.InvariantCulture) + "|" +
                    Tint + "|" + Finish + "|" + BarArrangement + "|" + BarAcross.ToString(CultureInfo.InvariantCulture) + "|" + BarDeep.ToString(CultureInfo.InvariantCulture) + "|" + BarLayers.ToString(CultureInfo.InvariantCulture) + "|" + FillBasis + "|" + LooksFullAt + "|" + ModelTuning.Identity(this);
            }
        }
    }

    /// <summary>
    /// The field names follow the BepInEx Configuration Manager attribute convention. A null
    /// nullable field leaves that setting unspecified.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public string DispName;
        public int? Order;
        public bool? IsAdminOnly;
        public bool? ReadOnly;
        public bool? Browsable;
        public bool? IsAdvanced;
        public Action<ConfigEntryBase> CustomDrawer;
    }
}
