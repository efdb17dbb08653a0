// Stand-in for the Unity engine: the Input System's controls (a device's buttons, keys, axes, sticks and
// d-pad). A leaf holds a float the start sets through InputStandIn; a button knows the input update it
// went down or up in, which is what wasPressedThisFrame and wasReleasedThisFrame read.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string shortDisplayName => displayName;
        public InputDevice device => parent == null ? this as InputDevice : parent.device;
        public InputControl parent { get; internal set; }
        public bool noisy { get; internal set; }
        public bool synthetic { get; internal set; }
        public string layout { get; internal set; }
        internal readonly List<InputControl> m_children = new List<InputControl>();

        // The path below the device, as bindings name it ("e", "dpad/up", "leftStick").
        internal string RelativePath => parent == null || parent is InputDevice ? name : parent.RelativePath + "/" + name;
        public string path => device == this ? "/" + name : "/" + device.name + "/" + RelativePath;

        public abstract object ReadValueAsObject();
        public virtual float EvaluateMagnitude() => 0f;

        internal T Add<T>(T child, string childName) where T : InputControl
        {
            child.name = childName;
            child.displayName = DisplayNameOf(childName);
            child.parent = this;
            m_children.Add(child);
            return child;
        }

        internal static string DisplayNameOf(string n)
        {
            var s = new System.Text.StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                if (i > 0 && char.IsUpper(n[i]) && !char.IsUpper(n[i - 1])) s.Append(' ');
                s.Append(i == 0 ? char.ToUpperInvariant(n[i]) : n[i]);
            }
            return s.ToString();
        }

        public override string ToString() => $"{layout}:{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_value;
        public AxisControl() { layout = "Axis"; }
        public override float ReadValue() => m_value;
        public override float EvaluateMagnitude() => Math.Abs(m_value);
        internal virtual void Set(float v) => m_value = v;
    }

    public class ButtonControl : AxisControl
    {
        public const float DefaultPressPoint = 0.5f;
        internal int m_pressedIn = -1, m_releasedIn = -1;
        public ButtonControl() { layout = "Button"; }
        public float pressPoint => DefaultPressPoint;
        public bool isPressed => m_value >= DefaultPressPoint;
        public bool wasPressedThisFrame => m_pressedIn == InputSystem.s_update;
        public bool wasReleasedThisFrame => m_releasedIn == InputSystem.s_update;
        internal override void Set(float v)
        {
            bool was = isPressed;
            m_value = v;
            if (!was && isPressed) m_pressedIn = InputSystem.s_update;
            if (was && !isPressed) m_releasedIn = InputSystem.s_update;
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl() { layout = "Key"; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; }
        public AxisControl y { get; }
        public Vector2Control() { layout = "Vector2"; x = Add(new AxisControl(), "x"); y = Add(new AxisControl(), "y"); }
        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        public override float EvaluateMagnitude() => ReadValue().magnitude;
        public Vector2 ReadValueFromEvent(InputEventPtr evt) => ReadValue();
    }

    public class StickControl : Vector2Control
    {
        public StickControl() { layout = "Stick"; }
    }

    // The d-pad's leaves are its four buttons; x and y follow them.
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        public DpadControl()
        {
            layout = "Dpad";
            up = Add(new ButtonControl(), "up"); down = Add(new ButtonControl(), "down");
            left = Add(new ButtonControl(), "left"); right = Add(new ButtonControl(), "right");
            x.synthetic = y.synthetic = true;
        }
        public override Vector2 ReadValue() => new Vector2(right.m_value - left.m_value, up.m_value - down.m_value);
        internal void Sync() { x.m_value = ReadValue().x; y.m_value = ReadValue().y; }
    }
}
