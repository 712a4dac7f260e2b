// Stand-in for Unity's Input System (UnityEngine.InputSystem): keyboard keys and input actions bound to them.
// Stand-in only: InputAction.Press(Key), which presses a key: each enabled action bound to
// "<Keyboard>/<control>" fires its performed event. As in Unity, a key's control is named after the
// key, except the top-row digits, whose controls are "1" to "0"; the names ignore case.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
        IMESelected
    }

    public enum InputActionType { Value, Button }

    public sealed class InputAction : IDisposable
    {
        static readonly List<InputAction> live = new List<InputAction>();
        readonly string binding;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.binding = binding;
        }

        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;

        public void Enable() { if (!enabled) { enabled = true; live.Add(this); } }
        public void Disable() { if (enabled) { enabled = false; live.Remove(this); } }
        public void Dispose() { Disable(); performed = null; }

        public static void Press(Key key)
        {
            string control = key >= Key.Digit1 && key <= Key.Digit0 ? ((key - Key.Digit1 + 1) % 10).ToString() : key.ToString();
            string path = "<Keyboard>/" + control;
            foreach (var action in live.ToArray())
                if (action.enabled && string.Equals(action.binding, path, StringComparison.OrdinalIgnoreCase))
                {
                    // As in the Input System, an exception in a callback is logged and the others still run.
                    try { action.performed?.Invoke(new CallbackContext()); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        public struct CallbackContext { }
    }
}
