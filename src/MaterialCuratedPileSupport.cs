/*
 * A component that keeps the vertical placement of curated display items in step with which of
 * them are shown. Bind adds it to a holder, matches each pose of a group to a stage transform by
 * name, and records each stage's starting local position and a floor offset. Apply must come after
 * Bind, since the arrays are only allocated there. Each Apply compares the current active flags
 * with the last ones. Only when they differ, or on the first call, does it rerun
 * MaterialCuratedPileLayout.Drops and reset every found stage from its recorded position.
 */
using UnityEngine;

namespace DynamicStorageMaterials;

// Keeps curated pile items resting on the floor or on the items below them
// as items appear and disappear.
internal sealed class MaterialCuratedPileSupport : MonoBehaviour
{
    private MaterialCuratedPose[] poses = null!;
    private Transform[] nodes = null!;
    /// <summary>
    /// Local positions captured at Bind. Apply always offsets from these, so repeated calls don't
    /// add up.
    /// </summary>
    private Vector3[] positions = null!;
    /// <summary>
    /// Floor offset for each pose; it stays 0 when no stage or floor was found.
    /// </summary>
    private float[] floors = null!;
    private float[] targets = null!;
    private bool[] active = null!;
    /// <summary>
    /// Active flags from the previous Apply, used to skip recomputing when nothing has changed.
    /// </summary>
    private bool[] previous = null!;
    /// <summary>
    /// Forces the first Apply to place every stage even if no flag has changed.
    /// </summary>
    private bool first = true;

    internal static void Bind(
        Transform holder, string group, System.Collections.Generic.List<Transform> stages)
    {
        // Passes a vertical scale of 1, which only affects the Boss Rewards target heights.
        Bind(holder, group, stages, 1f);
    }

    internal static void Bind(
        Transform holder, string group, System.Collections.Generic.List<Transform> stages,
        float verticalScale)
    {
        MaterialCuratedPileSupport support = holder.gameObject.AddComponent<
            MaterialCuratedPileSupport>();
        support.poses = MaterialCuratedPileLayout.Poses(group);
        int poseCount = support.poses.Length;
        support.nodes = new Transform[poseCount];
        support.positions = new Vector3[poseCount];
        support.floors = new float[poseCount];
        support.targets = new float[poseCount];
        support.active = new bool[poseCount];
        support.previous = new bool[poseCount];
        for (int i = 0; i < poseCount; i++)
        {
            MaterialCuratedPose pose = support.poses[i];
            // Vendor stages are found by a fixed prefix plus the id; other groups use the name
            // that MaterialBossDisplayRules.Stage gives for the id and copy. The first stage with
            // that name wins.
            string expected = group == "Vendor Items" ?
                "DSM_Vendor_" + pose.Id :
                MaterialBossDisplayRules.Stage(pose.Id, pose.Copy);
            Transform node = stages.Find(x => x != null && x!.name == expected)!;
            support.nodes[i] = node;
            // A missing stage leaves its slot null, which Apply treats as inactive.
            if (!node)
            {
                continue;
            }

            support.positions[i] = node!.localPosition;
            // Boss rewards take the captured target height, scaled vertically,
            // off the measured floor so the drop lands on the displayed model.
            if (group == "Boss Rewards")
            {
                support.targets[i] =
                    MaterialBossMiniSettings.Capture(pose.Id).Y * verticalScale;
            }
            float floor;
            if (group == "Boss Rewards" ?
                    MaterialRewardGrounding.TryFloor(pose.Id, node!, holder, out floor) :
                    MaterialGrounding.TryFloor(node!, holder, out floor))
            {
                // Stores floor minus target, and the target is 0 outside Boss Rewards. Example: a
                // floor of 0.03 with a target of 0.01 stores 0.02, which Drops turns into a shift
                // of at least -0.02. When no floor is found, the entry stays 0.
                support.floors[i] = floor - support.targets[i];
            }
        }
    }

    internal void Apply()
    {
        bool signatureChanged = first;
        first = false;
        for (int i = 0; i < nodes.Length; i++)
        {
            active[i] = nodes[i] && nodes[i]!.gameObject.activeSelf;
            if (active[i] != previous[i])
            {
                signatureChanged = true;
            }

            previous[i] = active[i];
        }

        if (!signatureChanged)
        {
            return;
        }

        // Drops yields 0 for inactive stages, so a hidden stage goes back to its captured
        // position.
        float[] drops = MaterialCuratedPileLayout.Drops(poses, floors, active);
        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i])
            {
                nodes[i]!.localPosition = positions[i] + Vector3.up * drops[i];
            }
        }
    }
}
