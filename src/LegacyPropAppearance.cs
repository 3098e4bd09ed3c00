/*
 * Keeps per-piece prop appearance settings in the piece's ZDO, and moves display meshes without
 * touching a piece's physical parts. LegacyPropAppearance reads and writes a fixed set of prefixed
 * ZDO keys, clamping each value to the same range on both paths, and can overlay live-tuning
 * captures on the stored state. LegacyRenderTransforms reparents each display root under a
 * generated chain that cancels its ancestors back to piece space, applies stacked translation,
 * rotation and uniform scale operations there, then replays the ancestors. It records each
 * renderer's piece-space bounds before any move in a shared, reference-counted table, and Restore
 * undoes an instance's operations in reverse.
 */
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace DynamicStorageMaterials
{
    /// <summary>
    /// Static helpers over the piece's networked ZDO. Every key is Key plus a field name, and Read
    /// and Save use matching clamps, so a value written by one reads back unchanged.
    /// </summary>
    internal static class LegacyPropAppearance
    {
        /// <summary>
        /// Prefix shared by every ZDO key; changing it leaves values already stored on placed
        /// pieces unread.
        /// </summary>
        private const string Key = "DSM.PropAppearance.";
        /// <summary>
        /// Returns the stored state, using defaults for missing keys and clamping each value into
        /// its range. A missing, invalid or unattached view yields a fresh LegacyPropState with its
        /// own defaults. Example: a stored Scale of 5 reads back as 3.
        /// </summary>
        internal static LegacyPropState Read(Transform piece)
        {
            ZNetView view = piece ? piece.GetComponent<ZNetView>() : null;
            ZDO z = view && view.IsValid() ? view.GetZDO() : null;
            if (z == null)
                return new LegacyPropState();
            return new LegacyPropState
            {
                FitMode = MaterialContainerVisualOptions.NormalizeFit(z.GetString(Key + "FitMode", "Automatic")),
                MaskFootprint = Mathf.Clamp(z.GetFloat(Key + "MaskFootprint", 1f), .1f, 1.5f),
                StrawColour = MaterialStrawOptions.NormalizeColour(z.GetString(Key + "StrawColour", "Natural")),
                StrawTextureScale = Mathf.Clamp(z.GetFloat(Key + "StrawTextureScale", 2f), .5f, 8f),
                StrawBumpStrength = Mathf.Clamp(z.GetFloat(Key + "StrawBumpStrength", 1f), 0f, 3f),
                StrawRelief = Mathf.Clamp(z.GetFloat(Key + "StrawRelief", .012f), 0f, .04f),
                StrawBrightness = Mathf.Clamp(z.GetFloat(Key + "StrawBrightness", .85f), .3f, 1.5f),
                NestStrength = Mathf.Clamp(z.GetFloat(Key + "NestStrength", 0f), 0f, 1f),
                NestHeight = Mathf.Clamp(z.GetFloat(Key + "NestHeight", .05f), 0f, .15f),
                NestWidth = Mathf.Clamp(z.GetFloat(Key + "NestWidth", .35f), .1f, .8f),
                MaskStrength = Mathf.Clamp01(z.GetFloat(Key + "MaskStrength", 0f)),
                PileScale = Mathf.Clamp(z.GetFloat(Key + "PileScale", 1f), .1f, 3f),
                PileOffset = Mathf.Clamp(z.GetFloat(Key + "PileOffset", 0f), -2f, 2f),
                PlaneSurface = MaterialFillSurface.Normalize(z.GetString(Key + "PlaneSurface", "Neutral fill")),
                Scale = Mathf.Clamp(z.GetFloat(Key + "Scale", 1f), .5f, 3f),
                Height = Mathf.Clamp(z.GetFloat(Key + "Height", 1f), .5f, 3f),
                FillHeight = Mathf.Clamp(z.GetFloat(Key + "FillHeight", 0f), -1f, 1f),
                FillScale = Mathf.Clamp(z.GetFloat(Key + "FillScale", 1f), .1f, 1.5f),
                Offset = Mathf.Clamp(z.GetFloat(Key + "Offset", 0f), -.5f, .5f)
            };
        }
        /// <summary>
        /// Starts from the stored state. Only while live tuning is on, the style is not Pile and
        /// the piece has a PlacedAppearance, the configuration captured for its editor material and
        /// style overwrites fields through Apply. The ZDO itself is not changed.
        /// </summary>
        internal static LegacyPropState Effective(Transform piece, string style)
        {
            LegacyPropState state = Read(piece);
            PlacedAppearance appearance = piece
                ? piece.GetComponent<PlacedAppearance>() : null;
            if (MaterialLiveTuning.Enabled && style != "Pile" && appearance)
                MaterialContainerConfiguration.Capture(
                        appearance.EditorMaterialId,
                        style)
                    .Apply(state);
            return state;
        }
        /// <summary>
        /// Writes only when this peer owns a valid view; otherwise returns false, so the caller can
        /// tell that nothing was stored.
        /// </summary>
        internal static bool Save(Transform piece, LegacyPropState state)
        {
            ZNetView v = piece ? piece.GetComponent<ZNetView>() : null;
            if (!v || !v.IsValid() || !v.IsOwner() || v.GetZDO() == null)
                return false;
            // Skips writing when the stored state already has the same Identity, still reporting
            // success, so unchanged saves cause no ZDO writes.
            if (Read(piece).Identity == state.Identity)
                return true;
            ZDO z = v.GetZDO();
            // Each value is clamped with the same bounds Read uses, so out-of-range input is
            // stored at its nearest limit.
            z.Set(Key + "FillHeight", Mathf.Clamp(state.FillHeight, -1f, 1f));
            z.Set(Key + "FillScale", Mathf.Clamp(state.FillScale, .1f, 1.5f));
            z.Set(Key + "Scale", Mathf.Clamp(state.Scale, .5f, 3f));
            z.Set(Key + "Height", Mathf.Clamp(state.Height, .5f, 3f));
            z.Set(Key + "Offset", Mathf.Clamp(state.Offset, -.5f, .5f));
            z.Set(Key + "FitMode", MaterialContainerVisualOptions.NormalizeFit(state.FitMode));
            z.Set(Key + "MaskFootprint", Mathf.Clamp(state.MaskFootprint, .1f, 1.5f));
            z.Set(Key + "StrawColour", MaterialStrawOptions.NormalizeColour(state.StrawColour));
            z.Set(Key + "StrawTextureScale", Mathf.Clamp(state.StrawTextureScale, .5f, 8f));
            z.Set(Key + "StrawBumpStrength", Mathf.Clamp(state.StrawBumpStrength, 0f, 3f));
            z.Set(Key + "StrawRelief", Mathf.Clamp(state.StrawRelief, 0f, .04f));
            z.Set(Key + "StrawBrightness", Mathf.Clamp(state.StrawBrightness, .3f, 1.5f));
            z.Set(Key + "NestStrength", Mathf.Clamp(state.NestStrength, 0f, 1f));
            z.Set(Key + "NestHeight", Mathf.Clamp(state.NestHeight, 0f, .15f));
            z.Set(Key + "NestWidth", Mathf.Clamp(state.NestWidth, .1f, .8f));
            z.Set(Key + "MaskStrength", Mathf.Clamp01(state.MaskStrength));
            z.Set(Key + "PileScale", Mathf.Clamp(state.PileScale, .1f, 3f));
            z.Set(Key + "PileOffset", Mathf.Clamp(state.PileOffset, -2f, 2f));
            z.Set(Key + "PlaneSurface", MaterialFillSurface.Normalize(state.PlaneSurface));
            return true;
        }
        /// <summary>
        /// Measures the barrel mesh as placed under the body anchor of the piece_chest_barrel
        /// prefab, expressed in the prefab root's local space. Returns false when the prefab, mesh
        /// or anchor is missing.
        /// </summary>
        internal static bool TryNativeSize(out Vector3 size)
        {
            size = Vector3.zero;
            GameObject prefab = PrefabManager.Instance.GetPrefab("piece_chest_barrel");
            Mesh mesh = PrefabManager.Cache.GetPrefab<Mesh>("barrel");
            Transform anchor = prefab
                ? MaterialBarrelRegistration.FindBodyAnchor(prefab)
                : null;
            if (!mesh || !anchor)
                return false;
            // Anchor-to-root matrix: anchor local to world, then world to prefab-root local.
            Matrix4x4 map = prefab.transform.worldToLocalMatrix
                * anchor.localToWorldMatrix;
            Bounds source = mesh.bounds;
            // The bounds start as a zero-size box at the mapped centre, so the loop only grows
            // them from there.
            Bounds bounds = new Bounds(map.MultiplyPoint3x4(source.center),
                Vector3.zero);
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, visiting all eight corners of the
            // mesh box; for example, i = 5 gives (+1, -1, +1). Encapsulating the mapped corners
            // gives an axis-aligned box that contains the rotated one.
            for (int i = 0; i < 8; i++)
                bounds.Encapsulate(map.MultiplyPoint3x4(source.center
                    + Vector3.Scale(source.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                        (i & 4) == 0 ? -1 : 1))));
            size = bounds.size;
            // A size of .001 or less on any axis is reported as failure, even though size has
            // already been filled in.
            return size.x > .001f && size.y > .001f && size.z > .001f;
        }
    }

    /// <summary>
    /// Moves display renderers by inserting generated transforms between a node and its parent,
    /// leaving physical siblings where they were. Per-node states and measured bounds are static
    /// and shared by every instance, while owned and measurements record only what this instance
    /// added.
    /// </summary>
    internal sealed class LegacyRenderTransforms
    {
        /// <summary>
        /// Captured local pose and parent of a transform, used to build the inverse and forward
        /// chains and to put a node back.
        /// </summary>
        private sealed class Pose
        {
            internal Transform Node;
            internal Transform Parent;
            internal Vector3 Position;
            internal Vector3 Scale;
            internal Quaternion Rotation;

            internal Pose(Transform node)
            {
                Node = node;
                Parent = node.parent;
                Position = node.localPosition;
                Rotation = node.localRotation;
                Scale = node.localScale;
            }
        }

        /// <summary>
        /// One Apply call's contribution to a node: a piece-space translation, rotation and uniform
        /// scale, stacked in State.Operations.
        /// </summary>
        private sealed class Operation
        {
            internal State State;
            internal Vector3 Translation;
            internal Quaternion Rotation;
            internal float Scale;
        }

        /// <summary>
        /// Per display node: its original pose, the generated root holding the chain, and Mapping,
        /// the piece-space transform that receives the composed operations.
        /// </summary>
        private sealed class State
        {
            internal Pose Original;
            internal Transform Mapping;
            internal GameObject Root;
            internal readonly List<Operation> Operations = new List<Operation>();
        }

        /// <summary>
        /// Piece-space bounds of a renderer, measured before it was moved, with a count of the
        /// instances that depend on them.
        /// </summary>
        private sealed class Physical
        {
            internal Transform Piece;
            internal Bounds Bounds;
            internal int References;
        }

        /// <summary>
        /// Operations this instance added, in order, so Restore can remove them newest first.
        /// </summary>
        private readonly List<Operation> owned = new List<Operation>();
        /// <summary>
        /// Renderers this instance has counted once in the shared physical table.
        /// </summary>
        private readonly HashSet<MeshRenderer> measurements =
            new HashSet<MeshRenderer>();
        private static readonly Dictionary<Transform, State> states =
            new Dictionary<Transform, State>();
        private static readonly Dictionary<MeshRenderer, Physical> physical =
            new Dictionary<MeshRenderer, Physical>();

        /// <summary>
        /// Folds the next operation on top of the accumulated one, so a point p maps to
        /// nextTranslation + nextRotation * nextScale * (translation + rotation * scale * p).
        /// Example: an accumulated translation (1,0,0) at scale 1, followed by scale 2 and
        /// translation (0,1,0) with identity rotation, gives translation (2,1,0) and scale 2.
        /// </summary>
        internal static void Compose(ref Vector3 translation,
            ref Quaternion rotation, ref float scale, Vector3 nextTranslation,
            Quaternion nextRotation, float nextScale)
        {
            translation = nextTranslation + nextRotation * (translation * nextScale);
            rotation = nextRotation * rotation;
            scale *= nextScale;
        }

        /// <summary>
        /// Axis-aligned bounds of the box after mapping each of its eight corners. Starting at the
        /// mapped minimum corner is harmless, since that corner is also visited.
        /// </summary>
        internal static Bounds MapBounds(Bounds source, Matrix4x4 mapping)
        {
            Bounds result = new Bounds(mapping.MultiplyPoint3x4(source.center
                - source.extents), Vector3.zero);
            for (int i = 0; i < 8; i++)
                result.Encapsulate(mapping.MultiplyPoint3x4(source.center
                    + Vector3.Scale(source.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                        (i & 4) == 0 ? -1 : 1))));
            return result;
        }

        /// <summary>
        /// Creates an empty child on the parent's layer with the given local pose.
        /// </summary>
        private static Transform Child(Transform parent, string name, Vector3 position,
            Quaternion rotation, Vector3 scale)
        {
            GameObject child = new GameObject(name) { layer = parent.gameObject.layer };
            child.transform.SetParent(parent, false);
            child.transform.localPosition = position;
            child.transform.localRotation = rotation;
            child.transform.localScale = scale;
            return child.transform;
        }

        /// <summary>
        /// Builds the chain for one node and reparents it. The root goes under the node's parent,
        /// followed by an inverse scale and inverse pose for each ancestor from the nearest
        /// outward, so Mapping sits in piece space. Forward poses then run from the outermost
        /// ancestor back in, so with an identity Mapping the node keeps its world pose.
        /// </summary>
        private static State Create(Transform piece, Transform node)
        {
            // Only strict descendants of the piece are accepted, since the chain is built from the
            // ancestors between the node and the piece.
            if (node == piece || !node.IsChildOf(piece))
                throw new InvalidOperationException(
                    "Display node is not a private piece child.");
            // Rejects subtrees holding colliders, rigidbodies, network views, containers, pieces
            // or wear components, because moving the node would move those too.
            if (node.GetComponentsInChildren<Collider>(true).Length > 0
                || node.GetComponentsInChildren<Rigidbody>(true).Length > 0
                || node.GetComponentsInChildren<ZNetView>(true).Length > 0
                || node.GetComponentsInChildren<Container>(true).Length > 0
                || node.GetComponentsInChildren<Piece>(true).Length > 0
                || node.GetComponentsInChildren<WearNTear>(true).Length > 0)
                throw new InvalidOperationException(
                    "Display node contains physical or storage components.");
            List<Pose> ancestors = new List<Pose>();
            for (Transform ancestor = node.parent; ancestor && ancestor != piece;
                    ancestor = ancestor.parent)
            {
                // An ancestor that already has a state would be moved twice, once by its own chain
                // and again here, so overlapping nodes throw.
                if (states.ContainsKey(ancestor))
                    throw new InvalidOperationException(
                        "Overlapping renderer transformations are unavailable.");
                Pose pose = new Pose(ancestor);
                // A scale near zero has no usable inverse, and 1 / scale below would blow up.
                if (Mathf.Abs(pose.Scale.x) < .000001f
                    || Mathf.Abs(pose.Scale.y) < .000001f
                    || Mathf.Abs(pose.Scale.z) < .000001f)
                    throw new InvalidOperationException(
                        "Display ancestor has a zero scale.");
                ancestors.Add(pose);
            }
            State state = new State { Original = new Pose(node) };
            try
            {
                Transform current = Child(node.parent,
                    "DSM_RenderOnlyTransform", Vector3.zero, Quaternion.identity,
                    Vector3.one);
                state.Root = current.gameObject;
                foreach (Pose ancestor in ancestors)
                {
                    // Scale is undone before rotation and position: nested as children, 1/S, then
                    // inverse R with position inverse R times -P, form the exact inverse of the
                    // ancestor's translate-rotate-scale.
                    current = Child(current, "InverseScale", Vector3.zero,
                        Quaternion.identity, new Vector3(1f / ancestor.Scale.x,
                            1f / ancestor.Scale.y, 1f / ancestor.Scale.z));
                    Quaternion inverse = Quaternion.Inverse(ancestor.Rotation);
                    current = Child(current, "InversePose", inverse * -ancestor.Position,
                        inverse, Vector3.one);
                }
                state.Mapping = Child(current, "PieceSpaceDisplay", Vector3.zero,
                    Quaternion.identity, Vector3.one);
                current = state.Mapping;
                // Replays ancestors outermost first, so the innermost ForwardPose matches the
                // node's original parent.
                for (int i = ancestors.Count - 1; i >= 0; i--)
                    current = Child(current, "ForwardPose", ancestors[i].Position,
                        ancestors[i].Rotation, ancestors[i].Scale);
                // The original local pose is reassigned explicitly, so the node sits under the
                // last ForwardPose as it sat under its parent.
                node.SetParent(current, false);
                node.localPosition = state.Original.Position;
                node.localRotation = state.Original.Rotation;
                node.localScale = state.Original.Scale;
                return state;
            }
            catch
            {
                // Puts the node back and destroys any partial chain before rethrowing, since the
                // state was never registered in states.
                Release(state);
                throw;
            }
        }

        /// <summary>
        /// Recomputes Mapping from scratch by composing every operation in the order the operations
        /// were added.
        /// </summary>
        private static void Refresh(State state)
        {
            Vector3 translation = Vector3.zero;
            Quaternion rotation = Quaternion.identity;
            float scale = 1f;
            foreach (Operation operation in state.Operations)
                Compose(ref translation, ref rotation, ref scale,
                    operation.Translation, operation.Rotation, operation.Scale);
            // A destroyed Mapping is skipped.
            if (state.Mapping)
            {
                state.Mapping.localPosition = translation;
                state.Mapping.localRotation = rotation;
                state.Mapping.localScale = Vector3.one * scale;
            }
        }

        /// <summary>
        /// Reparents the node first, because destroying the root also destroys everything still
        /// under it.
        /// </summary>
        private static void Release(State state)
        {
            Pose pose = state.Original;
            if (pose != null && pose.Node && pose.Parent)
            {
                pose.Node.SetParent(pose.Parent, false);
                pose.Node.localPosition = pose.Position;
                pose.Node.localRotation = pose.Rotation;
                pose.Node.localScale = pose.Scale;
            }
            if (state.Root)
            {
                // Destroy takes effect at the end of the frame, so the root is deactivated first
                // to hide it at once.
                state.Root.SetActive(false);
                Object.Destroy(state.Root);
            }
        }

        /// <summary>
        /// Moves every mesh under the given sources so that pivot, in piece space, lands on target
        /// after rotation and uniform scale. Measurements are taken before this call changes any
        /// Mapping. Any failure undoes everything this instance has applied, including earlier
        /// calls, then rethrows.
        /// </summary>
        internal void Apply(Transform piece, IEnumerable<MeshFilter> source,
            Vector3 target, Quaternion rotation, float scale, Vector3 pivot)
        {
            MeshFilter[] filters = source.Where(f => f && f.sharedMesh
                && f.GetComponent<MeshRenderer>()).Distinct().ToArray();
            Transform[] roots = filters.Select(f => f.transform).Distinct().ToArray();
            if (!piece || scale <= 0 || float.IsNaN(scale) || float.IsInfinity(scale))
                throw new InvalidOperationException("Invalid display transformation.");
            // Chosen so that translation + rotation * (pivot * scale) = target. Example: pivot
            // (0,1,0), scale 2, identity rotation and a zero target give translation (0,-2,0).
            Vector3 translation = target - rotation * (pivot * scale);
            try
            {
                foreach (MeshFilter filter in filters)
                {
                    MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    // A renderer is counted at most once per instance, so the single decrement in
                    // Restore balances it.
                    if (measurements.Contains(renderer))
                        continue;
                    // The first measurement wins and later instances reuse it, since by then the
                    // renderer may already have been moved.
                    if (!physical.TryGetValue(renderer, out Physical shared))
                    {
                        shared = new Physical
                        {
                            Piece = piece,
                            Bounds = MapBounds(filter.sharedMesh.bounds,
                                piece.worldToLocalMatrix
                                    * filter.transform.localToWorldMatrix)
                        };
                        physical.Add(renderer, shared);
                    }
                    // A renderer measured for one piece cannot be shared by another.
                    if (shared.Piece != piece)
                        throw new InvalidOperationException(
                            "Display measurement belongs to another piece.");
                    shared.References++;
                    measurements.Add(renderer);
                }
                foreach (Transform root in roots)
                {
                    bool nested = false;
                    // A root under another listed root is already moved by that root's chain and
                    // is skipped; building its own chain would also trip the overlap check.
                    for (Transform p = root.parent; p; p = p.parent)
                        if (roots.Contains(p))
                        {
                            nested = true;
                            break;
                        }
                    if (nested)
                        continue;
                    // Nodes already transformed by another instance reuse their state, and this
                    // operation is stacked after the existing ones.
                    if (!states.TryGetValue(root, out State state))
                    {
                        state = Create(piece, root);
                        states.Add(root, state);
                    }
                    Operation operation = new Operation
                    {
                        State = state,
                        Translation = translation,
                        Rotation = rotation,
                        Scale = scale
                    };
                    state.Operations.Add(operation);
                    owned.Add(operation);
                    Refresh(state);
                }
            }
            catch
            {
                Restore();
                throw;
            }
        }

        internal void Restore()
        {
            // Newest first, so each Refresh sees the remaining operations in their original order.
            // The last operation on a node unregisters the state and returns the node to its
            // parent.
            for (int i = owned.Count - 1; i >= 0; i--)
            {
                Operation operation = owned[i];
                State state = operation.State;
                state.Operations.Remove(operation);
                if (state.Operations.Count > 0)
                    Refresh(state);
                else
                {
                    states.Remove(state.Original.Node);
                    Release(state);
                }
            }
            owned.Clear();
            foreach (MeshRenderer renderer in measurements)
            {
                if (!physical.TryGetValue(renderer, out Physical shared))
                    continue;
                // The shared measurement is dropped only when no instance still counts it.
                if (--shared.References == 0)
                    physical.Remove(renderer);
            }
            measurements.Clear();
        }

        /// <summary>
        /// Looks up the pre-move bounds of a renderer for this piece, falling back to the
        /// MeshRenderer on a MaterialItemMotionMesh's PhysicalSource. Returns false when neither
        /// was measured for this piece.
        /// </summary>
        internal static bool TryPhysicalBounds(Renderer renderer, Transform piece,
            out Bounds result)
        {
            result = default(Bounds);
            if (renderer is MeshRenderer mesh && mesh && physical.TryGetValue(mesh,
                    out Physical shared) && shared.Piece == piece)
            {
                result = shared.Bounds;
                return true;
            }
            MaterialItemMotionMesh clone = renderer
                ? renderer.GetComponent<MaterialItemMotionMesh>() : null;
            if (clone && clone.PhysicalSource)
            {
                MeshRenderer source = clone.PhysicalSource
                    .GetComponent<MeshRenderer>();
                if (source && physical.TryGetValue(source, out shared)
                    && shared.Piece == piece)
                {
                    result = shared.Bounds;
                    return true;
                }
            }
            return false;
        }
    }
}
