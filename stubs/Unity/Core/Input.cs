// Stand-in for UnityEngine (Unity engine): KeyCode, Input (state set by the host a frame at a time), Cursor, CursorLockMode;
// UnityEngine.InputSystem's InputAction reading the same state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279,
        PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        static HashSet<KeyCode> now = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();

        internal static void Press(KeyCode k) => pressed.Add(k);
        internal static void Hold(KeyCode k) => held.Add(k);
        internal static void Release(KeyCode k) => held.Remove(k);

        // the state for the coming frame: held keys plus the keys pressed for this one frame
        internal static void BeginFrame()
        {
            before = now;
            now = new HashSet<KeyCode>(held);
            now.UnionWith(pressed);
            pressed.Clear();
        }

        /// <summary>
        /// Stays where the host puts it through EngineLoop.MousePos, starting at this fixed point,
        /// instead of following a real pointer as in Unity.
        /// </summary>
        public static Vector3 mousePosition { get; internal set; } = new Vector3(960, 540, 0);

        public static bool GetKey(KeyCode k) => now.Contains(k);
        public static bool GetKeyDown(KeyCode k) => now.Contains(k) && !before.Contains(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}

namespace UnityEngine.InputSystem
{
    // An action bound to keys of the engine's input state; a move action reads four keys as a Vector2.
    public class InputAction
    {
        readonly KeyCode[] keys;
        readonly bool composite;
        /// <summary>
        /// Starts enabled here; an Input System action created in code starts disabled until Enable
        /// is called.
        /// </summary>
        bool enabledState = true;

        public InputAction(string name, params KeyCode[] keys)
        {
            this.name = name;
            this.keys = keys ?? Array.Empty<KeyCode>();
        }
        public InputAction(string name, KeyCode up, KeyCode down, KeyCode left, KeyCode right)
        {
            this.name = name;
            keys = new[] { up, down, left, right };
            composite = true;
        }

        public string name { get; }
        public bool enabled => enabledState;
        public void Enable() => enabledState = true;
        public void Disable() => enabledState = false;

        bool Any(Func<KeyCode, bool> test)
        {
            if (!enabledState) return false;
            foreach (KeyCode k in keys) if (test(k)) return true;
            return false;
        }
        public bool IsPressed() => Any(Input.GetKey);
        public bool WasPressedThisFrame() => Any(Input.GetKeyDown);
        public bool triggered => WasPressedThisFrame();

        public T ReadValue<T>() where T : struct
        {
            object v;
            if (composite)
            {
                var m = new Vector2(
                    (enabledState && Input.GetKey(keys[3]) ? 1 : 0) - (enabledState && Input.GetKey(keys[2]) ? 1 : 0),
                    (enabledState && Input.GetKey(keys[0]) ? 1 : 0) - (enabledState && Input.GetKey(keys[1]) ? 1 : 0));
                v = m.sqrMagnitude > 1 ? m.normalized : m;
            }
            else v = IsPressed() ? 1f : 0f;
            if (typeof(T) == typeof(float)) return (T)(object)(v is Vector2 vv ? vv.magnitude : (float)v);
            if (typeof(T) == typeof(Vector2)) return (T)(object)(v is Vector2 ? v : new Vector2(0, (float)v));
            if (typeof(T) == typeof(bool)) return (T)(object)(v is Vector2 b ? b != Vector2.zero : (float)v > 0);
            // Any other type gives its default here, where the Input System throws when asked for
            // a value type the action cannot read.
            return default;
        }
    }
}
