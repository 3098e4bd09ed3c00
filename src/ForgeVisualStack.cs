using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Shows a pile's fill stages in list order: the first stages appear first as the storage
    /// fills, and all of them at 100%.
    /// </summary>
    internal sealed class ForgeVisualStack : MonoBehaviour
    {
        // Public so a cloned piece gets its own stages, remapped to the clone's children.
        public List<Transform> stackMeshes = new List<Transform>();
        private List<Transform> appliedStages;
        private int appliedCount = -1;
        private float nextPoll;

        /// <summary>
        /// Fill is 0 to 100. Any fill above zero shows at least one stage and the count rounds up,
        /// so 100 shows every stage. Example: 8 stages at 30% gives ceil(2.4) = 3. With
        /// keepFirstStage an empty pile still shows its first stage, so it stays visible and
        /// solid; without it, an empty pile shows none.
        /// </summary>
        internal static int CalculateVisibleStageCount(float fill, int stageCount, bool keepFirstStage)
        {
            if (stageCount <= 0) return 0;
            // NaN and negative fills count as empty.
            float share = fill > 0f ? Mathf.Min(fill, 100f) / 100f : 0f;
            // The small tolerance keeps float error from adding a stage: 1 of 3 slots is
            // 33.333336%, which must give exactly 1 of 3 stages.
            int visible = share > 0f ? Mathf.Max(1, Mathf.CeilToInt(share * stageCount - 0.001f)) : 0;
            return Mathf.Clamp(visible, keepFirstStage ? 1 : 0, stageCount);
        }

        /// <summary>
        /// Bar stacks keep their own colliders and may look empty. Piles rely on the collision
        /// proxy, so they always keep their first stage.
        /// </summary>
        private bool KeepFirstStage
        {
            get
            {
                ForgeStorageCapacity capacity = GetComponent<ForgeStorageCapacity>();
                return !capacity || !capacity.IsBarStack;
            }
        }

        internal void SetVisualsActive(float fillPercent)
        {
            if (stackMeshes == null) return;
            Apply(CalculateVisibleStageCount(fillPercent, stackMeshes.Count, KeepFirstStage));
        }

        /// <summary>
        /// Recomputes the fill from the piece's inventory and shows the matching stages. A piece
        /// without a valid network object (a prefab or the placement ghost) keeps what it shows.
        /// </summary>
        internal void Refresh()
        {
            if (stackMeshes != null && TryReadFill(out float fill)) SetVisualsActive(fill);
        }

        internal static void RefreshAll()
        {
            foreach (ForgeVisualStack stack in FindObjectsOfType<ForgeVisualStack>())
                if (stack) stack.Refresh();
        }

        private void Update()
        {
            // Polled every half second of unscaled time, so it follows items moved in or out.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.5f;
            if (stackMeshes == null || !TryReadFill(out float fill)) return;
            int visible = CalculateVisibleStageCount(fill, stackMeshes.Count, KeepFirstStage);
            // Stages are switched only when the count or the list changed, so mesh-debug overrides
            // hold until the contents change. Collision is refreshed anyway, because layout,
            // rotation and mask steps may have moved the stages since.
            if (visible != appliedCount || !ReferenceEquals(stackMeshes, appliedStages)) Apply(visible);
            else RefreshCollision();
        }

        private bool TryReadFill(out float fill)
        {
            fill = 0f;
            ZNetView view = GetComponent<ZNetView>();
            if (!view || !view.IsValid() || view.GetZDO() == null) return false;
            Container container = GetComponent<Container>();
            Inventory inventory = container ? container.GetInventory() : null;
            if (inventory == null) return true;
            // The placed appearance knows the saved "Looks full at" and fill basis.
            PlacedAppearance appearance = GetComponent<PlacedAppearance>();
            if (appearance)
            {
                fill = appearance.GetVisualFillPercentage(inventory);
                return true;
            }
            ForgeStorageCapacity capacity = GetComponent<ForgeStorageCapacity>();
            fill = MaterialFullnessDebug.Fill(inventory, capacity
                ? capacity.GetVisualFillPercentage(inventory, "Occupied Slots", capacity.IsBarStack ? "100%" : "Match Storage Capacity")
                : inventory.SlotsUsedPercentage());
            return true;
        }

        private void Apply(int visible)
        {
            for (int index = 0; index < stackMeshes.Count; index++)
                if (stackMeshes[index]) stackMeshes[index].gameObject.SetActive(index < visible);
            appliedCount = visible;
            appliedStages = stackMeshes;
            RefreshCollision();
        }

        private void RefreshCollision()
        {
            ForgePileCollisionProxy proxy = GetComponent<ForgePileCollisionProxy>();
            if (proxy) proxy.RefreshFromStages(stackMeshes);
        }
    }
}
