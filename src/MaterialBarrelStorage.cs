/*
 * Decides which items a chest accepts, based on a material assigned to it plus a list of extra
 * allowed items. A static catalogue checks built-in and configured prefab IDs against ObjectDB,
 * keeps the usable ones in Validated, and supplies display names. Each chest component registers
 * its inventory in a shared map so callers can find it from an Inventory. It reads the assignment
 * and extra-item list from the chest's ZDO and leaves admission decisions to
 * MaterialAdmissionPolicy. Load hooks switch the observed and blocked state, and Reconcile
 * recomputes the warning, adopts an assignment and renames the container after loads, edits and
 * every 0.2 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DynamicStorageMaterials;

internal static class MaterialTrialCatalog
{
    /// <summary>
    /// Shares the same array instance as MaterialCatalogIds.All rather than holding a copy.
    /// </summary>
    internal static readonly string[] Requested = MaterialCatalogIds.All;
    /// <summary>
    /// Compared ordinally, so IDs are case-sensitive; only Validate fills it.
    /// </summary>
    internal static readonly HashSet<string> Validated = new(StringComparer.Ordinal);
    /// <summary>
    /// Increments on every Validate call, even when the set ends up unchanged, so readers can
    /// notice a refresh.
    /// </summary>
    internal static int Revision { get; private set; }

    /// <summary>
    /// True for an ID that is non-empty, not a mixed group and not built in, such as one that only
    /// appears in AdditionalMaterialPrefabs.
    /// </summary>
    internal static bool IsCustom(string? id) =>
        !string.IsNullOrEmpty(id) &&
        !MaterialAdmissionPolicy.IsMixed(id) &&
        !Requested.Contains(id, StringComparer.Ordinal);

    /// <summary>
    /// Rejects IDs that are empty, longer than 128 characters, padded with spaces or contain a
    /// comma, since commas separate the configured list.
    /// </summary>
    internal static bool TryValidateItem(string? id, out string reason)
    {
        reason = "Unknown item prefab. Enter the exact, case-sensitive prefab ID.";
        if (string.IsNullOrEmpty(id) || id!.Length > 128 || id != id.Trim() || id.Contains(","))
            return false;
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
        var drop = prefab ? prefab!.GetComponent<ItemDrop>() : null;
        // The prefab name must equal the ID exactly. The item also needs shared data, a positive
        // max stack and a non-null first icon.
        var valid = prefab && prefab!.name == id && drop && drop!.m_itemData?.m_shared != null &&
            drop.m_itemData.m_shared.m_maxStackSize > 0 && drop.m_itemData.m_shared.m_icons is { Length: > 0 } &&
            drop.m_itemData.m_shared.m_icons[0];
        // The default "unknown" reason stays only when no prefab was found at all.
        if (!valid && prefab) reason = "This prefab is not a usable ItemDrop item.";
        if (valid) reason = "Valid item: " + Name(id);
        return valid;
    }

    internal static void Validate()
    {
        Validated.Clear();
        // Merges the built-in IDs with the trimmed configured entries, dropping blanks and
        // duplicates. For example, " Wood, ,Stone" contributes "Wood" and "Stone".
        var ids = Requested.Concat((DynamicStorageMaterialsPlugin.Current?.AdditionalMaterialPrefabs ?? "")
            .Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)).Distinct(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            var valid = TryValidateItem(id, out _);
            if (valid) Validated.Add(id);
            if (MaterialLogging.DebugEnabled) Jotunn.Logger.LogInfo("Materials catalogue ObjectDB: " + id + " " + (valid ? "VALIDATED" : "MISSING/INVALID — admission disabled"));
        }
        Revision++;
    }

    internal static string Name(string group)
    {
        // "Coins" is always shown as "Treasure". Mixed groups are returned unchanged.
        if (group == "Coins") return "Treasure";
        if (MaterialAdmissionPolicy.IsMixed(group)) return group;
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(group) : null;
        var drop = prefab ? prefab!.GetComponent<ItemDrop>() : null;
        var name = drop && drop!.m_itemData.m_shared != null && Localization.instance != null ?
            Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : null;
        // Falls back when there is no item or localization, or when the result is still an
        // unresolved "$" token.
        return string.IsNullOrEmpty(name) || name!.StartsWith("$") ? MaterialItemNames.Fallback(group) : name!;
    }
}

/// <summary>
/// Restricts a chest's inventory to its assigned material and its extra allowed items,
/// both stored on the chest's ZDO. Mismatched or unknown saved content is preserved
/// and blocks further deposits until the chest is emptied.
/// </summary>
public sealed class MaterialBarrelStorage : MonoBehaviour
{
    internal const string PrefabName = "DSM_MaterialBarrel";
    internal const string AssignmentKey = "DSM.Barrel.Assignment";
    private const string ManualKey = "DSM.Barrel.ManualAssignment";

    private Inventory? inventory;
    private ZNetView? view;
    private bool observed;
    /// <summary>
    /// While this is above zero, Allows accepts everything and Reconcile does nothing, so saved
    /// items can load back in.
    /// </summary>
    internal int LoadDepth;
    private float nextCheck;
    internal bool SavedDataBlocked { get; private set; }
    internal string Warning { get; private set; } = "Waiting for inventory load.";
    /// <summary>
    /// Shared by all chests and keyed by Inventory instance, so lookups compare references.
    /// </summary>
    private static readonly Dictionary<Inventory, MaterialBarrelStorage> Registry = new();
    internal Inventory? Inventory => inventory;
    /// <summary>
    /// True only after Loaded has run, outside any nested load, and when saved data is not blocked.
    /// </summary>
    internal bool CompletedObservation => observed && LoadDepth == 0 && !SavedDataBlocked;
    internal bool IsOwner => view && view!.IsValid() && view!.IsOwner() && view.GetZDO() != null;

    /// <summary>
    /// Requires a finished, unblocked load, so an inventory that has not been observed never counts
    /// as empty.
    /// </summary>
    internal bool ConfirmedEmpty => observed && LoadDepth == 0 && !SavedDataBlocked && inventory != null && inventory!.GetAllItems().Count == 0;

    /// <summary>
    /// Returns an empty group when the view or ZDO is unavailable.
    /// </summary>
    internal string Assignment => MaterialAdmissionPolicy.Group(view && view!.IsValid() && view.GetZDO() != null ? view.GetZDO().GetString(AssignmentKey, "") : "");

    internal string ExtraItemsIdentity => view && view!.IsValid() && view.GetZDO() != null ?
        view.GetZDO().GetString("DSM.Storage.ExtraAllowedItems", "") : "";

    /// <summary>
    /// Returns false when the stored list cannot be parsed; every caller then refuses the action or
    /// blocks deposits.
    /// </summary>
    internal bool ReadExtraItems(out string[] groups) => MaterialExtraItems.TryRead(ExtraItemsIdentity, out groups);

    internal string[] ExtraItems => ReadExtraItems(out var groups) ? groups : Array.Empty<string>();

    internal bool CanAddExtraItem(string group)
    {
        group = MaterialAdmissionPolicy.Group(group);
        return IsOwner && CompletedObservation && inventory != null && ReadExtraItems(out var current) &&
            MaterialExtraItems.CanAdd(group, Assignment, current, MaterialTrialCatalog.Validated);
    }

    internal bool AddExtraItem(string group)
    {
        group = MaterialAdmissionPolicy.Group(group);
        if (!CanAddExtraItem(group)) return false;
        // Rewrites the whole list with the new group appended, then reconciles to refresh the
        // warning and the name.
        view!.GetZDO().Set("DSM.Storage.ExtraAllowedItems", MaterialExtraItems.Write(ExtraItems.Concat(new[] { group })));
        Reconcile();
        return true;
    }

    /// <summary>
    /// Each stack counts at least 1, so stacks of 0 and 5 give 6.
    /// </summary>
    internal long ExtraItemCount(string group) =>
        inventory == null ? 0 : inventory.GetAllItems().Where(item => MaterialExtraItems.Matches(group, ExactId(item))).Sum(item => (long)Math.Max(1, item.m_stack));

    /// <summary>
    /// Removal also requires that every item has a prefab ID. Any item without a drop prefab blocks
    /// removal.
    /// </summary>
    internal bool CanRemoveExtraItem(string group) =>
        IsOwner && CompletedObservation && inventory != null && ReadExtraItems(out var current) &&
        current.Contains(group, StringComparer.Ordinal) &&
        inventory!.GetAllItems().All(item => !string.IsNullOrEmpty(ExactId(item)) && !MaterialExtraItems.Matches(group, ExactId(item)));

    internal bool RemoveExtraItem(string group)
    {
        if (!CanRemoveExtraItem(group)) return false;
        view!.GetZDO().Set("DSM.Storage.ExtraAllowedItems", MaterialExtraItems.Write(ExtraItems.Where(id => id != group)));
        Reconcile();
        return true;
    }

    /// <summary>
    /// The check on barrel uses Unity's destroyed-object test, so a destroyed component yields
    /// null.
    /// </summary>
    internal static MaterialBarrelStorage? For(Inventory? target) => target != null && Registry.TryGetValue(target, out var barrel) && barrel ? barrel : null;
    internal static bool Owns(ItemDrop.ItemData? item) => item != null && Registry.Any(pair => pair.Value && pair.Key.GetAllItems().Any(i => i == item));
    internal static string ExactId(ItemDrop.ItemData? item) => item?.m_dropPrefab ? item.m_dropPrefab!.name : "";

    /// <summary>
    /// If the container now returns a different inventory, the old key is removed and observed is
    /// reset, so the new inventory must load before it is reconciled.
    /// </summary>
    internal void Register()
    {
        view = GetComponent<ZNetView>();
        var container = GetComponent<Container>();
        var current = container ? container!.GetInventory() : null;
        if (inventory != current)
        {
            if (inventory != null) Registry.Remove(inventory);
            inventory = current;
            observed = false;
        }
        if (inventory != null) Registry[inventory] = this;
    }

    private void Start() => Register();
    private void OnDestroy() { if (inventory != null) Registry.Remove(inventory!); }

    private void Update()
    {
        // Uses unscaled time, so the check keeps running while game time is paused or scaled.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 0.2f;
        Register();
        if (observed && LoadDepth == 0) Reconcile();
    }

    internal IEnumerable<string> Contents() => inventory == null ? Enumerable.Empty<string>() : inventory.GetAllItems().Select(ExactId);
    internal bool Allows(ItemDrop.ItemData? item) => Allows(ExactId(item));

    internal bool Allows(string? id)
    {
        if (LoadDepth > 0) return true;
        var protection = GetComponent<MaterialInventoryProtection>();
        // Either a saved-data block or a blocked protection component refuses every deposit.
        if (SavedDataBlocked || (protection && protection!.Blocked)) return false;
        return ReadExtraItems(out var extra) &&
               MaterialAdmissionPolicy.Allows(id, MaterialTrialCatalog.Validated, observed, Assignment, Contents(), extra);
    }

    /// <summary>
    /// Clears any earlier saved-data block. Capacity is notified only when no load is still in
    /// progress.
    /// </summary>
    internal void Loaded()
    {
        Register();
        observed = true;
        SavedDataBlocked = false;
        Reconcile();
        var capacity = GetComponent<ForgeStorageCapacity>();
        if (capacity && LoadDepth == 0)
        {
            capacity.NotifyContainerInteraction();
        }
    }
    internal void BeginInventoryLoad() { observed = false; Warning = "Waiting for inventory load."; }
    /// <summary>
    /// Keeps SavedDataBlocked set until a later Loaded call clears it.
    /// </summary>
    internal void BlockSavedData(string reason) { observed = false; SavedDataBlocked = true; Warning = reason; }
    internal void FailedInventoryLoad() => BlockSavedData("Inventory load failed. Saved data is protected; preserve this save and inspect the log.");

    internal void Reconcile()
    {
        // Skips the update until a load is observed, and while a load is in progress.
        if (!observed || LoadDepth > 0 || inventory == null) return;
        var assignment = Assignment;
        var content = MaterialAdmissionPolicy.ContentsGroup(Contents(), out var mixed, assignment);
        if (!ReadExtraItems(out var extra))
        {
            Warning = "Extra allowed item list could not be read. Deposits blocked; saved contents remain protected.";
            return;
        }
        // When the contents fit the assignment plus the extras, the content is treated as the
        // assignment, so extra items do not count as a mismatch.
        if (MaterialExtraItems.ContentsMatch(assignment, extra, Contents()))
        {
            content = Contents().Any() ? assignment : "";
            mixed = false;
        }
        // The checks run in order: empty, mismatch, then uncatalogued items, and only the first
        // match sets the warning. For example, a chest assigned one group that holds another group
        // is reported as a mismatch.
        if (content.Length == 0 && !mixed) Warning = "";
        else if (mixed || (assignment.Length > 0 && assignment != content)) Warning = "Assignment/content mismatch. Deposits blocked; withdraw contents to recover. Items are preserved.";
        else if (Contents().Any(id => !MaterialTrialCatalog.Validated.Contains(id))) Warning = "Recovered item is outside the supported material catalogue. Deposits blocked; contents remain withdrawable.";
        else
        {
            // Only unassigned chests take an assignment from their supported contents.
            if (IsOwner && assignment.Length == 0)
            {
                // Marks the assignment as automatic; ChooseEmptyAssignment is the only place that
                // sets the manual flag.
                view!.GetZDO().Set(AssignmentKey, content);
                view!.GetZDO().Set(ManualKey, false);
            }
            Warning = "";
        }
        var native = GetComponent<Container>();
        var selected = Assignment;
        // Treasure is an explicit deferred exception.
        if (selected == "Coins") Warning = "Treasure is deferred. Withdraw stored items; choose another material once empty.";
        if (native)
        {
            var appearance = GetComponent<MaterialBarrelAppearance>();
            // The style comes from the appearance component, or "Barrel" without one, so an
            // unassigned chest is named "Material Barrel".
            var style = appearance ? appearance!.Read().Style : "Barrel";
            native!.m_name = (selected.Length == 0 ? "Material" : MaterialTrialCatalog.Name(selected)) + " " + style;
        }
    }

    internal bool ChooseEmptyAssignment(string group)
    {
        // Only the owner may assign, and only to a chest whose emptiness has been confirmed.
        if (!IsOwner || !ConfirmedEmpty) return false;
        group = MaterialAdmissionPolicy.Group(group);
        // Reject any group outside the supported display scope.
        if (group.Length > 0 &&
            (!MaterialDisplayScope.Selectable(group) || !MaterialExtraItems.Supported(group, MaterialTrialCatalog.Validated))) return false;
        // An empty group clears the assignment.
        view!.GetZDO().Set(AssignmentKey, group);
        // The manual flag is set only when a real group is chosen; clearing the assignment records
        // it as not manual.
        view!.GetZDO().Set(ManualKey, group.Length > 0);
        Reconcile();
        return true;
    }
}
