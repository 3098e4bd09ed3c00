/*
 * Limits a container's inventory to one item prefab and enforces that limit by intercepting
 * Inventory's can-add, add and move methods with Harmony prefixes. A ForgeItemRestriction on a
 * Container registers that container's inventory and its allowed prefab name in
 * ForgeRestrictionRegistry when it starts or is enabled. It removes the registration when disabled
 * or destroyed. The prefixes that ForgeInventoryRestrictionPatches.Install attaches ask the
 * registry's Allows overloads for a decision. Those overloads also consult
 * MaterialInventoryProtection for the inventory, which can lift or force a block. Setup must
 * supply a prefab name first, or Register does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Needs a Container on the same GameObject; without one, registration silently does nothing.
    /// </summary>
    public sealed class ForgeItemRestriction : MonoBehaviour
    {
        /// <summary>
        /// Serialized so the allowed prefab name survives Unity copying or instantiating the
        /// component after Setup.
        /// </summary>
        [SerializeField] private string allowedPrefabName;
        /// <summary>
        /// The inventory currently registered under this component, tracked so the same one can be
        /// removed later even if the container swaps inventories.
        /// </summary>
        private Inventory inventory;

        /// <summary>
        /// Only stores the name. It does not register; registration waits for Start, OnEnable or a
        /// direct Register call.
        /// </summary>
        internal void Setup(string prefabName)
        {
            allowedPrefabName = prefabName;
        }

        /// <summary>
        /// Start and OnEnable both register. Repeating Register is harmless because the registry
        /// overwrites the entry for the same inventory.
        /// </summary>
        private void Start()
        {
            Register();
        }

        private void OnEnable()
        {
            Register();
        }

        private void OnDisable()
        {
            Unregister();
        }

        private void OnDestroy()
        {
            Unregister();
        }

        /// <summary>
        /// If the container now reports a different inventory than last time, the old registration
        /// is dropped first, so one component never holds two entries.
        /// </summary>
        internal void Register()
        {
            if (string.IsNullOrEmpty(allowedPrefabName))
            {
                return;
            }

            var container = GetComponent<Container>();
            if (!container)
            {
                return;
            }

            var currentInventory = container.GetInventory();
            if (currentInventory == null)
            {
                return;
            }

            // Reference comparison, so an inventory equal in content but a different object still
            // counts as changed.
            if (inventory != null && inventory != currentInventory)
            {
                ForgeRestrictionRegistry.Unregister(inventory, this);
            }

            inventory = currentInventory;
            ForgeRestrictionRegistry.Register(inventory, this, allowedPrefabName);
        }

        /// <summary>
        /// Clearing inventory after removal makes a second call, such as OnDisable followed by
        /// OnDestroy, a no-op.
        /// </summary>
        private void Unregister()
        {
            if (inventory != null)
            {
                ForgeRestrictionRegistry.Unregister(inventory, this);
                inventory = null;
            }
        }
    }

    /// <summary>
    /// Maps each inventory to at most one restriction. A later Register for the same inventory
    /// replaces the earlier one, whatever its owner.
    /// </summary>
    internal static class ForgeRestrictionRegistry
    {
        private sealed class Restriction
        {
            internal ForgeItemRestriction Owner;
            internal string PrefabName;
            internal string SharedName;
        }

        /// <summary>
        /// Keyed by inventory reference. Entries whose owner was destroyed without unregistering
        /// stay here, but Contains and Owns skip them because of Unity's destroyed-object check.
        /// </summary>
        private static readonly Dictionary<Inventory, Restriction> restrictions =
            new Dictionary<Inventory, Restriction>();

        internal static void Register(
            Inventory inventory,
            ForgeItemRestriction owner,
            string prefabName)
        {
            // Rejects a destroyed owner through Unity's bool conversion as well as null.
            if (inventory == null || !owner || string.IsNullOrEmpty(prefabName))
            {
                return;
            }

            // SharedName stays null when Jotunn has no prefab by that name or the prefab has no
            // ItemDrop; registration still goes ahead.
            string sharedName = null;
            var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefabName);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
            {
                sharedName = drop.m_itemData.m_shared.m_name;
            }

            restrictions[inventory] = new Restriction
            {
                Owner = owner,
                PrefabName = prefabName,
                SharedName = sharedName
            };
        }

        /// <summary>
        /// Removes the entry only when this owner still holds it, so a component that re-registered
        /// the same inventory is not unhooked by an older one.
        /// </summary>
        internal static void Unregister(Inventory inventory, ForgeItemRestriction owner)
        {
            if (inventory == null)
            {
                return;
            }

            if (restrictions.TryGetValue(inventory, out Restriction restriction) &&
                restriction.Owner == owner)
            {
                restrictions.Remove(inventory);
            }
        }

        /// <summary>
        /// False for an entry whose owner was destroyed, even though the entry itself is still
        /// stored.
        /// </summary>
        internal static bool Contains(Inventory inventory)
        {
            return inventory != null &&
                restrictions.TryGetValue(inventory, out Restriction restriction) &&
                restriction.Owner;
        }

        /// <summary>
        /// Scans every inventory with a live owner for this exact item instance, so the cost grows
        /// with the total item count across all restricted inventories.
        /// </summary>
        internal static bool Owns(ItemDrop.ItemData item)
        {
            return item != null && restrictions.Any(pair =>
                pair.Value.Owner && pair.Key.GetAllItems().Any(i => i == item));
        }

        /// <summary>
        /// Defaults to allowing: null arguments and inventories with no restriction pass. A
        /// protection with LoadDepth above 0 allows everything, and that check runs before Blocked.
        /// Blocked then refuses everything. Otherwise only an item whose drop prefab name matches
        /// exactly (ordinal, case-sensitive) passes; an item with no drop prefab is refused.
        /// </summary>
        internal static bool Allows(
            Inventory inventory,
            ItemDrop.ItemData item)
        {
            if (inventory == null || item == null)
            {
                return true;
            }

            if (!restrictions.TryGetValue(inventory, out Restriction restriction))
            {
                return true;
            }

            var protection = MaterialInventoryProtection.For(inventory);
            if (protection && protection.LoadDepth > 0)
            {
                return true;
            }

            if (protection && protection.Blocked)
            {
                return false;
            }

            return item.m_dropPrefab &&
                string.Equals(item.m_dropPrefab.name, restriction.PrefabName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same decision order as the ItemData overload, but it compares the prefab's own name.
        /// </summary>
        internal static bool Allows(
            Inventory inventory,
            GameObject prefab)
        {
            if (inventory == null || !prefab)
            {
                return true;
            }

            if (!restrictions.TryGetValue(inventory, out Restriction restriction))
            {
                return true;
            }

            var protection = MaterialInventoryProtection.For(inventory);
            if (protection && protection.LoadDepth > 0)
            {
                return true;
            }

            if (protection && protection.Blocked)
            {
                return false;
            }

            return string.Equals(
                prefab.name,
                restriction.PrefabName,
                StringComparison.Ordinal);
        }
    }

    internal static class ForgeInventoryRestrictionPatches
    {
        /// <summary>
        /// Attempts all six hooks even after one fails, because &amp;= keeps evaluating. Returns
        /// false if harmony is null or if any hook failed.
        /// </summary>
        internal static bool Install(Harmony harmony)
        {
            var installed = true;

            if (harmony == null)
            {
                return false;
            }

            installed &= PatchPrefix(
                harmony,
                "CanAddItem(ItemData,int)",
                AccessTools.Method(
                    typeof(Inventory),
                    nameof(Inventory.CanAddItem),
                    new[] { typeof(ItemDrop.ItemData), typeof(int) }),
                nameof(CanAddItemData));

            installed &= PatchPrefix(
                harmony,
                "CanAddItem(GameObject,int)",
                AccessTools.Method(
                    typeof(Inventory),
                    nameof(Inventory.CanAddItem),
                    new[] { typeof(GameObject), typeof(int) }),
                nameof(CanAddPrefab));

            installed &= PatchPrefix(
                harmony,
                "AddItem(ItemData)",
                AccessTools.Method(
                    typeof(Inventory),
                    nameof(Inventory.AddItem),
                    new[] { typeof(ItemDrop.ItemData) }),
                nameof(AddItemData));

            installed &= PatchPrefix(
                harmony,
                "AddItem(ItemData,int,int,int,bool)",
                AccessTools.Method(
                    typeof(Inventory),
                    nameof(Inventory.AddItem),
                    new[]
                    {
                        typeof(ItemDrop.ItemData),
                        typeof(int),
                        typeof(int),
                        typeof(int),
                        typeof(bool)
                    }),
                nameof(AddItemAt));

            installed &= PatchPrefix(
                harmony,
                "MoveItemToThis(Inventory,ItemData)",
                AccessTools.Method(
                    typeof(Inventory),
                    nameof(Inventory.MoveItemToThis),
                    new[] { typeof(Inventory), typeof(ItemDrop.ItemData) }),
                nameof(MoveItemToThisSimple));

            installed &= PatchPrefix(
                harmony,
                "MoveItemToThis(Inventory,ItemData,int,int,int)",
                AccessTools.Method(
                    typeof(Inventory),
                    nameof(Inventory.MoveItemToThis),
                    new[]
                    {
                        typeof(Inventory),
                        typeof(ItemDrop.ItemData),
                        typeof(int),
                        typeof(int),
                        typeof(int)
                    }),
                nameof(MoveItemToThisAt));

            return installed;
        }

        /// <summary>
        /// Logs and returns false when the target overload is missing, the prefix name does not
        /// resolve on this class, or Harmony throws while patching. No exception escapes.
        /// </summary>
        private static bool PatchPrefix(
            Harmony harmony,
            string description,
            MethodBase target,
            string prefixName)
        {
            if (target == null)
            {
                Logger.LogError(
                    $"Materials item restriction hook missing Inventory.{description}. Resource filtering may be incomplete.");
                return false;
            }

            var prefix = AccessTools.Method(
                typeof(ForgeInventoryRestrictionPatches),
                prefixName);
            if (prefix == null)
            {
                Logger.LogError(
                    $"Materials item restriction prefix missing: {prefixName}");
                return false;
            }

            try
            {
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    $"Materials item restriction hook failed for Inventory.{description}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Returning false skips Inventory's own method and returns the forced __result of false;
        /// returning true lets the original run untouched.
        /// </summary>
        private static bool CanAddItemData(
            Inventory __instance,
            ItemDrop.ItemData item,
            ref bool __result)
        {
            if (ForgeRestrictionRegistry.Allows(__instance, item))
            {
                return true;
            }

            __result = false;
            return false;
        }

        private static bool CanAddPrefab(
            Inventory __instance,
            GameObject prefab,
            ref bool __result)
        {
            if (ForgeRestrictionRegistry.Allows(__instance, prefab))
            {
                return true;
            }

            __result = false;
            return false;
        }

        private static bool AddItemData(
            Inventory __instance,
            ItemDrop.ItemData item,
            ref bool __result)
        {
            if (ForgeRestrictionRegistry.Allows(__instance, item))
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// Harmony binds prefix parameters by name, so the position and flag arguments of this
        /// AddItem overload are left out.
        /// </summary>
        private static bool AddItemAt(
            Inventory __instance,
            ItemDrop.ItemData item,
            ref bool __result)
        {
            if (ForgeRestrictionRegistry.Allows(__instance, item))
            {
                return true;
            }

            __result = false;
            return false;
        }

        /// <summary>
        /// A move within the same inventory is always let through, so rearranging an already
        /// restricted inventory still works.
        /// </summary>
        private static bool MoveItemToThisSimple(
            Inventory __instance,
            Inventory fromInventory,
            ItemDrop.ItemData item)
        {
            if (fromInventory == __instance ||
                ForgeRestrictionRegistry.Allows(__instance, item))
            {
                return true;
            }

            // On refusal the original move is skipped, and the source inventory and item go to
            // MaterialBarrelPatches.RecoverDetached with no third argument.
            RejectMoveAndRestore(fromInventory, item);
            return false;
        }

        private static bool MoveItemToThisAt(
            Inventory __instance,
            Inventory fromInventory,
            ItemDrop.ItemData item)
        {
            if (fromInventory == __instance ||
                ForgeRestrictionRegistry.Allows(__instance, item))
            {
                return true;
            }

            RejectMoveAndRestore(fromInventory, item);
            return false;
        }

        private static void RejectMoveAndRestore(
            Inventory fromInventory,
            ItemDrop.ItemData item)
        {
            MaterialBarrelPatches.RecoverDetached(fromInventory, item, null);
        }

        /// <summary>
        /// Matches by reference, not by item type or stack. Returns false for a null inventory, a
        /// null item or a null item list.
        /// </summary>
        private static bool ContainsReference(
            Inventory inventory,
            ItemDrop.ItemData item)
        {
            if (inventory == null || item == null)
            {
                return false;
            }
            var items = inventory.GetAllItems();
            if (items == null)
            {
                return false;
            }
            foreach (var candidate in items)
            {
                if (candidate == item)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Falls back from the drop prefab name to the shared display name, then to a fixed
        /// placeholder.
        /// </summary>
        private static string GetItemName(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return "<null>";
            }
            if (item.m_dropPrefab)
            {
                return item.m_dropPrefab.name;
            }
            return item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name)
                ? item.m_shared.m_name
                : "<unknown>";
        }
    }
}
