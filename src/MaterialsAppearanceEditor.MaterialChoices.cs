/*
 * Builds the editor's material-selection screens: a two-column browser grid of selectable material
 * groups, a prefab-ID entry form for custom items, display sliders for custom items, a
 * locked-material card, and the storage-label session. Each screen registers closures in
 * refreshChoices that re-read storage state and update button text, highlight or interactable
 * state. RefreshMaterialResults also records its own closures in resultRefresh so it can withdraw
 * them before rebuilding the grid. Picking a material goes through ChooseMaterial, which stores
 * the outgoing draft under the old assignment, switches the draft and rebuilds the panel. Custom
 * items awaiting server support wait in pendingMaterial until CheckPendingMaterial resolves or
 * expires them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
    public sealed partial class MaterialsAppearanceEditor : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds only the results grid under the category block; the rest of the panel stays in
        /// place.
        /// </summary>
        private void RefreshMaterialResults()
        {
            if (!results) { return; }
            // The old grid's closures are withdrawn from the shared refreshChoices list first, so
            // no refresh keeps touching buttons that are destroyed below.
            foreach (Action refresh in resultRefresh) { refreshChoices.Remove(refresh); }
            resultRefresh.Clear();
            // Drops destroyed buttons and every button about to be destroyed, so
            // assignmentControls only lists live controls.
            assignmentControls.RemoveAll(button => !button || button.transform.IsChildOf(results));
            for (int i = results.childCount - 1; i >= 0; i--)
            {
                GameObject child = results.GetChild(i).gameObject;
                // Destroy is deferred to the end of the frame, so deactivating first hides the old
                // rows at once and they never overlap the new ones.
                child.SetActive(false);
                Destroy(child);
            }
            string query = search.Trim();
            // A non-empty search hides the category rows and lifts everything beneath them by
            // categoryBlockHeight; with no search the shift is 0.
            float collapse = query.Length > 0 ? categoryBlockHeight : 0f;
            foreach (GameObject row in categoryRows) { if (row) { row.SetActive(collapse == 0f); } }
            foreach (KeyValuePair<RectTransform, Vector2> following in browserFollowingRows)
            {
                // Offsets are applied to the stored original positions rather than the current
                // ones, so repeated refreshes never accumulate a shift.
                if (following.Key) { following.Key.anchoredPosition = following.Value + Vector2.up * collapse; }
            }
            resultsTop = uncollapsedResultsTop - collapse;
            results.anchoredPosition = new Vector2(0f, -resultsTop);
            // Each validated item maps to its group id, and duplicates are removed ordinally, so a
            // mixed group appears once however many of its members are validated.
            IEnumerable<string> visible = MaterialTrialCatalog.Validated.Select(MaterialAdmissionPolicy.Group)
                .Distinct(StringComparer.Ordinal).Where(MaterialDisplayScope.Selectable);
            // In extra-item mode only groups that MaterialExtraItems.CanAdd accepts for the
            // current assignment and extras remain.
            if (addingExtraItems) { visible = visible.Where(id => MaterialExtraItems.CanAdd(id, storage.Assignment, storage.ExtraItems, MaterialTrialCatalog.Validated)); }
            if (query.Length > 0)
            {
                // Search ignores the category and is a case-insensitive substring match on the id,
                // the display name, and for mixed groups each member's id or name. "Components"
                // also answers to springs, nails and hooks, so a query of "nail" lists it.
                visible = visible.Where(id => id.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || MaterialTrialCatalog.Name(id).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || MaterialAdmissionPolicy.IsMixed(id) && MaterialAdmissionPolicy.Members(id)
                        .Concat(id == "Components" ? new[] { "springs", "nails", "hooks" } : Array.Empty<string>())
                        .Any(x => x.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                            || MaterialTrialCatalog.Name(x).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0));
            }
            else if (category == "Custom items")
            {
                // The custom-items category keeps only groups the catalog marks as custom.
                visible = visible.Where(MaterialTrialCatalog.IsCustom);
            }
            else if (Categories.ContainsKey(category))
            {
                // A named category keeps only the ids listed for it in Categories.
                visible = visible.Where(id => Categories[category].Contains(id));
            }
            else if (category.Length == 0)
            {
                // With no category and no search the grid is empty. Any other non-empty category
                // falls through unfiltered and shows every selectable group.
                visible = Enumerable.Empty<string>();
            }
            // Sorted by display name in the current culture, ignoring case, so the order matches
            // what the player reads.
            string[] items = visible.OrderBy(MaterialTrialCatalog.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            browserCount.text = query.Length > 0
                ? $"{items.Length} search results · all categories"
                : category.Length > 0 ? $"{items.Length} choices · scroll for the full list" : "Choose a category, view all, or search.";
            for (int i = 0; i < items.Length; i++)
            {
                string id = items[i];
                // Even indexes sit in the left column at x -202 and odd ones in the right at x
                // 202, with rows 54 px apart starting at y -24. For example, i = 3 lands at (202,
                // -78).
                Vector2 position = new Vector2(-202f + i % 2 * 404f, -24f - i / 2 * 54f);
                Button button = UiFactory.CleanButton(MaterialTrialCatalog.Name(id) + (MaterialAdmissionPolicy.IsMixed(id) ? " · mixed items" : ""),
                    results, position, 386f, 46f, () => ApplyBrowserChoice(id), true);
                AddMaterialChoiceIcon(button, id);
                BorderButton(button, new Color(0.4f, 0.32f, 0.22f, 0.65f));
                RectTransform rect = button.GetComponent<RectTransform>();
                rect.anchorMax = new Vector2(0.5f, 1f);
                rect.anchorMin = new Vector2(0.5f, 1f);
                rect.anchoredPosition = position;
                // Only assignment buttons join assignmentControls; extra-item buttons are left
                // out.
                if (!addingExtraItems) { assignmentControls.Add(button); }
                Action refresh = () =>
                {
                    // Outside extra-item mode the button matching the current assignment is
                    // highlighted. In extra-item mode nothing is highlighted, and each button is
                    // enabled only while the storage can still take that group.
                    SetChoiceState(button, !addingExtraItems && storage && storage.Assignment == id);
                    if (addingExtraItems) { button.interactable = storage && storage.CanAddExtraItem(id); }
                };
                refreshChoices.Add(refresh);
                // The closure goes in both lists: refreshChoices runs it, and resultRefresh
                // remembers it so the next rebuild can remove it.
                resultRefresh.Add(refresh);
            }
            // Row count is the item count divided by two, rounded up, so 5 items give 3 rows and a
            // height of 162.
            float resultsHeight = ((items.Length + 1) / 2) * 54f;
            results.sizeDelta = new Vector2(820f, resultsHeight);
            rowY = resultsTop + resultsHeight;
            // The scroll content is never shorter than 454 and keeps 16 px of padding below the
            // last row.
            content.sizeDelta = new Vector2(0f, Mathf.Max(454f, rowY + 16f));
        }
        /// <summary>
        /// Captures the previous assignment and a copy of the draft before ChooseEmptyAssignment
        /// changes the storage, because both are needed afterwards.
        /// </summary>
        private void ChooseMaterial(string id)
        {
            string oldAssignment = storage ? storage.Assignment : "";
            MaterialBarrelAppearanceState oldDraft = barrelDraft.Copy();
            // A missing storage or a refused assignment leaves the draft, label and screen
            // untouched and only updates the status text.
            if (!storage || !storage.ChooseEmptyAssignment(id))
            {
                if (status) { status.text = "Lock unchanged. Requires ownership and an empty, fully loaded storage."; }
                return;
            }
            ZNetView view = target.GetComponent<ZNetView>();
            // Only the owner of the network object gets a ZDO. Otherwise null is passed on, and no
            // profile is saved.
            ZDO owned = (bool)view && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
            // The outgoing draft is stored under the old assignment before the switch overwrites
            // barrelDraft.
            if (owned != null) { MaterialStyleProfiles.SaveGeneric(owned, oldAssignment, oldDraft); }
            // The new draft is derived for the new id and keeps the previous style name.
            barrelDraft = MaterialStyleProfiles.SwitchGeneric(owned, id, oldDraft.Style, oldDraft, true);
            genericRewindPreset = GenericRewindPreset();
            Preview(false);
            // The label follows the material name unless the player typed their own text, and it
            // is written back only if a label was already saved.
            if (storageLabelDraft != null && !storageLabelDraft.CustomText)
            {
                storageLabelDraft.Text = CurrentMaterialName;
                if (StorageWorldLabel.HasSaved(target)) { SaveStorageLabel(); }
            }
            // Leaves the browser and entry form. A custom item opens straight into its display
            // controls.
            browsing = false;
            customEntry = false;
            customControls = MaterialTrialCatalog.IsCustom(id);
            Build(false);
            if (status) { status.text = "Material choice saved."; }
        }
        private void BuildCustomEntry()
        {
            // Going back reopens the browser rather than the main page.
            Navigate("‹ Back to material choices", () => { customEntry = false; browsing = true; Build(false); });
            Heading("Add item by prefab ID");
            Help(addingExtraItems
                ? "Enter an exact, case-sensitive supported ItemDrop prefab ID. An administrator or host can enable custom support. Adding an allowed item keeps the display material unchanged."
                : "Enter an exact, case-sensitive ItemDrop prefab ID. Adding server support requires an administrator or host. Assigning it requires ownership and empty storage.", 70f);
            InputField input = UiFactory.InputField(Row(42f).transform, Vector2.zero, 790f, "Exact prefab ID");
            input.characterLimit = 128;
            input.SetTextWithoutNotify(customId);
            Text message = UiFactory.Label("", Row(58f).transform, Vector2.zero, 790f, 58f);
            UnityEngine.UI.Button add = UiFactory.CleanButton(addingExtraItems ? "Add allowed item" : "Add and use this item", Row(42f).transform, Vector2.zero, 790f, 38f, () =>
            {
                string id = customId;
                // The click handler re-checks ownership, storage state and the id itself, because
                // the button's interactable state may be stale. Failing checks return without a
                // message.
                if (!Owner || !(addingExtraItems
                        ? storage.CompletedObservation && storage.Assignment.Length > 0
                        : storage.ConfirmedEmpty)
                    || !MaterialTrialCatalog.TryValidateItem(id, out _)) { return; }
                // Already-supported items skip the server call and apply their group directly.
                if (MaterialTrialCatalog.Validated.Contains(id)) { ApplyBrowserChoice(MaterialAdmissionPolicy.Group(id)); return; }
                // A false result means the server refused, so no pending request is recorded.
                if (!DynamicStorageMaterialsPlugin.Current.AddMaterialSupport(id))
                {
                    if (status) { status.text = "Server support was not changed. Requires a server administrator or host."; }
                    return;
                }
                // Support can become valid locally during the call, in which case the item is
                // applied at once without waiting.
                if (MaterialTrialCatalog.Validated.Contains(id)) { ApplyBrowserChoice(id); return; }
                pendingMaterial = id;
                pendingExtraItem = addingExtraItems;
                // The 15-second deadline uses unscaled time, so pausing or changing the time scale
                // does not stretch it.
                pendingUntil = Time.unscaledTime + 15f;
                if (status) { status.text = "Waiting for the server to confirm support…"; }
            }, true);
            // customId is updated on every keystroke, and both the click handler and the refresh
            // closure read it instead of input.text.
            input.onValueChanged.AddListener(value => customId = value);
            refreshChoices.Add(() =>
            {
                // The validation text is shown whether or not the id is valid.
                bool valid = MaterialTrialCatalog.TryValidateItem(customId, out string text);
                message.text = text;
                bool supported = MaterialTrialCatalog.Validated.Contains(customId)
                    || DynamicStorageMaterialsPlugin.Current.CanEditMaterialSupport;
                // In extra-item mode an already-supported id must also pass CanAddExtraItem for
                // its group, while an unsupported one depends on the server. In either mode the
                // button stays disabled while a request is pending.
                add.interactable = valid && supported && Owner && storage && (addingExtraItems
                    ? storage.CompletedObservation && storage.Assignment.Length > 0
                        && (!MaterialTrialCatalog.Validated.Contains(customId) || storage.CanAddExtraItem(MaterialAdmissionPolicy.Group(customId)))
                    : storage.ConfirmedEmpty) && pendingMaterial.Length == 0;
                // The hint is appended after the validation text, so both remain visible.
                if (valid && !supported) { message.text += "\nOnly a server administrator or host can enable a new custom item."; }
            });
            Help("The item must exist on the server and clients. Removing support later stops new deposits; saved contents remain withdrawable. Display controls never change the stored item.", 70f);
        }
        private void CheckPendingMaterial()
        {
            // Nothing happens unless a request is outstanding.
            if (pendingMaterial.Length == 0) { return; }
            if (MaterialTrialCatalog.Validated.Contains(pendingMaterial))
            {
                string id = pendingMaterial;
                // pendingMaterial is cleared before the choice is applied, so the rebuild it
                // triggers sees no request pending and re-enables the add button.
                pendingMaterial = "";
                // pendingExtraItem remembers which mode the request came from, so the confirmed
                // item is added as an extra or becomes the assignment accordingly.
                if (pendingExtraItem) { ChooseExtraItem(id); } else { ChooseMaterial(id); }
            }
            else if (Time.unscaledTime > pendingUntil)
            {
                // After the deadline the request is dropped silently apart from the status text. A
                // confirmation that arrives later is no longer acted on.
                pendingMaterial = "";
                if (status) { status.text = "No server confirmation received. Storage lock unchanged."; }
            }
        }
        private void BuildCustomControls()
        {
            Navigate($"‹ Back to {CurrentMaterialName} appearance", () => { customControls = false; Build(false); });
            Heading("Custom item · " + MaterialTrialCatalog.Name(storage.Assignment));
            Help("Display-only controls for this storage. Changes save automatically. Full-pile preview is temporary and does not add items.", 52f);
            GameObject display = Row(42f);
            // Builds an Off button at x -202 and an On button at x 202. Each lambda captures its
            // own loop value, so each button sets its own state.
            foreach (bool choice in new[] { false, true })
            {
                Button button = UiFactory.CleanButton(choice ? "Full pile preview: On" : "Full pile preview: Off",
                    display.transform, new Vector2(choice ? 202f : -202f, 0f), 386f, 38f, () =>
                    {
                        fullPreview = choice;
                        // Full preview only changes the barrel's display and is not written into
                        // barrelDraft.
                        barrel.SetFullPreview(choice);
                    }, true);
                refreshChoices.Add(() => SetChoiceState(button, fullPreview == choice));
            }
            Heading("Size");
            // Each row binds a getter and setter on barrelDraft; the numbers give its range and
            // reset value, such as 0.05 to 5 with 1 for overall scale.
            Float("Overall scale", () => barrelDraft.CustomScale, value => barrelDraft.CustomScale = value, .05f, 5f, 1f, true);
            Float("Length", () => barrelDraft.Length, value => barrelDraft.Length = value, .25f, 3f, 1f, true);
            Float("Width", () => barrelDraft.Width, value => barrelDraft.Width = value, .25f, 3f, 1f, true);
            Float("Thickness", () => barrelDraft.Thickness, value => barrelDraft.Thickness = value, .25f, 3f, 1f, true);
            Heading("Placement");
            Float("Rotation X", () => barrelDraft.CustomRotationX, value => barrelDraft.CustomRotationX = value, -180f, 180f, 0f, true);
            Float("Rotation Y", () => barrelDraft.CustomRotationY, value => barrelDraft.CustomRotationY = value, -180f, 180f, 0f, true);
            Float("Rotation Z", () => barrelDraft.CustomRotationZ, value => barrelDraft.CustomRotationZ = value, -180f, 180f, 0f, true);
            Float("Height", () => barrelDraft.CustomHeight, value => barrelDraft.CustomHeight = value, -2f, 2f, 0f, true);
            Float("Anchor X", () => barrelDraft.AnchorX, value => barrelDraft.AnchorX = value, -1f, 1f, 0f, true);
            Float("Anchor Y", () => barrelDraft.AnchorY, value => barrelDraft.AnchorY = value, -1f, 1f, 0f, true);
            Float("Anchor Z", () => barrelDraft.AnchorZ, value => barrelDraft.AnchorZ = value, -1f, 1f, 0f, true);
            Heading("Variation");
            // Variation ranges start at 0, so a zero value means no per-item variation.
            Float("Rotation variation", () => barrelDraft.RotationVariation, value => barrelDraft.RotationVariation = value, 0f, 180f, 0f, true);
            Float("Height variation", () => barrelDraft.HeightVariation, value => barrelDraft.HeightVariation = value, 0f, .3f, 0f, true);
            Float("Scale variation", () => barrelDraft.ScaleVariation, value => barrelDraft.ScaleVariation = value, 0f, .5f, 0f, true);
        }
        /// <summary>
        /// Mixed groups borrow the icon of the first validated member that has one, and return null
        /// if none does.
        /// </summary>
        private static Sprite MaterialItemIcon(string id)
        {
            if (MaterialAdmissionPolicy.IsMixed(id))
            {
                foreach (string member in MaterialAdmissionPolicy.Members(id))
                {
                    if (!MaterialTrialCatalog.Validated.Contains(member)) { continue; }
                    Sprite memberIcon = MaterialPrefabIcon(member);
                    if (memberIcon) { return memberIcon; }
                }
                return null;
            }
            return MaterialPrefabIcon(id);
        }
        private static Sprite MaterialPrefabIcon(string id)
        {
            // Returns null when ObjectDB is not ready, the prefab is unknown, it has no ItemDrop,
            // or it lists no icons; otherwise the first icon is used.
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
            ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            Sprite[] icons = item && item.m_itemData?.m_shared != null ? item.m_itemData.m_shared.m_icons : null;
            if (icons == null || icons.Length == 0) { return null; }
            return icons[0];
        }
        private static void ItemIcon(Transform parent, Vector2 position, float size, string id)
        {
            Sprite icon = MaterialItemIcon(id);
            // Without a sprite a "?" label is drawn in the same square.
            if (!icon)
            {
                UiFactory.Label("?", parent, position, size, size, 18, TextAnchor.MiddleCenter,
                    GUIManager.Instance.ValheimBeige, true).raycastTarget = false;
                return;
            }
            Image image = UiFactory.Block("MaterialItemIcon", parent, position, size, size, Color.white)
                .GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            // Icons ignore raycasts so clicks pass through to the button underneath.
            image.raycastTarget = false;
        }
        private static void AddMaterialChoiceIcon(Button button, string id)
        {
            Text label = button.GetComponentInChildren<Text>();
            // The label moves right and narrows to make room for the icon. On a 386-wide button
            // the 36 px icon centred at -163 leaves a 12 px margin on the left.
            label.alignment = TextAnchor.MiddleLeft;
            RectTransform labelRect = label.GetComponent<RectTransform>();
            labelRect.anchoredPosition = new Vector2(25f, 0f);
            labelRect.sizeDelta = new Vector2(308f, 42f);
            ItemIcon(button.transform, new Vector2(-163f, 0f), 36f, id);
        }
        private void BuildLockedMaterialCard(string current)
        {
            // The left half shows the current material, and the right half holds the change button
            // and an emptiness indicator.
            GameObject row = Row(180f);
            GameObject card = UiFactory.Block("LockedMaterialCard", row.transform, new Vector2(-202f, 0f), 386f, 180f,
                new Color(.08f, .075f, .085f, .96f));
            UiFactory.OutlineBox("LockBorder", card.transform, Vector2.zero, 386f, 180f,
                new Color(.62f, .47f, .25f, 1f), 2f);
            Color beige = GUIManager.Instance.ValheimBeige;
            ItemIcon(card.transform, new Vector2(-130f, 15f), 76f, current);
            UiFactory.Label("Current display material", card.transform, new Vector2(44f, 70f), 232f, 16f, 12,
                TextAnchor.MiddleLeft, beige).raycastTarget = false;
            UiFactory.Label("Locked to " + MaterialTrialCatalog.Name(current), card.transform, new Vector2(44f, 35f),
                232f, 44f, 18, TextAnchor.MiddleLeft, Color.white, true).raycastTarget = false;
            UiFactory.Label("This storage always displays this material's pile.", card.transform,
                new Vector2(44f, -13f), 232f, 46f, 14, TextAnchor.MiddleLeft, new Color(.9f, .88f, .84f)).raycastTarget = false;
            UiFactory.Label("The display material is always allowed in this storage.", card.transform,
                new Vector2(0f, -64f), 350f, 38f, 13, TextAnchor.MiddleLeft, beige).raycastTarget = false;

            UiFactory.CleanButton("Change material ›", row.transform, new Vector2(202f, 65f), 386f, 38f,
                () => { addingExtraItems = false; browsing = true; category = ""; search = ""; Build(false); }, true);
            UiFactory.Label("Choose the material used for the visible pile.", row.transform, new Vector2(214f, 18f),
                362f, 42f, 14, TextAnchor.MiddleLeft, new Color(.9f, .88f, .84f)).raycastTarget = false;
            GameObject indicatorObject = UiFactory.Block("LockCriterionIcon", row.transform,
                new Vector2(38f, -32f), 22f, 22f, Color.white);
            Image indicator = indicatorObject.GetComponent<Image>();
            indicator.raycastTarget = false;
            indicator.preserveAspect = true;
            Text help = UiFactory.Label("", row.transform, new Vector2(234f, -32f), 316f, 48f, 14,
                TextAnchor.MiddleLeft, new Color(.9f, .88f, .84f));
            help.raycastTarget = false;
            Action refresh = () =>
            {
                bool empty = storage.ConfirmedEmpty;
                indicator.sprite = LockCriterionSprite(empty);
                indicator.color = empty ? new Color(.35f, .85f, .32f) : new Color(.95f, .3f, .26f);
                // Messages are checked in order: empty first, then fully observed but holding
                // items, then blocked saved data, and otherwise still loading.
                help.text = empty ? "Storage is empty. You can change the material."
                    : storage.CompletedObservation ? "Remove all stored items before applying a new material."
                    : storage.SavedDataBlocked ? "Restore the missing item support before changing material."
                    : "Wait for storage to finish loading before changing material.";
            };
            refreshChoices.Add(refresh);
            // Runs once immediately so the indicator is correct before the first refresh pass.
            refresh();
        }
        private void RefreshLockSection()
        {
            // Rebuilds only on the main page with no sub-screen open, once the lock section has
            // been built, and only when the assignment or the extras identity differs from the
            // last build.
            if (!storage || !barrel || selectedPage != 0 || advanced || browsing || customEntry || customControls
                || lockSectionAssignment == null || storage.Assignment == lockSectionAssignment
                    && storage.ExtraItemsIdentity == lockSectionExtras) { return; }
            // Re-reads the draft from the barrel, replacing barrelDraft, before rebuilding.
            barrelDraft = barrel.Read();
            genericRewindPreset = GenericRewindPreset();
            Build(true);
        }
        private static Sprite LockCriterionSprite(bool ready)
        {
            // The results are cached in static fields, so the search or drawing runs once per
            // state unless the cached sprite has been destroyed.
            Sprite cached = ready ? lockYes : lockNo;
            if (cached) { return cached; }
            string spriteName = ready ? "check_yes" : "x_no";
            // Prefers a loaded sprite with the matching name over drawing one.
            cached = Resources.FindObjectsOfTypeAll<Sprite>()
                .FirstOrDefault(sprite => sprite && sprite.name == spriteName);
            if (!cached)
            {
                Texture2D texture = new Texture2D(24, 24, TextureFormat.RGBA32, false);
                Color[] pixels = new Color[24 * 24];
                for (int y = 0; y < 24; y++)
                {
                    for (int x = 0; x < 24; x++)
                    {
                        // Pixels within 1.5 of either segment are opaque. The tick runs from
                        // (4,12) down to (9,7) and up to (20,18), and the cross joins opposite
                        // corners inset by 5.
                        bool stroke = ready
                            ? DistanceToLine(x, y, 4f, 12f, 9f, 7f) < 1.5f || DistanceToLine(x, y, 9f, 7f, 20f, 18f) < 1.5f
                            : DistanceToLine(x, y, 5f, 5f, 19f, 19f) < 1.5f || DistanceToLine(x, y, 5f, 19f, 19f, 5f) < 1.5f;
                        pixels[y * 24 + x] = stroke ? Color.white : Color.clear;
                    }
                }
                texture.SetPixels(pixels);
                texture.Apply();
                cached = Sprite.Create(texture, new Rect(0f, 0f, 24f, 24f), new Vector2(0.5f, 0.5f));
            }
            if (ready) { lockYes = cached; } else { lockNo = cached; }
            return cached;
        }
        private static float DistanceToLine(float x, float y, float ax, float ay, float bx, float by)
        {
            Vector2 a = new Vector2(ax, ay);
            Vector2 p = new Vector2(x, y);
            Vector2 ab = new Vector2(bx - ax, by - ay);
            // Projects the point onto the segment, clamps the fraction to 0 to 1, and measures to
            // that nearest point. For (9,9) against (4,12)-(9,7), the fraction is 40/50 = 0.8, the
            // nearest point is (8,8), and the distance is about 1.41, so that pixel is drawn.
            return Vector2.Distance(p, a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude));
        }
        /// <summary>
        /// True when a policy exists and is not visible, or when there is no policy and the stored
        /// preference is hidden.
        /// </summary>
        private bool storageViewerCollapsed => storageViewerPolicy?.Visible != true && (storageViewerPolicy != null || StorageViewerPreference.Hidden);
        private string LabelStorageStyle => barrel ? barrelDraft.Style : styleDraft;
        /// <summary>
        /// Falls back to the legacy editor's material id, and to an empty string when neither
        /// component is present.
        /// </summary>
        private string LabelMaterialId => storage ? storage.Assignment : legacy ? legacy.EditorMaterialId : "";

        private void BeginStorageLabelSession()
        {
            storageLabelDraft = StorageWorldLabel.Read(target, CurrentMaterialName);
            // A label with no saved data defaults to the side of the storage facing the local
            // player.
            if (!StorageWorldLabel.HasSaved(target)) { storageLabelDraft.Side = PlayerLabelSide(); }
            storageViewerState = new StorageViewerState();
            // The viewer policy starts from the stored hidden preference, and
            // storageViewerCollapsed reads it instead of the preference while the session is open.
            storageViewerPolicy = new StorageViewerPolicy(StorageViewerPreference.Hidden);
            storageLabelEditing = false;
        }

        private void CloseStorageLabelSession()
        {
            // The preview is hidden while the draft still exists, before the draft reference is
            // released.
            HideStorageLabelPreview();
            storageLabelDraft = null;
            storageViewerState = null;
            storageViewerPolicy = null;
            storageLabelEditing = false;
            labelTextInput = null;
        }

        private int PlayerLabelSide()
        {
            // Without a target or a local player, side 0 is used.
            if (!target || !Player.m_localPlayer) { return 0; }
            float rotation = barrel ? barrelDraft.Rotation : legacy ? legacy.EditorRotation : 0f;
            // The player's position goes into the target's local space and then the draft's yaw is
            // undone, so the side is chosen relative to the storage's own orientation.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, rotation, 0f))
                * target.InverseTransformPoint(Player.m_localPlayer.transform.position);
            return StorageLabelPlacement.ClosestSide(local.x, local.z);
        }

        private void BuildStorageLabelEntry()
        {
            // Reads the label lazily when no session has supplied a draft.
            if (storageLabelDraft == null) { storageLabelDraft = StorageWorldLabel.Read(target, CurrentMaterialName); }
            ButtonRow("Storage label", "Floating text, with an optional icon and count.", new[] { "Off", "On" },
                () => storageLabelDraft.Enabled ? "On" : "Off",
                choice => { storageLabelDraft.Enabled = choice == "On"; SaveStorageLabel(); if (!storageLabelDraft.Enabled) { storageLabelEditing = false; } }, true);
            if (storageLabelDraft.Enabled)
            {
                UiFactory.CleanButton("Edit label ›", Row(44f).transform, new Vector2(177.5f, 0f), 465f, 36f,
                    () => { storageLabelEditing = true; Build(false); }, true);
            }
        }
    }
}
