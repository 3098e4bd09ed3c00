/*
 * Checks a container's saved item data before the game may load it, and gates saving and removal
 * while contents are unverified. Saved bytes are decoded from a cloned ZPackage through the game's
 * static item loader, found by reflection. Each item needs a known prefab, a unique slot on a 10
 * by 10 grid and a stack from 1 to 65535, and no bytes may be left over. TryLoad then loads the
 * same bytes into a throwaway inventory, compares every item byte for byte, and only then swaps
 * the items into the real inventory and fires its Changed method. CanSave and CanDestroy read the
 * Blocked, SavedDataBlocked and LoadDepth state kept on the MaterialInventoryProtection and
 * MaterialBarrelStorage components.
 */
using HarmonyLib;
using Jotunn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace DynamicStorageMaterials;

internal static class MaterialSavedItemGuard
{
  const string Retained = "\nYour saved contents are kept untouched.\nOpening, saving and removal are paused to prevent item loss.\nBack up the world before changing mods or settings.";
  /// <summary>
  /// Matched by shape: a static Load on ItemData taking a ZPackage and an enum. The enum type
  /// supplies what the saved version number is converted to. Stays null if no such method exists.
  /// </summary>
  static readonly MethodInfo Decoder = AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)).FirstOrDefault(m => m.Name == "Load" && m.IsStatic && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(ZPackage) && m.GetParameters()[1].ParameterType.IsEnum);
  /// <summary>
  /// Any Changed overload whose parameters are all bool matches, including one with none, because
  /// All is true on an empty list. TryLoad passes false for each parameter.
  /// </summary>
  static readonly MethodInfo Changed = AccessTools.GetDeclaredMethods(typeof(Inventory)).FirstOrDefault(m => m.Name == "Changed" && m.GetParameters().All(p => p.ParameterType == typeof(bool)));
  /// <summary>
  /// Private revision field that RetryBlockedLoad writes to.
  /// </summary>
  static readonly FieldInfo LastRevision = AccessTools.Field(typeof(Container), "m_lastRevision");

  /// <summary>
  /// TryLoad refuses to run when either of these reflected members is missing.
  /// </summary>
  internal static bool LoaderAvailable => Changed != null && LastRevision != null;

  /// <summary>
  /// Reads the saved items from the container's ZDO, preferring the byte array and falling back to
  /// the string form, without touching the live inventory. While the view or ZDO is not ready, it
  /// returns false with a short wait message that lacks the Retained text.
  /// </summary>
  internal static bool CanLoad(Container container, out string warning)
  {
    warning = "";
    try
    {
      ZNetView s = container.GetComponent<ZNetView>();
      if (!s || !s.IsValid() || s.GetZDO() == null) { warning = "Waiting for saved inventory."; return false; }
      var bytes = s.GetZDO().GetByteArray(ZDOVars.s_items, null);
      // No stored data in either field means an empty container, which is always loadable. The
      // clone keeps reading from moving anything the game later reads.
      if (bytes == null || bytes.Length == 0)
      {
        string text = s.GetZDO().GetString(ZDOVars.s_items, "");
        // A non-empty string is turned into a package and verified the same way as the byte form.
        return string.IsNullOrEmpty(text) || Verify(new ZPackage(text), out warning);
      }
      return Verify(new ZPackage((byte[])bytes.Clone()), out warning);
    }
    catch (Exception e) { return Failed(e, out warning); }
  }

  /// <summary>
  /// Verification reads a copy of the bytes from the caller's current read position, so the
  /// caller's package is not advanced.
  /// </summary>
  internal static bool CanLoad(ZPackage package, out string warning)
  {
    warning = "";
    try
    {
      if (package == null) { warning = "Saved inventory package is missing." + Retained; return false; }
      var copy = new ZPackage((byte[])package.GetArray().Clone());
      copy.SetPos(package.GetPos());
      return Verify(copy, out warning);
    }
    catch (Exception e) { return Failed(e, out warning); }
  }

  static bool Verify(ZPackage copy, out string warning)
    => Decode(copy, out _, out warning);

  /// <summary>
  /// Reads an int version, a ushort item count, then that many items through the reflected loader.
  /// Each accepted item gets its drop prefab and the prefab's shared data and is added to expected
  /// for TryLoad's comparisons. It stops at the first problem with a warning.
  /// </summary>
  static bool Decode(ZPackage copy, out List<ItemDrop.ItemData> expected, out string warning)
  {
    expected = new List<ItemDrop.ItemData>();
    warning = "";
    try
    {
      int version = copy.ReadInt(); Type enumType = Decoder?.GetParameters()[1].ParameterType;
      if (!MaterialInventoryFormat.Supported(version, enumType)) {
        warning = "Saved inventory format needs a compatible loader.\n" + MaterialInventoryFormat.Describe(version, enumType) + Retained;
        return false;
      }
      int count = copy.ReadUShort();
      // A ushort allows up to 65535 entries. Anything above the recovery capacity is refused
      // before any item is decoded.
      if (count > ForgeStorageCapacity.MaximumRecoveryCapacity) { warning = "Saved inventory exceeds the safe recovery capacity." + Retained; return false; }
      // The int version is converted to the loader's enum type, because Invoke needs the exact
      // parameter type.
      object enumVersion = Enum.ToObject(Decoder.GetParameters()[1].ParameterType, version);
      var slots = new HashSet<int>();
      for (int i = 0; i < count; i++)
      {
        object decoded = Decoder.Invoke(null, new object[] { copy, enumVersion });
        // The result is read through its Item1 and Item2 fields by reflection: Item1 is the prefab
        // hash and Item2 is the item.
        int hash = (int)decoded.GetType().GetField("Item1").GetValue(decoded);
        var saved = decoded.GetType().GetField("Item2").GetValue(decoded) as ItemDrop.ItemData;
        var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        // An item whose prefab is not in ObjectDB, for example one from a removed mod, gets a null
        // prefab and fails here, and the message quotes its hash.
        if (hash == 0 || saved == null || !drop || drop.m_itemData?.m_shared == null) {
          warning = "A saved item is unavailable (prefab hash " + hash + ").\nRestore its item mod on host and client, then restart." + Retained;
          return false;
        }
        int x = saved.m_gridPos.x, y = saved.m_gridPos.y;
        // The slot key is y*10+x, so position (3,2) gives 23. A second item at (3,2) fails
        // HashSet.Add and is reported as overlapping.
        if (x < 0 || y < 0 || x >= 10 || y >= 10 || !slots.Add(y * 10 + x)) {
          warning = "Saved inventory contains invalid or overlapping slots." + Retained;
          return false;
        }
        if (saved.m_stack <= 0 || saved.m_stack > 65535) { warning = "Saved inventory contains an invalid stack amount." + Retained; return false; }
        saved.m_dropPrefab = prefab; saved.m_shared = drop.m_itemData.m_shared;
        expected.Add(saved);
      }
      // Every byte must be consumed. If the count says 2 but three items were written, the
      // leftover item is caught here.
      if (copy.GetPos() != copy.Size()) { warning = "Saved inventory contains unread trailing data." + Retained; return false; }
      return true;
    }
    catch (Exception e) { return Failed(e, out warning); }
  }

  /// <summary>
  /// Serializes a clone whose custom data is rebuilt in ordinal key order, so the order of entries
  /// in the source dictionary does not change the bytes. The original item is not modified.
  /// </summary>
  static byte[] Snapshot(ItemDrop.ItemData item)
  {
    var copy = item.Clone();
    copy.m_customData = new Dictionary<string, string>();
    if (item.m_customData != null)
      foreach (var pair in item.m_customData.OrderBy(p => p.Key, StringComparer.Ordinal))
        copy.m_customData.Add(pair.Key, pair.Value);
    var package = new ZPackage();
    copy.Save(package);
    return package.GetArray();
  }

  /// <summary>
  /// True only when the counts match, every loaded item has a unique in-grid slot, and each
  /// expected item's slot holds an item with identical Snapshot bytes. Decode already made the
  /// expected slots unique, so this pairs the two lists one to one.
  /// </summary>
  static bool Matches(List<ItemDrop.ItemData> actual, List<ItemDrop.ItemData> expected)
  {
    if (actual == null || actual.Count != expected.Count) return false;
    var bySlot = new Dictionary<int, ItemDrop.ItemData>();
    foreach (var item in actual)
    {
      if (item == null || item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= 10 || item.m_gridPos.y >= 10) return false;
      int slot = item.m_gridPos.y * 10 + item.m_gridPos.x;
      if (bySlot.ContainsKey(slot)) return false;
      bySlot.Add(slot, item);
    }
    foreach (var saved in expected)
    {
      if (!bySlot.TryGetValue(saved.m_gridPos.y * 10 + saved.m_gridPos.x, out var loaded) || !Snapshot(saved).SequenceEqual(Snapshot(loaded))) return false;
    }
    return true;
  }

  /// <summary>
  /// Reports the first expected item that is missing, has a different stack size or serializes
  /// differently. For example, a saved stack of 120 loaded as 100 reports both numbers and both max
  /// stack sizes.
  /// </summary>
  static string ExplainMismatch(List<ItemDrop.ItemData> actual, List<ItemDrop.ItemData> expected)
  {
    foreach (var saved in expected)
    {
      var loaded = actual?.FirstOrDefault(i => i != null && i.m_gridPos.x == saved.m_gridPos.x && i.m_gridPos.y == saved.m_gridPos.y);
      string name = saved.m_dropPrefab ? saved.m_dropPrefab.name : "unknown item";
      if (loaded == null)
        return "Saved items could not be loaded intact.\n" + name + ": a saved stack of " + saved.m_stack + " is missing from the loaded inventory.\nCheck required item mods on host and client." + Retained;
      if (loaded.m_stack != saved.m_stack)
        return "Saved items could not be loaded intact.\n" + name + ": saved " + saved.m_stack + "; loader returned " + loaded.m_stack + ".\nDetected stack limit: " + (loaded.m_shared?.m_maxStackSize ?? 0)
          + "; prefab template: " + (saved.m_shared?.m_maxStackSize ?? 0) + ".\nCheck item/stack settings on both host and client." + Retained;
      if (!Snapshot(saved).SequenceEqual(Snapshot(loaded)))
        return "Saved item data changed during loading: " + name + ".\nCheck the required item mods and their versions on host and client." + Retained;
    }
    // Reached when every expected item matched, for example when the loaded inventory holds an
    // extra item.
    return "Saved inventory could not be loaded unchanged.\nSaved stacks: " + expected.Count + "; loaded stacks: " + (actual?.Count ?? 0) + ".\nCheck item/inventory mods on host and client." + Retained;
  }

  /// <summary>
  /// Replaces target's items only after Decode and a trial Inventory.Load on a separate copy agree
  /// item for item. On success the caller's package is moved to where the trial load stopped. On an
  /// exception, target's previous items and the package's start position are restored.
  /// </summary>
  internal static bool TryLoad(Inventory target, ZPackage package, out string warning)
  {
    // Set up before the try block so the catch block can roll back the list and rewind the
    // package.
    warning = ""; List<ItemDrop.ItemData> live = null; List<ItemDrop.ItemData> previous = null; int start = package?.GetPos() ?? 0;
    try
    {
      if (target == null || package == null || !LoaderAvailable) {
        warning = "Saved inventory needs a compatible loader." + Retained;
        return false;
      }
      // Verify a private copy first, so invalid saved contents never reach the real inventory.
      byte[] copy = (byte[])package.GetArray().Clone();
      var verifyPackage = new ZPackage(copy); verifyPackage.SetPos(start);
      if (!Decode(verifyPackage, out var expected, out warning)) return false;
      // The 10 by 10 size matches the slot bounds that Decode and Matches enforce.
      var verification = new Inventory("Materials load verification", null, 10, 10);
      // A second package over the same bytes, because verifyPackage has already been read to its
      // end.
      var loadPackage = new ZPackage(copy); loadPackage.SetPos(start);
      verification.Load(loadPackage);
      var correct = verification.GetAllItems();
      if (!Matches(correct, expected)) { warning = ExplainMismatch(correct, expected); return false; }

      // The list from GetAllItems is cleared and refilled in place. previous keeps a shallow copy
      // for the rollback in the catch block.
      live = target.GetAllItems(); previous = live.ToList(); live.Clear(); live.AddRange(correct);
      Changed.Invoke(target, Changed.GetParameters().Select(p => (object)false).ToArray());
      // A Changed handler that alters the items causes a throw here, so the catch block restores
      // previous.
      if (!Matches(live, expected)) throw new InvalidOperationException("A load callback changed saved items");
      package.SetPos(loadPackage.GetPos());
      return true;
    }
    catch (Exception e) { if (live != null && previous != null) { live.Clear(); live.AddRange(previous); } if (package != null) package.SetPos(start); return Failed(e, out warning); }
  }

  /// <summary>
  /// Sets m_lastRevision to one below the ZDO's DataRevision so the two differ. If DataRevision is
  /// 0, the unsigned subtraction wraps to uint.MaxValue, which still differs.
  /// </summary>
  internal static void RetryBlockedLoad(Container container)
  {
    ZNetView s = container.GetComponent<ZNetView>();
    if (s && s.IsValid() && s.GetZDO() != null && LastRevision != null)
      LastRevision.SetValue(container, s.GetZDO().DataRevision - 1u);
  }

  /// <summary>
  /// Logs only the innermost exception message and returns false, so callers can write return
  /// Failed(...).
  /// </summary>
  static bool Failed(Exception e, out string warning)
  { warning = "Saved inventory could not be verified.\nError details were written to the BepInEx log." + Retained; Jotunn.Logger.LogError("Materials saved-item verification blocked a load: " + e.GetBaseException().Message); return false; }

  /// <summary>
  /// Saving is allowed only if each component that is present is unblocked and has LoadDepth zero.
  /// A missing component raises no objection.
  /// </summary>
  internal static bool CanSave(Container __instance)
  {
    var protection = __instance.GetComponent<MaterialInventoryProtection>();
    var storage = __instance.GetComponent<MaterialBarrelStorage>();
    return (!protection || (!protection.Blocked && protection.LoadDepth == 0))
      && (!storage || (!storage.SavedDataBlocked && storage.LoadDepth == 0));
  }

  /// <summary>
  /// Gathers the load and block state from both components, tests whether a blocked pile is
  /// provably empty, and lets MaterialRemovalPolicy decide. Normal and ConfirmedEmpty allow removal
  /// silently, Forced allows it with a warning, and every other decision blocks it.
  /// </summary>
  internal static bool CanDestroy(WearNTear __instance)
  {
    var protection = __instance.GetComponent<MaterialInventoryProtection>();
    var storage = __instance.GetComponent<MaterialBarrelStorage>();
    // && binds tighter than ||, so each component's flags are tested only when that component
    // exists.
    bool loading = protection && protection.LoadDepth != 0 || (storage && storage.LoadDepth != 0);
    bool blocked = protection && protection.Blocked || (storage && storage.SavedDataBlocked);
    bool knownEmpty = false;
    // A blocked pile counts as empty only when both the loaded inventory and the saved ZDO data
    // are empty. Any exception leaves knownEmpty false, so the pile stays protected.
    if (blocked && !loading)
    {
      try
      {
        var container = __instance.GetComponent<Container>(); var zn = __instance.GetComponent<ZNetView>();
        var zdo = zn && zn.IsValid() ? zn.GetZDO() : null; var inventory = container ? container.GetInventory() : null;
        knownEmpty = zdo != null && inventory != null && inventory.GetAllItems().Count == 0
          && MaterialRemovalPolicy.SavedEmpty(zdo.GetByteArray(ZDOVars.s_items, null), zdo.GetString(ZDOVars.s_items, ""));
      }
      catch { knownEmpty = false; }
    }
    var plugin = DynamicStorageMaterialsPlugin.Current;
    // knownEmpty fills two arguments. A missing plugin counts as the override being off.
    var decision = MaterialRemovalPolicy.Evaluate(blocked, loading, knownEmpty, knownEmpty, plugin && plugin.AllowDeletionOfProtectedPiles);
    if (decision == MaterialRemovalPolicy.Decision.Normal || decision == MaterialRemovalPolicy.Decision.ConfirmedEmpty) return true;
    if (decision == MaterialRemovalPolicy.Decision.Forced)
    {
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Forced removal: saved contents may be lost.\nTurn 'Allow deletion of protected piles' OFF afterwards.");
      if (MaterialLogging.DebugEnabled) Jotunn.Logger.LogWarning("Materials forced protected-pile removal: " + __instance.name + " at " + __instance.transform.position + "; saved contents may not be dropped.");
      return true;
    }
    // A Loading decision asks the player to retry; any other blocked decision explains the
    // override setting.
    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, decision == MaterialRemovalPolicy.Decision.Loading ? "Storage is loading. Try removing it again shortly." : "Removal blocked: saved contents are protected.\nServer/admin override is OFF: Advanced Debug / Allow deletion of protected piles.\nEnable it on the server when playing multiplayer.\nForcing deletion may lose contents. Back up the world first.");
    return false;
  }
}
