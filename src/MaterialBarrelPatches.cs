/*
 * Installs Harmony hooks that control what may enter barrel-bound and forge-restricted
 * inventories, protect saved container contents during load, save and destruction, and recover
 * items left stranded by a refused transfer. Install patches Inventory's admission methods and
 * InventoryGrid drag-and-drop so that Allowed and Drop can veto a move. A required hook that
 * cannot be found throws, which leaves ProtectionAvailable false. Container.Load and each
 * Inventory.Load overload share a LoadState between prefix and finalizer, so the LoadDepth
 * counters, which make Allowed admit everything, are decremented whenever they were incremented.
 * Items refused mid-move are queued in Pending, and RetryRecovery retries them until each is
 * restored to its source or dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DynamicStorageMaterials;

internal static class MaterialBarrelPatches
{
    /// <summary>
    /// Set true only after every required hook is patched. Set false whenever Install catches an
    /// exception.
    /// </summary>
    internal static bool ProtectionAvailable { get; private set; }

    /// <summary>
    /// Errors are caught and logged instead of propagated, so callers only see the returned
    /// ProtectionAvailable flag.
    /// </summary>
    internal static bool Install(Harmony harmony)
    {
        try
        {
            // Drop reads the grid's inventory through this reflected field, so its absence stops
            // installation before any patch is applied.
            if (GridInventory == null)
                throw new MissingFieldException(nameof(InventoryGrid) + ".m_inventory");
            if (!MaterialSavedItemGuard.LoaderAvailable)
                throw new MissingMemberException("Materials lossless loader hooks unavailable");
            Patch(harmony, AccessTools.Method(typeof(InventoryGrid), "DropItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(Vector2i) }), "Drop");
            int additions = 0, checks = 0, moves = 0;
            // The counters record how many overloads of each admission method were actually
            // patched, for the coverage check below.
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Inventory))
                .Where(m => m.Name is "AddItem" or "CanAddItem" or "MoveItemToThis"))
            {
                // Only overloads that take an item, a prefab or a name string are patched, because
                // Allowed derives its decision from arguments of exactly those types.
                if (!method.GetParameters().Any(x => x.ParameterType == typeof(ItemDrop.ItemData)
                    || x.ParameterType == typeof(GameObject) || x.ParameterType == typeof(string)))
                    continue;
                // Bool-returning overloads need the prefix that can force __result to false when
                // it skips the original.
                string before = method.ReturnType == typeof(bool)
                    ? nameof(AdmissionBool) : nameof(AdmissionVoid);
                // CanAddItem only queries, so it gets no postfix. AddItem and MoveItemToThis get
                // MutationFinished so the barrel reconciles after its contents change.
                Patch(harmony, method, before, method.Name == "CanAddItem"
                    ? null : nameof(MutationFinished));
                if (method.Name == "AddItem") additions++;
                if (method.Name == "CanAddItem") checks++;
                if (method.Name == "MoveItemToThis") moves++;
            }
            // At least two overloads of each name must be patched. For example, two AddItem, two
            // CanAddItem but one MoveItemToThis still fails the whole install.
            if (additions < 2 || checks < 2 || moves < 2)
                throw new MissingMethodException("Materials admission overload coverage incomplete");
            Patch(harmony, AccessTools.Method(typeof(Container), "Awake"), null, nameof(AwakeFinished));
            // LoadFinally is a finalizer, so the load counters are restored even when Load throws.
            Patch(harmony, AccessTools.Method(typeof(Container), "Load"),
                nameof(LoadBegin), null, nameof(LoadFinally));
            MethodInfo save = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
            MethodInfo[] destroys = AccessTools.GetDeclaredMethods(typeof(WearNTear))
                .Where(m => m.Name == "Destroy" && m.ReturnType == typeof(void)).ToArray();
            if (save == null || destroys.Length == 0)
                throw new MissingMethodException("Saved custom-item protection hooks unavailable");
            harmony.Patch(save,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(MaterialSavedItemGuard),
                    nameof(MaterialSavedItemGuard.CanSave))));
            // Every void Destroy declared on WearNTear gets the same guard prefix.
            foreach (MethodInfo destroy in destroys)
                harmony.Patch(destroy,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MaterialSavedItemGuard),
                        nameof(MaterialSavedItemGuard.CanDestroy))));
            // Remove(bool) is optional. When it is absent nothing is patched and installation
            // continues.
            MethodInfo removePile = AccessTools.Method(typeof(WearNTear), "Remove", new[] { typeof(bool) });
            if (removePile != null)
                harmony.Patch(removePile,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(MaterialSavedItemGuard),
                        nameof(MaterialSavedItemGuard.CanDestroy))));
            // Only overloads whose first parameter is a ZPackage are hooked, because
            // InventoryLoadBegin reads that package as __0.
            MethodInfo[] loadOverloads = AccessTools.GetDeclaredMethods(typeof(Inventory))
                .Where(m => m.Name == "Load" && m.GetParameters().Length > 0
                    && m.GetParameters()[0].ParameterType == typeof(ZPackage)).ToArray();
            if (loadOverloads.Length == 0)
                throw new MissingMethodException("Inventory.Load unavailable");
            // These overloads share the container-level LoadState type but use their own prefix
            // and finalizer.
            foreach (MethodInfo overload in loadOverloads)
                Patch(harmony, overload, nameof(InventoryLoadBegin), null, nameof(InventoryLoadFinally));
            // UpdateDisplayName runs before the original hover text is built, so the text uses the
            // refreshed m_name. Hover then appends to the finished string.
            Patch(harmony, AccessTools.Method(typeof(Container), "GetHoverText"),
                nameof(UpdateDisplayName), nameof(Hover));
            MethodInfo hoverName = AccessTools.Method(typeof(Container), "GetHoverName");
            if (hoverName != null)
                Patch(harmony, hoverName, nameof(UpdateDisplayName));
            MethodInfo[] containerInteracts = AccessTools.GetDeclaredMethods(typeof(Container))
                .Where(m => m.Name == "Interact").ToArray();
            // The Interact prefix writes a ref bool __result, so every overload must return bool
            // or the install is abandoned.
            if (containerInteracts.Length == 0 || containerInteracts.Any(m => m.ReturnType != typeof(bool)))
                throw new MissingMethodException("Container.Interact signature");
            foreach (MethodInfo method in containerInteracts)
                Patch(harmony, method, nameof(Interact));
            ProtectionAvailable = true;
            if (MaterialLogging.DebugEnabled)
                Jotunn.Logger.LogInfo($"Materials barrel guards installed: Add={additions}, CanAdd={checks}, Move={moves}; early dual-inventory swap guard active.");
        }
        catch (Exception error)
        {
            Jotunn.Logger.LogError("Generic Materials barrel disabled: " + error);
            ProtectionAvailable = false;
        }
        return ProtectionAvailable;
    }

    /// <summary>
    /// A null name means no patch of that kind. Names are resolved against this class, so the hook
    /// methods must live here.
    /// </summary>
    private static void Patch(Harmony h, MethodInfo m, string pre, string post = null, string final = null)
    {
        if (m == null) throw new MissingMethodException("Materials required hook missing");
        Func<string, HarmonyMethod> method = static name => name == null ? null
            : new HarmonyMethod(AccessTools.Method(typeof(MaterialBarrelPatches), name));
        h.Patch(m, prefix: method(pre), postfix: method(post), finalizer: method(final));
    }

    /// <summary>
    /// Decision order: loading bypasses every rule, a blocked target refuses, then item-based
    /// checks run, then prefab-based and name-based checks.
    /// </summary>
    private static bool Allowed(Inventory target, object[] args, MethodBase method)
    {
        MaterialBarrelStorage barrel = MaterialBarrelStorage.For(target);
        ItemDrop.ItemData item = args.OfType<ItemDrop.ItemData>().FirstOrDefault();
        MaterialInventoryProtection protection = MaterialInventoryProtection.For(target);
        // While either component is mid-load, admission is unconditional, so saved items re-enter
        // without being judged by current rules.
        if ((barrel && barrel.LoadDepth > 0) || (protection && protection.LoadDepth > 0))
            return true;
        // Never let item admission repair/mutate a target that failed integrity verification.
        if (protection && protection.Blocked)
            return false;
        if (item != null)
        {
            // Forge restrictions are checked even when the target has no barrel.
            if ((barrel && !barrel.Allows(item)) || !ForgeRestrictionRegistry.Allows(target, item)) return false;
            // When the method has parameters named x and y, only the item in that cell is
            // compared. For example, a move to cell (3,1) checks GetItemAt(3,1) alone. Otherwise
            // the whole inventory is compared.
            int ix = Array.FindIndex(method.GetParameters(), p => p.Name == "x");
            int iy = Array.FindIndex(method.GetParameters(), p => p.Name == "y");
            IEnumerable<ItemDrop.ItemData> destination = ix >= 0 && iy >= 0
                ? new[] { target.GetItemAt((int)args[ix], (int)args[iy]) }
                : target.GetAllItems();
            // A promotion is a destination item with the same shared name but a different ExactId,
            // meaning the incoming item would stack onto an item whose ExactId differs.
            bool promotion = item.m_shared != null && destination.Any(i =>
                i != null && i.m_shared != null && i.m_shared.m_name == item.m_shared.m_name
                && MaterialBarrelStorage.ExactId(i) != MaterialBarrelStorage.ExactId(item));
            if (promotion)
            {
                Inventory source = args.OfType<Inventory>().FirstOrDefault();
                // A promotion is refused when either side is a barrel or forge-restricted, or when
                // the item is owned by either system. Otherwise it is allowed.
                if (barrel || MaterialBarrelStorage.For(source) || MaterialBarrelStorage.Owns(item)
                    || ForgeRestrictionRegistry.Contains(target) || ForgeRestrictionRegistry.Contains(source)
                    || ForgeRestrictionRegistry.Owns(item))
                    return false;
            }
            return true;
        }
        // Without a barrel, a prefab argument is checked directly against forge rules.
        if (!barrel)
        {
            GameObject prefab = args.OfType<GameObject>().FirstOrDefault();
            if (prefab) return ForgeRestrictionRegistry.Allows(target, prefab);
            string itemName = args.OfType<string>().FirstOrDefault();
            // A name-only add to an inventory with no forge restriction is always allowed.
            if (!ForgeRestrictionRegistry.Contains(target)) return true;
            // An unresolvable name, or a missing ObjectDB, leaves resolved null, so the add is
            // refused for forge-restricted targets.
            GameObject resolved = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemName ?? "") : null;
            return resolved && ForgeRestrictionRegistry.Allows(target, resolved);
        }
        // For a barrel with no item argument, the prefab's object name takes priority over a
        // string argument.
        GameObject prefabArg = args.OfType<GameObject>().FirstOrDefault();
        string name = prefabArg ? prefabArg.name : args.OfType<string>().FirstOrDefault();
        return barrel.Allows(name);
    }

    /// <summary>
    /// Returning false skips the original method. __result is forced to false so callers see a
    /// refused add.
    /// </summary>
    private static bool AdmissionBool(Inventory __instance, object[] __args, MethodBase __originalMethod, ref bool __result)
    {
        if (Allowed(__instance, __args, __originalMethod))
            return true;
        RescueDetached(__instance, __args, __originalMethod);
        __result = false;
        return false;
    }

    /// <summary>
    /// Same decision as AdmissionBool, for overloads without a return value.
    /// </summary>
    private static bool AdmissionVoid(
        Inventory __instance, object[] __args, MethodBase __originalMethod)
    {
        if (Allowed(__instance, __args, __originalMethod))
            return true;
        RescueDetached(__instance, __args, __originalMethod);
        return false;
    }

    /// <summary>
    /// Only MoveItemToThis can leave an item detached from its source, so every other refused
    /// method returns without recovery.
    /// </summary>
    private static void RescueDetached(
        Inventory target, object[] args, MethodBase method)
    {
        if (method.Name != "MoveItemToThis")
            return;
        Inventory source = args.OfType<Inventory>().FirstOrDefault();
        ItemDrop.ItemData item = args.OfType<ItemDrop.ItemData>().FirstOrDefault();
        RecoverDetached(source, item, target);
    }

    /// <summary>
    /// Nothing is done when the stack is empty, the item still sits in its source, or it is already
    /// pending. The last check keeps duplicate Recovery entries out of Pending.
    /// </summary>
    internal static void RecoverDetached(
        Inventory source, ItemDrop.ItemData item, Inventory target = null)
    {
        if (source == null || item == null || item.m_stack <= 0
                || source.GetAllItems().Any(i => i == item))
            return;
        if (Pending.Any(r => r.Item == item))
            return;
        Player player = Player.m_localPlayer;
        MaterialInventoryProtection protection = MaterialInventoryProtection.For(target)
                ?? MaterialInventoryProtection.For(source);
        // Drop position is one unit ahead of and above the local player. Without a player it is
        // above the protected container, and without either it is the world origin.
        Vector3 dropPosition = player
            ? player.transform.position + player.transform.forward + Vector3.up
            : protection ? protection.transform.position + Vector3.up : Vector3.zero;
        Recovery recovery = new() { Source = source, Item = item, Position = dropPosition };
        Pending.Add(recovery);
        // A failed first attempt stays in Pending for RetryRecovery and is logged as an error.
        if (TryRecover(recovery))
            Pending.Remove(recovery);
        else
            Jotunn.Logger.LogError("Materials transfer recovery pending; complete remaining ItemData retained. Do not quit until restored or dropped.");
    }

    /// <summary>
    /// Returns true when the item no longer needs recovery: its stack is empty, it is back in its
    /// source, or it was dropped. False keeps it pending.
    /// </summary>
    private static bool TryRecover(Recovery recovery)
    {
        ItemDrop.ItemData item = recovery.Item;
        if (item.m_stack <= 0 || recovery.Source.GetAllItems().Any(i => i == item))
            return true;
        try
        {
            // Re-adding would itself promote the item onto a source item with the same name but a
            // different ExactId, so the direct add is skipped in that case.
            bool wouldPromote = item.m_shared != null
                && recovery.Source.GetAllItems().Any(i => i.m_shared != null
                    && i.m_shared.m_name == item.m_shared.m_name
                    && MaterialBarrelStorage.ExactId(i) != MaterialBarrelStorage.ExactId(item));
            if (!wouldPromote && recovery.Source.CanAddItem(item, item.m_stack))
            {
                recovery.Source.AddItem(item);
                // AddItem is verified afterwards, since the item may have merged into a stack (its
                // own stack reduced to zero) or may not have been placed.
                if (item.m_stack <= 0 || recovery.Source.GetAllItems().Any(i => i == item))
                {
                    if (MaterialLogging.DebugEnabled)
                        Jotunn.Logger.LogWarning("Materials rejected detached transfer restored to its source inventory.");
                    return true;
                }
            }
            if (recovery.Source.GetAllItems().Any(i => i == item))
                return true;
            // Dropping needs a drop prefab. Zeroing the stack afterwards makes any later retry
            // treat the recovery as finished.
            if (item.m_stack > 0 && item.m_dropPrefab && ItemDrop.DropItem(
                    item, item.m_stack, recovery.Position, Quaternion.identity))
            {
                item.m_stack = 0;
                if (MaterialLogging.DebugEnabled)
                    Jotunn.Logger.LogWarning("Materials rejected detached transfer dropped nearby; source could not safely fit the complete stack.");
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "Rejected item dropped nearby because its source could not safely hold it.");
                return true;
            }
        }
        catch (Exception error)
        {
            // An exception counts as a failed attempt, so the entry stays queued.
            Jotunn.Logger.LogError("Materials detached item recovery retry required: " + error);
        }
        return false;
    }

    /// <summary>
    /// Throttled to one pass per second of unscaled time, so a paused game still retries.
    /// </summary>
    internal static void RetryRecovery()
    {
        if (Pending.Count == 0 || Time.unscaledTime < nextRecovery)
            return;
        nextRecovery = Time.unscaledTime + 1f;
        // Iterates backwards so that RemoveAt does not shift entries still to be visited.
        for (int i = Pending.Count - 1; i >= 0; i--)
            if (TryRecover(Pending[i]))
                Pending.RemoveAt(i);
        if (Pending.Count > 0)
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "Materials item recovery is pending. Do not quit; inspect the log.");
    }

    private static readonly FieldInfo GridInventory = AccessTools.Field(
        typeof(InventoryGrid), "m_inventory");
    /// <summary>
    /// Shared by RecoverDetached and RetryRecovery. An entry leaves only when TryRecover reports
    /// success.
    /// </summary>
    private static readonly List<Recovery> Pending = new();
    private static float nextRecovery;

    private sealed class Recovery
    {
        internal Inventory Source;
        internal ItemDrop.ItemData Item;
        internal Vector3 Position;
    }

    /// <summary>
    /// Postfix for AddItem and MoveItemToThis overloads. Non-barrel inventories are ignored.
    /// </summary>
    private static void MutationFinished(Inventory __instance)
    {
        MaterialBarrelStorage barrel = MaterialBarrelStorage.For(__instance);
        if (barrel) barrel.Reconcile();
    }

    /// <summary>
    /// Returns true to let the original drop run. Returning false cancels the drop and reports
    /// __result false.
    /// </summary>
    private static bool Drop(
        InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
        Vector2i pos, ref bool __result)
    {
        Inventory target = GridInventory.GetValue(__instance) as Inventory;
        MaterialBarrelStorage barrel = MaterialBarrelStorage.For(target);
        MaterialBarrelStorage source = MaterialBarrelStorage.For(fromInventory);
        // Drags that touch neither a barrel nor a forge-restricted inventory pass straight
        // through.
        if (!barrel && !source && !ForgeRestrictionRegistry.Contains(target) && !ForgeRestrictionRegistry.Contains(fromInventory)) return true;
        // Rearranging within one inventory is never vetoed here.
        if (target == fromInventory) return true;
        ItemDrop.ItemData occupant = target?.GetItemAt(pos.x, pos.y);
        bool itemRefused = ((barrel && !barrel.Allows(item)) || !ForgeRestrictionRegistry.Allows(target, item));
        // draggedRefused keeps the refusal of the dragged item alone, for the message, before the
        // checks for ExactId and the occupant's swap are added.
        bool draggedRefused = itemRefused;
        bool sameItem = occupant != null && item != null && occupant.m_shared != null && item.m_shared != null && occupant.m_shared.m_name == item.m_shared.m_name;
        // Dropping onto a same-named item with a different ExactId would merge them, so it is
        // refused.
        bool differentGeneration = sameItem && MaterialBarrelStorage.ExactId(occupant) != MaterialBarrelStorage.ExactId(item);
        if (differentGeneration) itemRefused = true;
        // The occupant is swapped back into the source unless it stacks with the dragged item: a
        // different name, a maximum stack of one, or a different quality where quality varies. For
        // example, quality 2 onto quality 3 swaps, so the source must accept the occupant.
        bool occupantRefused = occupant != null && occupant != item
            && (!sameItem || item.m_shared.m_maxStackSize <= 1 || (item.m_shared.m_maxQuality > 1 && item.m_quality != occupant.m_quality))
            && ((source && !source.Allows(occupant)) || !ForgeRestrictionRegistry.Allows(fromInventory, occupant));
        if (occupantRefused) itemRefused = true;
        if (!itemRefused) return true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, barrel || source
            ? MaterialDropMessages.Describe(barrel, source, item, occupant, draggedRefused, differentGeneration, occupantRefused)
            : "This swap does not match the fixed pile material. Items have not moved.");
        __result = false;
        return false;
    }

    /// <summary>
    /// Runs after every Container.Awake, ensuring protection and registering any restriction and
    /// barrel components.
    /// </summary>
    private static void AwakeFinished(Container __instance)
    {
        MaterialInventoryProtection.Ensure(__instance);
        __instance.GetComponent<ForgeItemRestriction>()?.Register();
        __instance.GetComponent<MaterialBarrelStorage>()?.Register();
    }

    /// <summary>
    /// Opening is refused while protection is blocked or a barrel has not completed observation.
    /// </summary>
    private static bool Interact(Container __instance, ref bool __result)
    {
        MaterialBarrelStorage store = __instance.GetComponent<MaterialBarrelStorage>();
        MaterialInventoryProtection protection = __instance.GetComponent<MaterialInventoryProtection>();
        if (!(protection && protection.Blocked) && !(store && !store.CompletedObservation)) return true;
        // A blocked protection's warning takes priority over the barrel's warning.
        string reason = protection && protection.Blocked ? protection.Warning : store.Warning;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Storage is unavailable. " + reason);
        __result = false;
        return false;
    }

    /// <summary>
    /// With both appearance and storage components the name is the assigned material name, or
    /// "Material" when the assignment is empty, followed by the style, for example "Material" plus
    /// a space and the style.
    /// </summary>
    internal static void UpdateDisplayName(Container __instance)
    {
        MaterialBarrelAppearance profile = __instance.GetComponent<MaterialBarrelAppearance>();
        MaterialBarrelStorage storage = __instance.GetComponent<MaterialBarrelStorage>();
        PlacedAppearance placed = __instance.GetComponent<PlacedAppearance>();
        if (profile && storage)
        {
            __instance.m_name = (storage.Assignment.Length == 0 ? "Material" : MaterialTrialCatalog.Name(storage.Assignment))
                + " " + profile.Read().Style;
        }
        else if (placed)
            __instance.m_name = MaterialTrialCatalog.Name(placed.EditorMaterialId) + " " + placed.EditorStyle;
    }

    /// <summary>
    /// Only containers with a barrel or a placed appearance get the editor prompt and warnings.
    /// </summary>
    private static void Hover(Container __instance, ref string __result)
    {
        if (!__instance.GetComponent<MaterialBarrelStorage>()
            && !__instance.GetComponent<PlacedAppearance>()) return;
        string editorKey = DynamicStorageMaterialsPlugin.Current.AppearanceEditorKey.ToString();
        __result += "\n[<color=yellow><b>" + editorKey + "</b></color>] Appearance Editor";
        MaterialBarrelStorage assigned = __instance.GetComponent<MaterialBarrelStorage>();
        // The barrel warning is suppressed when diagnostics already show a ProtectedLoad issue for
        // this transform.
        if (assigned && assigned.Warning.Length > 0
            && !MaterialIssueDiagnostics.Has(__instance.transform, MaterialIssueState.Kind.ProtectedLoad))
            __result += "\n<color=orange>" + assigned.Warning + "</color>";
        MaterialInventoryProtection protection = __instance.GetComponent<MaterialInventoryProtection>();
        if (protection && protection.Blocked)
        {
            // The localized empty marker is replaced so a blocked container does not claim to be
            // empty.
            string emptyPrompt = " ( $piece_container_empty )";
            if (Localization.instance != null)
                emptyPrompt = Localization.instance.Localize(emptyPrompt);
            __result = __result.Replace(emptyPrompt, " ( Saved contents protected )");
        }
        // The protection warning is appended only when there is no barrel component, with the same
        // ProtectedLoad suppression.
        if (!assigned && protection && protection.Blocked
            && !MaterialIssueDiagnostics.Has(__instance.transform, MaterialIssueState.Kind.ProtectedLoad))
            __result += "\n<color=orange>" + protection.Warning + "</color>";
    }

    /// <summary>
    /// __state is filled before any return, so the finalizer always receives it. Started marks
    /// whether the counters were raised.
    /// </summary>
    private static bool LoadBegin(Container __instance, out LoadState __state, ref bool __result)
    {
        __state = new LoadState
        {
            Protection = MaterialInventoryProtection.Ensure(__instance),
            Storage = __instance.GetComponent<MaterialBarrelStorage>()
        };
        // Without a protection component the original Load runs and the finalizer does nothing.
        if (!__state.Protection)
            return true;
        __state.Storage?.Register();
        // A failed CanLoad blocks the container and skips Load, reporting false.
        if (!MaterialSavedItemGuard.CanLoad(__instance, out string missing))
        {
            __state.Protection.Block(missing);
            __result = false;
            return false;
        }
        __state.Started = true;
        __state.Protection.LoadDepth++;
        if (__state.Storage)
            __state.Storage.LoadDepth++;
        return true;
    }

    /// <summary>
    /// Counters are lowered but clamped at zero. An exception blocks the container. Success also
    /// needs Load to have returned true and the container to be unblocked.
    /// </summary>
    private static Exception LoadFinally(Exception __exception, bool __result, LoadState __state)
    {
        if (__state == null || !__state.Started)
            return __exception;
        __state.Protection.LoadDepth = Math.Max(0, __state.Protection.LoadDepth - 1);
        if (__state.Storage)
            __state.Storage.LoadDepth = Math.Max(0, __state.Storage.LoadDepth - 1);
        if (__exception != null)
            __state.Protection.Block("Inventory load failed. Saved data is protected; inspect the log.");
        else if (__result && !__state.Protection.Blocked)
        {
            __state.Protection.Loaded();
            __state.Storage?.Loaded();
        }
        // Any blocked outcome, whether earlier or from this load, hands the container to the
        // guard's retry.
        if (__state.Protection.Blocked)
            MaterialSavedItemGuard.RetryBlockedLoad(__state.Protection.Container);
        return __exception;
    }

    private sealed class LoadState
    {
        internal MaterialInventoryProtection Protection;
        internal MaterialBarrelStorage Storage;
        internal bool Started;
    }

    /// <summary>
    /// Whenever protection exists the original Inventory.Load is always skipped. TryLoad performs
    /// the load instead, and its failure blocks the container.
    /// </summary>
    private static bool InventoryLoadBegin(Inventory __instance, ZPackage __0, out LoadState __state)
    {
        __state = new LoadState
        {
            Protection = MaterialInventoryProtection.For(__instance),
            Storage = MaterialBarrelStorage.For(__instance)
        };
        if (!__state.Protection)
            return true;
        if (!MaterialSavedItemGuard.CanLoad(__0, out string missing))
        {
            __state.Protection.Block(missing);
            return false;
        }
        __state.Started = true;
        __state.Protection.LoadDepth++;
        if (__state.Storage)
        {
            __state.Storage.LoadDepth++;
            __state.Storage.BeginInventoryLoad();
        }
        if (!MaterialSavedItemGuard.TryLoad(__instance, __0, out missing))
            __state.Protection.Block(missing);
        else
            __state.Protection.Loaded();
        return false;
    }

    /// <summary>
    /// Success is judged only by the absence of an exception and an unblocked container. There is
    /// no return value to check as in LoadFinally.
    /// </summary>
    private static Exception InventoryLoadFinally(Exception __exception, LoadState __state)
    {
        if (__state == null || !__state.Started)
            return __exception;
        __state.Protection.LoadDepth = Math.Max(0, __state.Protection.LoadDepth - 1);
        if (__state.Storage)
            __state.Storage.LoadDepth = Math.Max(0, __state.Storage.LoadDepth - 1);
        if (__exception != null)
            __state.Protection.Block("Inventory load failed. Saved data is protected; inspect the log.");
        else if (!__state.Protection.Blocked)
        {
            __state.Protection.Loaded();
            __state.Storage?.Loaded();
        }
        if (__state.Protection.Blocked)
            MaterialSavedItemGuard.RetryBlockedLoad(__state.Protection.Container);
        return __exception;
    }
}
