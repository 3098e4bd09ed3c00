/*
 * Lets a materials container pause access to its saved contents when they fail to load intact, and
 * lets other code find that pause from just an Inventory. Ensure attaches the component to
 * containers that also carry ForgeStorageCapacity and registers it. The static registry maps each
 * container's current inventory to its protection, and OnDestroy removes that entry. Block records
 * the reason, passes it to MaterialBarrelStorage, and logs and reports it once per distinct
 * reason. Loaded lifts the pause and clears the matching diagnostic.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn;

namespace DynamicStorageMaterials
{
    internal sealed class MaterialInventoryProtection : MonoBehaviour
    {
        private Inventory inventory;
        private static readonly Dictionary<Inventory, MaterialInventoryProtection> Registry =
            new Dictionary<Inventory, MaterialInventoryProtection>();
        internal int LoadDepth;
        internal bool Blocked { get; private set; }
        internal string Warning { get; private set; } = "";
        internal Container Container { get { return GetComponent<Container>(); } }
        internal static MaterialInventoryProtection For(Inventory target)
        {
            MaterialInventoryProtection protection;
            // Gives null when the target is null, has no entry, or its registered component has
            // been destroyed, which Unity's bool conversion detects.
            return target != null && Registry.TryGetValue(target, out protection) && protection ? protection : null;
        }
        internal static MaterialInventoryProtection Ensure(Container container)
        {
            // Containers without ForgeStorageCapacity get no protection, and the caller receives
            // null.
            if (!container || !container.GetComponent<ForgeStorageCapacity>()) return null;
            MaterialInventoryProtection protection = container.GetComponent<MaterialInventoryProtection>();
            if (!protection) protection = container.gameObject.AddComponent<MaterialInventoryProtection>();
            // Register also runs for an existing component, so a container whose inventory object
            // was replaced gets re-keyed.
            protection.Register();
            return protection;
        }
        internal void Register()
        {
            Inventory current = Container ? Container.GetInventory() : null;
            // Removes the old key first so the replaced inventory no longer maps to this
            // component.
            if (inventory != current && inventory != null) Registry.Remove(inventory);
            inventory = current;
            if (inventory != null) Registry[inventory] = this;
        }
        private void Start() { Register(); }
        private void OnDestroy()
        {
            if (inventory != null) Registry.Remove(inventory);
        }
        internal void Block(string reason)
        {
            // A repeated Block with the same reason leaves first false, so it only re-forwards to
            // storage and does not log or report again.
            bool first = !Blocked || Warning != reason;
            Blocked = true;
            Warning = reason;
            GetComponent<MaterialBarrelStorage>()?.BlockSavedData(reason);
            if (first) Jotunn.Logger.LogError("Materials storage access paused: " + gameObject.name + "; " + reason.Replace("\n", " "));
            if (first) MaterialIssueDiagnostics.Report(transform, MaterialIssueState.Kind.ProtectedLoad,
                "Saved contents protected", reason,
                "Original saved item data is retained. Opening, saving and removal are paused to protect it.");
        }
        internal void Loaded()
        {
            Blocked = false;
            Warning = "";
            MaterialIssueDiagnostics.Clear(transform, MaterialIssueState.Kind.ProtectedLoad);
        }
    }
}
