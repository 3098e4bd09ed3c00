/*
 * When the debug option is on, each successful local placement of a Material Storage piece gets
 * the current material group and the next of Pile, Barrel and Crate, and the cycle then moves on.
 * Harmony hooks on PlacePiece, SetCreator and SetupPlacementGhost capture the new piece. Pending
 * placements wait in a queue until Tick finds them loaded and locally owned. Tick then assigns the
 * group and saves the appearance. Any failure or timeout turns the option off. Tick also repaints
 * the placement ghost to preview the material and style that come next.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace DynamicStorageMaterials {
internal static class MaterialPlacementCycleDebug {
    private static BepInEx.Configuration.ConfigEntry<bool> enabled;
    private static BepInEx.Configuration.ConfigEntry<string> material;
    /// <summary>
    /// Index into Styles, from 0 to 2; Advance wraps it, and user edits to either setting reset it
    /// to 0.
    /// </summary>
    private static int styleIndex;
    /// <summary>
    /// Starts at -1 so the first Tick sees a catalog revision change and repaints, unless the
    /// revision itself is -1.
    /// </summary>
    private static int lastRevision = -1;
    /// <summary>
    /// advancing marks writes made by this class so Changed keeps styleIndex; dirty requests a
    /// ghost repaint; hooksAvailable is set only after Install patched every target.
    /// </summary>
    private static bool advancing, dirty = true, hooksAvailable;
    private static GameObject lastGhost;
    /// <summary>
    /// Innermost PlacePiece call in flight. Each Placement keeps the one it replaced in Previous,
    /// so nested calls restore the outer one.
    /// </summary>
    private static Placement active;
    private static readonly List<Placement> Pending = new List<Placement>();
    private static readonly FieldInfo ghostField = AccessTools.Field(typeof(Player), "m_placementGhost");
    internal static bool Enabled { get { return hooksAvailable && enabled != null && enabled.Value; } }
    /// <summary>
    /// Distinct group names in catalog order, compared ordinally; they are also the only values the
    /// material setting accepts.
    /// </summary>
    internal static readonly string[] Groups = MaterialCatalogIds.All.Select(MaterialAdmissionPolicy.Group).Distinct(StringComparer.Ordinal).ToArray();
    internal static readonly string[] Styles = new string[] { "Pile", "Barrel", "Crate" };
    internal static string Group { get { return material != null ? material.Value : "BlackCore"; } }
    internal static string Style { get { return Styles[styleIndex]; } }
    internal static void Bind(BepInEx.Configuration.ConfigFile config) {
        // Detach from entries of an earlier Bind so a second Bind does not run Changed twice per
        // change.
        if (enabled != null) enabled.SettingChanged -= Changed;
        if (material != null) material.SettingChanged -= Changed;
        enabled = config.Bind("Advanced Debug", "Cycle material placements", false,
            new BepInEx.Configuration.ConfigDescription("Testing only: when Material Storage is selected, place Pile, Barrel, Crate for the selected material, then advance to the next validated material. Failed placements do not advance. Uses normal build costs and empty owned storage locks; never fills inventories or changes existing pieces.",
            null, new ConfigurationManagerAttributes { Order = 114, IsAdvanced = false }));
        material = config.Bind("Advanced Debug", "Placement cycle material", "BlackCore",
            new BepInEx.Configuration.ConfigDescription("Starting/current item lock for the debug placement cycle. Changing this starts its Pile / Barrel / Crate set. Components is one intentionally mixed spring/nail/hook group. Missing native items are skipped. The ghost previews the next material and style.",
            new BepInEx.Configuration.AcceptableValueList<string>(Groups), new ConfigurationManagerAttributes { Order = 113, IsAdvanced = false }));
        enabled.SettingChanged += Changed;
        material.SettingChanged += Changed;
        styleIndex = 0; dirty = true;
    }
    /// <summary>
    /// A user edit restarts the set at Pile; an edit made by Advance or Tick keeps the index. Both
    /// cases mark the ghost dirty.
    /// </summary>
    private static void Changed(object sender, EventArgs args) { if (!advancing) styleIndex = 0; dirty = true; }
    /// <summary>
    /// Keeps the order of Groups, so the cycle visits materials in catalog order and skips any that
    /// are not selectable or validated.
    /// </summary>
    internal static string[] Available() { return Groups.Where(g => MaterialDisplayScope.Selectable(g) && MaterialExtraItems.Supported(g, MaterialTrialCatalog.Validated)).ToArray(); }
    internal static void Advance() {
        styleIndex++;
        // After Crate the index goes to 3 and wraps to 0, and the group moves to the next
        // available one. If the current group is not available, IndexOf gives -1 and (-1 + 1) % n
        // picks the first. With no available groups, only the style wraps.
        if (styleIndex >= Styles.Length) { styleIndex = 0; string[] all=Available(); if(all.Length>0){ int current=Array.IndexOf(all,Group); advancing = true; try { material.Value = all[(current + 1) % all.Length]; } finally { advancing = false; } } }
        dirty = true;
    }
    internal static MaterialBarrelAppearanceState Recipe(string group, string style) {
        // Saved display settings for the group win; built-in defaults fill in when none exist.
        AppearanceSnapshot display = MaterialPileDisplay.Configuration(group) ?? MaterialPileDisplay.Defaults(group);
        MaterialBarrelAppearanceState state = new MaterialBarrelAppearanceState {
            Style = style, Preset = display.Preset, Layout = display.Shape, Model = display.Model, Material = display.Material,
            Finish = display.Finish, BarrelScale = display.LayoutScale, BarrelHeight = display.LayoutHeight, ModelScale = display.ModelScale,
            TopOffset = style == "Pile" ? display.VisualVerticalOffset : 0f, LayoutWidth = display.LayoutWidth, LayoutDepth = display.LayoutDepth,
            ModelPitch = display.ModelPitch, ModelYaw = display.ModelYaw, ModelRoll = display.ModelRoll, ModelScaleVariation = display.ModelScaleVariation,
            ModelReverseChance = display.ModelReverseChance, Fullness = display.LooksFullAt
        };
        // Barrel and Crate then take container settings captured for that group and style,
        // overriding fields copied from the pile display.
        if (style != "Pile") { MaterialContainerConfiguration.Capture(group, style).Apply(state); }
        return state;
    }
    internal static void Install(Harmony harmony) {
        MethodInfo place = AccessTools.Method(typeof(Player), "PlacePiece", new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) });
        MethodInfo ready = AccessTools.Method(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes);
        MethodInfo[] created = typeof(Piece).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == "SetCreator" && m.GetParameters().Length != 0 && m.GetParameters()[0].ParameterType == typeof(long)).ToArray();
        // If any hook target is missing, throwing leaves hooksAvailable false, so Enabled stays
        // false and no patch from this class runs.
        if (place == null || place.ReturnType != typeof(void) || ready == null || ghostField == null || created.Length == 0) throw new MissingMethodException("Materials placement-cycle hooks unavailable");
        // The finalizer also runs when PlacePiece throws and the postfix is skipped, so active is
        // still restored; returning __exception rethrows it unchanged.
        harmony.Patch(place, prefix: new HarmonyMethod(typeof(MaterialPlacementCycleDebug), nameof(Begin)), postfix: new HarmonyMethod(typeof(MaterialPlacementCycleDebug), nameof(End)), finalizer: new HarmonyMethod(typeof(MaterialPlacementCycleDebug), nameof(Finish)));
        foreach (var method in created) harmony.Patch(method, postfix: new HarmonyMethod(typeof(MaterialPlacementCycleDebug), nameof(Created)));
        // Runs after other ghost setup postfixes so the preview is the last thing applied to the
        // new ghost.
        harmony.Patch(ready, postfix: new HarmonyMethod(typeof(MaterialPlacementCycleDebug), nameof(GhostReady)) { priority = Priority.Last });
        hooksAvailable = true;
    }
    private static void Begin(Player __instance, Piece __0, out Placement __state) {
        __state = null;
        // Leaving __state null makes End and Finish do nothing for other players, other pieces or
        // a disabled cycle.
        if (!Enabled || __instance == null || __instance != Player.m_localPlayer || __0 == null || __0.GetComponent<MaterialBarrelStorage>() == null) return;
        if (!Available().Contains(Group, StringComparer.Ordinal)) return;
        __state = new Placement { Player = __instance, Group = Group, Style = Style, Previous = active }; active = __state;
    }
    private static void Created(Piece __instance, long __0) {
        // Only a piece whose creator ID is the placing local player's ID counts, so other
        // SetCreator calls during the placement are ignored.
        if (active == null || __instance == null || active.Player != Player.m_localPlayer || __0 != active.Player.GetPlayerID() || __instance.GetComponent<MaterialBarrelStorage>() == null) return;
        active.Created = __instance;
    }
    private static void End(Placement __state) {
        if (__state == null) return;
        active = __state.Previous;
        // A placement that created nothing does not advance the cycle.
        if (__state.Created == null) return;
        // Unscaled time keeps the 10-second wait running even while the game's time scale is
        // changed.
        __state.Deadline = Time.unscaledTime + 10f;
        Pending.Add(__state);
        Advance();
    }
    private static Exception Finish(Exception __exception, Placement __state) { if (__state != null) active = __state.Previous; return __exception; }
    private static void GhostReady(Player __instance) { if (__instance == Player.m_localPlayer) { dirty = true; Tick(); } }
    internal static void Tick() {
        if (lastRevision != MaterialTrialCatalog.Revision) { lastRevision = MaterialTrialCatalog.Revision; dirty = true; }
        // Iterates over a copy because entries are removed inside the loop.
        foreach (Placement waiting in Pending.ToArray()) {
            // A destroyed piece compares equal to null in Unity, so its entry is dropped.
            if (waiting.Created == null) { Pending.Remove(waiting); continue; }
            MaterialBarrelStorage storage = waiting.Created.GetComponent<MaterialBarrelStorage>();
            MaterialBarrelAppearance appearance = waiting.Created.GetComponent<MaterialBarrelAppearance>();
            if (storage != null) storage.Register();
            if (storage != null && appearance != null && storage.CompletedObservation && storage.IsOwner) {
                Pending.Remove(waiting);
                // Short-circuit order matters: an assignment is chosen only for storage confirmed
                // empty and unassigned, and the appearance is saved only after the assignment
                // succeeds.
                if (!storage.ConfirmedEmpty || storage.Assignment.Length > 0 || !storage.ChooseEmptyAssignment(waiting.Group) || !appearance.Save(Recipe(waiting.Group, waiting.Style)))
                    Stop("New storage could not be safely assigned; debug cycle stopped. Existing contents were preserved.");
            } else if (Time.unscaledTime >= waiting.Deadline) { Pending.Remove(waiting); Stop("New storage is not loaded and locally owned; debug cycle stopped without assigning it."); }
        }
        Player player = Player.m_localPlayer;
        // The ghost is a private field of Player, read through reflection.
        GameObject ghost = player ? ghostField?.GetValue(player) as GameObject : null;
        // A new or vanished ghost always forces a repaint, even when nothing else changed.
        if (ghost != lastGhost) { lastGhost = ghost; dirty = true; }
        if (!dirty) return;
        dirty = false;
        if (ghost == null || ghost.GetComponent<MaterialBarrelStorage>() == null) return;
        MaterialBarrelAppearance preview = ghost.GetComponent<MaterialBarrelAppearance>();
        if (preview == null) return;
        // When the cycle is off, the preview is removed and the contact collider is rebuilt from
        // the plain model.
        if (!Enabled) { preview.ClearPlacementPreview(); MaterialPlacementPreview.Prepare(ghost); return; }
        string[] available=Available(); if(available.Length==0) return;
        // If the configured group dropped out of the list, jump to the first one. advancing stops
        // Changed from resetting the style, so it is reset here, and the dirty flag raised by
        // Changed is cleared because this pass repaints anyway.
        if(!available.Contains(Group,StringComparer.Ordinal)) { advancing=true; try { material.Value=available[0]; } finally { advancing=false; } styleIndex=0; dirty=false; }
        preview.PreviewPlacement(Group, Recipe(Group, Style));
        Piece piece = ghost.GetComponent<Piece>(); if (piece) piece.m_name = MaterialTrialCatalog.Name(Group) + " " + Style + " (debug cycle)";
        // Sizes the contact collider to every visible preview mesh, not only the base model.
        MaterialPlacementPreview.Prepare(ghost, true);
    }
    /// <summary>
    /// Turning the option off also raises Changed, so the next Tick puts the ghost back to normal.
    /// </summary>
    private static void Stop(string message) { if (enabled != null) enabled.Value = false; Jotunn.Logger.LogError(message); if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message); }
    internal sealed class Placement { internal Player Player; internal Piece Created; internal string Group, Style; internal Placement Previous; internal float Deadline; }
}
}
