// Stand-in for UnityEngine.Input and Cursor (Unity engine): key state fed by the host through Input.StandInPressKey / StandInScroll.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>
    /// Keyboard/mouse state. A key pressed with StandInPressKey is down (GetKeyDown, GetKey) during the next
    /// frame.
    /// </summary>
    public static class Input
    {
        private static HashSet<KeyCode> s_Queued = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static Vector2 s_QueuedScroll;
        private static Vector2 s_Scroll;

        /// <summary>Stand-in: the key goes down for the next frame (GetKeyDown/GetKey true then).</summary>
        public static void StandInPressKey(KeyCode key) { s_Queued.Add(key); }

        /// <summary>Stand-in: mouseScrollDelta.y is <paramref name="y"/> for the next frame.</summary>
        public static void StandInScroll(float y) { s_QueuedScroll.y += y; }

        internal static void BeginFrame()
        {
            s_Down = s_Queued;
            s_Held = new HashSet<KeyCode>(s_Queued);
            s_Queued = new HashSet<KeyCode>();
            s_Scroll = s_QueuedScroll;
            s_QueuedScroll = Vector2.zero;
        }

        internal static void EndFrame()
        {
            s_Held = new HashSet<KeyCode>();
            s_Down = new HashSet<KeyCode>();
            s_Scroll = Vector2.zero;
        }

        internal static void ResetStandIn()
        {
            s_Queued = new HashSet<KeyCode>();
            s_Down = new HashSet<KeyCode>();
            s_Held = new HashSet<KeyCode>();
            s_QueuedScroll = s_Scroll = Vector2.zero;
            mousePosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        /// <summary>
        /// GetKey is true only in the one frame after StandInPressKey, the same frame in which
        /// GetKeyDown is true, because EndFrame empties the held set; in Unity it stays true for
        /// every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKey(string name) { return GetKey(KeyFromName(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(KeyFromName(name)); }

        /// <summary>"Mouse ScrollWheel" follows the scroll wheel (0.1 per notch); other axes read 0.</summary>
        public static float GetAxis(string axisName)
        {
            if (axisName == "Mouse ScrollWheel") return s_Scroll.y * 0.1f;
            // Every other axis name reads 0 here; Unity reads the Input Manager settings for an
            // axis and throws an ArgumentException for a name that is not set up there.
            return 0f;
        }

        public static Vector2 mouseScrollDelta { get { return s_Scroll; } }
        public static Vector3 mousePosition { get; private set; } = new Vector3(960f, 540f, 0f);

        private static KeyCode KeyFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Input Key named: " + name + " is unknown");
            string n = name.Trim().ToLowerInvariant();
            switch (n)
            {
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
                case "enter": return KeyCode.Return;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left cmd": return KeyCode.LeftCommand;
                case "right cmd": return KeyCode.RightCommand;
                case "page up": return KeyCode.PageUp;
                case "page down": return KeyCode.PageDown;
                case "[enter]": return KeyCode.KeypadEnter;
            }
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.Length == 3 && n[0] == '[' && n[2] == ']' && n[1] >= '0' && n[1] <= '9') return KeyCode.Keypad0 + (n[1] - '0');
            if (n.StartsWith("mouse ", StringComparison.Ordinal))
            {
                int b;
                if (int.TryParse(n.Substring(6), out b) && b >= 0 && b <= 6) return KeyCode.Mouse0 + b;
            }
            KeyCode k;
            if (Enum.TryParse(n.Replace(" ", ""), true, out k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }
}
