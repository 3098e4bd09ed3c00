/*
 * Holds one material's display values, with defaults, and copies every one of them onto either of
 * two state kinds. The two Apply overloads write the same values under different target names, so
 * a field added here must be copied in both overloads to reach either target.
 */
namespace DynamicStorageMaterials;

using UnityEngine;


/// <summary>
/// Display tuning for one material, copied onto the appearance state of the
/// container or legacy prop that shows it.
/// </summary>
internal sealed class MaterialContainerTuning
    {
    /// <summary>
    /// These five start at zero unless set, unlike the scale-like fields further down, which start
    /// at 1.
    /// </summary>
    internal float MaskStrength;
    internal float PileOffset;
    internal float ContainerOffset;
    internal float PlaneLevel;
    internal float NestStrength;

    // Per-material appearance, applied for an individual material.
    internal void Apply(MaterialBarrelAppearanceState s)
    {
        // Each value is assigned directly, so a later change to this tuning does not reach a state
        // that was already applied; Apply must run again.
        s.FitMode = FitMode;
        s.MaskFootprint = MaskFootprint;
        s.StrawColour = StrawColour;
        s.StrawTextureScale = StrawTextureScale;
        s.StrawBumpStrength = StrawBumpStrength;
        s.StrawRelief = StrawRelief;
        s.StrawBrightness = StrawBrightness;
        s.NestStrength = NestStrength;
        s.NestHeight = NestHeight;
        s.NestWidth = NestWidth;
        s.MaskStrength = MaskStrength;
        s.PileScale = PileScale;
        s.PileOffset = PileOffset;

        // Container values land on the appearance state's prop-named fields, and plane values land
        // on its fill fields.
        s.PropScale = ContainerScale;
        s.PropHeight = ContainerHeight;
        s.HeightOffset = ContainerOffset;
        s.FillHeight = PlaneLevel;
        s.FillScale = PlaneScale;
        s.PlaneSurface = PlaneSurface;
    }

    // The same tuning, applied to a legacy prop.
    internal void Apply(LegacyPropState s)
    {
        s.FitMode = FitMode;
        s.MaskFootprint = MaskFootprint;
        s.StrawColour = StrawColour;
        s.StrawTextureScale = StrawTextureScale;
        s.StrawBumpStrength = StrawBumpStrength;
        s.StrawRelief = StrawRelief;
        s.StrawBrightness = StrawBrightness;
        s.NestStrength = NestStrength;
        s.NestHeight = NestHeight;
        s.NestWidth = NestWidth;
        s.MaskStrength = MaskStrength;
        s.PileScale = PileScale;
        s.PileOffset = PileOffset;
        // On a legacy prop, the container values map onto the shorter Scale, Height and Offset
        // fields instead.
        s.Scale = ContainerScale;
        s.Height = ContainerHeight;
        s.Offset = ContainerOffset;
        s.FillHeight = PlaneLevel;
        s.FillScale = PlaneScale;
        s.PlaneSurface = PlaneSurface;
    }

    internal float PileScale = 1f;
    internal float ContainerScale = 1f;
    internal float ContainerHeight = 1f;
    internal float PlaneScale = 1f;
    internal string PlaneSurface = "Neutral fill";

    internal string FitMode = "Automatic";

    internal float MaskFootprint = 1f;

    internal string StrawColour = "Natural";

    internal float StrawTextureScale = 2f;

    internal float StrawBumpStrength = 1f;

    internal float StrawRelief = 0.012f;

    internal float StrawBrightness = 0.85f;

    internal float NestHeight = 0.05f;

    internal float NestWidth = 0.35f;
    }
