// Stand-in for Unity's Input System devices (InputDevice, Gamepad, Keyboard) and their state
// structs (GamepadState, KeyboardState) that InputSystem.QueueStateEvent carries to them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice : InputControl
    {
        protected InputDevice() { device = this; }

        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        internal override float Actuation() => 0f;

        internal abstract Type StateType { get; }
        internal abstract void Apply(object state);
        internal virtual void OnAdded() => MakeCurrent();
        internal virtual void MakeCurrent() { }
        internal virtual void OnRemoved() { }
    }

    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> list = new List<Gamepad>();
        public static ReadOnlyArray<Gamepad> all { get { InputSystem.Init(); return list.ToArray(); } }
        public static Gamepad current { get; private set; }

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        readonly (ButtonControl control, GamepadButton button)[] bits;

        public Gamepad()
        {
            dpad = Add<DpadControl>("dpad");
            buttonNorth = Add<ButtonControl>("buttonNorth");
            buttonEast = Add<ButtonControl>("buttonEast");
            buttonSouth = Add<ButtonControl>("buttonSouth");
            buttonWest = Add<ButtonControl>("buttonWest");
            leftStickButton = Add<ButtonControl>("leftStickPress");
            rightStickButton = Add<ButtonControl>("rightStickPress");
            leftShoulder = Add<ButtonControl>("leftShoulder");
            rightShoulder = Add<ButtonControl>("rightShoulder");
            startButton = Add<ButtonControl>("start");
            selectButton = Add<ButtonControl>("select");
            leftStick = Add<StickControl>("leftStick");
            rightStick = Add<StickControl>("rightStick");
            leftTrigger = Add<ButtonControl>("leftTrigger");
            rightTrigger = Add<ButtonControl>("rightTrigger");
            bits = new[]
            {
                (dpad.up, GamepadButton.DpadUp), (dpad.down, GamepadButton.DpadDown), (dpad.left, GamepadButton.DpadLeft), (dpad.right, GamepadButton.DpadRight),
                (buttonNorth, GamepadButton.North), (buttonEast, GamepadButton.East), (buttonSouth, GamepadButton.South), (buttonWest, GamepadButton.West),
                (leftStickButton, GamepadButton.LeftStick), (rightStickButton, GamepadButton.RightStick),
                (leftShoulder, GamepadButton.LeftShoulder), (rightShoulder, GamepadButton.RightShoulder),
                (startButton, GamepadButton.Start), (selectButton, GamepadButton.Select),
            };
        }

        internal override Type StateType => typeof(GamepadState);
        internal override void Apply(object state)
        {
            var s = (GamepadState)state;
            foreach (var (control, button) in bits) control.value = (s.buttons & (1u << (int)button)) != 0 ? 1f : 0f;
            leftStick.value = s.leftStick;
            rightStick.value = s.rightStick;
            leftTrigger.value = Mathf.Clamp01(s.leftTrigger);
            rightTrigger.value = Mathf.Clamp01(s.rightTrigger);
        }

        /// <summary>
        /// Here current moves only when a pad is added or removed. In Unity it also moves to
        /// whichever gamepad last gave input.
        /// </summary>
        internal override void OnAdded() { list.Add(this); MakeCurrent(); }
        internal override void MakeCurrent() => current = this;
        internal override void OnRemoved() { list.Remove(this); if (current == this) current = list.LastOrDefault(); }
    }

    public enum Key
    {
        /// <summary>
        /// This list is shorter than Unity's Key enum, which also has meta, numpad and other keys.
        /// As a result, the numeric values of some keys differ from Unity's and only the names
        /// match.
        /// </summary>
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard : InputDevice
    {
        static Keyboard cur;
        public static Keyboard current { get { InputSystem.Init(); return cur; } }

        readonly KeyControl[] keys = new KeyControl[(int)Key.F12 + 1];
        public KeyControl this[Key key] => keys[(int)key];
        public KeyControl escapeKey => this[Key.Escape];

        public Keyboard()
        {
            for (var k = Key.Space; k <= Key.F12; k++)
            {
                var n = k.ToString();
                n = n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1);
                keys[(int)k] = Add<KeyControl>(n);
            }
        }

        internal override Type StateType => typeof(KeyboardState);
        internal override void Apply(object state)
        {
            var s = (KeyboardState)state;
            for (var k = Key.Space; k <= Key.F12; k++) keys[(int)k].value = s.IsKeyDown(k) ? 1f : 0f;
        }

        internal override void MakeCurrent() => cur = this;
        internal override void OnRemoved() { if (cur == this) cur = null; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3,
        North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East,
    }

    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (button == GamepadButton.LeftTrigger) leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) rightTrigger = value ? 1f : 0f;
            else if (value) buttons |= 1u << (int)button;
            else buttons &= ~(1u << (int)button);
            return this;
        }
    }

    public struct KeyboardState
    {
        ulong low, high;

        public KeyboardState(params Key[] pressed) : this() { foreach (var k in pressed) Press(k); }

        public void Set(Key key, bool state)
        {
            int i = (int)key;
            ulong bit = 1UL << (i & 63);
            if (i < 64) low = state ? low | bit : low & ~bit;
            else high = state ? high | bit : high & ~bit;
        }
        public void Press(Key key) => Set(key, true);
        internal bool IsKeyDown(Key key) => (((int)key < 64 ? low : high) & (1UL << ((int)key & 63))) != 0;
    }
}
