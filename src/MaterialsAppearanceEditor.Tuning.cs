/*
 * Builds the tuning sections of the storage appearance editor. These are the ordered wood-stack
 * controls, the buttons that open advanced or container tuning, the live-configuration notice, the
 * container and fill-surface sliders, and the advanced layout, model and material pickers. Every
 * control reads and writes an in-memory draft. It uses barrelDraft when a barrel component is
 * present, and otherwise legacyDraft and legacyPropDraft with styleDraft. The tuning buttons set
 * the advanced or containerTuning flag and then call Build(false). SwitchDisplayStyle writes
 * profiles to the object's ZDO and replaces the drafts and the rewind preset that the advanced
 * builders use for defaults.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
  public sealed partial class MaterialsAppearanceEditor : MonoBehaviour
  {
    private void BuildWoodPileControls()
    {
      // Stack controls appear only for barrel storage using the Pile style with the ordered log
      // stack layout, and only when the assigned item is in the log catalogue; BarkaBranch is
      // excluded because it has its own fixed mound.
      if (!barrel || storage.Assignment == "BarkaBranch" || barrelDraft.Style != "Pile" || barrelDraft.Layout != "Ordered log stack" || Array.IndexOf(MaterialExpansionCatalog.LogItems, storage.Assignment) < 0) return;
      string id = storage.Assignment;
      AppearanceSnapshot defaults = MaterialPileDisplay.Defaults(id);
      // Width and height are lambdas, so each read re-derives them from the current draft and
      // server limit; rows depends on across, so a width change also shifts the effective row
      // count.
      Func<int> across = () => MaterialLogLayoutMath.Across(id, barrelDraft.WoodBottomLogs, DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs);
      Func<int> rows = () => MaterialLogLayoutMath.Rows(id, across(), barrelDraft.WoodRows, DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs);
      bool branches = MaterialLogLayoutMath.LooseBranches(id, barrelDraft.Style);
      Heading(branches ? "Loose branch bundle" : "Wood stack");
      // The setter reads the current height before storing the new width, then refits that height
      // to the new width under the server limit, so widening does not leave a stored row count the
      // new width cannot hold.
      Integer(branches ? "Branches across" : "Logs across", across, v => { int height = rows(); barrelDraft.WoodBottomLogs = v; barrelDraft.WoodRows = MaterialLogLayoutMath.Rows(id, v, height, DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs); },
        () => MaterialLogLayoutMath.Across(id, MaterialLogLayoutMath.MaximumAcross, DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs), () => MaterialLogLayoutMath.Across(id, defaults.WoodBottomLogs, MaterialLogLayoutMath.MaximumModels), MaterialLogLayoutMath.SectionSize(id));
      // The row maximum is recomputed from the current width each time it is read, so it narrows
      // or widens as Logs across changes.
      Integer("Stack height (rows)", rows, v => barrelDraft.WoodRows = v, () => MaterialLogLayoutMath.MaxRows(id, across(), DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs),
        () => MaterialLogLayoutMath.Rows(id, across(), defaults.WoodRows, MaterialLogLayoutMath.MaximumModels), 1);
      // The help text is chosen in order: ElderBark first, then loose branches, then crossed
      // layouts, and otherwise the tapering stack where each row loses one log.
      Help(id == "ElderBark"
        ? "Each section has two pieces per row, turning 90° on the next row. Width adds two-piece sections; height adds one row."
        : branches ? "A low bundle of forked branches, lying flat with loosely crossed headings. Higher layers contain fewer branches." : MaterialLogLayoutMath.Cross(id)
        ? "Each width step adds one four-log section beside the stack. Depth stays the same; extra rows continue the crossed pattern upward."
        : "Sets the bottom row and the number of rows above it. Each higher row has one fewer log.", 52);
      Float(branches ? "Branch twist (%)" : "Log twist (%)", () => barrelDraft.WoodTwist, x => barrelDraft.WoodTwist = x, 0f, 100f, defaults.WoodTwist, true);
      Float("End stagger (%)", () => barrelDraft.WoodStagger, x => barrelDraft.WoodStagger = x, 0f, 100f, defaults.WoodStagger, true);
      Help("Twist rotates each log around its length. Stagger offsets its ends. Both stay fixed as the pile grows; 0% keeps the standard stack.", 44);
      // Created empty; its text is filled by the refresh action registered just below, so the
      // count follows width and height edits.
      var total = UiFactory.Label("", Row(30).transform, new Vector2(0, 0), 790, 28, 14, TextAnchor.MiddleLeft, new Color(1f, .83f, .49f));
      // The Unity null check skips the update once the label has been destroyed by a rebuild, even
      // though this action stays in refreshChoices.
      refreshChoices.Add(() => { if (total) total.text = MaterialLogLayoutMath.Count(id, "Pile", across(), rows(), DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs) + (branches ? " branches" : " logs") + " at full display | server limit " + DynamicStorageMaterialsPlugin.CurrentMaximumWoodLogs + " | storage capacity unchanged"; });
    }

    private void BuildTuningActions()
    {
      // Barrel storage takes its style from the draft; other storage uses the separate styleDraft
      // string.
      string style = barrel ? barrelDraft.Style : styleDraft;
      bool container = MaterialsEditorRules.HasContainer(style);
      var row = Row(64);
      float width = MaterialsEditorRules.TuningWidth(style);
      // With a container style the two buttons sit 202 units left and right of centre; without one
      // the single button is centred.
      TuningButton("Advanced pile tuning", "Layout | models | materials", row.transform, new Vector2(container ? -202 : 0, 0), width, () => { advanced = true; Build(false); });
      // Only container styles get this second button, which switches the editor into container
      // tuning before rebuilding.
      if (container) TuningButton(style + " tuning", "Container | fitting | straw", row.transform, new Vector2(202, 0), width, () => { containerTuning = true; Build(false); });
    }

    /// <summary>
    /// Builds a two-line button with the title raised and the subtitle below it, framed and marked
    /// by a thin accent bar on the left edge.
    /// </summary>
    private void TuningButton(string title, string subtitle, Transform parent, Vector2 position, float width, Action action)
    {
      Button button = UiFactory.CleanButton(title, parent, position, width, 60, () => action());
      button.GetComponent<Image>().color = new Color(.23f, .16f, .085f, .98f);
      BorderButton(button, new Color(.92f, .66f, .29f));
      Text text = button.GetComponentInChildren<Text>();
      text.color = new Color(1, .83f, .49f); text.fontSize = 17;
      // The title is lifted 9 units so that the subtitle label at -15 fits under it inside the
      // 60-unit-high button.
      text.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 9); text.GetComponent<RectTransform>().sizeDelta = new Vector2(width - 24, 28);
      // Raycasts are turned off on the subtitle and accent so clicks on them still reach the
      // button.
      UiFactory.Label(subtitle, button.transform, new Vector2(0, -15), width - 24, 22, 13, TextAnchor.MiddleCenter, new Color(.88f, .82f, .70f)).raycastTarget = false;
      // The accent's x position, -width/2 + 5, places it just inside the left border; for a width
      // of 380 it sits at -185.
      UiFactory.Block("TuningAccent", button.transform, new Vector2(-width / 2 + 5, 0), 4, 44, new Color(.94f, .67f, .27f)).GetComponent<Image>().raycastTarget = false;
    }

    private void BuildLiveTuningNotice()
    {
      // The notice exists only while live configuration tuning is on.
      if (!MaterialLiveTuning.Enabled) return;
      var actions = Row(98);
      UiFactory.Block("LiveTuningNotice", actions.transform, Vector2.zero, 790, 96, new Color(.30f, .20f, .075f, .98f)).GetComponent<Image>().raycastTarget = false;
      UiFactory.Label("LIVE CONFIGURATION TUNING", actions.transform, new Vector2(-4, 28), 750, 28, 17, TextAnchor.MiddleLeft, new Color(1, .80f, .35f), true).raycastTarget = false;
      UiFactory.Label("Shared configuration overrides saved appearances. Turn live tuning off to edit this storage.", actions.transform, new Vector2(-156, -14), 440, 48, 14, TextAnchor.MiddleLeft, Color.white).raycastTarget = false;
      UiFactory.CleanButton("Edit this storage", actions.transform, new Vector2(235, -15), 270, 40, () =>
      {
        // If the debug config entry cannot be found, the click does nothing and the editor stays
        // as it is.
        if (!DynamicStorageMaterialsPlugin.Current.Config.TryGetEntry("Advanced Debug", "Force configuration pile appearance", out ConfigEntry<bool> entry)) return;
        entry.Value = false;
        // After live tuning is disabled, the drafts are reloaded from the storage's saved state so
        // the editor shows saved values rather than the shared recipe; Build(true) then redraws
        // with them.
        if (barrel) barrelDraft = barrel.Read();
        if (legacy) { legacyDraft = legacy.EditorSnapshot(); legacyPropDraft = LegacyPropAppearance.Read(target); }
        Build(true);
      });
    }

    /// <summary>
    /// Each control is tracked both as an edit control and as an appearance control, and it starts
    /// interactable only when CanEditAppearance allows it for the current owner and live-tuning
    /// state.
    /// </summary>
    private void RegisterAppearanceControl(Selectable control)
    {
      editControls.Add(control);
      appearanceControls.Add(control);
      control.interactable = MaterialsEditorRules.CanEditAppearance(Owner, MaterialLiveTuning.Enabled);
    }

    private void BuildContainerTuning()
    {
      string style = barrel ? barrelDraft.Style : styleDraft;
      // Barrel storage uses its assigned item as the material id, and legacy storage uses the
      // legacy component's editor material id; both feed the per-material, per-style defaults.
      string material = barrel ? storage.Assignment : legacy.EditorMaterialId;
      MaterialContainerTuning d = MaterialContainerConfiguration.Defaults(material, style);
      Heading(CurrentMaterialName + " | " + style + " tuning");
      Help("Each style keeps its own saved tuning. Mask strength pulls whole models into the opening; it never clips or removes models. Oversized display groups shrink uniformly.", 66);
      // Footprint, container height and container vertical offset use the fixed defaults 1, 1 and
      // 0; the other container sliders take their defaults from the material and style tuning.
      Float("Mask target footprint", () => barrel ? barrelDraft.MaskFootprint : legacyPropDraft.MaskFootprint, v => { if (barrel) barrelDraft.MaskFootprint = v; else legacyPropDraft.MaskFootprint = v; }, .1f, 1.5f, 1, false);
      Help("Manual keeps the recipe size before masking. Mask strength then pulls models into the target opening. Reduce target footprint to compact a pile already inside it. Models remain whole; this is not a physics simulation.", 66);
      // Mask strength is stored as a fraction and shown as a percentage: a stored 0.35 displays as
      // 35, and setting 60 stores 0.6; the label shows a circle for Barrel and a square for any
      // other style.
      Float(style == "Barrel" ? "Circular mask (%)" : "Square mask (%)", () => 100 * (barrel ? barrelDraft.MaskStrength : legacyPropDraft.MaskStrength), v => { if (barrel) barrelDraft.MaskStrength = v / 100; else legacyPropDraft.MaskStrength = v / 100; }, 0, 100, 0, false);
      Float("Pile scale", () => barrel ? barrelDraft.PileScale : legacyPropDraft.PileScale, v => { if (barrel) barrelDraft.PileScale = v; else legacyPropDraft.PileScale = v; }, .1f, 3, d.PileScale, false);
      Float("Pile vertical offset", () => barrel ? barrelDraft.PileOffset : legacyPropDraft.PileOffset, v => { if (barrel) barrelDraft.PileOffset = v; else legacyPropDraft.PileOffset = v; }, -2f, 2f, d.PileOffset, false);
      Float("Container scale", () => barrel ? barrelDraft.PropScale : legacyPropDraft.Scale, v => { if (barrel) barrelDraft.PropScale = v; else legacyPropDraft.Scale = v; }, .5f, 3, d.ContainerScale, false);
      Float("Container height", () => barrel ? barrelDraft.PropHeight : legacyPropDraft.Height, v => { if (barrel) barrelDraft.PropHeight = v; else legacyPropDraft.Height = v; }, .5f, 3, 1, false);
      Float("Container vertical offset", () => barrel ? barrelDraft.HeightOffset : legacyPropDraft.Offset, v => { if (barrel) barrelDraft.HeightOffset = v; else legacyPropDraft.Offset = v; }, -.5f, .5f, 0, false);
      BuildFillControls();
      Help("The pile layout, spacing and model controls remain on Advanced pile appearance. Fill plane level and surface are independent of the item materials. Live configuration tuning uses the shared recipe. Use Edit this storage to turn it off before changing saved appearance controls.", 80);
    }

    private void BuildFillControls()
    {
      string style = barrel ? barrelDraft.Style : styleDraft;
      // Plain piles have no fill surface, so no fill controls are built for them.
      if (style == "Pile") return;
      string material = barrel ? storage.Assignment : legacy.EditorMaterialId;
      MaterialContainerTuning d = MaterialContainerConfiguration.Defaults(material, style);
      // Adds extra vertical space before the Fill surface heading to separate it from the
      // container sliders.
      rowY += 12;
      Heading("Fill surface");
      Help(style == "Barrel" ? "Circular surface beneath the pile to cover gaps." : "Square surface beneath the pile to cover gaps.", 32);
      Choice("Fill plane surface", MaterialFillSurface.Choices, () => barrel ? barrelDraft.PlaneSurface : legacyPropDraft.PlaneSurface, v => { if (barrel) barrelDraft.PlaneSurface = v; else legacyPropDraft.PlaneSurface = v; }, d.PlaneSurface, false, true);
      Help("Straw packing uses matte straw and bump detail. Deep straw packing adds raised strands; unevenness increases their loft. Both use these controls; nest shape raises the edges.", 52);
      Choice("Straw colour", MaterialStrawOptions.Colours, () => barrel ? barrelDraft.StrawColour : legacyPropDraft.StrawColour, v => { if (barrel) barrelDraft.StrawColour = v; else legacyPropDraft.StrawColour = v; }, d.StrawColour, false, true);
      Float("Straw texture scale", () => barrel ? barrelDraft.StrawTextureScale : legacyPropDraft.StrawTextureScale, v => { if (barrel) barrelDraft.StrawTextureScale = v; else legacyPropDraft.StrawTextureScale = v; }, .5f, 8, d.StrawTextureScale, false);
      Float("Straw bump strength", () => barrel ? barrelDraft.StrawBumpStrength : legacyPropDraft.StrawBumpStrength, v => { if (barrel) barrelDraft.StrawBumpStrength = v; else legacyPropDraft.StrawBumpStrength = v; }, 0, 3, d.StrawBumpStrength, false);
      Float("Straw surface unevenness", () => barrel ? barrelDraft.StrawRelief : legacyPropDraft.StrawRelief, v => { if (barrel) barrelDraft.StrawRelief = v; else legacyPropDraft.StrawRelief = v; }, 0, .04f, d.StrawRelief, false);
      Float("Straw brightness", () => barrel ? barrelDraft.StrawBrightness : legacyPropDraft.StrawBrightness, v => { if (barrel) barrelDraft.StrawBrightness = v; else legacyPropDraft.StrawBrightness = v; }, .3f, 1.5f, d.StrawBrightness, false);
      // Like mask strength, nest strength is kept as a 0–1 fraction, so its default is scaled by
      // 100 for display.
      Float("Nest strength (%)", () => 100 * (barrel ? barrelDraft.NestStrength : legacyPropDraft.NestStrength), v => { if (barrel) barrelDraft.NestStrength = v / 100; else legacyPropDraft.NestStrength = v / 100; }, 0, 100, d.NestStrength * 100, false);
      Float("Nest edge height", () => barrel ? barrelDraft.NestHeight : legacyPropDraft.NestHeight, v => { if (barrel) barrelDraft.NestHeight = v; else legacyPropDraft.NestHeight = v; }, 0, .15f, d.NestHeight, false);
      Float("Nest rim width", () => barrel ? barrelDraft.NestWidth : legacyPropDraft.NestWidth, v => { if (barrel) barrelDraft.NestWidth = v; else legacyPropDraft.NestWidth = v; }, .1f, .8f, d.NestWidth, false);
      Float("Fill plane level", () => barrel ? barrelDraft.FillHeight : legacyPropDraft.FillHeight, v => { if (barrel) barrelDraft.FillHeight = v; else legacyPropDraft.FillHeight = v; }, -1, 1, d.PlaneLevel, false);
      Float("Fill plane scale", () => barrel ? barrelDraft.FillScale : legacyPropDraft.FillScale, v => { if (barrel) barrelDraft.FillScale = v; else legacyPropDraft.FillScale = v; }, .1f, 1.5f, d.PlaneScale, false);
    }

    private void SwitchDisplayStyle(string style)
    {
      // Only the owner may switch styles, and the switch also needs a valid network view with a
      // ZDO, because the profiles are written there.
      if (!Owner) return;
      ZNetView view = target.GetComponent<ZNetView>(); var zdo = view && view.IsValid() ? view.GetZDO() : null; if (zdo == null) return;
      if (barrel)
      {
        if (barrelDraft.Style == style) return;
        // The generic switch returns the draft for the new style, and the rewind preset is
        // recomputed afterwards so advanced defaults follow the new style.
        barrelDraft = MaterialStyleProfiles.SwitchGeneric(zdo, storage.Assignment, style, barrelDraft, true);
        genericRewindPreset = GenericRewindPreset();
      }
      else
      {
        if (styleDraft == style) return;
        // The current legacy drafts are saved under the old style before switching; saving after
        // SwitchLegacy would store the new style's values under the old name.
        MaterialStyleProfiles.SaveLegacy(zdo, legacy.EditorMaterialId, styleDraft, legacyDraft, legacyPropDraft);
        MaterialStyleProfiles.SwitchLegacy(zdo, legacy.EditorMaterialId, style, legacyDraft, out legacyDraft, out legacyPropDraft);
        styleDraft = style;
        // The preset is matched by the draft's preset name, falls back to the first preset, and
        // becomes null if the component has no presets.
        legacyRewindPreset = legacy.EditorPresets.FirstOrDefault(p => p.Name == legacyDraft.Preset) ?? legacy.EditorPresets.FirstOrDefault();
      }
    }

    private void BuildLegacyAdvanced()
    {
      // The preset may be null, so every default and ratio below falls back through ?? to a base
      // value such as 1, "Coal" or "Default".
      PileAppearancePreset preset = legacyRewindPreset;
      Choice("Layout", legacy.EditorLayouts, () => legacyDraft.Shape, v => legacyDraft.Shape = v, preset?.Layout ?? "Coal", true, true);
      // Scales are shown relative to the preset: with a preset LayoutScale of 2, a stored 3
      // displays as 1.5, the range becomes 0.25–1.5 so the stored value stays within 0.5–3, and
      // the default 1 equals the preset's own scale.
      Float("Layout scale", () => legacyDraft.LayoutScale / (preset?.LayoutScale ?? 1), v => legacyDraft.LayoutScale = v * (preset?.LayoutScale ?? 1), .5f / (preset?.LayoutScale ?? 1), 3 / (preset?.LayoutScale ?? 1), 1, true);
      Float("Layout height", () => legacyDraft.LayoutHeight / (preset?.LayoutHeight ?? 1), v => legacyDraft.LayoutHeight = v * (preset?.LayoutHeight ?? 1), .1f / (preset?.LayoutHeight ?? 1), 8 / (preset?.LayoutHeight ?? 1), 1, true);
      Choice("Model", AppearanceSettings.VisibleModelChoices.ToArray(), () => legacyDraft.Model, v => legacyDraft.Model = v, preset?.Model ?? "Default", true, true);
      Float("Model scale", () => legacyDraft.ModelScale / (preset?.ModelScale ?? 1), v => legacyDraft.ModelScale = v * (preset?.ModelScale ?? 1), .25f / (preset?.ModelScale ?? 1), 3 / (preset?.ModelScale ?? 1), 1, true);
      BuildModelTuningControls();
      Choice("Material", new[] { "Model Default" }.Concat(AppearanceSettings.MaterialSources.Keys).ToArray(), () => legacyDraft.Material, v => legacyDraft.Material = v, preset?.Material ?? "Model Default", true, true);
      Choice("Finish", Finishes, () => legacyDraft.Finish, v => legacyDraft.Finish = v, preset?.Finish ?? "As Material", true, true);
      Float("Visual vertical offset", () => legacyDraft.VisualVerticalOffset, v => legacyDraft.VisualVerticalOffset = v, -.5f, .5f, preset?.VisualVerticalOffset ?? 0, true);
      Help("These are the same per-piece appearance options as configuration. Model and material choices do not change the stored resource whitelist.", 58);
    }

    private void BuildGenericAdvanced()
    {
      // The generic sliders divide by this preset's scales, so a displayed 1 always means the
      // preset's value for the current item and style.
      PileAppearancePreset fallback = GenericRewindPreset();
      bool dedicated = MaterialSpecialItemPreview.Supports(storage.Assignment);
      bool branchPile = storage.Assignment == "BarkaBranch";
      bool nativeBone = MaterialNativeBoneStack.Applies(storage.Assignment, barrelDraft.Model);
      // Items with a dedicated preview get no layout or model picker. A native bone stack shows a
      // single fixed layout whose setter ignores input, and branch piles cannot pick the ordered
      // log stack.
      if (!dedicated)
        Choice("Layout", nativeBone ? new[] { "Ordered bone stack" } : MaterialPileDisplay.Layouts.Keys.Where(x => !branchPile || x != "Ordered log stack").ToArray(),
          () => nativeBone ? "Ordered bone stack" : MaterialResourceLayoutMath.Resolve(barrelDraft.Layout, storage.Assignment), x => { if (!nativeBone) barrelDraft.Layout = x; }, MaterialResourceLayoutMath.Resolve(fallback.Layout, storage.Assignment), true, true);
      if (branchPile) Help("Frozen branches form a compact, shallow mound with varied directions. This pile has a fixed design; use normal scale, width, depth and model controls to adjust it.", 52);
      Float("Layout scale", () => barrelDraft.BarrelScale / fallback.LayoutScale, v => barrelDraft.BarrelScale = v * fallback.LayoutScale, .5f / fallback.LayoutScale, 3 / fallback.LayoutScale, 1, true);
      Float("Layout height", () => barrelDraft.BarrelHeight / fallback.LayoutHeight, v => barrelDraft.BarrelHeight = v * fallback.LayoutHeight, .1f / fallback.LayoutHeight, 8 / fallback.LayoutHeight, 1, true);
      // Model choices list "Stored item" first, then validated items whose admission group is
      // selectable, then the visible model choices; Distinct keeps only the first occurrence of
      // any repeated name.
      string[] modelChoices = new[] { "Stored item" }.Concat(MaterialTrialCatalog.Validated.Where(id => MaterialDisplayScope.Selectable(MaterialAdmissionPolicy.Group(id)))).Concat(AppearanceSettings.VisibleModelChoices).Distinct().ToArray();
      // Dedicated-preview items keep their model, so only the picker is omitted and the scale and
      // material controls remain.
      if (!dedicated) Choice("Model", modelChoices, () => barrelDraft.Model, v => barrelDraft.Model = v, fallback.Model, true, true);
      Float("Model scale", () => barrelDraft.ModelScale / fallback.ModelScale, v => barrelDraft.ModelScale = v * fallback.ModelScale, .25f / fallback.ModelScale, 3 / fallback.ModelScale, 1, true);
      BuildModelTuningControls();
      Choice("Material", new[] { "Model Default" }.Concat(AppearanceSettings.MaterialSources.Keys).ToArray(), () => barrelDraft.Material, v => barrelDraft.Material = v, fallback.Material, true, true);
      Choice("Finish", Finishes, () => barrelDraft.Finish, v => barrelDraft.Finish = v, fallback.Finish, true, true);
      // Unlike the scale sliders, the vertical offset is absolute, with a fixed -0.5 to 0.5 range,
      // and only its default comes from the preset.
      Float("Visual vertical offset", () => barrelDraft.TopOffset, v => barrelDraft.TopOffset = v, -.5f, .5f, fallback.VisualVerticalOffset, true);
      Help("Display models and materials are visual choices. The exact stored-item assignment stays unchanged.", 58);
    }
  }
}
