namespace DynamicStorageMaterials;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;


static class MaterialComponentsDisplay
{
    // Builds choose representatives that cycle through several forms while
    // keeping the count readable at a glance.
    internal static int Member(int stage, int count, int members)
    {
        // With other than five forms the stage simply cycles; only the fifth form is placed by
        // position.
        if (members != 5)
            return stage % members;
        // For 12 or more stages the fifth form sits at the thirds, e.g. count 12 puts it at stages
        // 4 and 8; elsewhere the first four cycle.
        if (count >= 12 && (stage == count / 3 || stage == count * 2 / 3))
            return 4;
        // From 5 to 11 stages the fifth form is only the last stage, e.g. count 7 gives it at
        // stage 6.
        if (count >= 5 && count < 12 && stage == count - 1)
            return 4;
        return stage % 4;
    }

    // A cog's xz footprint is capped at 35% beyond the other forms'
    // footprint; a cog is never enlarged.
    internal static float CogScale(float cogFootprint, float otherFootprint)
        => Mathf.Min(1f, otherFootprint * 1.35f / Mathf.Max(0.001f, cogFootprint));

    // Cogs share a kit with the first four forms, so they must fit them
    // rather than tower over them. Only those four forms feed the allowance.
    internal static void FitCogs(List<List<Transform>> alternatives, Transform space)
    {
        // Fewer than five lists means there is no cog group to fit.
        if (alternatives.Count < 5)
            return;
        float kit = 0f;
        for (var variant = 0; variant < 4; variant++)
            foreach (var t in alternatives[variant])
                if (MaterialBarrelAppearance.TryBoundsIn(t, space, out var b))
                    kit = Mathf.Max(kit, Mathf.Max(b.size.x, b.size.z));
        // No measurable bounds among the first four forms leaves the cogs unchanged.
        if (kit <= 0.0f)
            return;
        // Every list from index 4 on is treated as cogs and each piece is scaled on its own.
        foreach (var cog in alternatives.GetRange(4, alternatives.Count - 4)
            .SelectMany(x => x))
        {
            if (!MaterialBarrelAppearance.TryBoundsIn(cog, space, out var before))
                continue;
            cog.localScale *= CogScale(Mathf.Max(before.size.x, before.size.z), kit);
            // Scaling pivots a cog about its origin; keep its bounds centre.
            if (MaterialBarrelAppearance.TryBoundsIn(cog, space, out var after))
                cog.localPosition += before.center - after.center;
        }
    }
}
