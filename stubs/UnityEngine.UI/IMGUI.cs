// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout) as used by configuration-manager drawers: it records what is drawn and answers queued clicks.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly object Value;
        internal GUILayoutOption(string kind, object value) { Kind = kind; Value = value; }
    }

    // Host API: Click(label) queues one click, taken by the next Button drawn with exactly that label while GUI.enabled
    // is true; Drawn lists every button and label drawn since the host last cleared it ("[disabled] " before a button
    // drawn while GUI.enabled is false).
    public static class GUILayout
    {
        public static readonly List<string> Drawn = new List<string>();
        static readonly List<string> s_Clicks = new List<string>();

        public static void Click(string label) => s_Clicks.Add(label);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add(GUI.enabled ? text : "[disabled] " + text);
            return GUI.enabled && s_Clicks.Remove(text);
        }

        public static void Label(string text, params GUILayoutOption[] options) => Drawn.Add(text);

        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
    }
}
