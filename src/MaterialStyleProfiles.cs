/*
 * Saves and restores per-style appearance settings as separate ZDO keys, so switching back to a
 * style restores its tuning. The field lists are gathered once by reflection from each state
 * type's non-public instance float, string and int fields, minus the excluded names. Write and
 * Read key each field by prefix plus field name. Every saved profile also gets a "Present" flag.
 * The Switch methods first build defaults: curated pile defaults for "Pile", otherwise the current
 * state plus the configuration captured for that style. They overlay the stored values only when
 * the flag is 1, then carry over per-container values from the current state.
 */
using System;
using System.Linq;
using System.Reflection;

#nullable enable
namespace DynamicStorageMaterials;

internal static class MaterialStyleProfiles
{
    private const string Key = "DSM.StyleProfile.";
    /// <summary>
    /// The excluded fields are not saved, and SwitchGeneric takes them from the argument and the
    /// current state instead.
    /// </summary>
    private static readonly FieldInfo[] GenericFields = Fields(
        typeof(MaterialBarrelAppearanceState), "Style", "Fullness", "LooksFullAt", "Rotation");

    /// <summary>
    /// LooksFullAt and FillBasis are not saved, and SwitchLegacy copies them from the current
    /// snapshot.
    /// </summary>
    private static readonly FieldInfo[] LegacyFields = Fields(
        typeof(AppearanceSnapshot), "LooksFullAt", "FillBasis");
    private static readonly FieldInfo[] PropFields = Fields(typeof(LegacyPropState));

    private static FieldInfo[] Fields(Type type, params string[] excluded)
    {
        // Fields of any other type are neither saved nor restored. Keys use field names, so the
        // order of the fields does not matter.
        return type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(f => (f.FieldType == typeof(float) || f.FieldType == typeof(string) || f.FieldType == typeof(int)) &&
                        !excluded.Contains(f.Name))
            .ToArray();
    }

    private static string Prefix(string? group, string style) =>
        Key + (group ?? "").Length + ":" + group + ":" + style + ".";

    private static void Write(ZDO z, string prefix, object state, FieldInfo[] fields)
    {
        foreach (var f in fields)
        {
            if (f.FieldType == typeof(float)) z.Set(prefix + f.Name, (float)f.GetValue(state));
            else if (f.FieldType == typeof(int)) z.Set(prefix + f.Name, (int)f.GetValue(state));
            else z.Set(prefix + f.Name, (string)(f.GetValue(state) ?? ""));
        }
    }

    /// <summary>
    /// The current field value is the fallback default, so a field with no stored key keeps its
    /// existing value.
    /// </summary>
    private static void Read(ZDO z, string prefix, object state, FieldInfo[] fields)
    {
        foreach (var f in fields)
        {
            if (f.FieldType == typeof(float))
                f.SetValue(state, z.GetFloat(prefix + f.Name, (float)f.GetValue(state)));
            else if (f.FieldType == typeof(int))
                f.SetValue(state, z.GetInt(prefix + f.Name, (int)f.GetValue(state)));
            else
                f.SetValue(state, z.GetString(prefix + f.Name, (string)f.GetValue(state)));
        }
    }

    internal static void SaveGeneric(ZDO z, string? group, MaterialBarrelAppearanceState state)
    {
        var prefix = Prefix(group, state.Style) + "Generic.";
        Write(z, prefix, state, GenericFields);
        z.Set(prefix + "Present", 1);
    }

    internal static MaterialBarrelAppearanceState SwitchGeneric(ZDO? z, string? group, string style,
        MaterialBarrelAppearanceState current, bool inheritRecipe = true)
    {
        var preset = CuratedDefaults(group);
        var next = new MaterialBarrelAppearanceState
        {
            Style = style,
            Preset = preset.Preset,
            Layout = preset.Shape,
            Model = preset.Model,
            Material = preset.Material,
            Finish = preset.Finish,
            BarrelScale = preset.LayoutScale,
            BarrelHeight = preset.LayoutHeight,
            ModelScale = preset.ModelScale,
            TopOffset = preset.VisualVerticalOffset,
            LayoutWidth = preset.LayoutWidth,
            LayoutDepth = preset.LayoutDepth,
            ModelPitch = preset.ModelPitch,
            ModelYaw = preset.ModelYaw,
            ModelRoll = preset.ModelRoll,
            ModelScaleVariation = preset.ModelScaleVariation,
            ModelReverseChance = preset.ModelReverseChance,
            StrapOuterRotation = preset.StrapOuterRotation,
            WoodBottomLogs = preset.WoodBottomLogs,
            WoodRows = preset.WoodRows,
            WoodTwist = preset.WoodTwist,
            WoodStagger = preset.WoodStagger
        };
        if (style != "Pile")
        {
            if (inheritRecipe) next = current.Copy();
            next.Style = style;
            next.TopOffset = 0f;
            // The vertical offset is reset, and the configuration for this group and style is
            // applied on top of the copy or preset.
            MaterialContainerConfiguration.Capture(group, style).Apply(next);
        }
        var prefix = Prefix(group, style) + "Generic.";
        if (z is not null && z.GetInt(prefix + "Present", 0) == 1)
        {
            // Before a stored profile is read, the straw, mask, pile and surface fields are reset
            // to fixed defaults and the model tuning is replaced. Any field without a stored key
            // then ends up with these values rather than the inherited ones.
            next.FitMode = "Automatic";
            next.MaskFootprint = 1f;
            next.StrawColour = "Natural";
            next.StrawTextureScale = 2f;
            next.StrawBumpStrength = 1f;
            next.StrawRelief = .012f;
            next.StrawBrightness = .85f;
            next.NestStrength = 0f;
            next.NestHeight = .05f;
            next.NestWidth = .35f;
            next.MaskStrength = 0f;
            next.PileScale = 1f;
            next.PileOffset = 0f;
            next.PlaneSurface = "Neutral fill";
            ModelTuning.Copy(new AppearanceSnapshot(), next);
            Read(z, prefix, next, GenericFields);
        }
        // Normalisation runs on every path, so unknown surface or colour names from storage or
        // configuration are replaced.
        next.PlaneSurface = MaterialFillSurface.Normalize(next.PlaneSurface);
        next.StrawColour = MaterialStrawOptions.NormalizeColour(next.StrawColour);
        // These four values always come from the style argument and the current state, whatever
        // the profile holds.
        next.Style = style;
        next.Fullness = current.Fullness;
        next.LooksFullAt = current.LooksFullAt;
        next.Rotation = current.Rotation;
        return next;
    }

    internal static void SaveLegacy(ZDO z, string? group, string style,
        AppearanceSnapshot state, LegacyPropState prop)
    {
        // The snapshot and the prop state use separate sub-prefixes, "Legacy." and "Legacy.Prop.".
        var prefix = Prefix(group, style) + "Legacy.";
        Write(z, prefix, state, LegacyFields);
        Write(z, prefix + "Prop.", prop, PropFields);
        z.Set(prefix + "Present", 1);
    }

    internal static void SwitchLegacy(ZDO? z, string? group, string style,
        AppearanceSnapshot current, out AppearanceSnapshot next, out LegacyPropState prop)
    {
        next = style == "Pile" ? CuratedDefaults(group) : current.Copy();
        prop = new LegacyPropState();
        if (style != "Pile")
        {
            next.VisualVerticalOffset = 0f;
            MaterialContainerConfiguration.Capture(group, style).Apply(prop);
        }
        var prefix = Prefix(group, style) + "Legacy.";
        if (z is not null && z.GetInt(prefix + "Present", 0) == 1)
        {
            // A stored profile discards the configured prop state and starts from a fresh one.
            // Model tuning on next is cleared before the stored values are read.
            prop = new LegacyPropState();
            ModelTuning.Clear(next);
            Read(z, prefix, next, LegacyFields);
            Read(z, prefix + "Prop.", prop, PropFields);
        }
        prop.PlaneSurface = MaterialFillSurface.Normalize(prop.PlaneSurface);
        prop.StrawColour = MaterialStrawOptions.NormalizeColour(prop.StrawColour);
        next.LooksFullAt = current.LooksFullAt;
        next.FillBasis = current.FillBasis;
    }

    private static AppearanceSnapshot CuratedDefaults(string? group)
    {
        var defaults = MaterialPileDisplay.Defaults(group).Copy();
        // Presets(group) must yield at least one preset, because First throws on an empty
        // sequence.
        var preset = MaterialPileDisplay.Presets(group).First();
        defaults.Preset = preset.Name;
        defaults.Shape = preset.Layout;
        defaults.Model = preset.Model;
        defaults.Material = preset.Material;
        defaults.Finish = preset.Finish;
        defaults.LayoutScale = preset.LayoutScale;
        defaults.LayoutHeight = preset.LayoutHeight;
        defaults.ModelScale = preset.ModelScale;
        defaults.VisualVerticalOffset = preset.VisualVerticalOffset;
        return defaults;
    }
}
