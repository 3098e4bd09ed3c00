// Stand-in for the Unity engine: Input (key/mouse state the host sets), KeyCode, Screen, Cursor, SystemInfo.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum CursorLockMode { None, Locked, Confined }

    // The host presses and releases keys; a press shows from the next frame (GetKeyDown for exactly that frame).
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool press)> s_pending = new List<(KeyCode, bool)>();
        static Vector2 s_scroll, s_pendingScroll;

        public static void Press(KeyCode key) => s_pending.Add((key, true));
        public static void Release(KeyCode key) => s_pending.Add((key, false));
        public static Vector3 mousePosition { get; set; }
        // Set by the host; it reads back during the next frame only.
        public static Vector2 mouseScrollDelta { get => s_scroll; set => s_pendingScroll = value; }

        internal static void BeginFrame()
        {
            s_down.Clear();
            foreach (var (key, press) in s_pending)
            {
                if (press && s_held.Add(key)) s_down.Add(key);
                else if (!press) s_held.Remove(key);
            }
            s_pending.Clear();
            s_scroll = s_pendingScroll; s_pendingScroll = Vector2.zero;
        }
        internal static void ResetAll()
        {
            s_held.Clear(); s_down.Clear(); s_pending.Clear();
            s_scroll = s_pendingScroll = Vector2.zero; mousePosition = Vector3.zero;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height keep these values until the host assigns others, whereas in Unity they
        /// are read-only and report the actual window or screen size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Reports every format as supported, unlike Unity, where the answer depends on the
        /// graphics device in use.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
