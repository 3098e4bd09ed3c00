/*
 * Keeps a container's inventory grid at a configured slot capacity without deleting, hiding or
 * changing any stored stack, and computes fill percentages for a visual pile or bar stack. Each
 * enabled instance sits in a shared static set. Start, a throttled Update, RefreshAll,
 * InitializeNewPlacement and NotifyContainerInteraction all lead to ReconcileCapacity, which waits
 * while sibling protection or barrel-storage components are busy and then calls ApplySafeCapacity.
 * That method picks a target grid, falls back to at least a 10x10 envelope whenever it cannot go
 * on, and snapshots every item. It then builds a full relocation plan, applies and validates it,
 * persists it through a reflected Changed call with rollback, and only then writes the final grid
 * with readback. The inventory's width and height are private fields reached through reflection
 * handles resolved once per type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DynamicStorageMaterials
{
    public sealed class ForgeStorageCapacity : MonoBehaviour
    {
        /// <summary>
        /// Largest stack count the relocation path handles. SmallestSupportedCapacityForStacks
        /// returns int.MaxValue above it, which makes ApplySafeCapacity defer inside the envelope,
        /// and SafetyWarning uses it to say how many stacks must be removed.
        /// </summary>
        internal const int MaximumRecoveryCapacity = 80;
        /// <summary>
        /// Widest grid ApplySafeCapacity will commit. Items in column 8 or beyond are counted as
        /// inaccessible by CountInaccessibleStacks and GetOccupiedDiagnostics, whatever the live
        /// width.
        /// </summary>
        internal const int UiSafeMaximumWidth = 8;
        /// <summary>
        /// The envelope width and height form the minimum grid kept whenever a commit is refused or
        /// deferred, so positions up to 9 on either axis stay inside the live bounds.
        /// </summary>
        internal const int MigrationEnvelopeWidth = 10;
        internal const int MigrationEnvelopeHeight = 10;

        /// <summary>
        /// Every enabled instance, added in OnEnable and removed in OnDisable or OnDestroy, so
        /// RefreshAll reaches only live components.
        /// </summary>
        private static readonly HashSet<ForgeStorageCapacity> Active = new HashSet<ForgeStorageCapacity>();

        /// <summary>
        /// Reflection handles stay null if the field is missing. ApplySafeCapacity then fails
        /// closed, and ReadDimension returns its fallback.
        /// </summary>
        private static readonly FieldInfo InventoryWidth =
            AccessTools.Field(typeof(Inventory), "m_width");
        private static readonly FieldInfo InventoryHeight =
            AccessTools.Field(typeof(Inventory), "m_height");
        /// <summary>
        /// Parameterless IsInUse. When it is null, IsContainerInUse never reports a known state, so
        /// relocation always defers.
        /// </summary>
        private static readonly MethodInfo ContainerIsInUse =
            AccessTools.Method(typeof(Container), "IsInUse", Type.EmptyTypes);
        /// <summary>
        /// Resolved once when the type initializes. Null disables any commit that would move item
        /// coordinates.
        /// </summary>
        private static readonly MethodInfo InventoryChangedMethod = ResolveInventoryChangedMethod();

        private Container container;
        private Inventory inventory;
        private ZNetView nview;
        /// <summary>
        /// Unscaled time at which Update next reconciles. Setting it to zero forces a reconcile on
        /// the next frame.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// This flag and the next two are only ever set to true in this class. Any one of them lets
        /// an empty inventory be treated as real data rather than an unloaded list.
        /// </summary>
        private bool newPlacementConfirmed;
        private bool interactionConfirmed;
        private bool observedNonEmptyInventory;
        /// <summary>
        /// Ensures the missing-Changed error is logged once per instance instead of every 0.35
        /// seconds.
        /// </summary>
        private bool warnedMissingChanged;
        /// <summary>
        /// Sticky hidden-stack count. RefreshHiddenStackObservation returns it when a scan finds
        /// nothing hidden but the live width is not in the 1 to 8 range.
        /// </summary>
        private int lastKnownInaccessibleStacks;
        /// <summary>
        /// Human-readable outcome of the latest reconcile, shown in DebugStatus.
        /// </summary>
        private string lastSafetyAction = "None";
        /// <summary>
        /// Serialized so the value given by Setup is copied along when Unity clones the object.
        /// </summary>
        [SerializeField] private bool isBarStack;

        internal bool IsBarStack => isBarStack;

        /// <summary>
        /// Chooses which configured capacity ReconcileCapacity applies and which fill formula
        /// GetVisualFillPercentage uses.
        /// </summary>
        internal void Setup(bool barStack)
        {
            isBarStack = barStack;
        }


        /// <summary>
        /// Returns 0 to 100. Piles compare stack count with a parsed slot target, or with the live
        /// grid when the target is 0; for example, 6 stacks against a target of 12 gives 50. Bars
        /// first compute a raw percentage, either stored bars against capacity or stacks against
        /// slots, then rescale it so the visual is full at the parsed percentage.
        /// </summary>
        internal float GetVisualFillPercentage(
            Inventory targetInventory,
            string fillBasis,
            string looksFullAt)
        {
            if (targetInventory == null)
            {
                return 0f;
            }

            var items = targetInventory.GetAllItems();
            int stacks = items != null ? items.Count : 0;
            if (!isBarStack)
            {
                int pileTarget = DynamicStorageMaterialsPlugin.ParsePileLooksFullSlots(
                    looksFullAt
                );
                // A negative parse result always draws as full.
                if (pileTarget < 0)
                {
                    return 100f;
                }

                if (pileTarget == 0)
                {
                    int liveSlots = GetLiveSlotCapacity(targetInventory);
                    // GetLiveSlotCapacity is at least 1, so this division cannot be by zero.
                    return Mathf.Clamp01((float)stacks / liveSlots) * 100f;
                }

                return Mathf.Clamp01((float)stacks / pileTarget) * 100f;
            }

            int targetPercent = DynamicStorageMaterialsPlugin.ParseBarLooksFullPercent(
                looksFullAt
            );
            if (targetPercent < 0)
            {
                return 100f;
            }

            float percentage;
            if (
                DynamicStorageMaterialsPlugin.NormalizeBarFillBasis(fillBasis)
                    == "Stored Bar Count"
            )
            {
                int storedBars = 0;
                // Starts at 1 so each slot counts for at least one bar when no item reports a
                // shared definition.
                int highestStackSize = 1;
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        if (item == null)
                        {
                            continue;
                        }

                        storedBars += Mathf.Max(0, item.m_stack);
                        if (item.m_shared != null)
                        {
                            highestStackSize = Mathf.Max(
                                highestStackSize,
                                item.m_shared.m_maxStackSize
                            );
                        }
                    }
                }

                // The 5x4 fallbacks apply only when no container is cached, and are used only if
                // reading the reflected field fails.
                int baseWidth = container != null
                    ? container.m_width
                    : 5;
                int baseHeight = container != null
                    ? container.m_height
                    : 4;
                int liveWidth = ReadDimension(InventoryWidth, targetInventory, baseWidth);
                int liveHeight = ReadDimension(InventoryHeight, targetInventory, baseHeight);
                // Example: a 4x2 live grid with a largest max stack of 50 holds 400 bars, so 100
                // stored bars gives 25 percent. Max(1, ...) keeps the divisor positive.
                int maximumBars = Mathf.Max(1, liveWidth * liveHeight * highestStackSize);
                percentage = Mathf.Clamp01((float)storedBars / maximumBars) * 100f;
            }
            else
            {
                percentage = Mathf.Clamp01((float)stacks / GetLiveSlotCapacity(targetInventory))
                    * 100f;
            }

            // Rescales so the target percentage maps to full. A raw 25 with a target of 50 gives
            // Clamp01(0.5) * 100 = 50. Max(1f, ...) guards a target of 0.
            return Mathf.Clamp01(percentage / Mathf.Max(1f, targetPercent)) * 100f;
        }


        /// <summary>
        /// Slot count of the live inventory grid, read through reflection with container and then
        /// 5x4 fallbacks, and never below 1 so callers can divide by it.
        /// </summary>
        private int GetLiveSlotCapacity(Inventory targetInventory)
        {
            int baseWidth = container != null
                ? container.m_width
                : 5;
            int baseHeight = container != null
                ? container.m_height
                : 4;
            int liveWidth = ReadDimension(InventoryWidth, targetInventory, baseWidth);
            int liveHeight = ReadDimension(InventoryHeight, targetInventory, baseHeight);
            return Mathf.Max(1, liveWidth * liveHeight);
        }

        /// <summary>
        /// Resetting nextRefresh makes the first Update after enabling reconcile at once.
        /// </summary>
        private void OnEnable()
        {
            Active.Add(this);
            nextRefresh = 0f;
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        /// <summary>
        /// Also removes on destroy. HashSet.Remove is harmless if OnDisable already did it.
        /// </summary>
        private void OnDestroy()
        {
            Active.Remove(this);
        }

        /// <summary>
        /// Caches references before the first reconcile, since ReconcileCapacity returns early
        /// without a container and inventory.
        /// </summary>
        private void Start()
        {
            CacheReferences();
            ReconcileCapacity();
        }

        /// <summary>
        /// Throttles reconciling to about every 0.35 seconds of unscaled time, so a changed time
        /// scale does not stall or speed it up.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }

            nextRefresh = Time.unscaledTime + 0.35f;
            ReconcileCapacity();
        }

        internal static void RefreshAll()
        {
            // Copying to an array keeps the loop valid if an instance is enabled or disabled while
            // the pass runs.
            var snapshot = new ForgeStorageCapacity[Active.Count];
            Active.CopyTo(snapshot);
            foreach (var instance in snapshot)
            {
                // Unity's bool conversion skips instances that were destroyed but are still in the
                // set.
                if (instance)
                {
                    instance.nextRefresh = 0f;
                    instance.ReconcileCapacity();
                    instance.RefreshVisualFill();
                }
            }
        }

        /// <summary>
        /// A fresh placement is positive evidence that an empty inventory is real, so
        /// ApplySafeCapacity may shrink it right away.
        /// </summary>
        internal void InitializeNewPlacement()
        {
            CacheReferences();
            newPlacementConfirmed = true;
            nextRefresh = 0f;
            ReconcileCapacity();
        }

        /// <summary>
        /// Applies the same guards as ReconcileCapacity before setting interactionConfirmed, so an
        /// interaction during a load or before barrel observation finishes does not count as
        /// evidence.
        /// </summary>
        internal void NotifyContainerInteraction()
        {
            var protection = GetComponent<MaterialInventoryProtection>();
            if (protection && (protection.Blocked || protection.LoadDepth > 0))
            {
                return;
            }

            var storage = GetComponent<MaterialBarrelStorage>();
            if (storage && !storage.CompletedObservation)
            {
                return;
            }

            CacheReferences();
            interactionConfirmed = true;
            nextRefresh = 0f;
            ReconcileCapacity();
        }

        /// <summary>
        /// Empty unless RefreshHiddenStackObservation reports hidden stacks. With more than 80
        /// stacks it asks the player to remove the excess; for example, 85 stacks asks for at least
        /// 5.
        /// </summary>
        internal string SafetyWarning
        {
            get
            {
                CacheReferences();
                // May return the sticky count from an earlier scan rather than the current one.
                int hidden = RefreshHiddenStackObservation();
                if (hidden <= 0)
                {
                    return string.Empty;
                }

                int stacks = CountStacks(inventory);
                int needed = Mathf.Max(
                    0,
                    stacks - ForgeStorageCapacity.MaximumRecoveryCapacity
                );
                if (needed > 0)
                {
                    return "\n<color=#FF5555><b>STORAGE SAFETY WARNING</b></color>\n"
                        + "<color=#FF7777>" + hidden + " stored stack(s) are currently inaccessible in the container UI. The items are still present.</color>\n"
                        + "<color=#FFAAAA>Remove at least " + needed + " stack(s) so every item can be restored to visible slots safely.</color>";
                }

                return "\n<color=#FF5555><b>STORAGE SAFETY WARNING</b></color>\n"
                    + "<color=#FF7777>" + hidden + " stored stack(s) are currently inaccessible in the container UI. The items are still present.</color>\n"
                    + "<color=#FFAAAA>Automatic recovery will move them into visible slots only after a fully validated layout is available and the pile is closed. If this warning persists, enable Advanced Debug -> Show Storage Debug Tooltip and check Last safety action.</color>";
            }
        }

        /// <summary>
        /// Tooltip text. Desired is -1 without the plugin, the container grid is -1x-1 without a
        /// container, and the live grid falls back to the container size, or 0 when neither exists.
        /// </summary>
        internal string DebugStatus
        {
            get
            {
                CacheReferences();
                var plugin = DynamicStorageMaterialsPlugin.Current;
                int desired = plugin != null
                    ? (isBarStack
                        ? plugin.IngotStackStorageCapacity
                        : plugin.OrePileStorageCapacity)
                    : -1;
                int liveWidth = inventory != null
                    ? ReadDimension(
                        InventoryWidth,
                        inventory,
                        container ? container.m_width : 0)
                    : (container ? container.m_width : 0);
                int liveHeight = inventory != null
                    ? ReadDimension(
                        InventoryHeight,
                        inventory,
                        container ? container.m_height : 0)
                    : (container ? container.m_height : 0);
                int stacks = CountStacks(inventory);
                GetOccupiedDiagnostics(
                    inventory,
                    liveWidth,
                    liveHeight,
                    out string bounds,
                    out int outsideLiveGrid,
                    out int inaccessibleUi
                );
                string ownerText = nview && nview.IsValid()
                    ? (nview.IsOwner() ? "Yes" : "No")
                    : "Unknown";
                // Open is reported as Unknown whenever reflection could not produce a bool.
                bool containerOpen = IsContainerInUse(out bool containerKnown);
                // The inventory's hash code, or 0 without one, lets readings from separate
                // tooltips be compared.
                int inventoryId = inventory != null ? inventory.GetHashCode() : 0;
                int containerWidth = container ? container.m_width : -1;
                int containerHeight = container ? container.m_height : -1;

                return "\n<color=#8FD3FF><b>MATERIAL STORAGE DEBUG</b></color>\n"
                    + "<color=#B8E3FF>Desired:</color> <color=#FFFFFF>" + desired + " slots</color>\n"
                    + "<color=#B8E3FF>Inventory grid:</color> <color=#FFFFFF>" + liveWidth + "x" + liveHeight + "</color>\n"
                    + "<color=#B8E3FF>Container grid:</color> <color=#FFFFFF>" + containerWidth + "x" + containerHeight + "</color>\n"
                    + "<color=#B8E3FF>Stacks:</color> <color=#FFFFFF>" + stacks + "</color>\n"
                    + "<color=#B8E3FF>Occupied bounds:</color> <color=#FFFFFF>" + bounds + "</color>\n"
                    + "<color=#B8E3FF>Outside live grid:</color> <color=#FFFFFF>" + outsideLiveGrid + "</color>\n"
                    + "<color=#FF8E8E>Inaccessible in current UI:</color> <color=#FFFFFF>" + inaccessibleUi + "</color>\n"
                    + "<color=#B8E3FF>Authoritative owner:</color> <color=#FFFFFF>" + ownerText + "</color>\n"
                    + "<color=#B8E3FF>Container open:</color> <color=#FFFFFF>" + (containerKnown ? (containerOpen ? "Yes" : "No") : "Unknown") + "</color>\n"
                    + "<color=#B8E3FF>Inventory ID:</color> <color=#FFFFFF>" + inventoryId + "</color>\n"
                    + "<color=#B8E3FF>Last safety action:</color> <color=#FFFFFF>" + lastSafetyAction + "</color>";
            }
        }

        /// <summary>
        /// Returns without changes while the protection component is blocked or loading, while
        /// barrel storage has not completed observation, or when the plugin, container or inventory
        /// is missing. It records any non-empty sighting before applying the configured capacity.
        /// </summary>
        private void ReconcileCapacity()
        {
            var protection = GetComponent<MaterialInventoryProtection>();
            if (protection && (protection.Blocked || protection.LoadDepth > 0))
            {
                return;
            }

            var storage = GetComponent<MaterialBarrelStorage>();
            if (storage && !storage.CompletedObservation)
            {
                return;
            }

            var plugin = DynamicStorageMaterialsPlugin.Current;
            if (plugin == null)
            {
                return;
            }

            CacheReferences();
            if (!container || inventory == null)
            {
                return;
            }

            if (CountStacks(inventory) > 0)
            {
                observedNonEmptyInventory = true;
            }

            int desired = isBarStack
                ? plugin.IngotStackStorageCapacity
                : plugin.OrePileStorageCapacity;
            ApplySafeCapacity(desired);
        }

        /// <summary>
        /// Ordered pipeline: pick the target, defer into the envelope if it is unsafe, stop if the
        /// grid already matches, require a closed container, snapshot, plan, check ownership and
        /// the Changed callback, grow to the envelope, move and validate, persist and validate
        /// again, and only then write the final grid. Each early return leaves item positions
        /// unchanged.
        /// </summary>
        private void ApplySafeCapacity(int desiredCapacity)
        {
            int stacks = CountStacks(inventory);
            // -1 arrives only when the inventory is null.
            if (stacks < 0)
            {
                return;
            }

            if (!ForgeStorageCapacityPatches.ProtectionAvailable
                || InventoryWidth == null
                || InventoryHeight == null)
            {
                // Without load protection or the dimension fields, the grid is only grown and
                // never narrowed.
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Fail-closed: capacity load protection unavailable";
                return;
            }

            // A placement, managed load, or deliberate interaction is the only positive signal that
            // the stack list may be mutated. Polling a null/reset load list must never persist 0.
            if (!observedNonEmptyInventory
                && !newPlacementConfirmed
                && !interactionConfirmed
                && stacks == 0)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Waiting for positive inventory observation";
                return;
            }

            // Example: 15 stacks with a desired 10 needs 20 slots, so the effective capacity is 20
            // and lastSafetyAction later reports holding a larger grid.
            int requiredSmallestCapacity = SmallestSupportedCapacityForStacks(stacks);
            int preferredCapacity = DynamicStorageMaterialsPlugin.NormalizeStorageCapacity(
                desiredCapacity
            );
            int effectiveCapacity = Mathf.Max(preferredCapacity, requiredSmallestCapacity);
            // Reached when there are more than 80 stacks, since the required capacity becomes
            // int.MaxValue, or when the normalized request is above 80.
            if (effectiveCapacity > MaximumRecoveryCapacity)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction =
                    "Deferred: more than 80 stacks require the recovery envelope";
                return;
            }

            DynamicStorageMaterialsPlugin.GetSafeStorageGrid(
                effectiveCapacity,
                out int targetWidth,
                out int targetHeight
            );
            // Refused because any stack in column 8 or beyond counts as inaccessible.
            if (targetWidth > UiSafeMaximumWidth)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Refused non-UI-safe target width "
                    + targetWidth;
                Jotunn.Logger.LogError(
                    name + ": Capacity safety refused target wider than 8 columns."
                );
                MaterialIssueDiagnostics.Report(
                    transform,
                    MaterialIssueState.Kind.Capacity,
                    "Capacity update blocked",
                    lastSafetyAction,
                    "Item-preservation checks refused the requested grid change. See the log before further changes."
                );
                return;
            }

            // Live size read through reflection, falling back to the container's mirror values.
            int currentWidth = ReadDimension(InventoryWidth, inventory, container.m_width);
            int currentHeight = ReadDimension(InventoryHeight, inventory, container.m_height);
            // Stops only when both the reflected and the mirrored size already equal the target
            // and nothing is out of bounds, past column 7 or overlapping. Matching sizes with
            // overlapping stacks still go on to relocation.
            if (
                currentWidth == targetWidth
                && currentHeight == targetHeight
                && container.m_width == targetWidth
                && container.m_height == targetHeight
                && CountInaccessibleStacks(inventory, targetWidth, targetHeight) == 0
            )
            {
                RefreshHiddenStackObservation();
                lastSafetyAction = effectiveCapacity == preferredCapacity
                    ? "Grid stable"
                    : "Holding larger grid because stack count exceeds requested capacity";
                return;
            }

            // An unknown and an open state both defer without growing the grid, so an open UI is
            // not resized under the player.
            bool containerUsageKnown;
            bool containerInUse = IsContainerInUse(out containerUsageKnown);
            if (!containerUsageKnown)
            {
                lastSafetyAction = "Deferred: could not prove container is closed";
                return;
            }

            if (containerInUse)
            {
                lastSafetyAction = "Deferred while container is open";
                return;
            }

            // Captures references, positions and identity fields so later steps can both check
            // that nothing changed and restore the original positions.
            var snapshots = CaptureSnapshots();
            if (snapshots == null)
            {
                lastSafetyAction = "Deferred: could not snapshot inventory";
                return;
            }

            // Use a complete replacement map rather than a transient swap-based allocator, and
            // apply the final layout only after the entire map is known.
            Dictionary<ItemDrop.ItemData, Vector2i> plan;
            // The plan assigns every stack a distinct cell inside the target grid before any
            // position is written.
            if (!TryBuildRelocationPlan(snapshots, targetWidth, targetHeight, out plan))
            {
                lastSafetyAction = "Deferred: no validated destination for every stack";
                return;
            }

            // Zero moves means only the grid size changes, so the ownership and Changed checks
            // below are skipped.
            int moved = CountPlannedMoves(plan);
            // Changing positions requires local ownership of the network object. A resize alone
            // does not.
            if (moved > 0 && !CanMutateInventory())
            {
                lastSafetyAction = "Deferred relocation: waiting for authoritative owner";
                return;
            }

            if (moved > 0 && InventoryChangedMethod == null)
            {
                if (!warnedMissingChanged)
                {
                    warnedMissingChanged = true;
                    Jotunn.Logger.LogError(
                        "DynamicStorage Materials cannot resolve Inventory.Changed; item-coordinate migration is disabled to preserve items."
                    );
                }

                lastSafetyAction = "Deferred: persistence callback unavailable";
                return;
            }

            // Grown before moving items and before narrowing, so the bounds never drop below 10x10
            // while positions change. If the final write fails, this larger grid remains.
            if (!EnsureAtLeastMigrationEnvelope())
            {
                lastSafetyAction = "Deferred: load envelope could not be verified";
                return;
            }

            if (moved > 0)
            {
                // Writes m_gridPos in place without notifying, so a validation failure can still
                // be undone with no persisted change.
                ApplyPlan(plan);

                // Validate the final layout before any narrower authoritative bound is persisted.
                bool validatedBeforePersistence = ValidateSnapshots(
                    snapshots,
                    targetWidth,
                    targetHeight
                );
                // Nothing has been persisted yet, so restoring positions alone undoes the move.
                if (!validatedBeforePersistence)
                {
                    RestoreSnapshots(snapshots);
                    lastSafetyAction = "Rollback: validation failed before persistence";
                    Jotunn.Logger.LogError(
                        name + ": Capacity relocation validation failed; original positions restored."
                    );
                    MaterialIssueDiagnostics.Report(
                        transform,
                        MaterialIssueState.Kind.Capacity,
                        "Capacity update blocked",
                        lastSafetyAction,
                        "The attempted coordinate change was rolled back. Item amounts were not changed by this capacity operation."
                    );
                    return;
                }

                // If persisting fails, positions are restored and Changed is attempted again so
                // the restored layout is what gets saved.
                if (!NotifyInventoryChanged(inventory))
                {
                    RestoreSnapshots(snapshots);
                    NotifyInventoryChanged(inventory);
                    lastSafetyAction = "Rollback: could not persist relocated coordinates";
                    Jotunn.Logger.LogError(
                        name + ": Capacity relocation persistence failed; original positions restored."
                    );
                    MaterialIssueDiagnostics.Report(
                        transform,
                        MaterialIssueState.Kind.Capacity,
                        "Capacity update blocked",
                        lastSafetyAction,
                        "Coordinate restoration was attempted. See the log; no item amounts are changed by capacity relocation."
                    );
                    return;
                }

                // Checks again after Changed ran, in case the callback altered the item list or
                // positions.
                if (!ValidateSnapshots(snapshots, targetWidth, targetHeight))
                {
                    RestoreSnapshots(snapshots);
                    NotifyInventoryChanged(inventory);
                    lastSafetyAction = "Rollback: post-persistence validation failed";
                    Jotunn.Logger.LogError(
                        name + ": Capacity relocation post-persistence validation failed; original positions restored."
                    );
                    MaterialIssueDiagnostics.Report(
                        transform,
                        MaterialIssueState.Kind.Capacity,
                        "Capacity update blocked",
                        lastSafetyAction,
                        "Coordinate restoration was attempted. See the log; no item amounts are changed by capacity relocation."
                    );
                    return;
                }
            }

            // The visible commit uses the exact same verified writer as the 10x10 envelope. Keep
            // that envelope if the final narrower bound cannot be proven by readback.
            if (!SetVerifiedGrid(targetWidth, targetHeight))
            {
                EnsureAtLeastMigrationEnvelope();
                // The envelope written just above stays in place as the live grid.
                lastSafetyAction = "Deferred: final grid write/readback failed; recovery grid retained";
                MaterialIssueDiagnostics.Report(
                    transform,
                    MaterialIssueState.Kind.Capacity,
                    "Capacity update blocked",
                    lastSafetyAction,
                    "The requested grid could not be confirmed. Check the log before further capacity changes."
                );
                return;
            }

            // Re-scans now that the width is within 8 columns, which resets the sticky hidden
            // count when nothing is hidden.
            RefreshHiddenStackObservation();
            lastSafetyAction = moved > 0
                ? string.Format(
                    "Restored {0} stack(s); committed {1}x{2}",
                    moved,
                    targetWidth,
                    targetHeight
                )
                : string.Format("Committed UI-safe grid {0}x{1}", targetWidth, targetHeight);
            // A successful commit clears any earlier capacity issue reported for this object.
            MaterialIssueDiagnostics.Clear(
                transform,
                MaterialIssueState.Kind.Capacity
            );
            RefreshVisualFill();
            if (MaterialLogging.DebugEnabled)
            {
                Jotunn.Logger.LogInfo(
                    name + string.Format(
                        ": safe grid committed {0}x{1} -> {2}x{3}; ",
                        currentWidth,
                        currentHeight,
                        targetWidth,
                        targetHeight
                    ) + string.Format(
                        "stacks={0}, moved={1}, requested={2}, effective={3}.",
                        stacks,
                        moved,
                        preferredCapacity,
                        effectiveCapacity
                    )
                );
            }
        }

        /// <summary>
        /// Grows each axis to at least 10 and never shrinks one: 5x4 becomes 10x10 and 12x3 becomes
        /// 12x10. It returns false without a container and inventory, or when the verified write
        /// fails.
        /// </summary>
        private bool EnsureAtLeastMigrationEnvelope()
        {
            if (!container || inventory == null)
            {
                return false;
            }

            int currentWidth = ReadDimension(
                InventoryWidth,
                inventory,
                container.m_width
            );
            int currentHeight = ReadDimension(
                InventoryHeight,
                inventory,
                container.m_height
            );
            int width = Mathf.Max(currentWidth, MigrationEnvelopeWidth);
            int height = Mathf.Max(currentHeight, MigrationEnvelopeHeight);
            return SetVerifiedGrid(width, height);
        }

        /// <summary>
        /// Hands MaterialGridWriteRules.Commit delegates that write each reflected dimension, read
        /// each one back with -1 as a failure value no valid size can match, and mirror the size
        /// onto the Container. Returns false without a container and inventory.
        /// </summary>
        private bool SetVerifiedGrid(int width, int height)
        {
            if (!container || inventory == null)
            {
                return false;
            }

            return MaterialGridWriteRules.Commit(
                width,
                height,
                () => WriteDimension(InventoryWidth, inventory, width),
                () => WriteDimension(InventoryHeight, inventory, height),
                () => ReadDimension(InventoryWidth, inventory, -1),
                () => ReadDimension(InventoryHeight, inventory, -1),
                () =>
                {
                    // Convenience mirrors only after both authoritative bounds are proven.
                    container.m_width = width;
                    container.m_height = height;
                }
            );
        }

        /// <summary>
        /// Requires a valid network view with a ZDO that this peer owns.
        /// </summary>
        private bool CanMutateInventory()
        {
            return nview && nview.IsValid() && nview.GetZDO() != null && nview.IsOwner();
        }

        /// <summary>
        /// known becomes true only when the reflected call returns a bool. A missing method, a
        /// missing container or a thrown exception all leave it false, and callers treat that as a
        /// reason to defer.
        /// </summary>
        private bool IsContainerInUse(out bool known)
        {
            known = false;
            if (!container || ContainerIsInUse == null)
            {
                return false;
            }

            try
            {
                object result = ContainerIsInUse.Invoke(container, null);
                if (result is bool)
                {
                    known = true;
                    return (bool)result;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns null without an inventory, an empty list when the item list is null, and skips
        /// null entries. The snapshot keeps each item by reference, so validation can later match
        /// items by identity.
        /// </summary>
        private List<ItemSnapshot> CaptureSnapshots()
        {
            if (inventory == null)
            {
                return null;
            }

            var current = inventory.GetAllItems();
            if (current == null)
            {
                return new List<ItemSnapshot>();
            }

            var result = new List<ItemSnapshot>(current.Count);
            foreach (var item in current)
            {
                if (item == null)
                {
                    continue;
                }

                result.Add(new ItemSnapshot
                {
                    Item = item,
                    Position = item.m_gridPos,
                    PrefabName = item.m_dropPrefab
                        ? item.m_dropPrefab.name
                        : string.Empty,
                    Stack = item.m_stack,
                    Quality = item.m_quality,
                    Durability = item.m_durability,
                    Variant = item.m_variant,
                    CrafterId = item.m_crafterID,
                    CrafterName = item.m_crafterName ?? string.Empty
                });
            }

            return result;
        }

        /// <summary>
        /// First pass: each in-bounds item keeps its cell unless an earlier item already claimed
        /// it. Second pass: the rest fill free cells in row-major order. Example on 3x2 with items
        /// at (0,0), (0,0) and (5,1): the first stays, the second gets (1,0) and the third gets
        /// (2,0).
        /// </summary>
        private static bool TryBuildRelocationPlan(
            List<ItemSnapshot> snapshots,
            int width,
            int height,
            out Dictionary<ItemDrop.ItemData, Vector2i> plan)
        {
            plan = new Dictionary<ItemDrop.ItemData, Vector2i>();
            if (snapshots == null)
            {
                return false;
            }

            // More stacks than cells is unrecoverable without deleting an item. Refuse before any
            // write.
            if (snapshots.Count > width * height)
            {
                return false;
            }

            bool[,] occupied = new bool[width, height];
            var unresolved = new List<ItemSnapshot>();
            foreach (var snapshot in snapshots)
            {
                if (snapshot == null || snapshot.Item == null)
                {
                    return false;
                }

                int x = snapshot.Position.x;
                int y = snapshot.Position.y;
                if (x >= 0 && y >= 0 && x < width && y < height && !occupied[x, y])
                {
                    occupied[x, y] = true;
                    plan[snapshot.Item] = snapshot.Position;
                }
                else
                {
                    unresolved.Add(snapshot);
                }
            }

            // The cursor only moves forward. Every cell behind it was either found occupied or
            // just filled, so no later search needs to look back.
            int cursorX = 0;
            int cursorY = 0;
            foreach (var snapshot in unresolved)
            {
                bool placed = false;
                for (int y = cursorY; y < height && !placed; y++)
                {
                    for (int x = y == cursorY ? cursorX : 0; x < width; x++)
                    {
                        if (occupied[x, y])
                        {
                            continue;
                        }

                        occupied[x, y] = true;
                        plan[snapshot.Item] = new Vector2i(x, y);
                        cursorX = x + 1;
                        cursorY = y;
                        if (cursorX >= width)
                        {
                            cursorX = 0;
                            cursorY++;
                        }

                        placed = true;
                        break;
                    }
                }

                if (!placed)
                {
                    return false;
                }
            }

            // Counts differ if the same item reference appears twice, because the dictionary key
            // collapses, and such a plan is rejected.
            return plan.Count == snapshots.Count;
        }

        /// <summary>
        /// Counts items whose planned cell differs from their current position. It is read before
        /// ApplyPlan, so it measures real moves.
        /// </summary>
        private static int CountPlannedMoves(
            Dictionary<ItemDrop.ItemData, Vector2i> plan)
        {
            if (plan == null)
            {
                return 0;
            }

            int moved = 0;
            foreach (var pair in plan)
            {
                var item = pair.Key;
                if (item == null)
                {
                    continue;
                }

                var target = pair.Value;
                if (item.m_gridPos.x != target.x || item.m_gridPos.y != target.y)
                {
                    moved++;
                }
            }

            return moved;
        }

        /// <summary>
        /// Mutates positions in place. Persisting is left to NotifyInventoryChanged.
        /// </summary>
        private static void ApplyPlan(Dictionary<ItemDrop.ItemData, Vector2i> plan)
        {
            foreach (var pair in plan)
            {
                if (pair.Key != null)
                {
                    pair.Key.m_gridPos = pair.Value;
                }
            }
        }

        /// <summary>
        /// Writes every captured position back onto its item reference.
        /// </summary>
        private static void RestoreSnapshots(List<ItemSnapshot> snapshots)
        {
            if (snapshots == null)
            {
                return;
            }

            foreach (var snapshot in snapshots)
            {
                if (snapshot != null && snapshot.Item != null)
                {
                    snapshot.Item.m_gridPos = snapshot.Position;
                }
            }
        }

        /// <summary>
        /// Passes only if every live item sits inside width x height with no two in one cell, the
        /// live non-null count equals the snapshot count, every snapshot item is still present by
        /// reference, and prefab, stack, quality, durability within 0.0001, variant and crafter all
        /// match.
        /// </summary>
        private bool ValidateSnapshots(
            List<ItemSnapshot> snapshots,
            int width,
            int height)
        {
            if (snapshots == null || inventory == null)
            {
                return false;
            }

            var currentItems = inventory.GetAllItems();
            if (currentItems == null)
            {
                // A null list is valid only when nothing was captured.
                return snapshots.Count == 0;
            }

            int liveCount = 0;
            var expected = new HashSet<ItemDrop.ItemData>();
            var cells = new HashSet<int>();
            foreach (var item in currentItems)
            {
                if (item == null)
                {
                    continue;
                }

                liveCount++;
                expected.Add(item);
                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                if (x < 0 || y < 0 || x >= width || y >= height)
                {
                    return false;
                }

                // y * width + x is unique per cell because x was checked to be below width.
                int key = y * width + x;
                if (!cells.Add(key))
                {
                    return false;
                }
            }

            if (liveCount != snapshots.Count)
            {
                return false;
            }

            foreach (var snapshot in snapshots)
            {
                var item = snapshot.Item;
                if (item == null || !expected.Contains(item))
                {
                    return false;
                }

                string prefabName = item.m_dropPrefab ? item.m_dropPrefab.name : string.Empty;
                if (!string.Equals(prefabName, snapshot.PrefabName, StringComparison.Ordinal)
                    || item.m_stack != snapshot.Stack
                    || item.m_quality != snapshot.Quality
                    || Math.Abs(item.m_durability - snapshot.Durability) > 0.0001f
                    || item.m_variant != snapshot.Variant
                    || item.m_crafterID != snapshot.CrafterId
                    || !string.Equals(
                        item.m_crafterName ?? string.Empty,
                        snapshot.CrafterName,
                        StringComparison.Ordinal)
                )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rounds a stack count up to the next tier of 10, 20, 40, 60 or 80: 11 becomes 20 and 41
        /// becomes 60. Above 80 it returns int.MaxValue so ApplySafeCapacity defers.
        /// </summary>
        private static int SmallestSupportedCapacityForStacks(int stacks)
        {
            if (stacks <= 10)
            {
                return 10;
            }

            if (stacks <= 20)
            {
                return 20;
            }

            if (stacks <= 40)
            {
                return 40;
            }

            if (stacks <= 60)
            {
                return 60;
            }

            if (stacks <= ForgeStorageCapacity.MaximumRecoveryCapacity)
            {
                return ForgeStorageCapacity.MaximumRecoveryCapacity;
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Fills only missing references, and keeps the previous inventory when the container
        /// currently returns null.
        /// </summary>
        private void CacheReferences()
        {
            if (!container)
            {
                container = GetComponent<Container>();
            }

            if (!nview)
            {
                nview = GetComponent<ZNetView>();
            }

            if (!container)
            {
                return;
            }

            var current = container.GetInventory();
            if (current != null)
            {
                inventory = current;
            }
        }


        /// <summary>
        /// Redraws the sibling visual stack, if there is one, after the grid or its contents
        /// change.
        /// </summary>
        private void RefreshVisualFill()
        {
            var fill = GetComponent<ForgeVisualStack>();
            if (fill)
            {
                fill.Refresh();
            }
        }

        /// <summary>
        /// Counts stacks hidden in the live grid. A positive count is stored and returned. Zero
        /// resets the stored count only when the live width is 1 to 8; otherwise the last positive
        /// count is still returned.
        /// </summary>
        private int RefreshHiddenStackObservation()
        {
            int liveWidth = inventory != null
                ? ReadDimension(
                    InventoryWidth,
                    inventory,
                    container ? container.m_width : 0)
                : 0;
            int liveHeight = inventory != null
                ? ReadDimension(
                    InventoryHeight,
                    inventory,
                    container ? container.m_height : 0)
                : 0;
            int hidden = CountInaccessibleStacks(inventory, liveWidth, liveHeight);
            if (hidden > 0)
            {
                lastKnownInaccessibleStacks = hidden;
                return hidden;
            }

            if (liveWidth > 0 && liveWidth <= UiSafeMaximumWidth)
            {
                lastKnownInaccessibleStacks = 0;
            }

            return lastKnownInaccessibleStacks;
        }

        /// <summary>
        /// Each item counts once if it lies outside the live grid, sits in column 8 or beyond, or
        /// shares a cell with an earlier item. The key puts y in the high 32 bits and x, read as
        /// unsigned, in the low bits.
        /// </summary>
        private static int CountInaccessibleStacks(Inventory target, int liveWidth, int liveHeight)
        {
            if (target == null)
            {
                return 0;
            }

            var items = target.GetAllItems();
            if (items == null)
            {
                return 0;
            }

            int hidden = 0;
            var occupied = new HashSet<long>();
            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                bool invalid = x < 0 || y < 0 || x >= liveWidth || y >= liveHeight;
                bool beyondWidthBudget = x >= UiSafeMaximumWidth;
                bool duplicate = !occupied.Add((((long)y) << 32) | (uint)x);
                if (invalid || beyondWidthBudget || duplicate)
                {
                    hidden++;
                }
            }

            return hidden;
        }

        /// <summary>
        /// Reports the occupied coordinate range along with counts outside the live grid and
        /// outside the UI width. Unlike CountInaccessibleStacks, it does not count shared cells.
        /// </summary>
        private static void GetOccupiedDiagnostics(
            Inventory target,
            int width,
            int height,
            out string bounds,
            out int outsideLiveGrid,
            out int inaccessibleUi)
        {
            outsideLiveGrid = 0;
            inaccessibleUi = 0;
            if (target == null)
            {
                bounds = "None";
                return;
            }

            var items = target.GetAllItems();
            if (items == null || items.Count == 0)
            {
                bounds = "Empty";
                return;
            }

            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            int stacks = 0;
            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                stacks++;
                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                minX = Mathf.Min(minX, x);
                minY = Mathf.Min(minY, y);
                maxX = Mathf.Max(maxX, x);
                maxY = Mathf.Max(maxY, y);
                bool outside = x < 0 || y < 0 || x >= width || y >= height;
                if (outside)
                {
                    outsideLiveGrid++;
                }

                if (outside || x >= UiSafeMaximumWidth)
                {
                    inaccessibleUi++;
                }
            }

            // Still reports Empty when the list held only null entries.
            bounds = stacks == 0
                ? "Empty"
                : string.Format("x={0}..{1}, y={2}..{3}", minX, maxX, minY, maxY);
        }

        /// <summary>
        /// Returns -1 for a missing inventory, so callers can tell that apart from an empty one,
        /// which returns 0.
        /// </summary>
        private static int CountStacks(Inventory target)
        {
            if (target == null)
            {
                return -1;
            }

            var items = target.GetAllItems();
            if (items == null)
            {
                return 0;
            }

            int stacks = 0;
            foreach (var item in items)
            {
                if (item != null)
                {
                    stacks++;
                }
            }

            return stacks;
        }

        /// <summary>
        /// Picks the first declared Changed method whose parameters all have defaults or are bool.
        /// A parameterless overload qualifies.
        /// </summary>
        private static MethodInfo ResolveInventoryChangedMethod()
        {
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                if (method == null || method.Name != "Changed")
                {
                    continue;
                }

                var parameters = method.GetParameters();
                bool optionalOnly = true;
                foreach (var parameter in parameters)
                {
                    if (!parameter.HasDefaultValue && parameter.ParameterType != typeof(bool))
                    {
                        optionalOnly = false;
                        break;
                    }
                }

                if (optionalOnly)
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills each parameter with its default, or false for a bool without a default. It returns
        /// false, and logs, when the call throws.
        /// </summary>
        private static bool NotifyInventoryChanged(Inventory target)
        {
            if (target == null || InventoryChangedMethod == null)
            {
                return false;
            }

            try
            {
                var parameters = InventoryChangedMethod.GetParameters();
                var arguments = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i];
                    arguments[i] = parameter.HasDefaultValue
                        ? parameter.DefaultValue
                        : false;
                }

                InventoryChangedMethod.Invoke(target, arguments);
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError(
                    "Materials inventory change notification failed: " + ex.Message
                );
                return false;
            }
        }

        /// <summary>
        /// Returns the fallback when the handle or the target is missing, or when reading or
        /// casting throws.
        /// </summary>
        private static int ReadDimension(FieldInfo field, Inventory target, int fallback)
        {
            if (field == null || target == null)
            {
                return fallback;
            }

            try
            {
                return (int)field.GetValue(target);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns true only when the value read back equals the one just written.
        /// </summary>
        private static bool WriteDimension(FieldInfo field, Inventory target, int value)
        {
            if (field == null || target == null)
            {
                return false;
            }

            try
            {
                field.SetValue(target, value);
                return (int)field.GetValue(target) == value;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError(
                    "Materials inventory dimension update failed: " + ex.Message
                );
                return false;
            }
        }

        /// <summary>
        /// Values captured before relocation. Position drives planning and rollback, and the
        /// remaining fields are compared by ValidateSnapshots.
        /// </summary>
        private sealed class ItemSnapshot
        {
            internal ItemDrop.ItemData Item;
            internal Vector2i Position;
            internal string PrefabName;
            internal int Stack;
            internal int Quality;
            internal float Durability;
            internal int Variant;
            internal long CrafterId;
            internal string CrafterName;
        }
    }
}
