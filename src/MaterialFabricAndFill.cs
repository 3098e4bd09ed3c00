/*
 * Builds display geometry for storage containers. A string hash gives each model repeatable
 * variation. A template captures a model's mesh renderers so they can be measured, reshaped into
 * tubes and rebuilt under another transform. A fang model is laid out in a 24-slot, three-layer
 * pile, and the top of a barrel or crate gets a flat fill surface with a copied material,
 * optionally with straw packing, which a small behaviour shows only while its stages are visible.
 * Other helpers turn a debug fullness setting into a fill percentage, commit grid sizes only when
 * both read back, find a hierarchy's lowest point and check saved format versions against an enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DynamicStorageMaterials
{
    /// <summary>
    /// Stack helpers for ten items arranged as a 4-3-2-1 pyramid, plus a hash that gives each model
    /// name repeatable per-item variation.
    /// </summary>
    internal static class MaterialFabricStackMath
    {
        internal const int Count = 10;

        /// <summary>
        /// Returns the index of the smallest component. Ties go to y first, then x: (2,1,3) gives
        /// 1, and (1,2,1) gives 0.
        /// </summary>
        internal static int ThinAxis(float x, float y, float z)
        {
            return y <= x && y <= z ? 1 : (x <= z ? 0 : 2);
        }

        /// <summary>
        /// Indices 0-3 form layer 0, 4-6 layer 1, 7-8 layer 2 and 9 layer 3.
        /// </summary>
        internal static int Layer(int index)
        {
            return index < 4 ? 0 : index < 7 ? 1 : index < 9 ? 2 : 3;
        }

        /// <summary>
        /// Horizontal offsets in item widths, centred per layer. Layer 0 is -1.5,-0.5,0.5,1.5
        /// (indices 2,0,1,3), layer 1 is -1,0,1 (5,4,6), layer 2 is -0.5,0.5 (7,8) and index 9 sits
        /// at 0.
        /// </summary>
        internal static float X(int index)
        {
            return index == 0 || index == 7 ? -0.5f
                : index == 1 || index == 8 ? 0.5f
                : index == 2 ? -1.5f : index == 3 ? 1.5f
                : index == 5 ? -1f : index == 6 ? 1f : 0f;
        }

        /// <summary>
        /// Maps Unit's [0,1) onto [-1,1).
        /// </summary>
        internal static float Signed(string id, int index, int channel)
        {
            return Unit(id, index, channel) * 2f - 1f;
        }

        /// <summary>
        /// Hashes the characters of id, then folds in index and channel, then scrambles the bits
        /// with shift-xor-multiply rounds. The same three inputs always give the same value, so
        /// layouts repeat on every rebuild, and different channels give independent streams for the
        /// same item. A null id hashes like an empty one.
        /// </summary>
        internal static float Unit(
            string id,
            int index,
            int channel)
        {
            uint hash = 2166136261u;
            id = id ?? "";
            for (int i = 0; i < id.Length; i++)
            {
                hash ^= id[i];
                hash *= 16777619u;
            }
            // The int products overflow for most indices, so unchecked lets them wrap instead of
            // throwing in a checked build.
            unchecked
            {
                hash ^= (uint)((index + 1) * (int)0x9e3779b9);
                hash ^= (uint)((channel + 1) * (int)0x85ebca6b);
            }
            hash ^= hash >> 16;
            hash *= 0x7feb352dU;
            hash ^= hash >> 15;
            hash *= 0x846ca68bU;
            hash ^= hash >> 16;
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0,1) that a float
            // holds exactly.
            return (hash & 0xffffff) / 16777216f;
        }

        /// <summary>
        /// Gives every item a size in [0.88,1.12) from channel 5, then sorts the ten descending so
        /// index 0 gets the largest, which is the bottom of the pyramid. All ten are recomputed on
        /// each call, and index must be 0..Count-1.
        /// </summary>
        internal static float Size(
            string id,
            int index)
        {
            var sizes = new float[Count];
            for (int i = 0; i < Count; i++)
                sizes[i] = 1f + Signed(id, i, 5) * 0.12f;
            Array.Sort(sizes);
            Array.Reverse(sizes);
            return sizes[index];
        }
    }

    /// <summary>
    /// Snapshot of a model's meshes and materials, with each transform stored relative to the
    /// captured root, so the model can be measured under any rotation and rebuilt elsewhere.
    /// </summary>
    internal sealed class MaterialFabricTemplate
    {
        /// <summary>
        /// One renderer's mesh and materials, with its position, rotation and scale expressed in
        /// the root's space.
        /// </summary>
        private sealed class Part
        {
            internal Mesh Mesh;
            internal Material[] Materials;
            internal Vector3 Position;
            internal Vector3 Scale;
            internal Quaternion Rotation;
        }

        private readonly List<Part> parts = new List<Part>();
        internal Bounds Bounds { get; private set; }
        internal Quaternion FlatRotation { get; private set; }

        /// <summary>
        /// Returns null when root is missing or no eligible renderer exists.
        /// </summary>
        internal static MaterialFabricTemplate Capture(GameObject root)
        {
            if (!root)
                return null;

            // Keeps only renderers that have a MeshFilter with a mesh, including renderers on
            // inactive objects.
            var renderers = root.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r && r.GetComponent<MeshFilter>()
                    && r.GetComponent<MeshFilter>().sharedMesh).ToList();
            var managed = new HashSet<Renderer>();
            var lod0 = new HashSet<Renderer>();
            // Collects every renderer listed by any LOD group, noting which of them appear at
            // level 0.
            foreach (var group in root.GetComponentsInChildren<LODGroup>(true))
            {
                var levels = group.GetLODs();
                for (int level = 0; level < levels.Length; level++)
                    foreach (var renderer in levels[level].renderers)
                        if (renderer)
                        {
                            managed.Add(renderer);
                            if (level == 0) lod0.Add(renderer);
                        }
            }
            // Drops renderers that only appear in lower-detail LOD levels, so each detail is
            // copied once. Renderers outside every LOD group are kept.
            var chosen = renderers.Where(r => !managed.Contains(r) || lod0.Contains(r)).ToList();
            // Renderers on disabled branches are dropped only if at least one renderer remains. A
            // model whose branches are all disabled still captures.
            var activeChosen = chosen.Where(r => ActiveBranch(r.transform, root.transform)).ToList();
            if (activeChosen.Count > 0) chosen = activeChosen;
            var template = new MaterialFabricTemplate();
            foreach (var renderer in chosen)
            {
                // Renderer-to-root matrix, so rebuilt parts keep their placement relative to
                // whatever destination they are built under.
                var local = root.transform.worldToLocalMatrix
                    * renderer.transform.localToWorldMatrix;
                template.parts.Add(new Part
                {
                    Mesh = renderer.GetComponent<MeshFilter>().sharedMesh,
                    Materials = renderer.sharedMaterials.ToArray(),
                    Position = local.MultiplyPoint3x4(Vector3.zero),
                    Rotation = local.rotation,
                    Scale = local.lossyScale
                });
            }
            if (template.parts.Count == 0)
                return null;
            // Initial bounds use box corners in root space without any rotation.
            template.Bounds = template.Measure(Quaternion.identity);
            // Lay the largest part flat: turn its thinnest axis upward.
            var largest = template.parts
                .OrderByDescending(p => p.Mesh.bounds.size.sqrMagnitude).First();
            var size = largest.Mesh.bounds.size;
            int axis = MaterialFabricStackMath.ThinAxis(size.x, size.y, size.z);
            // The largest part's thinnest mesh axis, turned into root space.
            var normal = largest.Rotation * (axis == 1 ? Vector3.up
                : axis == 0 ? Vector3.right : Vector3.forward);
            // Flips a downward normal so FromToRotation turns the model less than 90 degrees
            // instead of nearly upside down.
            if (Vector3.Dot(normal, Vector3.up) < 0f)
                normal = -normal;
            template.FlatRotation = Quaternion.FromToRotation(normal, Vector3.up);
            return template;
        }

        /// <summary>
        /// Walks parents from branch up to, but not including, root. Returns false at the first
        /// object that is itself inactive. The root's own state is not checked.
        /// </summary>
        private static bool ActiveBranch(Transform branch, Transform root)
        {
            for (var t = branch; t && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>
        /// Rotates the eight corners of every part's mesh bounds and takes their union. Bits 0-2 of
        /// i choose the sign on x, y and z, so i=5 gives (+,-,+). With no parts it returns an empty
        /// Bounds at the origin. Corners give a looser fit than vertices once rotated.
        /// </summary>
        internal Bounds Measure(Quaternion rotation)
        {
            bool any = false;
            Bounds union = new Bounds();
            foreach (var part in parts)
            {
                var matrix = Matrix4x4.Rotate(rotation) * Matrix4x4.TRS(
                    part.Position, part.Rotation, part.Scale);
                var b = part.Mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var point = matrix.MultiplyPoint3x4(b.center + Vector3.Scale(
                        b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1,
                            (i & 2) == 0 ? -1 : 1,
                            (i & 4) == 0 ? -1 : 1)));
                    if (!any)
                    {
                        union = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                        union.Encapsulate(point);
                }
            }
            return union;
        }

        /// <summary>
        /// Vertex-exact version of Measure. If any part's mesh is unreadable, throws on access or
        /// has no vertices, the whole template falls back to Measure, so corner and vertex results
        /// are never mixed.
        /// </summary>
        internal Bounds MeasureGeometry(Quaternion rotation)
        {
            bool any = false;
            Bounds union = new Bounds();
            foreach (var part in parts)
            {
                if (!part.Mesh.isReadable)
                    return Measure(rotation);
                Vector3[] vertices;
                try { vertices = part.Mesh.vertices; }
                catch (Exception) { return Measure(rotation); }
                if (vertices == null || vertices.Length == 0)
                    return Measure(rotation);
                var matrix = Matrix4x4.Rotate(rotation) * Matrix4x4.TRS(
                    part.Position, part.Rotation, part.Scale);
                foreach (var vertex in vertices)
                {
                    var point = matrix.MultiplyPoint3x4(vertex);
                    if (!any)
                    {
                        union = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                        union.Encapsulate(point);
                }
            }
            // any stays false only when there are no parts.
            return any ? union : Measure(rotation);
        }

        /// <summary>
        /// Builds a new template from tube meshes made from each part, with the part transform
        /// baked into the mesh, so every new part has an identity transform. Each call adds a
        /// MaterialDisplayRollMesh to owner. Every tube is passed to it through Own, and the first
        /// failed tube triggers Release and a null result.
        /// </summary>
        internal MaterialFabricTemplate DisplayJuteTube(Transform owner)
        {
            var result = new MaterialFabricTemplate();
            var meshOwner = owner.gameObject.AddComponent<MaterialDisplayRollMesh>();
            foreach (var part in parts)
            {
                var tube = MaterialDisplayRollMesh.Jute(
                    part.Mesh, Matrix4x4.TRS(
                        part.Position, part.Rotation, part.Scale));
                if (!tube)
                {
                    meshOwner.Release();
                    return null;
                }
                meshOwner.Own(tube);
                result.parts.Add(new Part
                {
                    Mesh = tube,
                    Materials = part.Materials,
                    Position = Vector3.zero,
                    Rotation = Quaternion.identity,
                    Scale = Vector3.one
                });
            }
            // Bounds comes from the vertices, since the baked tubes carry their whole placement in
            // the mesh.
            result.Bounds = result.MeasureGeometry(Quaternion.identity);
            result.FlatRotation = FlatRotation;
            return result;
        }

        /// <summary>
        /// Adds one child per part under destination, named with a two-digit index and given the
        /// destination's layer. Each child uses the shared mesh and material array rather than new
        /// instances. Each call adds another set of children.
        /// </summary>
        internal void Build(Transform destination)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                var child = new GameObject("DSM_FabricPart_" + i.ToString("00"))
                {
                    layer = destination.gameObject.layer
                };
                child.transform.SetParent(destination, false);
                child.transform.localPosition = p.Position;
                child.transform.localRotation = p.Rotation;
                child.transform.localScale = p.Scale;
                child.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                var renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = p.Materials;
                renderer.enabled = true;
                renderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
        }
    }

    /// <summary>
    /// Lays one fang model into 24 slots: 12 on the bottom layer, 8 in the middle and 4 on top.
    /// </summary>
    internal static class MaterialFangPile
    {
        internal const string Layout = "Stacked wolf fangs";
        internal const int Count = 24;

        internal static int Layer(int index)
        {
            return index < 12 ? 0 : index < 20 ? 1 : 2;
        }

        /// <summary>
        /// Returns a unit-grid position. Slots go in mirrored pairs: the even slot takes the pair's
        /// offset and the odd slot its negation. For example, index 13 is layer 1, slot 1, pair 0
        /// and side -1, giving (-0.4,1,-0.4). Layer 0 pair 5 takes the final default, (1.5,0,1).
        /// </summary>
        internal static Vector3 Slot(int index)
        {
            int layer = Layer(index);
            int slot = index - (layer == 0 ? 0 : layer == 1 ? 12 : 20);
            int pair = slot / 2;
            float side = slot % 2 == 0 ? 1f : -1f;
            Vector3 local;
            if (layer == 0)
                local = pair == 4 ? new Vector3(-1.5f, 0, 1)
                    : pair == 3 ? new Vector3(.5f, 0, 1)
                    : pair == 2 ? new Vector3(-.5f, 0, 1)
                    : pair == 1 ? new Vector3(1.5f, 0, 0)
                    : pair == 0 ? new Vector3(.5f, 0, 0) : new Vector3(1.5f, 0, 1);
            else if (layer == 1)
                local = new Vector3(pair == 0 || pair == 2 ? .5f : 1.5f, 0,
                    pair < 2 ? .5f : -.5f) * .8f;
            else
                local = new Vector3(.5f, 0,
                    pair == 0 ? .5f : -.5f) * .75f;
            return local * side + Vector3.up * layer;
        }

        /// <summary>
        /// Returns false with a message when the model cannot be captured. Otherwise stages
        /// receives the 24 slot transforms in index order.
        /// </summary>
        internal static bool Build(GameObject model, Transform holder,
            AppearanceSnapshot tuning,
            out List<Transform> stages, out string diagnostic)
        {
            stages = new List<Transform>();
            diagnostic = "";
            var template = MaterialFabricTemplate.Capture(model);
            if (template == null)
            {
                diagnostic = "Fang display model unavailable; stored items remain accessible.";
                return false;
            }
            // Size of the model once laid flat, which sets the grid spacing.
            var bounds = template.MeasureGeometry(template.FlatRotation);
            // Spacing is 55% of width, 43% of height and 20% of depth, each with a minimum. For
            // bounds of 0.1 by 0.04 by 0.3 this gives (0.055, 0.02, 0.06), because 0.0172 is
            // raised to 0.02.
            var spacing = new Vector3(
                Mathf.Max(.025f, bounds.size.x * 0.55f),
                Mathf.Max(.02f, bounds.size.y * 0.43f),
                Mathf.Max(.035f, bounds.size.z * 0.2f));
            for (int slot = 0; slot < Count; slot++)
            {
                int layer = Layer(slot);
                // Each layer has a base heading plus up to ±14 degrees of jitter, hashed from the
                // pair on channel 51 so both fangs of a pair share it. The odd fang of each pair
                // turns another 180 degrees.
                float heading = (layer == 0 ? 18f : layer == 1 ? -45f : 72f)
                    + MaterialFabricStackMath.Signed(
                        model.name, slot / 2, 51) * 14f + (slot % 2 * 180f);
                var headingRotation = Quaternion.Euler(0f, heading, 0f)
                    * template.FlatRotation;
                // The tuning rotation is applied on top of the heading and the flat-lay rotation.
                var itemRotation = ModelTuning.Rotation(
                    tuning, model.name, slot, tuning.ModelReverseChance)
                    * headingRotation;
                float scale = ModelTuning.Size(
                    model.name, slot, Count, tuning.ModelScaleVariation);
                // Measured at unit scale, so the offsets below are multiplied by scale.
                var measured = template.MeasureGeometry(itemRotation);
                var slotObject = new GameObject("DSM_FangSlot_" + (slot + 1).ToString("00"));
                slotObject.layer = holder.gameObject.layer;
                slotObject.transform.SetParent(holder, false);
                slotObject.transform.localPosition = Vector3.Scale(Slot(slot), spacing);
                var anchor = new GameObject("DSM_FangModelAnchor");
                anchor.layer = holder.gameObject.layer;
                anchor.transform.SetParent(slotObject.transform, false);
                anchor.transform.localRotation = itemRotation;
                anchor.transform.localScale = Vector3.one * scale;
                // Centre the model's footprint on the slot and rest its bottom on it.
                anchor.transform.localPosition = new Vector3(
                    -measured.center.x * scale,
                    -measured.min.y * scale,
                    -measured.center.z * scale);
                template.Build(anchor.transform);
                stages.Add(slotObject.transform);
            }
            return true;
        }
    }

    /// <summary>
    /// Builds a flat cap mesh for the fill level of a barrel or crate, in one of several surface
    /// styles.
    /// </summary>
    internal static class MaterialFillSurface
    {
        internal const string Neutral = "Neutral fill";
        internal static readonly string[] Choices =
            { Neutral, "Wood", "Item material", "None",
                "Straw packing", "Deep straw packing" };
        /// <summary>
        /// Any value not in Choices, including null, becomes Neutral.
        /// </summary>
        internal static string Normalize(string value)
        {
            return Choices.Contains(value) ? value : Neutral;
        }

        /// <summary>
        /// Returns null when the surface is "None", when no material is found or when style is
        /// neither "Barrel" nor "Crate". The out mesh and material are set only when an object is
        /// built; both are new objects.
        /// </summary>
        internal static GameObject Build(Transform parent, string style,
            Bounds body, float height, float scale,
            MeshRenderer source, out Mesh mesh, out Material material,
            string surface = Neutral,
            MaterialStrawOptions options = null)
        {
            mesh = null;
            material = null;
            surface = Normalize(surface);
            if (surface == "None")
                return null;
            // For "Item material", prefers the first of the source's materials that has a main
            // texture, falling back to its primary shared material.
            var sourceMaterial = surface == "Item material" && source
                ? source.sharedMaterials.FirstOrDefault(
                    m => m && m.mainTexture)
                : null;
            if (!sourceMaterial && surface == "Item material" && source)
                sourceMaterial = source.sharedMaterial;
            // Every surface except "Item material" copies the cached "barrelplayer_mat" material.
            if (surface != "Item material")
                sourceMaterial = PrefabManager.Cache.GetPrefab<Material>(
                    "barrelplayer_mat");
            if (!sourceMaterial || (style != "Barrel" && style != "Crate"))
                return null;
            // The UV range defaults to the full texture. For "Item material" with a readable
            // source mesh it shrinks to the area the source's UVs cover, so the cap samples the
            // same part of the texture.
            Vector2 uvMin = Vector2.zero, uvMax = Vector2.one;
            var sourceFilter = source
                ? source.GetComponent<MeshFilter>() : null;
            if (surface == "Item material" && sourceFilter && sourceFilter.sharedMesh
                && sourceFilter.sharedMesh.isReadable)
            {
                var uvs = sourceFilter.sharedMesh.uv;
                if (uvs.Length > 0) { uvMin = uvMax = uvs[0];
                    foreach (var point in uvs) { uvMin = Vector2.Min(uvMin, point);
                        uvMax = Vector2.Max(uvMax, point); } }
            }
            // A round barrel mouth uses a 48-sided fan, a crate a single quad.
            int sides = style == "Barrel" ? 48 : 4;
            // One centre vertex plus a ring of sides vertices, with three indices per fan
            // triangle.
            var v = new Vector3[sides + 1];
            var uv = new Vector2[sides + 1];
            var t = new int[sides * 3];
            v[0] = Vector3.zero;
            uv[0] = (uvMin + uvMax) * 0.5f;
            for (int i = 0; i < sides; i++)
            {
                // Ring points lie on the unit circle for a barrel, or at the square's corners from
                // -1 to 1 for a crate, placed in the XZ plane.
                var p = style == "Barrel"
                    ? new Vector2(Mathf.Cos(i * Mathf.PI * 2f / sides),
                        Mathf.Sin(i * Mathf.PI * 2f / sides))
                    : new[] { new Vector2(-1, -1), new Vector2(1, -1),
                        new Vector2(1, 1), new Vector2(-1, 1) }[i];
                v[i + 1] = new Vector3(p.x, 0, p.y);
                // Maps p's -1..1 span onto uvMin..uvMax around their midpoint.
                uv[i + 1] = Vector2.Lerp(uvMin, uvMax, .5f)
                    + Vector2.Scale(p, (uvMax - uvMin) * .5f);
                // Each triangle is (centre, next, current), a winding that gives an upward face
                // normal. The last one wraps round, so for a barrel i=47 gives (0,1,48).
                t[i * 3] = 0;
                t[i * 3 + 1] = (i + 1) % sides + 1;
                t[i * 3 + 2] = i + 1;
            }
            mesh = new Mesh { name = "DSM_FillSurface_" + style };
            mesh.vertices = v;
            mesh.uv = uv;
            mesh.triangles = t;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // A copy, so the edits below never reach the shared source material.
            material = new Material(sourceMaterial)
            {
                name = "DSM_FillSurfaceMaterial"
            };
            // Neutral and straw surfaces strip the textures and emission and set a fixed dark
            // colour, leaving a plain base.
            if (surface == Neutral || surface == "Straw packing"
                || surface == "Deep straw packing")
            {
                material.mainTexture = null;
                foreach (var prop in new[] {
                    "_BumpMap", "_NormalMap", "_EmissionMap",
                    "_MetallicGlossMap", "_OcclusionMap" })
                    if (material.HasProperty(prop))
                        material.SetTexture(prop, null);
                foreach (var keyword in new[] { "_EMISSION", "_NORMALMAP",
                    "_METALLICGLOSSMAP" })
                    material.DisableKeyword(keyword);
                if (material.HasProperty("_EmissionColor"))
                    material.SetColor("_EmissionColor", Color.black);
                if (material.HasProperty("_Color"))
                    material.SetColor("_Color",
                        new Color(.16f, .14f, .12f, 1));
            }
            var go = new GameObject("DSM_FillSurface")
            {
                layer = parent.gameObject.layer
            };
            go.transform.SetParent(parent, false);
            // Centred on the body's footprint, 16% of the body height below its top, then raised
            // by height.
            go.transform.localPosition = new Vector3(
                body.center.x, body.max.y - body.size.y * .16f + height,
                body.center.z);
            // The mesh spans -1..1, so at scale 1 the cap covers 80% of the body's width and
            // depth. A 1.0-wide body gives 0.8, and scale 2 is clamped to 1.5, giving 1.2.
            go.transform.localScale = new Vector3(
                body.size.x * .4f * Mathf.Clamp(scale, .1f, 1.5f), 1f,
                body.size.z * .4f * Mathf.Clamp(scale, .1f, 1.5f));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.receiveShadows = true;
            if (surface == "Straw packing" || surface == "Deep straw packing")
            {
                // When no options are given, style defaults are used. Deep packing is built in
                // addition to the ordinary straw layer.
                var strawOptions = options
                    ?? MaterialStrawOptions.Defaults(style);
                MaterialStrawPacking.Build(
                    go, style, mesh, material, strawOptions);
                if (surface == "Deep straw packing")
                    MaterialDeepStrawPacking.Build(
                        mesh, style, strawOptions,
                        go.transform.localScale,
                        MaterialStrawPacking.Seed(parent, style));
            }
            return go;
        }
    }

    /// <summary>
    /// Shows the fill surface only while at least one stage is active in the hierarchy, checked
    /// every frame.
    /// </summary>
    internal sealed class LegacyFillVisibility : MonoBehaviour
    {
        private Transform[] stages;
        private GameObject surface;
        internal void Setup(IEnumerable<Transform> value, GameObject cap)
        { stages = value.ToArray(); surface = cap; Update(); }
        private void Update()
        { if (surface) surface.SetActive(stages.Any(
            s => s && s.gameObject.activeInHierarchy)); }
    }

    internal static class MaterialFullnessDebug
    {
        private static ConfigEntry<string> mode;
        /// <summary>
        /// Before Bind, Mode reads as Off and assignments are ignored.
        /// </summary>
        internal static string Mode
        {
            get => mode != null ? mode.Value : MaterialFullnessDebugRules.Off;
            set { if (mode != null) mode.Value = value; }
        }

        internal static void Bind(ConfigFile config)
        {
            // Unhooks the earlier handler, so binding again never runs Changed twice per change.
            if (mode != null)
                mode.SettingChanged -= Changed;
            mode = config.Bind("Advanced Debug", "Force looks full at",
                MaterialFullnessDebugRules.Off,
                new ConfigDescription("Temporary LOCAL visual override for all loaded "
                    + "Materials piles, crates and barrels. Use saved settings restores "
                    + "each placement's own Looks full at value. Slot and percentage "
                    + "choices use occupied slots in the actual live grid; Always Full "
                    + "also fills empty assigned displays. Boss displays still require "
                    + "real stored members. Does not change items, capacity or saved "
                    + "appearances. Explicit full previews and mesh inspection retain "
                    + "priority.",
                    new AcceptableValueList<string>(
                        MaterialFullnessDebugRules.Choices),
                    new ConfigurationManagerAttributes { Order = 119 }));
            mode.SettingChanged += Changed;
        }

        /// <summary>
        /// Re-applies the appearance of every active placement and every forge stack, so the new
        /// mode shows at once.
        /// </summary>
        private static void Changed(object sender, EventArgs args)
        {
            foreach (var placement in UnityEngine.Object.FindObjectsOfType<PlacedAppearance>())
                if (placement)
                    placement.ForceAppearanceRefresh();
            ForgeVisualStack.RefreshAll();
        }

        /// <summary>
        /// Returns savedFill when the mode is Off, the inventory is null or the mode is not
        /// recognised. A null item list counts as zero occupied.
        /// </summary>
        internal static float Fill(Inventory inventory, float savedFill)
        {
            string value = Mode;
            if (value == MaterialFullnessDebugRules.Off || inventory == null)
                return savedFill;
            return MaterialFullnessDebugRules.TryFill(value,
                inventory.GetAllItems()?.Count ?? 0, inventory.GetWidth(),
                inventory.GetHeight(), out var fill) ? fill : savedFill;
        }
    }

    internal static class MaterialFullnessDebugRules
    {
        internal const string Off = "Use saved settings";
        internal static readonly string[] Choices =
        {
            Off, "Match Storage Capacity", "10 slots", "20 slots",
            "40 slots", "60 slots", "10%", "25%", "50%", "75%",
            "100%", "Always Full"
        };

        /// <summary>
        /// The grid total uses each dimension at least 1 and is multiplied in long to avoid int
        /// overflow. For an 8 by 4 grid with 12 occupied, "50%" uses a basis of 16 and gives 75,
        /// while "25%" uses 8 and 150 is clamped to 100. "Always Full" gives 100 regardless of
        /// occupancy.
        /// </summary>
        internal static bool TryFill(string mode, int occupied, int width,
            int height, out float fill)
        {
            fill = 0f;
            double total = (long)Math.Max(1, width) * Math.Max(1, height);
            double basis;
            switch (mode)
            {
                case "Always Full": fill = 100f; return true;
                case "Match Storage Capacity": case "100%": basis = total; break;
                case "10 slots": basis = 10; break;
                case "20 slots": basis = 20; break;
                case "40 slots": basis = 40; break;
                case "60 slots": basis = 60; break;
                case "10%": basis = Math.Ceiling(total * .1); break;
                case "25%": basis = Math.Ceiling(total * .25); break;
                case "50%": basis = Math.Ceiling(total * .5); break;
                case "75%": basis = Math.Ceiling(total * .75); break;
                default: return false;
            }
            fill = (float)Math.Min(100, Math.Max(0, occupied) / Math.Max(1, basis) * 100);
            return true;
        }
    }

    internal static class MaterialGridWriteRules
    {
        /// <summary>
        /// Both writes always run. The read-backs run only if both writes were accepted, and
        /// publish is called only if the stored width and height equal the requested ones.
        /// </summary>
        internal static bool Commit(int width, int height, Func<bool> writeWidth,
            Func<bool> writeHeight, Func<int> readWidth, Func<int> readHeight,
            Action publish)
        {
            bool acceptedWidth = writeWidth(), acceptedHeight = writeHeight();
            if (!acceptedWidth || !acceptedHeight || readWidth() != width || readHeight() != height)
                return false;
            publish();
            return true;
        }
    }

    internal static class MaterialGrounding
    {
        /// <summary>
        /// Finds the lowest y, in space's coordinates, of the enabled mesh renderers under root,
        /// skipping motion meshes. Inactive objects are included as long as their renderer is
        /// enabled. Readable meshes use exact vertices; other meshes use box corners, which can sit
        /// below the true surface. Returns false when nothing was counted.
        /// </summary>
        internal static bool TryFloor(Transform root, Transform space, out float floor)
        {
            floor = float.PositiveInfinity;
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh;
                var renderer = filter.GetComponent<MeshRenderer>();
                if (!mesh || !renderer || !renderer.enabled
                    || filter.GetComponent<MaterialItemMotionMesh>())
                    continue;
                var matrix = space.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                if (mesh.isReadable)
                    foreach (var vertex in mesh.vertices)
                        floor = Mathf.Min(floor, matrix.MultiplyPoint3x4(vertex).y);
                else
                {
                    var b = mesh.bounds;
                    for (int i = 0; i < 8; i++)
                        floor = Mathf.Min(floor, matrix.MultiplyPoint3x4(b.center
                            + Vector3.Scale(b.extents,
                                new Vector3((i & 1) == 0 ? -1 : 1,
                                    (i & 2) == 0 ? -1 : 1,
                                    (i & 4) == 0 ? -1 : 1))).y);
                }
            }
            return !float.IsInfinity(floor) && !float.IsNaN(floor);
        }
    }

    internal static class MaterialInventoryFormat
    {
        /// <summary>
        /// True only for versions of 108 or above that are defined as a value of the given enum
        /// type.
        /// </summary>
        internal static bool Supported(int version, Type nativeFormat)
        {
            return version >= 108 && nativeFormat != null
                && nativeFormat.IsEnum
                && Enum.IsDefined(nativeFormat, Enum.ToObject(nativeFormat, version));
        }

        /// <summary>
        /// Builds a diagnostic string with the saved version, the decoder type's name and the
        /// enum's distinct values of 108 or above, in ascending order.
        /// </summary>
        internal static string Describe(int version, Type nativeFormat)
        {
            return "Saved version: " + version.ToString(CultureInfo.InvariantCulture)
                + "; native decoder: " + (nativeFormat == null ? "unavailable" : nativeFormat.FullName)
                + "; declared compact versions: "
                + (nativeFormat == null || !nativeFormat.IsEnum ? "unavailable"
                    : string.Join(",", Enum.GetValues(nativeFormat).Cast<object>()
                        .Select(v => Convert.ToInt32(v)).Where(v => v >= 108).Distinct()
                        .OrderBy(v => v).Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray()))
                + ".";
        }
    }
}
