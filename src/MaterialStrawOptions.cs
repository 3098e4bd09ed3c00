/*
 * Holds the tuning for a procedural straw top surface and turns it into per-vertex heights,
 * texture coordinates and a tint colour. Options come from an appearance state or a legacy prop
 * state, or from configuration defaults for a style. SetVariation then derives a per-seed
 * rotation, UV offset, shade and wave phase, so surfaces built with different seeds differ.
 * Height, TextureUV and Tint all read those private variation values. If SetVariation has not run,
 * the angle, offsets and phase are zero and the shade is 1.
 */
using System.Linq;
using UnityEngine;

#nullable enable
namespace DynamicStorageMaterials;

internal sealed class MaterialStrawOptions
{
    internal static readonly string[] Colours = { "Natural", "Dry", "Dark" };
    internal float TextureScale = 2f;
    internal float Bump = 1f;
    internal float Relief = .012f;
    internal float Brightness = .85f;
    internal float NestHeight = .05f;
    internal float NestWidth = .35f;
    internal float NestStrength;
    internal string Colour = "Natural";
    private float angle;
    private float offsetX;
    private float offsetY;
    private float shade = 1f;
    private float phase;

    /// <summary>
    /// Null or unknown colour names fall back to "Natural". The match is exact and case-sensitive.
    /// </summary>
    internal static string NormalizeColour(string? value)
    {
        return Colours.Contains(value) ? value! : "Natural";
    }

    /// <summary>
    /// Builds defaults by applying the configuration for an empty group and the given style to a
    /// fresh LegacyPropState.
    /// </summary>
    internal static MaterialStrawOptions Defaults(string style)
    {
        var state = new LegacyPropState();
        MaterialContainerConfiguration.Defaults("", style).Apply(state);
        return From(state);
    }

    internal void SetVariation(int seed)
    {
        angle = Noise(seed, 1) * Mathf.PI * 2f;
        offsetX = Noise(seed, 2);
        offsetY = Noise(seed, 3);
        // The shade varies only slightly, between 0.975 and 1.025.
        shade = .975f + .05f * Noise(seed, 4);
        phase = Noise(seed, 5) * Mathf.PI * 2f;
    }

    private static float Noise(int seed, int salt)
    {
        // Multiplication binds tighter than XOR, so the salt is scaled before it is mixed with the
        // seed. Integer overflow wraps.
        var value = seed ^ salt * 374761393;
        value = (value ^ (int)((uint)value >> 13)) * 1274126177;
        // Keeps the low 24 bits and divides by 2^24 − 1, giving a value from 0 to 1 inclusive.
        return (uint)((value ^ (int)((uint)value >> 16)) & 0xFFFFFF) / 16777215f;
    }

    /// <summary>
    /// Mesh coordinates from -1 to 1 are scaled to physical size, rotated by the seeded angle, and
    /// multiplied by the clamped repeat count. They are then shifted by scale × repeat plus the
    /// seeded offset. For example, with angle 0, unit scale and repeat 2, x = -1 gives u = -2 + 2 +
    /// offsetX = offsetX.
    /// </summary>
    internal Vector2 TextureUV(float x, float z, Vector3 scale)
    {
        var localU = x * scale.x;
        var localV = z * scale.z;
        var repeat = Mathf.Clamp(TextureScale, .5f, 8f);
        var cos = Mathf.Cos(angle);
        var sin = Mathf.Sin(angle);
        return new Vector2((localU * cos - localV * sin) * repeat + scale.x * repeat + offsetX,
            (localU * sin + localV * cos) * repeat + scale.z * repeat + offsetY);
    }

    internal static MaterialStrawOptions From(MaterialBarrelAppearanceState state)
    {
        return new MaterialStrawOptions
        {
            TextureScale = state.StrawTextureScale,
            Bump = state.StrawBumpStrength,
            Relief = state.StrawRelief,
            Brightness = state.StrawBrightness,
            Colour = NormalizeColour(state.StrawColour),
            NestStrength = state.NestStrength,
            NestHeight = state.NestHeight,
            NestWidth = state.NestWidth
        };
    }

    internal static MaterialStrawOptions From(LegacyPropState state)
    {
        return new MaterialStrawOptions
        {
            TextureScale = state.StrawTextureScale,
            Bump = state.StrawBumpStrength,
            Relief = state.StrawRelief,
            Brightness = state.StrawBrightness,
            Colour = NormalizeColour(state.StrawColour),
            NestStrength = state.NestStrength,
            NestHeight = state.NestHeight,
            NestWidth = state.NestWidth
        };
    }

    internal float Height(float x, float z, bool circular)
    {
        // A circular surface uses distance from the centre. A square one uses the larger axis
        // distance, so the nest rim follows the square edge.
        var radius = circular ? Mathf.Sqrt(x * x + z * z) : Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
        var band = Mathf.Clamp(NestWidth, .1f, .8f);
        // The nest ramps from 0 at radius 1 − band up to 1 at the rim. With band 0.35, radius 0.65
        // gives 0, 0.825 gives 0.5, and 1 gives 1.
        var nest = Mathf.Clamp01((radius - (1f - band)) / band);
        // A smoothstep turns the linear ramp into an S-curve; 0.5 stays 0.5, but 0.25 becomes
        // about 0.16.
        nest *= nest * (3f - 2f * nest);
        var texture = .5f +
                      .18f * Mathf.Sin(x * 11f + z * 3f + phase) +
                      .16f * Mathf.Cos(z * 9f - x * 4f + phase) +
                      .16f * Mathf.Sin(x * 5f - z * 7f - phase);
        // The texture ripple adds at most 0.04, and the rim nest adds at most 0.15 scaled by its
        // strength.
        return Mathf.Clamp(Relief, 0f, .04f) * Mathf.Clamp01(texture) +
               Mathf.Clamp01(NestStrength) * Mathf.Clamp(NestHeight, 0f, .15f) * nest;
    }

    internal Color Tint()
    {
        // Any colour other than "Dry" or "Dark" gets the Natural tint.
        var colour = Colour == "Dry"
            ? new Color(1.00f, .94f, .77f, 1f)
            : Colour == "Dark"
                ? new Color(.52f, .40f, .27f, 1f)
                : new Color(.86f, .73f, .51f, 1f);
        colour *= Mathf.Clamp(Brightness, .3f, 1.5f) * shade;
        // Multiplying the colour also scales alpha, so alpha is reset to 1 afterwards.
        colour.a = 1f;
        return colour;
    }
}
