using UnityEngine;

namespace DynamicStorageMaterials;

// Decides how much of a chest/container wall the dynamic material may
// occupy. Pure so the choices stay clear of the renderer plumbing.
internal static class MaterialContainerVisualOptions
{
    /// <summary>
    /// Stored config values must match these strings exactly; NormalizeFit compares against
    /// "Manual" and treats every other string as Automatic.
    /// </summary>
    internal static readonly string[] FittingChoices =
    {
        "Automatic",
        "Manual",
    };

    // Anything outside the known choices quietly becomes Automatic rather
    // than erroring, so an old or hand-edited config still works.
    internal static string NormalizeFit(string value)
    {
        return value == "Manual" ? "Manual" : "Automatic";
    }

    /// <summary>
    /// True for any value that isn't exactly "Manual", including null or an empty string.
    /// </summary>
    internal static bool Automatic(string value)
    {
        return NormalizeFit(value) == "Automatic";
    }

    // The masking box scaled across X and Z around its own centre and left
    // on Y. Keeping the height means the material can still rise to full.
    // The footprint is clamped so a typo in the cfg cannot zero or explode
    // the masking box.
    internal static Bounds MaskBounds(Bounds body, float footprint)
    {
        // A footprint of 0.5 on a body 2 wide and 1 deep gives a 1 by 0.5 box. A value of 0 gives
        // 0.1, and 3 gives 1.5.
        float clamped = Mathf.Clamp(footprint, 0.1f, 1.5f);
        return new Bounds(
            body.center,
            new Vector3(body.size.x * clamped, body.size.y, body.size.z * clamped));
    }
}
