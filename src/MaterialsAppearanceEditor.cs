/*
 * Watches each frame for the appearance-editor key while the local player hovers a networked
 * storage that carries either a MaterialBarrelAppearance or a PlacedAppearance, then opens a
 * wooden panel for editing that storage's look. Opening captures the storage as the target, copies
 * its current settings into draft fields, blocks game input and frees the cursor. While the panel
 * is open, Update closes it on Escape, on the toggle key or when the target or player is lost;
 * otherwise it recomputes which tracked controls are usable and runs the refresh callbacks. Build
 * discards and recreates the whole panel on every page or mode change, keeping the window position
 * and optionally the scroll offset. Close reverses each part of opening: previews, panel, input
 * block, cursor state, highlight objects and the tracked control lists.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicStorageMaterials;

public sealed partial class MaterialsAppearanceEditor : MonoBehaviour
{
  /// <summary>
  /// panel is null whenever the editor is closed, and Update uses that to choose between driving
  /// the open editor and watching for the open key.
  /// </summary>
  private GameObject panel, selection;
  /// <summary>
  /// Root of the edited storage; at most one of barrel and legacy is set for it, since a barrel
  /// component found on the hover chain takes precedence.
  /// </summary>
  private Transform target;
  private PlacedAppearance legacy;
  private MaterialBarrelAppearance barrel;
  private MaterialBarrelStorage storage;
  /// <summary>
  /// Draft copies are read from the storage when the editor opens; the controls built below read
  /// and write these fields through getter and setter lambdas.
  /// </summary>
  private AppearanceSnapshot legacyDraft;
  /// <summary>
  /// Each rewind preset is the preset whose name matches the draft's preset at open time, or else
  /// the first preset; the basic controls take their reset defaults from them.
  /// </summary>
  private PileAppearancePreset legacyRewindPreset, genericRewindPreset;
  private MaterialBarrelAppearanceState barrelDraft;
  private LegacyPropState legacyPropDraft;
  private float rotationDraft;
  private string styleDraft;
  private Text status, summary;
  private int selectedPage;
  private bool advanced, containerTuning, cursorWasVisible, inputBlocked;
  private CursorLockMode previousCursorLockState;
  /// <summary>
  /// Running vertical layout cursor for rows on the scrolling page; Build resets it to 12 and
  /// derives the content height from its final value.
  /// </summary>
  private float rowY;
  private RectTransform content;
  private ScrollRect pageScroll;
  private Material highlightMaterial;
  private bool observedLiveTuning;
  private Dropdown buildCostDropdown;
  private static Sprite headerIcon;
  private bool addingExtraItems, pendingExtraItem;
  private string lockSectionExtras;
  private bool browsing, customEntry, customControls, fullPreview;
  private float pendingUntil, resultsTop;
  private RectTransform results;
  private Text browserCount;
  private float categoryBlockHeight, uncollapsedResultsTop;
  private string lockSectionAssignment; private static Sprite lockYes, lockNo;
  private StorageLabelUiDraft storageLabelDraft;
  private StorageViewerState storageViewerState;
  private StorageMeshViewer storageMeshViewer; private GameObject storageViewerArrow;
  private bool storageLabelEditing, labelColourExpanded, labelEffectsExpanded;
  private StorageViewerPolicy storageViewerPolicy;
  private GameObject storageLabelPreview, storageViewerViewport;
  private Text labelPreviewPlacement; private InputField labelTextInput;
  private float labelNextRefresh;
  private ConfigEntry<float> windowOpacity, windowScale;
  private GameObject windowChrome, scaleChrome, opacityChrome;
  private Text scaleCaption; private bool scaleDragActive, captionPendingRelease;
  private static Sprite moonIcon, sunIcon, smallWindowIcon, largeWindowIcon;
  /// <summary>
  /// Recomputed on every read rather than cached, so a change of network ownership while the panel
  /// is open updates control interactability on the next frame without a rebuild.
  /// </summary>
  private bool Owner
  {
    get
    {
      ZNetView view = target ? target.GetComponent<ZNetView>() : null;
      return view && view.IsValid() && view.IsOwner();
    }
  }
  private void Update()
  {
    // Called before the headless check, so it runs every frame whether or not a UI exists or the
    // editor is open.
    MaterialBarrelPatches.RetryRecovery();
    if (GUIManager.IsHeadless()) return;
    if (panel)
    {
      // Escape always closes, but the toggle key only closes when no input field inside the panel
      // has focus, so typing that key into a text box does not close the editor.
      if (!target || !Player.m_localPlayer || Input.GetKeyDown(KeyCode.Escape) ||
          (!panel.GetComponentsInChildren<InputField>().Any(f => f.isFocused) && Input.GetKeyDown(DynamicStorageMaterialsPlugin.Current.AppearanceEditorKey))) { Close(); return; }
      // A change in live tuning alters which controls exist, so the panel is rebuilt with its
      // scroll kept and the rest of this frame's refresh is skipped.
      if (observedLiveTuning != MaterialLiveTuning.Enabled) { Build(true); return; }
      if (!storageLabelEditing) RefreshLockSection();
      foreach (Selectable o in editControls) if (o) o.interactable = Owner;
      foreach (Selectable o in appearanceControls) if (o) o.interactable = MaterialsEditorRules.CanEditAppearance(Owner, MaterialLiveTuning.Enabled);
      foreach (Selectable o in hostControls) if (o) o.interactable = DynamicStorageMaterialsPlugin.Current.CanEditServerCapacity;
      if (buildCostDropdown) buildCostDropdown.interactable = MaterialBuildCosts.CanEdit;
      // Assignment buttons need ownership and a storage confirmed empty; for a legacy target
      // storage is usually absent, which leaves them disabled.
      foreach (Button button in assignmentControls) if (button) button.interactable = Owner && storage && storage.ConfirmedEmpty;
      foreach (Action refresh in refreshChoices) refresh();
      CheckPendingMaterial();
      RefreshSummary();
      UpdateStorageLabelPreviewUI();
      return;
    }
    // Opening needs the key press, a local player, an unpaused game (timeScale above zero) and no
    // inventory, menu, text input or console on screen.
    if (!Input.GetKeyDown(DynamicStorageMaterialsPlugin.Current.AppearanceEditorKey) ||
      !Player.m_localPlayer || Time.timeScale <= 0 || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Console.IsVisible()) return;
    GameObject hover = Player.m_localPlayer.GetHoverObject();
    if (!hover) return;
    MaterialBarrelAppearance b = hover.GetComponentInParent<MaterialBarrelAppearance>();
    PlacedAppearance p = hover.GetComponentInParent<PlacedAppearance>();
    Transform root = b ? b.transform : p ? p.transform : null;
    ZNetView view = root ? root.GetComponent<ZNetView>() : null;
    // Opening also needs a valid ZNetView with a ZDO and the custom GUI front canvas that the
    // panel is parented to.
    if (!root || !view || !view.IsValid() || view.GetZDO() == null || !GUIManager.CustomGUIFront) return;
    target = root; barrel = b; legacy = p; storage = root.GetComponent<MaterialBarrelStorage>();
    barrelDraft = barrel ? barrel.Read() : null;
    legacyDraft = legacy ? legacy.EditorSnapshot() : null;
    rotationDraft = legacy ? legacy.EditorRotation : 0;
    legacyPropDraft = legacy ? LegacyPropAppearance.Read(root) : null;
    styleDraft = legacy ? legacy.EditorStyle : "Barrel";
    // Falls back to the first legacy preset when the draft's preset name matches none, and stays
    // null if the list is empty.
    legacyRewindPreset = legacy
      ? (legacy.EditorPresets.FirstOrDefault(p => p.Name == legacyDraft.Preset) ?? legacy.EditorPresets.FirstOrDefault())
      : null;
    genericRewindPreset = barrel
      ? (MaterialPileDisplay.Presets(storage.Assignment).FirstOrDefault(p => p.Name == barrelDraft.Preset) ?? MaterialPileDisplay.Presets(storage.Assignment).First())
      : null;
    // Cursor state is saved before being overridden so Close can put back exactly what the game
    // had.
    cursorWasVisible = Cursor.visible; previousCursorLockState = Cursor.lockState;
    GUIManager.BlockInput(true); Cursor.lockState = CursorLockMode.None; Cursor.visible = true; inputBlocked = true;
    // Every navigation flag and filter is reset so each opening starts on the first tab's main
    // view rather than wherever the last session ended.
    selectedPage = 0; advanced = false; containerTuning = false; browsing = false; addingExtraItems = false; customEntry = false; customControls = false; fullPreview = false; category = ""; search = ""; pendingMaterial = "";
    BeginStorageLabelSession();
    // A successful open clears any earlier editor diagnostic on this target; a failure records
    // one, logs the full exception and closes again so input is not left blocked.
    try { Build(); Highlight(); MaterialIssueDiagnostics.Clear(target, MaterialIssueState.Kind.Editor); }
    catch (Exception exception)
    {
      MaterialIssueDiagnostics.Report(target, MaterialIssueState.Kind.Editor, "Appearance editor could not open", exception.GetType().Name + ": " + exception.Message, "No successful editor operation was confirmed. See the full exception in the log.", exception);
      Jotunn.Logger.LogError("Materials Appearance Editor failed to open: " + exception);
      Close();
    }
  }
  /// <summary>
  /// Closing on destroy ensures input blocking and cursor changes are undone even if the component
  /// goes away with the panel open.
  /// </summary>
  private void OnDestroy() => Close();

  /// <summary>
  /// Each cleanup step is guarded by its own field, so calling this again after the editor has
  /// closed only repeats the unconditional resets.
  /// </summary>
  private void Close()
  {
    CloseStorageLabelSession();
    if (barrel) { barrel.SetFullPreview(false); barrel.ClearPreview(); }
    if (legacy) legacy.ClearEditorPreview();
    if (panel) { panel.SetActive(false); Destroy(panel); }
    // Input and cursor are restored only if this editor blocked them, so a close without a prior
    // open does not disturb the game's cursor.
    if (inputBlocked) { GUIManager.BlockInput(false); Cursor.visible = cursorWasVisible; Cursor.lockState = previousCursorLockState; inputBlocked = false; }
    if (selection) Destroy(selection); if (highlightMaterial) Destroy(highlightMaterial);
    panel = null; target = null; barrel = null; legacy = null; storage = null; selection = null; highlightMaterial = null;
    editControls.Clear(); appearanceControls.Clear(); hostControls.Clear(); assignmentControls.Clear(); refreshChoices.Clear();
  }

  private void Build(bool preserveScroll = false)
  {
    HideStorageLabelPreview();
    // Scroll offset and window position are captured before the old panel is destroyed; negative
    // overscroll is clamped to zero.
    float scroll = preserveScroll && content ? Mathf.Max(0, content.anchoredPosition.y) : 0;
    Vector2 position = panel ? panel.GetComponent<RectTransform>().anchoredPosition : Vector2.zero;
    // Full preview is only kept on the first tab in custom controls mode; any other view turns it
    // off on the barrel as well.
    if (barrel && fullPreview && (selectedPage != 0 || !customControls)) { fullPreview = false; barrel.SetFullPreview(false); }
    if (panel) { panel.SetActive(false); Destroy(panel); }
    // The tracked control lists refer to controls of the destroyed panel, so they are emptied
    // before the new page registers its own.
    editControls.Clear(); appearanceControls.Clear(); hostControls.Clear(); assignmentControls.Clear(); refreshChoices.Clear(); lockSectionAssignment = null;
    panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, 1000f, 710f, true);
    panel.name = "DynamicStorageMaterialsAppearanceEditor";
    panel.GetComponent<RectTransform>().anchoredPosition = position;
    panel.transform.localScale = Vector3.one;
    GameObject iconFrame = UiFactory.OutlineBox("MaterialsIconFrame", panel.transform, new Vector2(-430f, 269f), 92f, 92f, new Color(0.72f, 0.52f, 0.24f, 0.96f), 2f);
    Sprite icon = LoadHeaderIcon();
    if (icon)
    {
      Image iconImage = UiFactory.Block("MaterialsIcon", iconFrame.transform, Vector2.zero, 88f, 88f, Color.white).GetComponent<Image>();
      iconImage.sprite = icon; iconImage.preserveAspect = true; iconImage.raycastTarget = false;
      iconImage.transform.SetAsFirstSibling();
    }
    UiFactory.Label("DYNAMICSTORAGE MATERIALS", panel.transform, new Vector2(-95f, 301f), 540f, 32f, 20, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimOrange, true);
    UiFactory.Label("Appearance Editor", panel.transform, new Vector2(-155f, 267f), 440f, 46f, 32, TextAnchor.MiddleLeft, Color.white, true);
    UiFactory.Label(storageLabelEditing && selectedPage == 0
      ? "Label changes apply and save on this storage."
      : "Changes apply and save automatically on this storage.",
      panel.transform, new Vector2(-105f, 237f), 540f, 28f, 16, TextAnchor.MiddleLeft, new Color(.82f, .83f, .84f), false);
    UiFactory.Button("×", panel.transform, new Vector2(455f, 302f), 46f, 42f, Close, true);
    GameObject tabChrome = UiFactory.Empty("MaterialsTabChrome", panel.transform, new Vector2(0f, 372f), 640f, 44f);
    string[] tabNames = ["THIS STORAGE", "MOD SETTINGS", "INFORMATION"];
    for (int index = 0; index < tabNames.Length; index++)
    {
      // Copying the loop index gives each click handler its own page number; capturing index
      // directly would leave all three tabs pointing at 3. Tabs sit at x = -210, 0 and 210.
      int page = index;
      GameObject tab = UiFactory.CleanTab(tabNames[index], tabChrome.transform, new Vector2(-210 + index * 210, 0), 198, 42,
        () => { selectedPage = page; Build(); });
      SetTabState(tab, selectedPage == index);
    }
    summary = UiFactory.Label("", panel.transform, new Vector2(-230, 195), 440, 48, 15, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimBeige, false);
    GameObject pageScrollView = UiFactory.CleanScrollView(UiFactory.Block("MaterialsPage", panel.transform, new Vector2(0, -75), 920f, 486f, new Color(.045f, .050f, .060f, .65f)).transform, Vector2.zero, 908f, 470f, 500f);
    pageScroll = pageScrollView.GetComponent<ScrollRect>();
    content = pageScrollView.transform.Find("Viewport/Content") as RectTransform; rowY = 12;
    // Recorded so Update can detect a later change in live tuning and rebuild.
    observedLiveTuning = MaterialLiveTuning.Enabled;
    // On the first tab the live tuning notice is added first, and the final else then builds the
    // storage page beneath it.
    if (selectedPage == 0) BuildLiveTuningNotice();
    if (selectedPage == 1) BuildAdmin();
    else if (selectedPage == 2) BuildInformation();
    else BuildStorage();
    // Content is at least 454 tall; for example a final rowY of 600 gives a height of 616.
    content.sizeDelta = new Vector2(0, Mathf.Max(454, rowY + 16));
    if (preserveScroll && pageScroll)
    {
      Canvas.ForceUpdateCanvases();
      pageScroll.StopMovement();
      // Layout is forced first so the heights are current; with content 616 and viewport 470 the
      // maximum is 146, so a saved scroll of 300 is clamped to 146.
      float max = Mathf.Max(0, content.rect.height - pageScroll.viewport.rect.height);
      content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Min(scroll, max));
    }
    status = UiFactory.Label("", panel.transform, new Vector2(0, -335), 900, 36, 15, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false);
    BuildWindowChrome();
    SyncStorageLabelPreview();
    RefreshSummary();
  }

  /// <summary>
  /// Sub-modes are checked in a fixed precedence: label editor, container tuning, advanced,
  /// material browser, custom entry, custom controls, and only then the main view.
  /// </summary>
  private void BuildStorage()
  {
    if (storageLabelEditing) { BuildStorageLabelEditor(); return; }
    if (containerTuning)
    {
      Navigate($"‹ Back to {CurrentMaterialName} appearance", () => { containerTuning = false; Build();});
      BuildContainerTuning();
      return;
    }
    if (advanced)
    {
      Navigate($"‹ Back to {CurrentMaterialName} appearance", () => { advanced = false; Build();});
      Heading($"{CurrentMaterialName} | Advanced pile appearance");
      // In advanced mode the preset chooser appears for legacy piles and for barrels whose
      // assignment the special item preview does not support.
      if (!barrel || !MaterialSpecialItemPreview.Supports(storage.Assignment)) BuildPilePreset();
      if (barrel) BuildGenericAdvanced(); else BuildLegacyAdvanced();
      return;
    }
    if (browsing)
    {
      BuildMaterialBrowser();
      return;
    }
    if (customEntry)
    {
      BuildCustomEntry();
      return;
    }
    if (customControls)
    {
      BuildCustomControls();
      return;
    }
    ButtonRow("Display style", "Choose the base for the configured material pile.",
      new[] { "Pile", "Barrel", "Crate" },
      () => barrel ? barrelDraft.Style : styleDraft, SwitchDisplayStyle, true);
    if (barrel)
    {
      Toggle remember = UiFactory.CleanToggle("Remember display style", Row(36).transform, Vector2.zero, 790,
        MaterialPreferredStyle.Enabled, value => MaterialPreferredStyle.Enabled = value);
      refreshChoices.Add(() => { if (remember) remember.SetIsOnWithoutNotify(MaterialPreferredStyle.Enabled); });
      Help("Start new Material Storage using your last choice: Pile, Barrel or Crate. Existing storages keep their style.", 42f);
    }
    // Barrels pick a fill percentage, while legacy piles pick a slot count or matching the storage
    // capacity.
    string[] full = barrel ? ["25%", "50%", "75%", "100%", "Always Full"] : ["Match Storage Capacity", "10 slots", "20 slots", "40 slots", "60 slots", "Always Full"];
    string currentFullness = barrel ? barrelDraft.Fullness : legacyDraft.LooksFullAt;
    // A legacy value outside the list is placed first so the current setting stays visible; for
    // example "30 slots" would become the first button.
    if (!barrel && !full.Contains(currentFullness)) full = [currentFullness, .. full];
    // For barrels the stored fullness goes through FullnessChoice before being compared with the
    // button labels.
    ButtonRow("Looks full at", "Choose when the pile looks full.", full,
      () => barrel ? FullnessChoice(barrelDraft.Fullness) : legacyDraft.LooksFullAt,
      value => { if (barrel) barrelDraft.Fullness = value; else legacyDraft.LooksFullAt = value; }, false);
    BuildStorageLabelEntry();
    if (barrel)
    {
      BuildMaterialLock();
      BuildExtraAllowedItems();
    }
    rowY += 20;
    Heading("Appearance");
    BuildPilePreset(); BuildBasicAppearance(); rowY += 12; BuildTuningActions();
    // The custom item controls link appears only when the barrel's assignment is a custom catalog
    // entry.
    if (barrel && MaterialTrialCatalog.IsCustom(storage.Assignment)) Navigate("Custom item controls ›", () => { customControls = true; Build(); });
  }

  /// <summary>
  /// Presets come from the material display for barrels or from the legacy component; when the
  /// draft's name matches none, a note marks the look as custom, and the reset value is the first
  /// preset.
  /// </summary>
  private void BuildPilePreset()
  {
    PileAppearancePreset[] presets = (barrel
      ? MaterialPileDisplay.Presets(storage.Assignment)
      : legacy.EditorPresets).ToArray();
    if (!MaterialsEditorRules.ShowPresets(presets.Length)) return;
    if (!presets.Any(p => p.Name == (barrel ? barrelDraft.Preset : legacyDraft.Preset))) Help("Current appearance: custom.", 28);
    Choice("Pile preset", [.. presets.Select(p => p.Name)], () => barrel ? barrelDraft.Preset : legacyDraft.Preset,
      value => { if (barrel) SetGenericPreset(value); else SetLegacyPreset(value); }, presets.First().Name, false, includeCurrent: false);
  }
  /// <summary>
  /// Container styles edit prop scale, height and offset plus the contents below; legacy piles
  /// without a container show scale and height relative to their rewind preset.
  /// </summary>
  private void BuildBasicAppearance()
  {
    string style = barrel ? barrelDraft.Style : styleDraft;
    bool container = MaterialsEditorRules.HasContainer(style);
    MaterialContainerTuning containerDefaults = MaterialContainerConfiguration.Defaults(
      barrel ? storage.Assignment : legacy.EditorMaterialId, style);
    if (barrel)
    {
      Float("Display scale", () => barrelDraft.PropScale, v => barrelDraft.PropScale = v, .5f, 3,
        container ? containerDefaults.ContainerScale : 1f, false);
      Float(container ? "Container height" : "Display height", () => barrelDraft.PropHeight, v => barrelDraft.PropHeight = v, .5f, 3,
        container ? containerDefaults.ContainerHeight : 1f, false);
      // One slider serves both cases: containers write HeightOffset with the container default,
      // other barrel styles write TopOffset with the rewind preset's offset as default.
      Float("Vertical offset", () => container ? barrelDraft.HeightOffset : barrelDraft.TopOffset,
        v => { if (container) barrelDraft.HeightOffset = v; else barrelDraft.TopOffset = v; }, -.5f, .5f, container
        ? containerDefaults.ContainerOffset : GenericRewindPreset().VisualVerticalOffset, false);
    }
    else if (container)
    {
      Float("Display scale", () => legacyPropDraft.Scale, v => legacyPropDraft.Scale = v, .5f, 3,
        containerDefaults.ContainerScale, false);
      Float("Container height", () => legacyPropDraft.Height, v => legacyPropDraft.Height = v, .5f, 3,
        containerDefaults.ContainerHeight, false);
      Float("Vertical offset", () => legacyPropDraft.Offset, v => legacyPropDraft.Offset = v, -.5f, .5f,
        containerDefaults.ContainerOffset, false);
    }
    else
    {
      float defaultScale = legacyRewindPreset?.LayoutScale ?? 1f;
      float defaultHeight = legacyRewindPreset?.LayoutHeight ?? 1f;
      // Shown as a ratio to the preset value: with defaultScale 2, a stored LayoutScale of 3 shows
      // 1.5, and the limits 0.25 to 1.5 keep the stored value between 0.5 and 3.
      Float("Display scale", () => legacyDraft.LayoutScale / defaultScale,
        v => legacyDraft.LayoutScale = defaultScale * v,
        .5f / defaultScale, 3f / defaultScale,
        1f, true);
      // Same ratio scheme for height, keeping the stored LayoutHeight between 0.1 and 8 whatever
      // the preset height.
      Float("Display height", () => legacyDraft.LayoutHeight / defaultHeight,
        v => legacyDraft.LayoutHeight = defaultHeight * v,
        .1f / defaultHeight, 8f / defaultHeight,
        1f, true);
      Float("Vertical offset", () => legacyDraft.VisualVerticalOffset, v => legacyDraft.VisualVerticalOffset = v, -.5f, .5f,
        legacyRewindPreset?.VisualVerticalOffset ?? 0, true);
    }
    Float("Rotation", () => barrel ? barrelDraft.Rotation : rotationDraft,
      v => { if (barrel) barrelDraft.Rotation = v; else rotationDraft = v; }, -180f, 180f, 0f, false);
    // Contents scale and offset only apply when the style wraps the pile in a container.
    if (container)
    {
      Float("Contents scale", () => barrel ? barrelDraft.PileScale : legacyPropDraft.PileScale,
        v => { if (barrel) barrelDraft.PileScale = v; else legacyPropDraft.PileScale = v; }, .1f, 3f,
        containerDefaults.PileScale, false);
      Float("Contents vertical offset", () => barrel ? barrelDraft.PileOffset : legacyPropDraft.PileOffset,
        v => { if (barrel) barrelDraft.PileOffset = v; else legacyPropDraft.PileOffset = v; }, -2f, 2f,
        containerDefaults.PileOffset, false);
    }
    // Called at the end of every branch above, so wood pile controls follow the basic appearance
    // rows in all styles.
    BuildWoodPileControls();
  }
}
