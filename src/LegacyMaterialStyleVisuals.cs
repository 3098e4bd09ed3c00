/*
 * Restyles a storage piece's display meshes as a barrel or a crate. Apply measures the pile,
 * builds a shell sized from native prop dimensions and the effective appearance settings, then
 * shrinks and lifts the pile into the shell and may add a fill surface. Every mesh, material
 * array, renderer bound and effect-anchor transform that Apply replaces is recorded. Restore puts
 * all of it back and destroys the generated objects, meshes and materials. Failures before the
 * shell exists return early with Warning set and nothing changed. Exceptions after that point are
 * rolled back through Restore.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GUIManager = Jotunn.Managers.GUIManager;

namespace DynamicStorageMaterials
{
    internal sealed class LegacyMaterialStyleVisuals
    {
        private GameObject styleBase;
        /// <summary>
        /// The four dictionaries map each touched component to its pre-Apply value, so Restore can
        /// undo changes per component.
        /// </summary>
        private readonly Dictionary<MeshFilter, Mesh> originals = new Dictionary<MeshFilter, Mesh>();
        private readonly Dictionary<MeshRenderer, Material[]> materials = new Dictionary<MeshRenderer, Material[]>();
        private readonly Dictionary<MeshRenderer, Bounds> bounds = new Dictionary<MeshRenderer, Bounds>();
        private readonly Dictionary<MeshFilter, Matrix4x4> effectTransforms = new Dictionary<MeshFilter, Matrix4x4>();
        /// <summary>
        /// Meshes and materials created by Apply are owned here and destroyed on Restore.
        /// </summary>
        private readonly List<Mesh> copies = new List<Mesh>();
        private readonly List<Material> fillMaterials = new List<Material>();
        private readonly LegacyRenderTransforms renderTransforms = new LegacyRenderTransforms();
        internal string Warning { get; private set; } = "";
        internal Bounds ContainerBounds { get; private set; }
        internal bool HasContainer { get; private set; }
        private void Warn(string message)
        {
            // Warning stays set until the next Apply clears it; Restore does not reset it.
            Warning = message;
            Jotunn.Logger.LogError(message);
        }
        internal void Restore()
        {
            // Renderer transforms go back first. Unity's null check then skips any recorded
            // component that was destroyed in the meantime.
            renderTransforms.Restore();
            HasContainer = false;
            if (styleBase)
            {
                // Deactivating first hides the shell at once, because Destroy only takes effect at
                // the end of the frame.
                styleBase.SetActive(false);
                UnityEngine.Object.Destroy(styleBase);
                styleBase = null;
            }
            foreach (var item in originals)
                if (item.Key) item.Key.sharedMesh = item.Value;
            foreach (var item in materials)
                if (item.Key) item.Key.sharedMaterials = item.Value;
            foreach (var item in bounds)
                if (item.Key) item.Key.localBounds = item.Value;
            foreach (var item in effectTransforms)
                if (item.Key) MaterialItemEffects.TransformAnchors(item.Key, item.Value.inverse);
            effectTransforms.Clear();
            originals.Clear(); materials.Clear(); bounds.Clear();
            foreach (var mesh in copies) if (mesh) UnityEngine.Object.Destroy(mesh);
            copies.Clear();
            foreach (var material in fillMaterials)
                if (material) UnityEngine.Object.Destroy(material);
            fillMaterials.Clear();
        }
        internal void Apply(Transform piece, IEnumerable<Transform> stages, string style)
        {
            Warning = "";
            // Any other style, such as the plain pile, leaves the piece untouched but still clears
            // the previous warning.
            if (style != "Barrel" && style != "Crate") return;
            // Collects active and inactive children of every stage, keeping only enabled renderers
            // that have a mesh. Distinct stops a filter shared by two stages from being recorded
            // twice.
            var filters = stages.Where(s => s).SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                .Where(f => f && f.sharedMesh && f.GetComponent<MeshRenderer>() && f.GetComponent<MeshRenderer>().enabled)
                .Distinct().ToArray();
            if (filters.Length == 0) { Warn("Style preview unavailable: no usable display mesh. Original storage remains intact."); return; }
            // A single unreadable mesh switches every filter to renderer transforms, because
            // baking needs CPU-readable mesh data.
            bool unreadable = filters.Any(filter => !filter.sharedMesh.isReadable);
            var shell = PrefabManager.Cache.GetPrefab<Mesh>("barrel");
            var barrelMaterial = PrefabManager.Cache.GetPrefab<Material>("barrelplayer_mat");
            if (!barrelMaterial || (style == "Barrel" && !shell)) { Warn("Style preview unavailable: shell asset missing. Keeping the original pile."); return; }
            Bounds area = new Bounds();
            bool seeded = false;
            // Builds a piece-local box around all display meshes by transforming each of the eight
            // bound corners. For example, i = 5 sets bits 1 and 4, giving sign (1, -1, 1). Seeding
            // from the first corner keeps the default zero box at the origin out of the result.
            foreach (MeshFilter filter in filters)
            {
                Matrix4x4 matrix = piece.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                Bounds source = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 sign = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                    Vector3 corner = matrix.MultiplyPoint3x4(source.center + Vector3.Scale(source.extents, sign));
                    if (!seeded) { area = new Bounds(corner, Vector3.zero); seeded = true; } else area.Encapsulate(corner);
                }
            }
            Vector3 size; bool nativeMeasured;
            if (style == "Crate")
            {
                Bounds nativeBody;
                nativeMeasured = MaterialCrateVisuals.TryNativeBodyBounds(out nativeBody);
                size = nativeBody.size;
            }
            else nativeMeasured = LegacyPropAppearance.TryNativeSize(out size);
            if (!nativeMeasured) { Warn("Native prop dimensions unavailable. Keeping the original pile."); return; }
            var appearance = LegacyPropAppearance.Effective(piece, style);
            // The target size is the native size with Scale on every axis and Height on y only. A
            // native size of (1, 1.2, 1) with Scale 1.5 and Height 0.8 gives (1.5, 1.44, 1.5).
            Vector3 target = Vector3.Scale(size, new Vector3(appearance.Scale,
                appearance.Scale * appearance.Height, appearance.Scale));
            float mainHeight = target.y;
            // Automatic fit shrinks the pile to at most 92% of the shell's width and depth, and
            // never enlarges it. With target.x 1.5 and a pile 2 wide, fit is 1.5 × 0.92 / 2 =
            // 0.69, unless the z ratio is smaller. The 0.001 floor prevents division by zero for a
            // flat pile.
            float fit = MaterialContainerVisualOptions.Automatic(appearance.FitMode)
                ? Mathf.Min(1f, target.x * 0.92f / Mathf.Max(0.001f, area.size.x),
                    target.z * 0.92f / Mathf.Max(0.001f, area.size.z))
                : 1f;
            // The shell centre sits half its height above the pile's lowest point, so the shell's
            // bottom meets the pile's bottom, shifted by Offset.
            Vector3 baseCenter = new Vector3(area.center.x, area.min.y + mainHeight * 0.50f + appearance.Offset, area.center.z);
            if (style == "Crate")
            {
                styleBase = MaterialCrateVisuals.Build(piece, new Bounds(baseCenter, target),
                    piece.gameObject.layer, false);
                if (!styleBase)
                { Warn("Native crate box unavailable. Keeping the original pile."); return; }
            }
            else
            {
                styleBase = new GameObject("DSM_LegacyBarrelBase"); styleBase.layer = piece.gameObject.layer;
                styleBase.transform.SetParent(piece, false);
                Bounds shellBounds = shell.bounds;
                // Stretches the barrel mesh's own bounds to the target. Subtracting the scaled
                // mesh centre below then puts the mesh's bounds centre exactly at baseCenter.
                Vector3 shellScale = new Vector3(target.x / Mathf.Max(.001f, shellBounds.size.x),
                    mainHeight / Mathf.Max(.001f, shellBounds.size.y), target.z / Mathf.Max(.001f, shellBounds.size.z));
                styleBase.transform.localScale = shellScale;
                styleBase.transform.localPosition = baseCenter - Vector3.Scale(shellBounds.center, shellScale);
                styleBase.AddComponent<MeshFilter>().sharedMesh = shell;
                styleBase.AddComponent<MeshRenderer>().sharedMaterial = barrelMaterial;
            }
            ContainerBounds = new Bounds(baseCenter, target);
            HasContainer = true;
            // PileScale is applied after the automatic fit, so the clamped factor of up to 3 can
            // enlarge the pile beyond the shell.
            fit *= Mathf.Clamp(appearance.PileScale, .1f, 3f);
            try
            {
                // The arrangement maps the pile's bottom centre (anchor) onto pivot, scaled by
                // fit. Pivot sits at 82% of the shell height plus both offsets; with the pile
                // bottom at 0, a height of 1.44 and zero offsets, pivot y is about 1.18.
                Vector3 pivot = new Vector3(area.center.x,
                    area.min.y + mainHeight * .82f + appearance.Offset + appearance.PileOffset,
                    area.center.z);
                Vector3 anchor = new Vector3(area.center.x, area.min.y, area.center.z);
                if (unreadable)
                {
                    renderTransforms.Apply(piece, filters, pivot, Quaternion.identity, fit, anchor);
                    if (MaterialLogging.DebugEnabled)
                        Jotunn.Logger.LogDebug("Legacy " + style + " display uses renderer transforms on " + piece.name + ".");
                }
                else foreach (MeshFilter filter in filters)
                {
                    Mesh source = filter.sharedMesh; MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                    var combines = new List<CombineInstance>(); var effectMaterials = new List<Material>();
                    Matrix4x4 filterToPiece = piece.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    Matrix4x4 pieceToFilter = filter.transform.worldToLocalMatrix * piece.localToWorldMatrix;
                    // The matrix converts filter space to piece space, arranges the pile, then
                    // converts back. The baked vertices therefore stay in the filter's local
                    // space, and the filter's transform is left as it was.
                    Matrix4x4 arrangement = Matrix4x4.Translate(pivot) * Matrix4x4.Scale(Vector3.one * fit) * Matrix4x4.Translate(-anchor);
                    Material[] old = renderer.sharedMaterials;
                    for (int sub = 0; sub < source.subMeshCount; sub++)
                    {
                        combines.Add(new CombineInstance { mesh = source, subMeshIndex = sub, transform = pieceToFilter * arrangement * filterToPiece });
                        // Each submesh reuses the last material when the renderer has fewer
                        // materials than submeshes. The barrel material is used when the renderer
                        // has none.
                        effectMaterials.Add(old.Length > 0 ? old[Mathf.Min(sub, old.Length - 1)] : barrelMaterial);
                    }
                    // The 32-bit index format lets the combined mesh exceed 65535 vertices.
                    Mesh combined = new Mesh { name = "DSM_LegacyStyle_" + style }; combined.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    // CombineMeshes is called with merging off and matrices on, so each source
                    // submesh stays separate and lines up with effectMaterials.
                    copies.Add(combined); combined.CombineMeshes(combines.ToArray(), false, true);
                    // The mesh keeps the source bounds. The renderer's local bounds, which Unity
                    // uses for culling, receive the moved bounds instead.
                    combined.RecalculateBounds(); Bounds renderBounds = combined.bounds; combined.bounds = source.bounds;
                    // Originals are recorded before anything is swapped, so Restore can undo a
                    // filter that was only partly changed.
                    originals.Add(filter, source); materials.Add(renderer, old); bounds.Add(renderer, renderer.localBounds);
                    filter.sharedMesh = combined; renderer.sharedMaterials = effectMaterials.ToArray(); renderer.localBounds = renderBounds;
                    Matrix4x4 effectTransform = pieceToFilter * arrangement * filterToPiece;
                    // Item effect anchors follow the baked vertices through the same matrix;
                    // Restore later applies its inverse.
                    MaterialItemEffects.TransformAnchors(filter, effectTransform);
                    effectTransforms.Add(filter, effectTransform);
                }
                // The fill is fitted to the shell box and built from the first display renderer.
                // Its mesh and material are tracked here so Restore destroys them.
                var fill = MaterialFillSurface.Build(piece, style, new Bounds(baseCenter, target), appearance.FillHeight, appearance.FillScale,
                    filters[0].GetComponent<MeshRenderer>(), out Mesh fillMesh,
                    out Material fillMaterial, appearance.PlaneSurface,
                    MaterialStrawOptions.From(appearance));
                if (fill)
                {
                    // Keeping world position lets the fill take part in the yaw rotation applied
                    // to the shell below.
                    fill.transform.SetParent(styleBase.transform, true);
                    copies.Add(fillMesh); fillMaterials.Add(fillMaterial);
                    styleBase.AddComponent<LegacyFillVisibility>().Setup(stages, fill);
                }
                var placedOrientation = piece.GetComponent<PlacedAppearance>();
                // Rotates the shell's position and rotation about the piece origin by the editor
                // yaw. The baked pile meshes are not rotated here.
                Quaternion orientation = Quaternion.Euler(0f, placedOrientation ? placedOrientation.EditorRotation : 0f, 0f);
                styleBase.transform.localPosition = orientation * styleBase.transform.localPosition;
                styleBase.transform.localRotation = orientation * styleBase.transform.localRotation;
                // Registers the poller that rebuilds the look when the effective settings change.
                LegacyPropRefresh.Observe(piece);
            }
            catch (Exception exception) { Restore(); Warn("Style preview reverted to the original pile: " + exception.Message); MaterialIssueDiagnostics.VisualException(piece, Warning, exception); }
        }
    }

}
