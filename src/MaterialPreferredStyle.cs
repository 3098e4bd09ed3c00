/*
 * Remembers the last chosen display style (Pile, Barrel or Crate) and applies it to Material
 * Storage the local player newly places. It uses the same Harmony pattern as the debug cycle.
 * PlacePiece and SetCreator hooks catch the new piece, and Tick writes the style into its ZDO once
 * it is observed, but only for storage that is empty, owned, unassigned and has never had an
 * appearance saved. It steps aside while quick build or the debug cycle handles the placement.
 * Tick also refreshes the ghost so it shows the remembered style.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
namespace DynamicStorageMaterials {
internal static class MaterialPreferredStyle {
    private static BepInEx.Configuration.ConfigEntry<bool> enabled;
    private static BepInEx.Configuration.ConfigEntry<string> last;
    private static readonly FieldInfo ghostField = AccessTools.Field(typeof(Player), "m_placementGhost");
    private static GameObject ghost;
    /// <summary>
    /// Style the ghost was last painted with; GhostStyle hands it only to that exact ghost object.
    /// </summary>
    private static string ghostStyle = "Barrel";
    private static bool hooksAvailable, dirty = true;
    private static Placement active;
    private static readonly List<Placement> pending = new List<Placement>();
    internal sealed class Placement { internal Player Player; internal Piece Created; internal string Style; internal float Deadline; internal Placement Previous; }
    /// <summary>
    /// Counts as enabled before Bind; the setter marks the ghost dirty even when no config is bound
    /// yet.
    /// </summary>
    internal static bool Enabled { get { return enabled == null || enabled.Value; } set { if (enabled != null) enabled.Value = value; dirty = true; } }
    internal static string Selected { get { return MaterialPreferredStyleRules.Selected(Enabled, last?.Value); } }
    internal static void Bind(BepInEx.Configuration.ConfigFile config) {
        enabled = config.Bind("Appearance Editor", "Remember display style", true, "Client-local: start new Material Storage using your last Pile, Barrel or Crate choice. Existing storages keep their style.");
        last = config.Bind("Appearance Editor", "Preferred display style", "Barrel", new BepInEx.Configuration.ConfigDescription("Last chosen display style for new local Material Storage placements; does not select its material or contents.",
            new BepInEx.Configuration.AcceptableValueList<string>("Pile", "Barrel", "Crate"), new ConfigurationManagerAttributes { IsAdvanced = true }));
        enabled.SettingChanged += (sender, args) => dirty = true;
        last.SettingChanged += (sender, args) => dirty = true;
    }
    /// <summary>
    /// Unknown styles are saved as Barrel, so the setting always holds an accepted value.
    /// </summary>
    internal static void Remember(string style) { if (Enabled && last != null) last.Value = MaterialPreferredStyleRules.Normalize(style); }
    /// <summary>
    /// Any other object, or any object while the debug cycle runs, is reported as Barrel.
    /// </summary>
    internal static string GhostStyle(GameObject target) { return target && target == ghost && !MaterialPlacementCycleDebug.Enabled ? ghostStyle : "Barrel"; }
    internal static void Install(Harmony harmony) {
        MethodInfo place = AccessTools.Method(typeof(Player), "PlacePiece", new Type[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) });
        MethodInfo ready = AccessTools.Method(typeof(Player), "SetupPlacementGhost", Type.EmptyTypes);
        MethodInfo[] created = typeof(Piece).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == "SetCreator" && m.GetParameters().Length != 0 && m.GetParameters()[0].ParameterType == typeof(long)).ToArray();
        // Throwing leaves hooksAvailable false, which makes Begin skip every placement.
        if (place == null || place.ReturnType != typeof(void) || ready == null || ghostField == null || created.Length == 0) throw new MissingMethodException("New-local-placement hooks unavailable");
        harmony.Patch(place, prefix: new HarmonyMethod(typeof(MaterialPreferredStyle), nameof(Begin)), postfix: new HarmonyMethod(typeof(MaterialPreferredStyle), nameof(End)), finalizer: new HarmonyMethod(typeof(MaterialPreferredStyle), nameof(Finish)));
        foreach (var method in created) harmony.Patch(method, postfix: new HarmonyMethod(typeof(MaterialPreferredStyle), nameof(Created)));
        harmony.Patch(ready, postfix: new HarmonyMethod(typeof(MaterialPreferredStyle), nameof(GhostReady)) { priority = Priority.Last });
        hooksAvailable = true;
    }
    private static void Begin(Player __instance, Piece __0, out Placement __state) {
        __state = null;
        // Quick build and the debug cycle assign their own styles, so this class does not touch
        // those placements.
        if (!hooksAvailable || MaterialQuickBuild.HandlesPlacement || MaterialPlacementCycleDebug.Enabled || __instance == null || __instance != Player.m_localPlayer || __0 == null || __0.GetComponent<MaterialBarrelStorage>() == null) return;
        __state = new Placement { Player = __instance, Style = Selected, Previous = active }; active = __state;
    }
    private static void Created(Piece __instance, long __0) {
        if (active != null && __instance != null && active.Player == Player.m_localPlayer && __0 == active.Player.GetPlayerID() && __instance.GetComponent<MaterialBarrelStorage>() != null) active.Created = __instance;
    }
    private static void End(Placement __state) {
        if (__state == null) return;
        active = __state.Previous;
        if (__state.Created == null) return;
        __state.Deadline = Time.unscaledTime + 10f;
        // Unlike the debug cycle, queuing does not change the remembered style.
        pending.Add(__state);
    }
    private static Exception Finish(Exception __exception, Placement __state) { if (__state != null) active = __state.Previous; return __exception; }
    private static void GhostReady(Player __instance) { if (__instance == Player.m_localPlayer) { dirty = true; Tick(); } }
    internal static void Tick() {
        foreach (Placement waiting in pending.ToArray()) {
            if (waiting.Created == null) { pending.Remove(waiting); continue; }
            MaterialBarrelStorage storage = waiting.Created.GetComponent<MaterialBarrelStorage>();
            ZNetView z = waiting.Created.GetComponent<ZNetView>();
            ZDO zdo = z && z.IsValid() ? z.GetZDO() : null;
            if (storage != null) storage.Register();
            // Waits only for observation and a valid ZDO; ownership and emptiness are checked
            // afterwards, so storage that fails them is dropped without a message.
            if (storage != null && storage.CompletedObservation && zdo != null) {
                pending.Remove(waiting);
                // Version 0 and an empty saved style mean no appearance was ever stored, so an
                // existing or shared storage is never restyled.
                if (MaterialPreferredStyleRules.CanInitialize(waiting.Player == Player.m_localPlayer, storage.IsOwner, storage.CompletedObservation, storage.ConfirmedEmpty, string.IsNullOrEmpty(storage.Assignment), zdo.GetInt("DSM.Appearance.Version", 0), zdo.GetString("DSM.Appearance.StorageStyle", ""))) {
                    zdo.Set("DSM.Appearance.StorageStyle", MaterialPreferredStyleRules.Normalize(waiting.Style));
                    // Effects are refreshed at once so the new style shows without waiting for
                    // another update.
                    MaterialBarrelAppearance visual = waiting.Created.GetComponent<MaterialBarrelAppearance>(); if (visual) visual.RefreshEffects();
                }
            } else if (Time.unscaledTime >= waiting.Deadline) pending.Remove(waiting);
        }
        Player player = Player.m_localPlayer;
        GameObject current = player ? ghostField?.GetValue(player) as GameObject : null;
        if (current != ghost) { ghost = current; dirty = true; }
        if (!dirty) return;
        dirty = false;
        // Recomputed on every dirty pass, so a settings change takes effect on the current ghost.
        ghostStyle = Selected;
        if (ghost && !MaterialPlacementCycleDebug.Enabled && ghost.GetComponent<MaterialBarrelStorage>() != null) {
            MaterialBarrelAppearance visual = ghost.GetComponent<MaterialBarrelAppearance>();
            if (visual) visual.RefreshEffects();
            MaterialPlacementPreview.Prepare(ghost);
        }
    }
}
internal static class MaterialPreferredStyleRules {
    /// <summary>
    /// Case-sensitive: "Crate" stays "Crate", while "crate", null or any other value becomes
    /// "Barrel".
    /// </summary>
    internal static string Normalize(string style) { return style == "Pile" || style == "Crate" ? style : "Barrel"; }
    /// <summary>
    /// With remembering off, new storage always starts as Barrel.
    /// </summary>
    internal static string Selected(bool enabled, string last) { return enabled ? Normalize(last) : "Barrel"; }
    internal static bool CanInitialize(bool local, bool owned, bool observed, bool empty, bool unassigned, int version, string savedStyle) {
        return local && owned && observed && empty && unassigned && version == 0 && string.IsNullOrEmpty(savedStyle);
    }
}
}
