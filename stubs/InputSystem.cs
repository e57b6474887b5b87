// Stand-in for Unity's Input System keyboard: the host presses a key and it reads as pressed for the next frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        private static readonly HashSet<Key> Pending = new();
        private static readonly HashSet<Key> ThisFrame = new();

        /// <summary>
        /// Always returns a keyboard here, unlike Unity, where current is null when no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current { get; } = new();

        /// <summary>
        /// Each read builds a new control holding that moment's state, unlike Unity, which returns
        /// the same live control.
        /// </summary>
        public Controls.KeyControl this[Key key] => new(ThisFrame.Contains(key));

        /// <summary>The host presses a key: it reads as pressed during the next frame only.</summary>
        public static void Press(Key key) => Pending.Add(key);

        internal static void BeginFrame()
        {
            ThisFrame.Clear();
            ThisFrame.UnionWith(Pending);
            Pending.Clear();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal KeyControl(bool pressed) => wasPressedThisFrame = pressed;
        public bool wasPressedThisFrame { get; }
    }
}
