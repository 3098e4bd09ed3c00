/*
 * Builds the visual pile of stored materials inside a storage piece, and supplies the appearance
 * snapshots and presets for a material id. Legacy finds a dedicated pile prefab for an id, and
 * Configuration, Defaults and Presets fall back from that prefab to MaterialPileConfiguration and
 * then to a fixed recipe. Build sends some groups to dedicated builders. For the others it
 * resolves a layout name to a native pile piece, builds fill stages for each source model and
 * keeps one stage per fill step. It then scales, grounds and decorates those stages and reports
 * the lowest floor. FitGenericRecipe shrinks the finished holder and centres it in a container
 * body.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DynamicStorageMaterials
{
    internal static class MaterialPileDisplay
    {
        /// <summary>
        /// Maps item ids to registered pile prefab names. The comparison is ordinal, so a key must
        /// match the id's exact case, for example "Softtissue".
        /// </summary>
        private static readonly Dictionary<string, string> LegacyPieces = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Flint", "DSM_FlintPile" },
            { "Obsidian", "DSM_ObsidianPile" },
            { "Resin", "DSM_ResinPile" },
            { "GreydwarfEye", "DSM_GreydwarfEyePile" },
            { "SurtlingCore", "DSM_SurtlingCorePile" },
            { "Crystal", "DSM_CrystalPile" },
            { "FreezeGland", "DSM_FreezeGlandPile" },
            { "Needle", "DSM_NeedlePile" },
            { "Softtissue", "DSM_SoftTissuePile" },
            { "BlackCore", "DSM_BlackCorePile" },
            { "SulfurStone", "DSM_SulfurPile" },
            { "Ice", "DSM_IcePile" },
            { "FrostCore", "DSM_FrostcorePile" },
        };
        /// <summary>
        /// Maps a layout name to the native pile piece used as its template. Build looks up every
        /// resolved shape here, including shapes whose builders never load the piece, so a layout
        /// name missing from this table triggers the unknown-layout warning.
        /// </summary>
        internal static readonly Dictionary<string, string> Layouts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Frozen branch pile", "coal_pile" }, { "Ordered log stack", "coal_pile" }, { "Ordered bone stack", "coal_pile" },
            { "Skull cluster", "coal_pile" }, { "Resource heap", "coal_pile" }, { "Mixed seed stack", "coal_pile" },
            { "Mixed reward stack", "coal_pile" }, { "Stacked wolf fangs", "coal_pile" }, { "Inward strap rolls", "coal_pile" },
            { "Packed jute rolls", "coal_pile" }, { "Thread rows 4 x 2 x 2", "coal_pile" }, { "Packed serpent scales", "coal_pile" },
            { "Packed carapace shells", "coal_pile" }, { "Chain bundles", "coal_pile" }, { "Settled diamond pile", "coal_pile" },
            { "Neat pyramid 2 x 2", "coal_pile" }, { "Neat pyramid 2 x 3", "coal_pile" }, { "Neat pyramid", "coal_pile" },
            { "Fabric stack", "coal_pile" }, { "Coal", "coal_pile" }, { "Stone", "stone_pile" }, { "Black Marble", "blackmarble_pile" },
            { "Grausten", "grausten_pile" }, { "Flint", "flint_pile" }, { "Flint - Experimental", "flint_pile" },
            { "Obsidian", "obsidian_pile" }, { "Obsidian - Experimental", "obsidian_pile" }, { "Pyramid", "coal_pile" }
        };
        /// <summary>
        /// Returns null when the id is null (it becomes "", which is not a key), when the id is
        /// unknown, when the prefab is not registered, or when the prefab lacks a PlacedAppearance.
        /// </summary>
        internal static PlacedAppearance Legacy(string id)
        {
            string name; GameObject prefab = LegacyPieces.TryGetValue(id ?? "", out name) ? PrefabManager.Instance.GetPrefab(name) : null;
            return prefab ? prefab.GetComponent<PlacedAppearance>() : null;
        }
        /// <summary>
        /// Prefers the legacy prefab's configuration snapshot. Otherwise it passes through whatever
        /// MaterialPileConfiguration.Capture returns, with no built-in fallback like the one in
        /// Defaults.
        /// </summary>
        internal static AppearanceSnapshot Configuration(string id) { PlacedAppearance legacy = Legacy(id); return legacy ? legacy.ConfigurationSnapshot() : MaterialPileConfiguration.Capture(id); }
        internal static AppearanceSnapshot Defaults(string id)
        {
            PlacedAppearance legacy = Legacy(id);
            // The ?? binds tighter than ?:, so the fixed Default recipe with unit scales is used
            // only when there is no legacy prefab and Capture returns null. A legacy editor
            // snapshot is returned unchecked.
            return legacy ? legacy.EditorSnapshot() : MaterialPileConfiguration.Capture(id) ?? new AppearanceSnapshot
            {
                Preset = "Default", Shape = "Stone", Model = "Stored item", Material = "Model Default", Finish = "As Material",
                LayoutScale = 1, LayoutHeight = 1, ModelScale = 1, LooksFullAt = "Match Storage Capacity"
            };
        }
        internal static IReadOnlyList<PileAppearancePreset> Presets(string id)
        {
            PlacedAppearance legacy = Legacy(id);
            // Non-empty legacy presets win. Otherwise a single "Default" preset is assembled from
            // Defaults, so callers such as Build's fitting step can always take First().
            if (legacy && legacy.EditorPresets.Count > 0) return legacy.EditorPresets;
            AppearanceSnapshot defaults = Defaults(id);
            return new[] { new PileAppearancePreset("Default", defaults.Shape, defaults.Model, defaults.Material, defaults.Finish, defaults.LayoutScale, defaults.LayoutHeight, defaults.ModelScale, defaults.VisualVerticalOffset, defaults.LooksFullAt) };
        }
        /// <summary>
        /// On success, stages holds one transform per fill step, in index order, under a new holder
        /// child of parent. warning may still be set on success, for example for an unknown layout.
        /// On failure the holder is destroyed and false is returned.
        /// </summary>
        internal static bool Build(string group, MaterialBarrelAppearanceState state, Transform parent, MaterialBarrelAppearance owner, out List<Transform> stages, out string warning, out float baselineFloor)
        {
            stages = new List<Transform>();
            warning = "";
            // Starting at positive infinity lets each Min take the first real floor. If no floor
            // is found, the end of Build turns it back into 0.
            baselineFloor = float.PositiveInfinity;
            // Coins build no model: this returns true with empty stages and a floor of 0.
            if (group == "Coins")
            {
                baselineFloor = 0;
                warning = "Treasure is deferred; stored contents remain withdrawable.";
                return true;
            }
            if (group == "Vendor Items")
                return MaterialVendorDisplay.Build(state, parent, owner, out stages, out warning, out baselineFloor);
            // Charredskull goes to the skull stack only with the stored or default model. Any
            // other model falls through to the later checks, so the order of these checks decides
            // which builder wins.
            if (group == "Charredskull" && (state.Model == "Stored item" || state.Model == "Default"))
                return MaterialNativeSkullStack.Build(state, parent, owner, out stages, out warning, out baselineFloor);
            if (MaterialBossDisplayRules.IsGroup(group))
                return MaterialBossDisplay.Build(group, state, parent, owner, out stages, out warning, out baselineFloor);
            if (MaterialNativeBoneStack.Applies(group, state.Model))
                return MaterialNativeBoneStack.Build(group, state, parent, owner, out stages, out warning, out baselineFloor);
            AppearanceSnapshot baseRecipe = Defaults(group);
            string shapeName = MaterialResourceLayoutMath.Resolve(state.Layout, group);
            // These renames run in sequence. For Leatherstraps, "Tucked strap rolls" becomes "Neat
            // pyramid" here and then "Inward strap rolls" on the next line.
            if (shapeName == "Tucked strap rolls") shapeName = "Neat pyramid";
            if (group == "Leatherstraps" && shapeName == "Neat pyramid") shapeName = "Inward strap rolls";
            if (group == "Carapace" && state.Style != "Pile" && shapeName == "Neat pyramid") shapeName = "Packed carapace shells";
            // "Round" and "Default" take the material's own configured shape from its base recipe.
            if (shapeName == "Round" || shapeName == "Default") shapeName = baseRecipe.Shape;
            if (shapeName == "Grid") shapeName = "Stone"; if (shapeName == "Pyramid") shapeName = "Pyramid";
            // shapeName keeps the unknown name after this fallback, so the flags below treat it as
            // non-special and the generic branch uses the fallback piece, or stone_pile as a last
            // resort.
            if (!Layouts.TryGetValue(shapeName, out string pieceName))
            {
                warning = "Unknown pile layout; using the material's configured layout.";
                if (!Layouts.TryGetValue(baseRecipe.Shape, out pieceName)) pieceName = "stone_pile";
            }
            bool fabric = shapeName == "Fabric stack", neat = shapeName == "Neat pyramid" || shapeName == "Neat pyramid 2 x 3" || shapeName == "Neat pyramid 2 x 2";
            bool settled = shapeName == "Settled diamond pile", chainBundles = shapeName == "Chain bundles", packed = MaterialPackedLayouts.Contains(shapeName);
            bool ownLayout = MaterialExpansionCatalog.OwnLayout(shapeName);
            // Special layouts build their own geometry, so they need no pile prefab. All other
            // layouts fail below if their piece is not registered.
            bool specialLayout = fabric || neat || settled || chainBundles || packed || ownLayout;
            GameObject prefab = specialLayout ? null : PrefabManager.Instance.GetPrefab(pieceName);
            if (!specialLayout && !prefab) { warning = "Pile layout asset unavailable; stored items remain accessible."; return false; }
            GameObject holder = new GameObject("DSM_ConfiguredPile");
            // The holder takes the parent's layer. SetParent with false keeps its local transform
            // as identity under the parent.
            holder.layer = parent.gameObject.layer; holder.transform.SetParent(parent, false);
            // For three native pieces, a registered DSM pile prefab replaces the template. Holder
            // scale and the ForgeVisualStack are read from that template, while native candidates
            // are still read from the original prefab.
            GameObject template = prefab; string intrinsicName = pieceName == "coal_pile" ? "DSM_ResinPile" : pieceName == "stone_pile" ? "DSM_GreydwarfEyePile" : pieceName == "flint_pile" ? "DSM_FlintPile" : null;
            if (!specialLayout && intrinsicName != null) { GameObject intrinsic = PrefabManager.Instance.GetPrefab(intrinsicName); if (intrinsic) template = intrinsic; }
            PlacedAppearance liveLegacy = Legacy(group);
            holder.transform.localScale = specialLayout ? Vector3.one : (liveLegacy ? liveLegacy.transform.localScale : template.transform.localScale);
            // Mixed groups draw from their members, filtered to validated ones. If none are
            // validated, the check below fails the build.
            string[] sources = MaterialAdmissionPolicy.IsMixed(group) ? MaterialAdmissionPolicy.Members(group) : new[] { group };
            if (MaterialAdmissionPolicy.IsMixed(group)) sources = sources.Where(MaterialTrialCatalog.Validated.Contains).ToArray();
            if (sources.Length == 0) { warning = "No supported group display models available; stored items remain accessible."; UnityEngine.Object.Destroy(holder); return false; }
            // An explicit model replaces every source with one prefab name, taken from the
            // ModelSources mapping or from MaterialItemNames.Prefab.
            if (state.Model != "Stored item" && state.Model != "Default")
                sources = new[] { AppearanceSettings.ModelSources.TryGetValue(state.Model, out string selected) ? selected : MaterialItemNames.Prefab(state.Model) };
            // Holds one stage list per source, in the same order as sources.
            List<List<Transform>> byType = new List<List<Transform>>();
            foreach (string sourceName in sources)
            {
                GameObject source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(sourceName) : null;
                if (!source) { warning = "Pile display model unavailable; stored items remain accessible."; UnityEngine.Object.Destroy(holder); return false; }
                GameObject virtualRoot = null;
                // For a source that renders only through skinned meshes, owner.CopyRenderOnly
                // copies it into an inactive temporary root, which becomes the source. The root is
                // destroyed once building ends.
                if (source.GetComponentsInChildren<MeshRenderer>(true).Length == 0 && source.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)
                {
                    virtualRoot = new GameObject(sourceName); virtualRoot.SetActive(false);
                    owner.CopyRenderOnly(source.transform, virtualRoot.transform, true, holder.layer);
                    source = virtualRoot;
                }
                List<Transform> sourceStages; string sourceWarning;
                bool built;
                // Own-layout builders also receive this source's index and the number of sources.
                // Array.IndexOf returns the first match, so duplicate names share an index.
                if (ownLayout) built = MaterialResourceLayouts.Build(source, holder.transform, ModelTuning.From(state), shapeName, state.Style, out sourceStages, out sourceWarning, Array.IndexOf(sources, sourceName), sources.Length);
                else if (packed) built = MaterialPackedLayouts.Build(source, holder.transform, ModelTuning.From(state), shapeName, state.Style, out sourceStages, out sourceWarning);
                else if (chainBundles) built = MaterialChainBundles.Build(source, holder.transform, ModelTuning.From(state), state.Style, out sourceStages, out sourceWarning);
                else if (settled) built = MaterialSettledDiamondPile.Build(source, holder.transform, ModelTuning.From(state), out sourceStages, out sourceWarning);
                else if (neat) built = MaterialNeatPyramid.Build(source, holder.transform, ModelTuning.From(state), out sourceStages, out sourceWarning, shapeName == "Neat pyramid 2 x 3", shapeName == "Neat pyramid 2 x 2");
                else if (fabric) built = MaterialFabricStack.Build(source, holder.transform, owner, ModelTuning.From(state), out sourceStages, out sourceWarning);
                else if (shapeName == "Pyramid")
                {
                    // A temporary template child supplies the pyramid positions. The holder scale
                    // is reset to the legacy prefab's scale or to one, overriding the scale set
                    // earlier. The template is deactivated before Destroy because Unity defers
                    // destruction to the end of the frame.
                    GameObject pyramidTemplate = new GameObject("DSM_PyramidTemplate");
                    pyramidTemplate.transform.SetParent(holder.transform, false);
                    List<Transform> pyramidTemplates = new List<Transform>();
                    PlacedAppearance.BuildDisplayPyramidTemplates(pyramidTemplate.transform, pyramidTemplates);
                    PlacedAppearance pyramidLegacy = Legacy(group);
                    holder.transform.localScale = pyramidLegacy ? pyramidLegacy.transform.localScale : Vector3.one;
                    built = ForgePileStageDefinitions.TryBuildModelStagesFromTemplates(source, pyramidTemplate.transform, pyramidTemplates, holder.transform, null, holder.layer, "DSM_fill_", 16, out sourceStages, out sourceWarning);
                    pyramidTemplate.SetActive(false); UnityEngine.Object.Destroy(pyramidTemplate);
                }
                else if (ForgePileStageDefinitions.HasAuthoredRendererOrder(pieceName)) built = ForgePileStageDefinitions.TryBuildAuthoredModelStages(source, pieceName, holder.transform, null, holder.layer, "DSM_fill_", out sourceStages, out sourceWarning);
                else if (ForgePileStageDefinitions.IsGrausten(pieceName)) built = ForgePileStageDefinitions.TryBuildGraustenModelStages(source, holder.transform, null, holder.layer, "DSM_fill_", out sourceStages, out sourceWarning);
                else
                {
                    // With a ForgeVisualStack of at least two meshes, those meshes are the
                    // templates under the template root. Otherwise native pile candidates from the
                    // prefab are used under the prefab root.
                    ForgeVisualStack stack = template.GetComponent<ForgeVisualStack>();
                    bool stacked = stack && stack.stackMeshes != null && stack.stackMeshes.Count >= 2;
                    IList<Transform> templates;
                    if (stacked) templates = stack.stackMeshes;
                    else templates = DynamicStorageMaterialsPlugin.GetNativePileCandidates(prefab).Select(r => r.transform).ToList();
                    built = ForgePileStageDefinitions.TryBuildModelStagesFromTemplates(source, stacked ? template.transform : prefab.transform, templates, holder.transform, null, holder.layer, "DSM_fill_", 0, out sourceStages, out sourceWarning);
                }
                if (virtualRoot) UnityEngine.Object.Destroy(virtualRoot);
                // A failure from any one source aborts the whole build and reports that source's
                // warning.
                if (!built) { warning = sourceWarning; holder.SetActive(false); UnityEngine.Object.Destroy(holder); return false; }
                if (!ownLayout) MaterialPyramidBarrel.Trim(sourceStages, shapeName, state.Style);
                byType.Add(sourceStages);
            }
            // Taking the smallest count guarantees that every index exists in every list. With
            // counts of 10 and 8, eight stages are kept.
            int representativeCount = byType.Min(a => a.Count);
            if (group == "Components") MaterialComponentsDisplay.FitCogs(byType, holder.transform);
            // For each step, Member picks which source's list supplies the stage, so mixed groups
            // can interleave members.
            for (int i = 0; i < representativeCount; i++) stages.Add(byType[MaterialComponentsDisplay.Member(i, representativeCount, byType.Count)][i]);
            HashSet<Transform> selectedStages = new HashSet<Transform>(stages);
            // Stages not chosen are deactivated and destroyed. The Where filter skips entries that
            // are already null or destroyed.
            foreach (Transform extra in byType.SelectMany(a => a).Where(a => a))
                if (!selectedStages.Contains(extra)) { extra.gameObject.SetActive(false); UnityEngine.Object.Destroy(extra.gameObject); }
            if (!(ownLayout || neat || fabric || settled || chainBundles || packed))
                ModelTuning.AdjustStages(group, stages, ModelTuning.From(state));
            // Automatic fitting applies only to non-Pile styles. Clearance is 0.76 for chain
            // bundles, 0.84 for packed layouts in a barrel and 0.92 otherwise. Row-like shapes in
            // a barrel fit each stage inside a circle.
            if (state.Style != "Pile" && MaterialContainerVisualOptions.Automatic(state.FitMode))
                FitGenericRecipe(holder.transform, stages, parent, settled ? MaterialSettledDiamondPile.Preset() : Presets(group).First(), owner.ReferenceBodyBounds(state.Style), (neat || settled || chainBundles || packed || ownLayout) && state.Style == "Barrel", chainBundles ? .76f : packed && state.Style == "Barrel" ? .84f : .92f, (shapeName == "Ordered log stack" || shapeName == "Thread rows 4 x 2 x 2" || shapeName == "Packed jute rolls" || shapeName == "Packed carapace shells" || shapeName == "Inward strap rolls") && state.Style == "Barrel");
            for (int s = 0; s < stages.Count; s++)
            {
                Transform stage = stages[s];
                // The bounds centre is measured before scaling and then scaled by the same
                // per-axis factors as the position. After ModelScale the stage is shifted back so
                // its bounds centre lands there. Example: LayoutWidth 2 and a centre x of 0.5 give
                // a target of 1.0, so a measured 1.2 shifts x by -0.2. Inward strap rolls in a
                // Crate skip this correction.
                bool hadBounds = MaterialBarrelAppearance.TryBoundsIn(stage, stage.parent, out Bounds rawBounds);
                Vector3 rawCenter = hadBounds ? new Vector3(rawBounds.center.x * state.BarrelScale * state.LayoutWidth, rawBounds.center.y * state.BarrelScale * state.BarrelHeight, rawBounds.center.z * state.BarrelScale * state.LayoutDepth) : Vector3.zero;
                Vector3 layoutPosition = stage.localPosition;
                stage.localPosition = new Vector3(layoutPosition.x * state.BarrelScale * state.LayoutWidth, layoutPosition.y * state.BarrelScale * state.BarrelHeight, layoutPosition.z * state.BarrelScale * state.LayoutDepth);
                stage.localScale *= state.ModelScale;
                if (!(shapeName == "Inward strap rolls" && state.Style == "Crate") && hadBounds && MaterialBarrelAppearance.TryBoundsIn(stage, stage.parent, out Bounds fittedBounds))
                    stage.localPosition += rawCenter - fittedBounds.center;
                // Strap piles read their floor before tucking the column. Each stage uses the
                // source chosen by the same Member mapping, since sources has one entry per stage
                // list.
                if (shapeName == "Inward strap rolls" && state.Style == "Pile")
                {
                    if (MaterialLeatherStrapsLayout.TryPileFloor(sources[MaterialComponentsDisplay.Member(s, representativeCount, sources.Length)], stage, s, parent, out float strapFloor)) baselineFloor = Mathf.Min(baselineFloor, strapFloor);
                    MaterialLeatherStrapsLayout.TuckPileColumn(sources[MaterialComponentsDisplay.Member(s, representativeCount, sources.Length)], stage, s, state.StrapOuterRotation);
                }
                else if (MaterialGrounding.TryFloor(stage, parent, out float itemFloor)) baselineFloor = Mathf.Min(baselineFloor, itemFloor);
                // Custom groups get a per-stage rotation, scale and offset on top of the layout,
                // each varied by a stage-fixed factor.
                if (MaterialTrialCatalog.IsCustom(group))
                {
                    // The value (s * 37) % 101 lies in 0 to 100, so stageVariation spans -1 to 1 and
                    // stays the same for a given stage index on every rebuild. For s = 1 it is 37
                    // / 50 - 1 = -0.26.
                    float stageVariation = ((((s * 37) % 101) / 50f) - 1f);
                    stage.localRotation *= Quaternion.Euler(state.CustomRotationX, state.CustomRotationY + (stageVariation * state.RotationVariation), state.CustomRotationZ);
                    // The scale variation is a fraction of the size, so a variation of 0.2 with
                    // stageVariation -0.26 scales the stage by 0.948.
                    stage.localScale = Vector3.Scale(stage.localScale, new Vector3(state.Length, state.Thickness, state.Width)) * state.CustomScale * (1 + stageVariation * state.ScaleVariation);
                    stage.localPosition += new Vector3(state.AnchorX, state.AnchorY + state.CustomHeight + stageVariation * state.HeightVariation, state.AnchorZ);
                }
                // Effects are attached per stage with that stage's source. Only stage 0 gets true
                // for the first flag.
                MaterialItemEffects.Attach(sources[MaterialComponentsDisplay.Member(s, representativeCount, sources.Length)], stage, s == 0, true);
            }
            if (float.IsPositiveInfinity(baselineFloor)) baselineFloor = 0;
            return true;
        }
        /// <summary>
        /// Measures the union of the stage bounds in space, as if the recipe's scales were applied,
        /// without changing the stages. It then picks a uniform scale of at most 1 so the footprint
        /// fits the base body with the given clearance, and recentres the holder horizontally.
        /// </summary>
        internal static void FitGenericRecipe(Transform holder, List<Transform> stages, Transform space, PileAppearancePreset recipe, Bounds baseBounds, bool circularNeat = false, float clearance = .92f, bool individualCircle = false)
        {
            Bounds all = default; bool started = false;
            foreach (Transform stage in stages)
            {
                if (!MaterialBarrelAppearance.TryBoundsIn(stage, space, out Bounds bounds)) continue;
                // Centres are spread by LayoutScale, with y also scaled by LayoutHeight, while
                // sizes grow by ModelScale.
                Bounds fitted = new Bounds(new Vector3(bounds.center.x * recipe.LayoutScale, bounds.center.y * recipe.LayoutScale * recipe.LayoutHeight, bounds.center.z * recipe.LayoutScale), bounds.size * recipe.ModelScale);
                if (!started) { all = fitted; started = true; } else all.Encapsulate(fitted);
            }
            // With no measurable stage, the holder is left untouched.
            if (!started) return;
            // The 0.001 floor guards against zero-size bounds. Example: a base 1.0 wide with
            // clearance 0.92 and a footprint 2.0 wide gives a scale of 0.46 on x.
            float scale = Mathf.Min(1, baseBounds.size.x * clearance / Mathf.Max(.001f, all.size.x), baseBounds.size.z * clearance / Mathf.Max(.001f, all.size.z));
            // Round containers need the footprint's diagonal to fit the smaller base side. A 0.6
            // by 0.8 footprint has a diagonal of 1.0, so a base of 1.0 at clearance 0.92 gives
            // 0.92.
            if (circularNeat && !individualCircle) scale = Mathf.Min(scale, Mathf.Min(baseBounds.size.x, baseBounds.size.z) * clearance / Mathf.Max(.001f, Mathf.Sqrt((all.size.x * all.size.x) + (all.size.z * all.size.z))));
            if (individualCircle)
            {
                // radial is the farthest stage corner from the footprint centre, measured in the
                // horizontal plane. Twice that distance must fit the smaller base side.
                float radial = 0;
                foreach (Transform stage in stages)
                {
                    if (!MaterialBarrelAppearance.TryBoundsIn(stage, space, out Bounds bounds)) continue;
                    Vector3 center = new Vector3(bounds.center.x * recipe.LayoutScale - all.center.x, 0, bounds.center.z * recipe.LayoutScale - all.center.z);
                    Vector3 extent = bounds.extents * recipe.ModelScale;
                    float x = Mathf.Abs(center.x) + extent.x, z = Mathf.Abs(center.z) + extent.z;
                    radial = Mathf.Max(radial, Mathf.Sqrt((x * x) + (z * z)));
                }
                scale = Mathf.Min(scale, Mathf.Min(baseBounds.size.x, baseBounds.size.z) * clearance / (2 * Mathf.Max(.001f, radial)));
            }
            // The existing holder scale is multiplied, so a legacy or template scale set earlier
            // is kept.
            holder.localScale *= scale;
            // Places the scaled footprint centre on the base centre in x and z. The height is
            // unchanged, and the offset is added to any existing local position.
            holder.localPosition += new Vector3(baseBounds.center.x - all.center.x * scale, 0, baseBounds.center.z - all.center.z * scale);
        }

    }
}
