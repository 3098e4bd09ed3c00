/*
 * When the plugin forces configured pile appearance, Effective replaces a pile's saved appearance
 * with the group's configured snapshot, so each peer builds the same state. Per-pile custom
 * adjustments are reset to neutral values, and non-Pile styles then receive the container
 * configuration. Otherwise the saved state is returned as is.
 */
using HarmonyLib;
using UnityEngine;

namespace DynamicStorageMaterials;

/// <summary>Server-owned tuning merged over every client's saved pile display.</summary>
internal static class MaterialLiveTuning
{
    internal static bool Enabled => DynamicStorageMaterialsPlugin.Current!=null&&
        DynamicStorageMaterialsPlugin.Current.ForceConfigPileAppearance;

    /// <summary>Returns the exact state every peer builds for a pile, so their rolls stay aligned.</summary>
    internal static MaterialBarrelAppearanceState Effective(string group,MaterialBarrelAppearanceState saved)
    {
        // These early returns hand back the saved object itself, not a copy.
        if(!Enabled||string.IsNullOrEmpty(group)) return saved;
        AppearanceSnapshot? configured=MaterialPileDisplay.Configuration(group);
        if(configured==null) return saved;
        // Edits go to a copy, so the saved state is left untouched.
        MaterialBarrelAppearanceState effective=saved.Copy();
        effective.Preset=configured.Preset; effective.Layout=configured.Shape; effective.Model=configured.Model;
        effective.Material=configured.Material; effective.Finish=configured.Finish;
        effective.BarrelScale=configured.LayoutScale; effective.BarrelHeight=configured.LayoutHeight;
        effective.ModelScale=configured.ModelScale; effective.TopOffset=effective.Style=="Pile"?configured.VisualVerticalOffset:0f; effective.Fullness=configured.LooksFullAt;
        ModelTuning.Copy(configured,effective);
        // Every per-pile override is set to a neutral value, so local edits cannot make peers
        // diverge.
        effective.CustomScale=effective.Length=effective.Width=effective.Thickness=1f;
        effective.CustomRotationX=effective.CustomRotationY=effective.CustomRotationZ=effective.CustomHeight=0f;
        effective.AnchorX=effective.AnchorY=effective.AnchorZ=0f;
        effective.RotationVariation=effective.HeightVariation=effective.ScaleVariation=0f;
        // Applied last, so container settings override any value set above.
        if(effective.Style!="Pile")
            MaterialContainerConfiguration.Capture(group,effective.Style).Apply(effective);
        return effective;
    }
}
