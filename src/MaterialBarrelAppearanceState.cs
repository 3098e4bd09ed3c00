using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// The appearance of one Material Storage: style, pile recipe, container tune, straw, custom
    /// item tune and model tune. Every value is a non-public instance field, because style profiles
    /// and quick build read and write them by reflection. The defaults are the values Read falls
    /// back to when a key was never saved.
    /// </summary>
    internal sealed class MaterialBarrelAppearanceState
    {
        internal string Style = "Barrel";
        internal string Preset = "Default";
        internal string Layout = "Stone";
        internal string Model = "Stored item";
        internal string Material = "Model Default";
        internal string Finish = "As Material";
        internal string Fullness = "Match Storage Capacity";
        internal float LooksFullAt = 50f;
        internal float Rotation;
        internal float BarrelScale = 1f;
        internal float BarrelHeight = 1f;
        internal float HeightOffset;
        internal float ModelScale = 1f;
        internal float TopOffset;
        internal float PropScale = 1f;
        internal float PropHeight = 1f;
        internal float FillHeight;
        internal float FillScale = 1f;
        internal string FitMode = "Automatic";
        internal float MaskFootprint = 1f;
        internal float MaskStrength;
        internal float PileScale = 1f;
        internal float PileOffset;
        internal string PlaneSurface = "Neutral fill";
        internal string StrawColour = "Natural";
        internal float StrawTextureScale = 2f;
        internal float StrawBumpStrength = 1f;
        internal float StrawRelief = 0.012f;
        internal float StrawBrightness = 0.85f;
        internal float NestStrength;
        internal float NestHeight = 0.05f;
        internal float NestWidth = 0.35f;
        internal float CustomScale = 1f;
        internal float Length = 1f;
        internal float Width = 1f;
        internal float Thickness = 1f;
        internal float CustomRotationX;
        internal float CustomRotationY;
        internal float CustomRotationZ;
        internal float CustomHeight;
        internal float AnchorX;
        internal float AnchorY;
        internal float AnchorZ;
        internal float RotationVariation;
        internal float HeightVariation;
        internal float ScaleVariation;
        internal float LayoutWidth = 1f;
        internal float LayoutDepth = 1f;
        internal float ModelPitch;
        internal float ModelYaw;
        internal float ModelRoll;
        internal float ModelScaleVariation;
        internal float ModelReverseChance;
        internal float StrapOuterRotation = 180f;
        internal int WoodBottomLogs;
        internal int WoodRows;
        internal float WoodTwist;
        internal float WoodStagger;

        private static readonly FieldInfo[] Fields = typeof(MaterialBarrelAppearanceState)
            .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .OrderBy(f => f.Name, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Every field in name order, so a change to any value changes the key and forces a
        /// rebuild. Floats use round-trip "R" in invariant culture, so the key is the same on every
        /// locale.
        /// </summary>
        internal string Identity => string.Join("|", Fields.Select(f => f.GetValue(this) is float value
            ? value.ToString("R", CultureInfo.InvariantCulture)
            : Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture)));

        /// <summary>
        /// A shallow copy is enough because every field is a value type or a string.
        /// </summary>
        internal MaterialBarrelAppearanceState Copy() => (MaterialBarrelAppearanceState)MemberwiseClone();
    }
}
