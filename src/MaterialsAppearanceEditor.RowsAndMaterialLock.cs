using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicStorageMaterials;

public sealed partial class MaterialsAppearanceEditor : MonoBehaviour
{
    private static readonly Color HelpColour = new(.82f, .83f, .84f);
    private static readonly Color ChoiceBorder = new(.72f, .52f, .24f);
    private static readonly Color ChosenColour = new(.45f, .30f, .11f, .98f);
    private static readonly Color ChosenTextColour = new(1f, .86f, .55f);
    private const string AllMaterials = "All materials";

    /// <summary>
    /// The display name of the storage's material, or "Material" while nothing is assigned, as in
    /// the container name.
    /// </summary>
    private string CurrentMaterialName => LabelMaterialId.Length == 0 ? "Material" : MaterialTrialCatalog.Name(LabelMaterialId);

    /// <summary>
    /// Adds a row of the given height under the page content at rowY and moves rowY past it with a
    /// 6 px gap. Rows are 820 wide and centred, so children are placed from the row's centre.
    /// </summary>
    private GameObject Row(float height = 42f)
    {
        GameObject row = UiFactory.Empty("Row", content, Vector2.zero, 820f, height);
        RectTransform rect = row.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -rowY - height / 2f);
        rowY += height + 6f;
        return row;
    }

    private void Heading(string title)
    {
        GameObject row = Row(38f);
        UiFactory.Label(title, row.transform, new Vector2(0f, 2f), 790f, 30f, 19, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimOrange, true)
            .raycastTarget = false;
        UiFactory.Block("HeadingRule", row.transform, new Vector2(0f, -17f), 790f, 1f, new Color(.72f, .52f, .24f, .55f))
            .GetComponent<Image>().raycastTarget = false;
    }

    private void Help(string text, float height) =>
        UiFactory.Label(text, Row(height).transform, Vector2.zero, 790f, height, 14, TextAnchor.MiddleLeft, HelpColour).raycastTarget = false;

    /// <summary>
    /// A bordered link button on its own row: a back link ("‹ …") sits on the left, a forward link
    /// ("… ›") on the right.
    /// </summary>
    private void Navigate(string title, Action action)
    {
        bool forward = title.EndsWith("›", StringComparison.Ordinal);
        Button button = UiFactory.CleanButton(title, Row(42f).transform, new Vector2(forward ? 202f : -202f, 0f), 386f, 36f, () => action(), true);
        BorderButton(button, ChoiceBorder);
    }

    /// <summary>
    /// A titled choice between a few values: title and help on the left, buttons on the right,
    /// three to a line. A click sets the value and saves the appearance draft without marking it
    /// custom; rebuild then redraws the page, for choices that change which controls exist. Only
    /// the owner can click, and the highlight follows the getter each frame.
    /// </summary>
    private void ButtonRow(string title, string help, string[] options, Func<string> get, Action<string> set, bool rebuild)
    {
        int perLine = Math.Min(3, options.Length);
        int lines = (options.Length + 2) / 3;
        float height = Mathf.Max(66f, lines * 40f);
        GameObject row = Row(height);
        UiFactory.Label(title, row.transform, new Vector2(-235f, height / 2f - 15f), 360f, 30f, 17, TextAnchor.MiddleLeft, Color.white, true)
            .raycastTarget = false;
        UiFactory.Label(help, row.transform, new Vector2(-235f, -15f), 360f, height - 30f, 13, TextAnchor.UpperLeft, HelpColour)
            .raycastTarget = false;
        // The buttons share the 465 px area from -55 to 410 with 6 px gaps; a short last line keeps
        // the same widths and starts on the left.
        float width = (465f - (perLine - 1) * 6f) / perLine;
        for (int i = 0; i < options.Length; i++)
        {
            string choice = options[i];
            Vector2 position = new Vector2(-55f + width / 2f + i % 3 * (width + 6f), height / 2f - 20f - i / 3 * 40f);
            Button button = UiFactory.CleanButton(choice, row.transform, position, width, 34f, () =>
            {
                if (get() == choice) return;
                set(choice);
                Preview(false);
                if (rebuild) Build(true);
            }, true);
            BorderButton(button, ChoiceBorder);
            editControls.Add(button);
            SetChoiceState(button, get() == choice);
            refreshChoices.Add(() => SetChoiceState(button, get() == choice));
        }
    }

    /// <summary>
    /// Shows a choice button as chosen or not by its fill and caption colour. Destroyed buttons are
    /// skipped, since refresh callbacks can outlive a rebuild by a frame.
    /// </summary>
    private static void SetChoiceState(Button button, bool selected)
    {
        if (!button) return;
        button.GetComponent<Image>().color = selected ? ChosenColour : UiFactory.ButtonColour;
        Text caption = button.GetComponentInChildren<Text>();
        if (caption) caption.color = selected ? ChosenTextColour : UiFactory.ButtonTextColour;
    }

    private static void SetTabState(GameObject tab, bool selected)
    {
        tab.GetComponent<Image>().color = selected ? new Color(.26f, .18f, .09f, .98f) : UiFactory.ButtonColour;
        tab.GetComponentInChildren<Text>().color = selected ? GUIManager.Instance.ValheimOrange : UiFactory.ButtonTextColour;
        Transform underline = tab.transform.Find("Underline");
        if (underline) underline.gameObject.SetActive(selected);
    }

    private static void BorderButton(Button button, Color colour)
    {
        Outline outline = button.GetComponent<Outline>();
        if (!outline) outline = button.gameObject.AddComponent<Outline>();
        outline.effectColor = colour;
        outline.effectDistance = new Vector2(1.5f, -1.5f);
    }

    /// <summary>
    /// Writes the two summary lines under the title: material and style, then the stored count and
    /// whether this player can edit. A new storage warning is also shown once in the status line,
    /// and again whenever the status line is blank.
    /// </summary>
    private void RefreshSummary()
    {
        if (!summary || !target) return;
        string style = barrel ? barrelDraft.Style : styleDraft;
        string fullness = barrel ? FullnessChoice(barrelDraft.Fullness) : legacyDraft.LooksFullAt;
        Container container = target.GetComponent<Container>();
        Inventory inventory = container ? container.GetInventory() : null;
        string stored = inventory == null ? "Contents loading"
            : inventory.GetAllItems().Sum(item => (long)Math.Max(1, item.m_stack)) + " items in "
              + inventory.GetAllItems().Count + "/" + inventory.GetWidth() * inventory.GetHeight() + " slots";
        summary.text = CurrentMaterialName + " " + style + "\n" + stored + " · "
            + (Owner ? "Looks full at " + fullness : "Read only: owned by another player");
        string warning = storage ? storage.Warning : "";
        if (status && warning.Length > 0 && (warning != displayedWarning || status.text.Length == 0)) status.text = warning;
        displayedWarning = warning;
    }

    /// <summary>
    /// Marks the edited storage in the world with a thin glowing slab under its visible models,
    /// 10 cm wider on each side. The slab has no collider and is not parented to the storage, so
    /// it is never hovered, measured or drawn in the preview.
    /// </summary>
    private void Highlight()
    {
        if (selection) Destroy(selection);
        if (highlightMaterial) Destroy(highlightMaterial);
        Bounds bounds = new Bounds(target.position, Vector3.one);
        bool found = false;
        foreach (MeshRenderer renderer in target.GetComponentsInChildren<MeshRenderer>(false))
        {
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            if (!found) { bounds = renderer.bounds; found = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        Shader shader = Shader.Find("Sprites/Default");
        if (!shader) return;
        highlightMaterial = new Material(shader) { name = "DSM_EditorHighlight", color = new Color(1f, .64f, .2f, .35f) };
        selection = GameObject.CreatePrimitive(PrimitiveType.Cube);
        selection.name = "DSM_EditorSelection";
        DestroyImmediate(selection.GetComponent<Collider>());
        selection.transform.position = new Vector3(bounds.center.x, bounds.min.y + .01f, bounds.center.z);
        selection.transform.localScale = new Vector3(bounds.size.x + .2f, .02f, bounds.size.z + .2f);
        MeshRenderer slab = selection.GetComponent<MeshRenderer>();
        slab.sharedMaterial = highlightMaterial;
        slab.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// The header shows the Material Storage piece icon. It is kept once found; while the icon is
    /// not rendered yet, null is returned and the header has no icon.
    /// </summary>
    private static Sprite LoadHeaderIcon()
    {
        if (headerIcon) return headerIcon;
        GameObject prefab = PrefabManager.Instance.GetPrefab(MaterialBarrelStorage.PrefabName);
        Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
        headerIcon = piece ? piece.m_icon : null;
        return headerIcon;
    }

    /// <summary>
    /// The material lock section: the locked material's card with a way to change it, or, before
    /// anything is assigned, a way to choose one. It records the assignment it shows, so the page
    /// is rebuilt when the assignment changes elsewhere.
    /// </summary>
    private void BuildMaterialLock()
    {
        string current = storage.Assignment;
        lockSectionAssignment = current;
        rowY += 12f;
        Heading("Display material");
        if (current.Length > 0) { BuildLockedMaterialCard(current); return; }
        GameObject row = Row(46f);
        UiFactory.Label("Not locked yet. The first supported stack stored sets the material.", row.transform,
            new Vector2(-202f, 0f), 386f, 44f, 14, TextAnchor.MiddleLeft, new Color(.9f, .88f, .84f)).raycastTarget = false;
        UiFactory.CleanButton("Choose material ›", row.transform, new Vector2(202f, 0f), 386f, 38f,
            () => { addingExtraItems = false; browsing = true; category = ""; search = ""; Build(false); }, true);
    }

    /// <summary>
    /// Lists the items this storage accepts besides its material, each with its stored count and a
    /// remove button that works once none of it is stored, then offers to add another. It records
    /// the list it shows, so the page is rebuilt when the list changes elsewhere.
    /// </summary>
    private void BuildExtraAllowedItems()
    {
        lockSectionExtras = storage.ExtraItemsIdentity;
        // Extra items extend an assigned material, so nothing is offered before one is set.
        if (storage.Assignment.Length == 0) return;
        rowY += 12f;
        Heading("Extra allowed items");
        if (!storage.ReadExtraItems(out string[] extras))
        {
            Help("The saved list of extra allowed items could not be read. Deposits are blocked; stored items stay protected.", 44f);
            return;
        }
        Help(extras.Length == 0
            ? "Only " + CurrentMaterialName + " is accepted. Add items this storage should also accept; the display material stays the same."
            : "Accepted besides " + CurrentMaterialName + ". An item can be removed once none of it is stored.", 44f);
        foreach (string extra in extras)
        {
            string group = extra;
            GameObject row = Row(44f);
            ItemIcon(row.transform, new Vector2(-385f, 0f), 36f, group);
            UiFactory.Label(MaterialTrialCatalog.Name(group) + (MaterialAdmissionPolicy.IsMixed(group) ? " · mixed items" : ""), row.transform,
                new Vector2(-160f, 0f), 390f, 40f, 16, TextAnchor.MiddleLeft, Color.white, true).raycastTarget = false;
            Text count = UiFactory.Label("", row.transform, new Vector2(135f, 0f), 180f, 40f, 14, TextAnchor.MiddleRight, GUIManager.Instance.ValheimBeige);
            count.raycastTarget = false;
            Button remove = UiFactory.CleanButton("Remove", row.transform, new Vector2(325f, 0f), 150f, 36f, () =>
            {
                if (!storage || !storage.RemoveExtraItem(group))
                {
                    if (status) status.text = "Allowed items unchanged. Requires ownership, a loaded storage and none of this item stored.";
                    return;
                }
                // Rebuilding here rather than on the next frame keeps the message below.
                Build(true);
                if (status) status.text = MaterialTrialCatalog.Name(group) + " is no longer accepted.";
            }, true);
            Action refresh = () =>
            {
                if (!remove || !storage) return;
                remove.interactable = storage.CanRemoveExtraItem(group);
                count.text = storage.ExtraItemCount(group) + " stored";
            };
            refresh();
            refreshChoices.Add(refresh);
        }
        Button add = UiFactory.CleanButton("Add allowed item ›", Row(44f).transform, new Vector2(177.5f, 0f), 465f, 36f,
            () => { addingExtraItems = true; browsing = true; category = ""; search = ""; Build(false); }, true);
        refreshChoices.Add(() => { if (add) add.interactable = Owner && storage && storage.CompletedObservation; });
    }

    /// <summary>
    /// The material browser page: search, the category block, the result count, then the result
    /// grid filled by RefreshMaterialResults. The category rows are recorded so a search can hide
    /// them, and the rows after them with their positions so they can move up by the block's height.
    /// </summary>
    private void BuildMaterialBrowser()
    {
        Navigate("‹ Back to this storage", () => { browsing = false; addingExtraItems = false; Build(false); });
        Heading(addingExtraItems ? "Add an allowed item" : "Choose display material");
        Help(addingExtraItems
            ? "Choose an item this storage also accepts. The display material stays " + CurrentMaterialName + "."
            : "The material sets the visible pile and the items this storage accepts. Changing it requires ownership and empty storage.", 44f);
        GameObject searchRow = Row(42f);
        InputField field = UiFactory.InputField(searchRow.transform, new Vector2(-115f, 0f), 580f, "Search all materials",
            InputField.ContentType.Standard, value => { search = value ?? ""; RefreshMaterialResults(); });
        field.SetTextWithoutNotify(search);
        UiFactory.CleanButton("Add by prefab ID ›", searchRow.transform, new Vector2(302f, 0f), 206f, 36f,
            () => { browsing = false; customEntry = true; Build(false); }, true);

        categoryRows.Clear();
        browserFollowingRows.Clear();
        float blockTop = rowY;
        string[] names = [.. Categories.Keys, "Custom items"];
        for (int i = 0; i < names.Length; i += 3)
        {
            GameObject row = Row(58f);
            categoryRows.Add(row);
            for (int j = i; j < Math.Min(i + 3, names.Length); j++)
            {
                string categoryName = names[j];
                Button button = UiFactory.CleanButton(categoryName, row.transform, new Vector2(-272f + (j - i) * 272f, 0f), 262f, 54f,
                    () => { category = categoryName; RefreshMaterialResults(); }, true);
                RectTransform caption = button.GetComponentInChildren<Text>().rectTransform;
                caption.anchoredPosition = new Vector2(0f, 9f);
                caption.sizeDelta = new Vector2(246f, 26f);
                UiFactory.Label(CategoryExamples[j], button.transform, new Vector2(0f, -13f), 246f, 20f, 12, TextAnchor.MiddleCenter, HelpColour)
                    .raycastTarget = false;
                refreshChoices.Add(() => SetChoiceState(button, category == categoryName));
            }
        }
        GameObject allRow = Row(40f);
        categoryRows.Add(allRow);
        Button all = UiFactory.CleanButton("View all materials", allRow.transform, Vector2.zero, 806f, 34f,
            () => { category = AllMaterials; RefreshMaterialResults(); }, true);
        refreshChoices.Add(() => SetChoiceState(all, category == AllMaterials));
        categoryBlockHeight = rowY - blockTop;

        GameObject countRow = Row(30f);
        browserCount = UiFactory.Label("", countRow.transform, Vector2.zero, 790f, 28f, 14, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimBeige);
        browserCount.raycastTarget = false;
        RectTransform countRect = countRow.GetComponent<RectTransform>();
        browserFollowingRows[countRect] = countRect.anchoredPosition;

        uncollapsedResultsTop = rowY;
        results = UiFactory.Empty("MaterialResults", content, Vector2.zero, 820f, 0f).GetComponent<RectTransform>();
        results.anchorMin = results.anchorMax = results.pivot = new Vector2(.5f, 1f);
        RefreshMaterialResults();
    }

    /// <summary>
    /// A result click adds an extra allowed item while adding items; otherwise it locks the
    /// storage to the chosen material.
    /// </summary>
    private void ApplyBrowserChoice(string id)
    {
        if (addingExtraItems) ChooseExtraItem(id);
        else ChooseMaterial(id);
    }

    /// <summary>
    /// Adds an item the storage also accepts and returns to the storage page. The display material
    /// and appearance stay as they are.
    /// </summary>
    private void ChooseExtraItem(string id)
    {
        if (!storage || !storage.AddExtraItem(id))
        {
            if (status) status.text = "Allowed items unchanged. Requires ownership and a fully loaded storage with a material.";
            return;
        }
        addingExtraItems = false;
        browsing = false;
        customEntry = false;
        Build(false);
        if (status) status.text = MaterialTrialCatalog.Name(MaterialAdmissionPolicy.Group(id)) + " is now accepted in this storage.";
    }
}
