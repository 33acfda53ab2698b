// Stand-in for UnityEngine.Input and Cursor (Unity engine): key state fed by the host through Input.StandInPressKey / StandInScroll.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public enum TouchScreenKeyboardType
    {
        Default = 0, ASCIICapable = 1, NumbersAndPunctuation = 2, URL = 3, NumberPad = 4, PhonePad = 5,
        NamePhonePad = 6, EmailAddress = 7, NintendoNetworkAccount = 8, Social = 9, Search = 10, DecimalPad = 11, OneTimeCode = 12,
    }

    public enum IMECompositionMode { Auto = 0, On = 1, Off = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>
    /// Keyboard/mouse state. A key pressed with StandInPressKey is down (GetKeyDown, GetKey) during the next
    /// frame and reported released (GetKeyUp) in the frame after.
    /// </summary>
    public static class Input
    {
        private static HashSet<KeyCode> s_Queued = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_HeldLast = new HashSet<KeyCode>();
        private static Vector2 s_QueuedScroll;
        private static Vector2 s_Scroll;
        private static string s_InputString = "";

        /// <summary>Stand-in: the key goes down for the next frame (GetKeyDown/GetKey true then, GetKeyUp the frame after).</summary>
        public static void StandInPressKey(KeyCode key) { s_Queued.Add(key); }

        /// <summary>Stand-in: mouseScrollDelta.y is <paramref name="y"/> for the next frame.</summary>
        public static void StandInScroll(float y) { s_QueuedScroll.y += y; }

        internal static void BeginFrame()
        {
            s_Up = s_HeldLast;
            s_HeldLast = new HashSet<KeyCode>();
            s_Down = s_Queued;
            s_Held = new HashSet<KeyCode>(s_Queued);
            s_Queued = new HashSet<KeyCode>();
            s_Scroll = s_QueuedScroll;
            s_QueuedScroll = Vector2.zero;
            s_InputString = BuildInputString(s_Down);
        }

        internal static void EndFrame()
        {
            s_HeldLast = s_Held;
            s_Held = new HashSet<KeyCode>();
            s_Down = new HashSet<KeyCode>();
            s_Up = new HashSet<KeyCode>();
            s_Scroll = Vector2.zero;
            s_InputString = "";
        }

        internal static void ResetStandIn()
        {
            s_Queued = new HashSet<KeyCode>();
            s_Down = new HashSet<KeyCode>();
            s_Held = new HashSet<KeyCode>();
            s_Up = new HashSet<KeyCode>();
            s_HeldLast = new HashSet<KeyCode>();
            s_QueuedScroll = s_Scroll = Vector2.zero;
            s_InputString = "";
            mousePosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        private static string BuildInputString(HashSet<KeyCode> down)
        {
            if (down.Count == 0) return "";
            bool shift = down.Contains(KeyCode.LeftShift) || down.Contains(KeyCode.RightShift);
            List<KeyCode> keys = new List<KeyCode>(down);
            keys.Sort();
            StringBuilder sb = new StringBuilder();
            foreach (KeyCode k in keys)
            {
                if (k >= KeyCode.A && k <= KeyCode.Z) sb.Append(shift ? char.ToUpperInvariant((char)k) : (char)k);
                else if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) sb.Append((char)k);
                else if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) sb.Append((char)('0' + (k - KeyCode.Keypad0)));
                else if (k == KeyCode.Space) sb.Append(' ');
                else if (k == KeyCode.Backspace) sb.Append('\b');
                else if (k == KeyCode.Return || k == KeyCode.KeypadEnter) sb.Append('\n');
                else if ((int)k >= 33 && (int)k <= 126) sb.Append((char)k);
            }
            return sb.ToString();
        }

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
        public static bool GetKey(string name) { return GetKey(KeyFromName(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(KeyFromName(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(KeyFromName(name)); }

        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }

        public static bool GetButton(string buttonName) { return false; }
        public static bool GetButtonDown(string buttonName) { return false; }
        public static bool GetButtonUp(string buttonName) { return false; }

        /// <summary>"Mouse ScrollWheel" follows the scroll wheel (0.1 per notch); other axes read 0.</summary>
        public static float GetAxis(string axisName)
        {
            if (axisName == "Mouse ScrollWheel") return s_Scroll.y * 0.1f;
            return 0f;
        }

        public static float GetAxisRaw(string axisName) { return GetAxis(axisName); }

        public static bool anyKey { get { return s_Held.Count > 0; } }
        public static bool anyKeyDown { get { return s_Down.Count > 0; } }
        public static string inputString { get { return s_InputString; } }
        public static Vector2 mouseScrollDelta { get { return s_Scroll; } }
        public static Vector3 mousePosition { get; private set; } = new Vector3(960f, 540f, 0f);
        public static bool mousePresent { get { return true; } }
        public static bool touchSupported { get { return false; } }
        public static int touchCount { get { return 0; } }
        public static bool multiTouchEnabled { get; set; }
        public static string compositionString { get { return ""; } }
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static Vector2 compositionCursorPos { get; set; }
        public static void ResetInputAxes() { s_Held.Clear(); s_Down.Clear(); s_Up.Clear(); s_Scroll = Vector2.zero; }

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
