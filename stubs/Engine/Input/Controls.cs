// Stand-in for Unity's Input System controls: the control tree of a device (buttons, axes, sticks,
// d-pad, keys), with per-frame press tracking (press point 0.5).
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> kids = new List<InputControl>();
        internal bool held;
        internal int pressedFrame = -1;

        public string name { get; private set; }
        public string displayName { get; internal set; }
        public InputControl parent { get; private set; }
        public InputDevice device { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        internal void Setup(string controlName, InputControl owner)
        {
            name = displayName = controlName;
            parent = owner;
            if (owner == null) return;
            owner.kids.Add(this);
            device = owner.device;
        }

        internal T Add<T>(string controlName) where T : InputControl, new()
        {
            var c = new T();
            c.Setup(controlName, this);
            c.Build();
            return c;
        }

        internal virtual void Build() { }
        internal abstract float Actuation();

        // Called after new state arrives: records the frame a press happened.
        internal void Track(int frame)
        {
            bool now = Actuation() >= 0.5f;
            if (now != held) { held = now; if (now) pressedFrame = frame; }
            foreach (var k in kids) k.Track(frame);
        }

        internal void Forget()
        {
            held = false;
            pressedFrame = -1;
            foreach (var k in kids) k.Forget();
        }

        internal InputControl Child(string childName) => kids.Find(k => string.Equals(k.name, childName, System.StringComparison.OrdinalIgnoreCase));

        public override string ToString() => GetType().Name + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float value;
        public override float ReadValue() => value;
        internal override float Actuation() => Mathf.Abs(ReadValue());
    }

    public class ButtonControl : AxisControl
    {
        public bool isPressed => Actuation() >= 0.5f;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public class KeyControl : ButtonControl { }

    // A direction part of a stick: the stick's value along one half axis.
    internal sealed class StickPartControl : ButtonControl
    {
        internal Vector2Control stick;
        internal Vector2 along;
        public override float ReadValue() => Mathf.Max(0f, Vector2.Dot(stick.ReadValue(), along));
    }

    internal sealed class StickAxisControl : AxisControl
    {
        internal Vector2Control stick;
        internal bool isY;
        public override float ReadValue() => isY ? stick.ReadValue().y : stick.ReadValue().x;
    }

    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 value;
        public AxisControl x { get; private set; }
        public AxisControl y { get; private set; }
        public override Vector2 ReadValue() => value;
        internal override float Actuation() => ReadValue().magnitude;

        internal override void Build()
        {
            x = Axis("x", false);
            y = Axis("y", true);
        }

        StickAxisControl Axis(string axisName, bool isY)
        {
            var a = Add<StickAxisControl>(axisName);
            a.stick = this; a.isY = isY;
            return a;
        }

        internal ButtonControl Part(string partName, Vector2 along)
        {
            var p = Add<StickPartControl>(partName);
            p.stick = this; p.along = along;
            return p;
        }
    }

    /// <summary>
    /// The stick keeps the queued vector as it is. In Unity a gamepad's sticks pass through a dead
    /// zone processor, so small values read as zero there and larger ones are rescaled.
    /// </summary>
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        internal override void Build()
        {
            base.Build();
            up = Part("up", Vector2.up); down = Part("down", Vector2.down);
            left = Part("left", Vector2.left); right = Part("right", Vector2.right);
        }
    }

    // The d-pad: four buttons whose sum is its Vector2 value.
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        /// <summary>
        /// A diagonal gives (1, 1) here, of length about 1.41. Unity normalizes the d-pad's vector,
        /// so the same press reads about (0.71, 0.71) there.
        /// </summary>
        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());

        internal override void Build()
        {
            base.Build();
            up = Add<ButtonControl>("up"); down = Add<ButtonControl>("down");
            left = Add<ButtonControl>("left"); right = Add<ButtonControl>("right");
        }
    }
}
