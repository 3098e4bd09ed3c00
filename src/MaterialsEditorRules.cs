/*
 * Editor display rules: presets need at least two entries, appearance edits need an owner and no
 * live state, and Barrel or Crate styles get the narrower tuning width.
 */
namespace DynamicStorageMaterials;

internal static class MaterialsEditorRules
{
  internal static bool ShowPresets(int count) => count > 1;

  internal static bool CanEditAppearance(bool owner, bool live) => owner && !live;

  internal static bool HasContainer(string style) => style == "Barrel" || style == "Crate";

  internal static float TuningWidth(string style) => HasContainer(style) ? 386f : 790f;
}
