// Stand-in for Unity's Input System (Keyboard, Mouse, Key and controls) and the legacy UnityEngine.Input and
// KeyCode. Both read one state that the host sets through InputState (stand-in only); a press counts as
// "this frame" only in the first frame that sees it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl,
        Mouse0 = 323, Mouse1,
    }

    public static class Input
    {
        /// <summary>
        /// Any KeyCode that ToKey maps to Key.None, such as Mouse0 or Mouse1, always reads as not
        /// pressed here, whereas Unity's legacy Input reports those keys too.
        /// </summary>
        public static bool GetKey(KeyCode k) { var c = InputSystem.InputState.Control(k); return c != null && c.isPressed; }
        public static bool GetKeyDown(KeyCode k) { var c = InputSystem.InputState.Control(k); return c != null && c.wasPressedThisFrame; }
        public static bool GetMouseButton(int b) => b == 0 && InputSystem.Mouse.current.leftButton.isPressed;
        public static bool GetMouseButtonDown(int b) => b == 0 && InputSystem.Mouse.current.leftButton.wasPressedThisFrame;
        public static Vector3 mousePosition => InputSystem.Mouse.current.position.ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool down, autoRelease;
        internal bool? pending;
        internal int pressFrame = -1, releaseAt = -1;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;

        internal void BeginFrame()
        {
            int f = Time.frameCount;
            if (releaseAt == f) down = false;
            if (pending.HasValue)
            {
                if (pending.Value && !down) { down = true; pressFrame = f; if (autoRelease) releaseAt = f + 1; }
                else if (!pending.Value) down = false;
                pending = null;
            }
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control
    {
        internal Vector2 value, pending;
        internal bool accumulate;
        public Vector2 ReadValue() => value;
        internal void BeginFrame() { if (accumulate) { value = pending; pending = Vector2.zero; } }
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        /// <summary>
        /// This is never null here, while Unity's Keyboard.current is null when no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public event Action<char> onTextInput;

        public KeyControl this[Key k]
        {
            get
            {
                if (!_keys.TryGetValue(k, out KeyControl c)) _keys[k] = c = new KeyControl { keyCode = k };
                return c;
            }
        }

        internal IEnumerable<KeyControl> All => _keys.Values;
        internal void Text(char c) => onTextInput?.Invoke(c);

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control { accumulate = true };
        public Vector2Control scroll { get; } = new Vector2Control { accumulate = true };
        /// <summary>
        /// Only the left button exists here; Unity's Mouse also has rightButton, middleButton and
        /// more.
        /// </summary>
        public ButtonControl leftButton { get; } = new ButtonControl();
    }

    /// <summary>Stand-in only: the host's hands on the keyboard and mouse. Changes land in the next frame.</summary>
    public static class InputState
    {
        public static void Press(Key k) => Set(Keyboard.current[k], true, false);
        public static void Release(Key k) => Set(Keyboard.current[k], false, false);
        /// <summary>Pressed in the next frame, released in the one after.</summary>
        public static void Tap(Key k) => Set(Keyboard.current[k], true, true);
        public static void Type(string text) { foreach (char c in text) Keyboard.current.Text(c); }

        public static void MoveMouse(Vector2 screen) => Mouse.current.position.value = screen;
        public static void MouseDown() => Set(Mouse.current.leftButton, true, false);
        public static void MouseUp() => Set(Mouse.current.leftButton, false, false);
        public static void Click(Vector2 screen) { MoveMouse(screen); Set(Mouse.current.leftButton, true, true); }
        public static void MoveDelta(Vector2 d) => Mouse.current.delta.pending += d;
        public static void Scroll(float y) => Mouse.current.scroll.pending += new Vector2(0f, y);

        private static void Set(ButtonControl c, bool down, bool tap) { c.pending = down; c.autoRelease = tap; }

        internal static void BeginFrame()
        {
            foreach (KeyControl k in Keyboard.current.All) k.BeginFrame();
            Mouse m = Mouse.current;
            m.leftButton.BeginFrame();
            m.delta.BeginFrame();
            m.scroll.BeginFrame();
        }

        internal static KeyControl Control(KeyCode k)
        {
            Key key = ToKey(k);
            return key == Key.None ? null : Keyboard.current[key];
        }

        private static Key ToKey(KeyCode k)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) return Key.A + (k - KeyCode.A);
            if (k >= KeyCode.Alpha1 && k <= KeyCode.Alpha9) return Key.Digit1 + (k - KeyCode.Alpha1);
            if (k >= KeyCode.F1 && k <= KeyCode.F12) return Key.F1 + (k - KeyCode.F1);
            switch (k)
            {
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightControl: return Key.RightCtrl;
                default: return Key.None;
            }
        }
    }
}
