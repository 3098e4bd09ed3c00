/*
 * Lets an admin or host reset the appearance of placed Materials storage pieces to their defined
 * defaults, separately for each world. The server writes a new GUID generation token for the world
 * into a hidden config ledger, saves it and broadcasts it. Clients ask the server for the current
 * token every five seconds. Each peer sweeps its loaded storage objects once a second and rewrites
 * the pieces it owns whose ZDO marker differs from the token. Tick drives RPC registration,
 * polling and sweeping, so nothing happens until it runs.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace DynamicStorageMaterials
{
    internal static class MaterialAppearanceReset
    {
        /// <summary>
        /// Holds semicolon-separated "world:token" entries with at most one per world, so a
        /// restarted server still knows the latest generation for pieces that load later.
        /// </summary>
        static ConfigEntry<string> ledger;
        /// <summary>
        /// registeredRpc records which routed-RPC instance already has the three handlers, so a
        /// reused instance is not registered twice.
        /// </summary>
        static ZRoutedRpc rpc, registeredRpc;
        static ZNet session;
        /// <summary>
        /// The client's copy of the server's token, used only while receivedWorld equals the
        /// current world UID.
        /// </summary>
        static string receivedToken = "";
        static long receivedWorld;
        /// <summary>
        /// Unscaled-time deadlines; zero makes the next Tick poll or sweep at once.
        /// </summary>
        static float nextSweep, nextPoll;
        static readonly MaterialResetConfirmation confirmation = new MaterialResetConfirmation();
        internal static bool CanRequest => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
        internal static void Bind(ConfigFile config)
        {
            ledger = config.Bind("Appearance Administration", "World reset generations", "", new ConfigDescription("Internal world-specific appearance reset history. Retain this server configuration so unloaded Materials storages receive requested resets after restarting.", null, new ConfigurationManagerAttributes { Browsable = false, IsAdminOnly = true }));
            // This bool entry only hosts the custom drawer, and its stored value is never read.
            config.Bind("Advanced Mod Options", "Reset placed appearances", false,
                new ConfigDescription("Admin/host only. Reset Materials appearances to defined defaults for their current material. Keeps contents, locks, capacity, fullness and rotation. Unloaded pieces update when loaded. Click the button twice within ten seconds to confirm for the current world; the stored bool value is not a command.", null, new ConfigurationManagerAttributes { IsAdvanced = true, IsAdminOnly = true, CustomDrawer = DrawResetControl }));
        }
        static void DrawResetControl(ConfigEntryBase entry)
        {
            bool authorized = CanRequest;
            // A world UID of 0 counts as not connected and disables the button, as does a missing
            // admin or host role.
            long world = authorized ? ZNet.instance.GetWorldUID() : 0L;
            authorized &= world != 0L;
            bool pending = confirmation.Pending(authorized, world, Time.unscaledTime);
            // GUI.enabled is global IMGUI state, so the finally block restores it for the drawers
            // that follow.
            bool original = GUI.enabled;
            try
            {
                GUI.enabled = original && authorized;
                // The first click arms the confirmation and returns false. Only a second click
                // within the window reaches Request.
                if (GUILayout.Button(pending ? "Confirm reset for this world" : "Reset Materials appearances", GUILayout.ExpandWidth(true)) && confirmation.Click(authorized, world, Time.unscaledTime))
                {
                    bool success = Request();
                    if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, success ? "Materials appearance reset requested." : "Appearance reset unavailable. Connect to the world and try again.");
                }
            }
            finally { GUI.enabled = original; }
        }
        /// <summary>
        /// Returns true once the request is sent, not once the reset is applied. The server commits
        /// directly, and a client sends its world UID for the server to check.
        /// </summary>
        internal static bool Request()
        {
            // Rejects an rpc left from an earlier session that Tick has not yet rebound.
            if (!CanRequest || ledger == null || rpc == null || rpc != ZRoutedRpc.instance) return false;
            if (ZNet.instance.IsServer()) return Commit();
            rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), "DSM_ResetAppearances", ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture));
            return true;
        }
        /// <summary>
        /// Creates a fresh token on every call, so repeated resets always differ from the marker
        /// already stamped on pieces.
        /// </summary>
        static bool Commit()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ledger == null) return false;
            long world = ZNet.instance.GetWorldUID(); if (world == 0L) return false;
            string token = Guid.NewGuid().ToString("N"), old = ledger.Value;
            // The file is saved so the generation survives a restart. If recording or saving
            // throws, the old ledger value is put back and nothing is broadcast.
            try { ledger.Value = MaterialAppearanceResetRules.Record(old, world, token); ledger.ConfigFile.Save(); } catch (Exception error) { ledger.Value = old; Jotunn.Logger.LogWarning("Materials appearance reset could not be recorded: " + error.GetBaseException().Message); return false; }
            // Zeroing nextSweep makes the server sweep on its next Tick. Clients accept the
            // broadcast only because it comes from the server peer.
            nextSweep = 0f; rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DSM_AppearanceResetGeneration", world.ToString(CultureInfo.InvariantCulture) + ":" + token);
            Jotunn.Logger.LogInfo("Materials appearance reset requested for this world. Loaded owner pieces update now; other pieces update when loaded."); return true;
        }
        static void ResetRpc(long sender, string worldText)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // The sender must be a known peer whose host name is on the admin list, and the world
            // text must parse to this server's world UID.
            if (peer == null || peer.m_socket == null || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()) || !long.TryParse(worldText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long world) || world != ZNet.instance.GetWorldUID()) { Jotunn.Logger.LogWarning("Rejected unauthorized or wrong-world Materials appearance reset request."); return; }
            Commit();
        }
        static void QueryRpc(long sender, string worldText)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ledger == null || ZNet.instance.GetPeer(sender) == null) return;
            if (!long.TryParse(worldText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long world) || world != ZNet.instance.GetWorldUID()) return;
            // If no reset was recorded, the token is empty and the reply is just "world:", which
            // clients treat as clearing their token.
            rpc.InvokeRoutedRPC(sender, "DSM_AppearanceResetGeneration", world.ToString(CultureInfo.InvariantCulture) + ":" + MaterialAppearanceResetRules.Token(ledger.Value, world));
        }
        static void GenerationRpc(long sender, string generation)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || rpc == null || sender != rpc.GetServerPeerID()) return;
            long world = ZNet.instance.GetWorldUID(); string prefix = world.ToString(CultureInfo.InvariantCulture) + ":";
            if (world == 0L || generation == null || !generation.StartsWith(prefix, StringComparison.Ordinal)) return;
            string token = MaterialAppearanceResetRules.Token(generation, world);
            // For world 42, "42:" is accepted with an empty token. "42:junk" yields an empty token
            // but is not the bare prefix, so it is ignored and the previous token is kept.
            if (generation != prefix && token.Length == 0) return;
            receivedWorld = world; receivedToken = token; nextSweep = 0f;
        }
        internal static void Tick()
        {
            // A new ZNet or routed-RPC instance means a new session, so all per-session state is
            // cleared. The rpc is then rebound below.
            if (session != ZNet.instance || rpc != ZRoutedRpc.instance) { session = ZNet.instance; rpc = null; receivedWorld = 0L; receivedToken = ""; nextPoll = 0f; nextSweep = 0f; }
            if (session == null || ZRoutedRpc.instance == null || ledger == null) return;
            if (rpc == null) { rpc = ZRoutedRpc.instance; if (registeredRpc != rpc) { rpc.Register<string>("DSM_ResetAppearances", ResetRpc); rpc.Register<string>("DSM_QueryAppearanceReset", QueryRpc); rpc.Register<string>("DSM_AppearanceResetGeneration", GenerationRpc); registeredRpc = rpc; } }
            long world = session.GetWorldUID(); if (world == 0L) return;
            // Only clients poll, at most once every five seconds. Replies arrive through
            // GenerationRpc.
            if (!session.IsServer() && Time.unscaledTime >= nextPoll) { nextPoll = Time.unscaledTime + 5f; rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), "DSM_QueryAppearanceReset", world.ToString(CultureInfo.InvariantCulture)); }
            // The server reads its ledger directly, while a client trusts only a token received
            // for the current world.
            string token = session.IsServer() ? MaterialAppearanceResetRules.Token(ledger.Value, world) : receivedWorld == world ? receivedToken : "";
            if (token.Length == 0 || Time.unscaledTime < nextSweep) return;
            nextSweep = Time.unscaledTime + 1f;
            // Both appearance component types are swept, at most once per second, and only while a
            // token exists.
            foreach (var visual in UnityEngine.Object.FindObjectsByType<MaterialBarrelAppearance>(FindObjectsSortMode.None)) TryApply(visual, null, token);
            foreach (var legacy in UnityEngine.Object.FindObjectsByType<PlacedAppearance>(FindObjectsSortMode.None)) TryApply(null, legacy, token);
        }
        /// <summary>
        /// Exactly one of generic and legacy is expected to be non-null.
        /// </summary>
        static void TryApply(MaterialBarrelAppearance generic, PlacedAppearance legacy, string token)
        {
            // Only the ZDO owner writes. A piece whose marker already equals the token is skipped,
            // which makes the sweep repeatable.
            ZNetView view = generic ? generic.GetComponent<ZNetView>() : legacy.GetComponent<ZNetView>(); if (!view || !view.IsValid() || !MaterialAppearanceResetRules.Pending(view.GetZDO(), view.IsOwner(), token)) return;
            // Pieces with no stored appearance version are left unmarked, so every later sweep
            // checks them again.
            ZDO z = view.GetZDO(); if (z.GetInt("DSM.Appearance.Version", 0) == 0) return;
            try
            {
                if (generic)
                {
                    var storage = generic.GetComponent<MaterialBarrelStorage>(); if (!storage) return;
                    // A material with a legacy display takes its defaults from that display rather
                    // than from the pile configuration.
                    string material = storage.Assignment; PlacedAppearance migratingLegacy = MaterialPileDisplay.Legacy(material);
                    AppearanceSnapshot defaults = migratingLegacy ? migratingLegacy.DefinedDefaults() : MaterialPileConfiguration.DefinedDefaults(material);
                    if (defaults == null) return;
                    var old = generic.Read();
                    var current = MaterialAppearanceResetRules.Generic(defaults, material, old.Style, old);
                    // If saving fails, the method returns before the marker is set, so the next
                    // sweep retries.
                    if (!generic.Save(current)) return;
                    // The saved profile for each of the three styles is reset too, so switching
                    // style later also shows defaults while keeping fullness and rotation.
                    foreach (var style in new[] { "Pile", "Barrel", "Crate" })
                        MaterialStyleProfiles.SaveGeneric(z, material, MaterialAppearanceResetRules.Generic(defaults, material, style, old));
                }
                else
                {
                    var defaults = legacy.DefinedDefaults(); if (defaults == null) return;
                    string material = legacy.EditorMaterialId, style = legacy.EditorStyle;
                    var old = legacy.EditorSnapshot();
                    var current = MaterialAppearanceResetRules.Legacy(defaults, style, old);
                    var props = new LegacyPropState();
                    // The Pile style gets no container prop defaults and keeps an empty
                    // LegacyPropState.
                    if (style != "Pile") MaterialContainerConfiguration.Defaults(material, style).Apply(props);
                    if (!legacy.SaveEditorAppearance(current, legacy.EditorRotation, style) || !LegacyPropAppearance.Save(legacy.transform, props)) return;
                    foreach (var styleName in new[] { "Pile", "Barrel", "Crate" })
                    {
                        var styleProps = new LegacyPropState();
                        if (styleName != "Pile") MaterialContainerConfiguration.Defaults(material, styleName).Apply(styleProps);
                        MaterialStyleProfiles.SaveLegacy(z, material, styleName, MaterialAppearanceResetRules.Legacy(defaults, styleName, old), styleProps);
                    }
                }
                // The marker is written last, after every save has succeeded. An exception leaves
                // it unset, which defers the piece to a later sweep.
                z.Set(MaterialAppearanceResetRules.Marker, token);
            }
            catch (Exception error) { Jotunn.Logger.LogWarning("Materials appearance reset deferred: " + error.GetBaseException().Message); }
        }
    }
    internal static class MaterialAppearanceResetRules
    {
        internal const string Marker = "DSM.Appearance.AdminReset";
        /// <summary>
        /// Takes the last entry with the world's prefix and returns "" unless the rest is a 32-hex
        /// "N" GUID. For example, ledger "7:x;42:&lt;guid&gt;" with world 42 gives "&lt;guid&gt;".
        /// </summary>
        internal static string Token(string ledger, long world)
        {
            if (world == 0L) return "";
            string prefix = world.ToString(CultureInfo.InvariantCulture) + ":", item = (ledger ?? "").Split(';').LastOrDefault(x => x.StartsWith(prefix, StringComparison.Ordinal));
            string token = item == null ? "" : item.Substring(prefix.Length); return Guid.TryParseExact(token, "N", out _) ? token : "";
        }
        /// <summary>
        /// Drops empty segments and any earlier entry for the world, then appends the new one. For
        /// example, "42:a;7:b" becomes "7:b;42:&lt;new&gt;". Throws on world 0 or a malformed
        /// token, which Commit catches.
        /// </summary>
        internal static string Record(string ledger, long world, string token)
        {
            if (world == 0L || !Guid.TryParseExact(token, "N", out _)) throw new ArgumentException("Invalid appearance reset generation");
            string prefix = world.ToString(CultureInfo.InvariantCulture) + ":";
            return string.Join(";", (ledger ?? "").Split(';').Where(x => x.Length > 0 && !x.StartsWith(prefix, StringComparison.Ordinal)).Concat(new[] { prefix + token }));
        }
        /// <summary>
        /// A reset is pending only for the owner, a non-null ZDO and a non-empty token that differs
        /// from the stored marker.
        /// </summary>
        internal static bool Pending(ZDO z, bool owner, string token) { return owner && z != null && !string.IsNullOrEmpty(token) && z.GetString(Marker, "") != token; }
        internal static MaterialBarrelAppearanceState Generic(AppearanceSnapshot d, string group, string style, MaterialBarrelAppearanceState old)
        {
            // Appearance fields come from the defaults, while fullness, LooksFullAt and rotation
            // carry over. TopOffset keeps the default vertical offset only for Pile.
            var n = new MaterialBarrelAppearanceState { Style = style, Preset = d.Preset, Layout = d.Shape, Model = d.Model, Material = d.Material, Finish = d.Finish, BarrelScale = d.LayoutScale, BarrelHeight = d.LayoutHeight, ModelScale = d.ModelScale, TopOffset = style == "Pile" ? d.VisualVerticalOffset : 0f, Fullness = old.Fullness, LooksFullAt = old.LooksFullAt, Rotation = old.Rotation }; ModelTuning.Copy(d, n);
            // Non-Pile styles then have their container defaults for this material group applied
            // on top.
            if (style != "Pile") MaterialContainerConfiguration.Defaults(group, style).Apply(n); return n;
        }
        /// <summary>
        /// Returns a copy of the defaults that keeps LooksFullAt and FillBasis from the old
        /// snapshot. The vertical offset is zeroed for non-Pile styles.
        /// </summary>
        internal static AppearanceSnapshot Legacy(AppearanceSnapshot d, string style, AppearanceSnapshot old) { var n = d.Copy(); n.LooksFullAt = old.LooksFullAt; n.FillBasis = old.FillBasis; if (style != "Pile") n.VisualVerticalOffset = 0f; return n; }
    }
    internal sealed class MaterialResetConfirmation
    {
        /// <summary>
        /// An until value of 0 means not armed. started guards against a clock that moves
        /// backwards.
        /// </summary>
        long world; float started, until;
        internal bool Pending(bool authorized, long currentWorld, float now)
        {
            // Disarms on lost authorization, a world change, non-finite time, time earlier than
            // the start, or expiry.
            if (!authorized || currentWorld == 0L || currentWorld != world || !StorageViewerState.Finite(now) || now < started || now >= until) until = 0f;
            return until > 0f;
        }
        internal bool Click(bool authorized, long currentWorld, float now)
        {
            bool pending = Pending(authorized, currentWorld, now);
            if (!authorized || currentWorld == 0L || !StorageViewerState.Finite(now)) return false;
            if (pending) { until = 0f; return true; }
            // For example, a click at t=3 arms the window until t=13. A click at t=8 returns true
            // and disarms it. A click at t=13 finds the window expired and arms it again.
            world = currentWorld; started = now; until = now + 10f; return false;
        }
    }
}
