/*
 * Gathers per-object storage problems into one short red hover tooltip and a detailed error log.
 * MaterialIssueState keeps one slot per issue kind; Set fills a slot, Clear empties it, and both
 * rebuild the tooltip from whichever slots are filled. MaterialIssueDiagnostics is added to the
 * target object on first report and owns one such state. Report builds a context line with
 * version, name, assignment, style, owner and position, and writes a log line only when the stored
 * issue actually changes. Failures inside reporting are swallowed, and only the first one in the
 * session is logged.
 */
using System;
using System.Globalization;
using Jotunn;
using UnityEngine;

namespace DynamicStorageMaterials
{
    internal sealed class MaterialIssueState
    {
        /// <summary>
        /// Count only sizes the arrays and is not an issue, while the order of the other values
        /// decides which issue the tooltip shows first.
        /// </summary>
        internal enum Kind { ProtectedLoad = 0, Visual = 1, AppearanceSave = 2, Editor = 3, Capacity = 4, Count = 5 }
        private readonly string[] entries = new string[(int)Kind.Count];
        private readonly string[] keys = new string[(int)Kind.Count];
        private readonly string[] titles = new string[(int)Kind.Count];
        private readonly string[] causes = new string[(int)Kind.Count];
        private readonly string[] reassurances = new string[(int)Kind.Count];
        /// <summary>
        /// Rises by one on every Rebuild, meaning on each Set or Clear that changes something.
        /// </summary>
        internal int Revision { get; private set; }
        internal string Tooltip { get; private set; } = "";
        internal bool Has(Kind kind) { return entries[(int)kind] != null; }
        /// <summary>
        /// Compares only the user-facing texts and not the context, so Report can return before
        /// gathering context.
        /// </summary>
        internal bool Same(Kind kind, string title, string cause, string reassurance)
        {
            return entries[(int)kind] != null && titles[(int)kind] == title &&
                   causes[(int)kind] == cause && reassurances[(int)kind] == reassurance;
        }

        internal bool Set(Kind kind, string title, string cause, string reassurance, string context)
        {
            int i = (int)kind;
            // The key includes context, so the same message at a new position or owner counts as a
            // change and is stored and logged again.
            string key = title + "\n" + cause + "\n" + reassurance + "\n" + context;
            if (keys[i] == key) return false;
            keys[i] = key;
            titles[i] = title;
            causes[i] = cause;
            reassurances[i] = reassurance;
            // The slot holds the compact tooltip form, while titles, causes and reassurances keep
            // the full texts for Same.
            entries[i] = Compact(kind, cause);
            Rebuild();
            return true;
        }

        internal bool Clear(Kind kind)
        {
            int i = (int)kind;
            // Clearing an empty slot neither rebuilds nor raises Revision.
            if (entries[i] == null) return false;
            entries[i] = null; keys[i] = null; titles[i] = null; causes[i] = null; reassurances[i] = null;
            Rebuild();
            return true;
        }

        private void Rebuild()
        {
            string first = null;
            int count = 0;
            // The first filled slot in enum order is shown; with ProtectedLoad and Capacity both
            // set, the ProtectedLoad text appears followed by "Other issues: 1 (see log)."
            foreach (string entry in entries)
                if (entry != null) { if (first == null) first = entry; count++; }
            Tooltip = first == null ? ""
                : "\n<color=#FF5555>" + first + (count > 1 ? "\nOther issues: " + (count - 1) + " (see log)." : "") + "\nSend LogOutput.log to the Example Workshop Discord:\ndiscord.example/support</color>";
            Revision++;
        }

        private static string Compact(Kind kind, string cause)
        {
            string title, action;
            switch (kind)
            {
                case Kind.ProtectedLoad: title = "STORAGE PROTECTED"; action = "Your saved contents are retained. Locked to prevent item loss."; break;
                case Kind.Visual: title = "VISUAL UPDATE BLOCKED"; action = "Stored items unchanged."; break;
                case Kind.AppearanceSave: title = "APPEARANCE SAVE ISSUE"; action = "Stored items unchanged; reopen editor."; break;
                case Kind.Editor: title = "EDITOR ERROR"; action = "Reopen the editor; see logs."; break;
                case Kind.Capacity: title = "CAPACITY UPDATE BLOCKED"; action = "Check logs before further changes."; break;
                default: title = "STORAGE ISSUE"; action = "See logs for details."; break;
            }
            // Produces three lines: a fixed title, the shortened and escaped cause, and a fixed
            // action hint.
            return title + "\n" + Escape(ShortCause(cause)) + "\n" + action;
        }

        private static string ShortCause(string cause)
        {
            // Only the first line of the cause is used, and a null cause becomes an empty string.
            string first = (cause ?? "").Split('\n')[0].Trim();
            if (first.StartsWith("Saved inventory format needs", StringComparison.Ordinal))
                return "Saved format is incompatible.";
            if (first.StartsWith("A saved item is unavailable", StringComparison.Ordinal))
                return "Required saved item is missing.";
            if (first.StartsWith("Saved inventory contains invalid or overlapping", StringComparison.Ordinal))
                return "Invalid or overlapping saved slots.";
            if (first.StartsWith("Saved inventory contains an invalid stack", StringComparison.Ordinal))
                return "Invalid saved stack amount.";
            if (first.StartsWith("Saved items could not be loaded intact", StringComparison.Ordinal))
                return "Loaded contents differ from the save.";
            if (first.StartsWith("Saved item data changed during loading", StringComparison.Ordinal))
                return "Loaded item data differs from the save.";
            if (first.StartsWith("Saved inventory exceeds", StringComparison.Ordinal))
                return "Saved contents exceed safe capacity.";
            if (first.StartsWith("Style preview unavailable: unreadable", StringComparison.Ordinal))
                return "Unreadable display mesh.";
            if (first.StartsWith("Style preview unavailable: shell asset missing", StringComparison.Ordinal))
                return "Required display asset is missing.";
            if (first.StartsWith("Style preview unavailable: no usable", StringComparison.Ordinal))
                return "No usable display mesh.";
            if (first.StartsWith("Ownership changed during the save", StringComparison.Ordinal))
                return "Ownership changed during saving.";
            // Unrecognised causes are cut to 69 characters plus "...", so an 80-character line
            // becomes exactly 72.
            return first.Length <= 72 ? first : first.Substring(0, 69) + "...";
        }
        /// <summary>
        /// Swaps angle brackets for look-alike characters so cause text cannot open or close
        /// rich-text tags inside the tooltip's color tag.
        /// </summary>
        private static string Escape(string value) { return (value ?? "").Replace("<", "‹").Replace(">", "›"); }
    }

    internal sealed class MaterialIssueDiagnostics : MonoBehaviour
    {
        private readonly MaterialIssueState state = new MaterialIssueState();
        /// <summary>
        /// Static, so it is shared by every instance and stays set for the rest of the session.
        /// </summary>
        private static bool reporterFailureLogged;
        internal string Tooltip { get { return state.Tooltip; } }

        internal static void Report(Transform target, MaterialIssueState.Kind kind, string title, string reason, string reassurance, Exception exception = null)
        {
            if (!target) return;
            try
            {
                MaterialIssueDiagnostics diagnostics = target.GetComponent<MaterialIssueDiagnostics>();
                if (!diagnostics) diagnostics = target.gameObject.AddComponent<MaterialIssueDiagnostics>();
                // An identical issue returns before any further components are looked up.
                if (diagnostics.state.Same(kind, title, reason, reassurance)) return;
                ZNetView view = target.GetComponent<ZNetView>();
                PlacedAppearance appearance = target.GetComponent<PlacedAppearance>();
                MaterialBarrelStorage storage = target.GetComponent<MaterialBarrelStorage>();
                // Falls back from the storage assignment to the appearance editor id, then to
                // "unknown".
                string assignment = storage ? storage.Assignment : (appearance ? appearance.EditorMaterialId : "unknown");
                // The conditional operator binds more loosely than ??, so "unknown" applies only
                // in the branch without PlacedAppearance, when MaterialBarrelAppearance is missing
                // or its Style is null.
                string style = appearance ? appearance.EditorStyle : target.GetComponent<MaterialBarrelAppearance>()?.Read().Style ?? "unknown";
                string owner = view && view.IsValid() ? (view.IsOwner() ? "local" : "remote") : "unavailable";
                Vector3 p = target.position;
                // Position is printed with one decimal in the invariant culture, for example
                // "12.3,40.0,-7.5", so log lines read the same in every locale.
                string context = "MAT-" + kind.ToString().ToUpperInvariant() + " | v" + DynamicStorageMaterialsPlugin.PluginVersion + " | " + target.name + " | " + assignment +
                    " | saved style " + style + " | owner " + owner + " | " +
                    p.x.ToString("F1", CultureInfo.InvariantCulture) + "," + p.y.ToString("F1", CultureInfo.InvariantCulture) + "," + p.z.ToString("F1", CultureInfo.InvariantCulture);
                // Logs only when Set reports a change, and the exception, if any, is appended on
                // its own line.
                if (diagnostics.state.Set(kind, title, reason, reassurance, context))
                    Jotunn.Logger.LogError("Materials diagnostic: " + context + "; " + title + "; " + reason + "; " + reassurance + (exception == null ? "" : "\n" + exception));
            }
            catch (Exception caught)
            {
                if (!reporterFailureLogged)
                {
                    reporterFailureLogged = true;
                    // The inner try keeps a failing logger from throwing out of the error handler.
                    try { Jotunn.Logger.LogError("Materials diagnostic UI unavailable: " + caught.Message); } catch { }
                }
            }
        }

        internal static void Clear(Transform target, MaterialIssueState.Kind kind)
        {
            if (!target) return;
            try
            {
                MaterialIssueDiagnostics diagnostics = target.GetComponent<MaterialIssueDiagnostics>();
                // Clear never adds the component, so clearing an object that was never reported
                // does nothing.
                if (diagnostics) diagnostics.state.Clear(kind);
            }
            catch { }
        }

        internal static string ForHover(Transform target)
        {
            MaterialIssueDiagnostics diagnostics = target ? target.GetComponent<MaterialIssueDiagnostics>() : null;
            return diagnostics ? diagnostics.Tooltip : "";
        }

        internal static bool Has(Transform target, MaterialIssueState.Kind kind)
        {
            MaterialIssueDiagnostics diagnostics = target ? target.GetComponent<MaterialIssueDiagnostics>() : null;
            return diagnostics && diagnostics.state.Has(kind);
        }

        internal static void Visual(Transform target, string reason)
        {
            // A null or empty reason clears the visual issue instead of reporting one.
            if (string.IsNullOrEmpty(reason)) { Clear(target, MaterialIssueState.Kind.Visual); return; }
            Report(target, MaterialIssueState.Kind.Visual, "Visual pile update blocked", reason,
                "The available display is kept. This visual operation does not change stored items.");
        }

        internal static void VisualException(Transform target, string reason, Exception exception)
        {
            // Unlike Visual, this reports even when the reason is empty and attaches the exception
            // to the log line.
            Report(target, MaterialIssueState.Kind.Visual, "Visual pile update blocked", reason,
                "The available display is kept. This visual operation does not change stored items.", exception);
        }
    }
}
