// Stand-in for the engine's Input System (UnityEngine.InputSystem): a keyboard and a mouse whose
// held keys the host sets; each frame latches them, so wasPressedThisFrame is true only on the
// first frame of a press.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7,
        Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class ButtonControl
    {
        internal bool now, before;
        public bool isPressed => now;
        public bool wasPressedThisFrame => now && !before;
    }

    public sealed class KeyControl : ButtonControl { }

    public class Keyboard
    {
        public static Keyboard current { get; set; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        readonly HashSet<Key> _held = new HashSet<Key>();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out KeyControl k)) _keys[key] = k = new KeyControl();
                return k;
            }
        }

        /// <summary>Stand-in only: the keys the host holds from the next frame on.</summary>
        public void SetHeld(IEnumerable<Key> keys)
        {
            _held.Clear();
            _held.UnionWith(keys);
        }

        internal void Latch()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                KeyControl k = this[key];
                k.before = k.now;
                k.now = _held.Contains(key);
            }
        }
    }

    public class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();
        bool _held;
        public ButtonControl leftButton { get; } = new ButtonControl();

        /// <summary>Stand-in only: whether the host holds the left button from the next frame on.</summary>
        public void SetLeftHeld(bool held) => _held = held;

        internal void Latch()
        {
            leftButton.before = leftButton.now;
            leftButton.now = _held;
        }
    }
}
