// Stand-in for the Unity engine: the Input System's runtime. The devices (one keyboard, mouse and gamepad)
// exist from the start; what the start presses is queued as a state event and applied at the start of the
// next frame (EngineLoop.BeforeFrame), as Unity's input update does: onEvent is raised, a running rebind
// sees it, and every enabled action is updated (started/performed/canceled, onActionChange). The
// "this frame" state ends with the frame (EngineLoop.AfterFrame). InputStandIn is the start's entry point.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum InputActionChange { ActionStarted, ActionPerformed, ActionCanceled, BoundControlsChanged }
    public enum InputDeviceChange { Removed, Disconnected, Disabled }

    public static class InputSystem
    {
        internal static int s_update;
        internal static readonly List<InputDevice> s_devices = new List<InputDevice>();
        internal static readonly Keyboard s_keyboard = new Keyboard();
        internal static readonly Mouse s_mouse = new Mouse();
        internal static readonly Gamepad s_gamepad = new Gamepad();
        internal static readonly List<InputAction> s_enabled = new List<InputAction>();
        internal static readonly List<InputActionRebindingExtensions.RebindingOperation> s_rebinds = new List<InputActionRebindingExtensions.RebindingOperation>();
        static readonly List<(InputDevice device, List<(AxisControl leaf, float value)> values)> s_queue = new List<(InputDevice, List<(AxisControl, float)>)>();
        static readonly Dictionary<string, string> s_baseLayout = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { ["Mouse"] = "Pointer", ["DualShockGamepad"] = "Gamepad", ["XInputController"] = "Gamepad" };

        public static event Action<object, InputActionChange> onActionChange;
        public static event Action<InputEventPtr, InputDevice> onEvent;
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static IReadOnlyList<InputDevice> devices => s_devices;

        static InputSystem()
        {
            s_devices.AddRange(new InputDevice[] { s_keyboard, s_mouse, s_gamepad });
            for (int i = 0; i < s_devices.Count; i++) s_devices[i].deviceId = i + 1;
            EngineLoop.BeforeFrame += Update;
            EngineLoop.AfterFrame += () => s_update++;
        }

        public static bool IsFirstLayoutBasedOnSecond(string firstLayoutName, string secondLayoutName)
        {
            for (var l = firstLayoutName; l != null; l = s_baseLayout.TryGetValue(l, out var b) ? b : null)
                if (string.Equals(l, secondLayoutName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static void Notify(object target, InputActionChange change) => onActionChange?.Invoke(target, change);

        internal static void Queue(InputDevice device, List<(AxisControl, float)> values) => s_queue.Add((device, values));

        // One input update: mouse motion of the last frame ends, then the queued events apply in order.
        static void Update()
        {
            s_update++;
            var motion = new List<(AxisControl, float)>();
            foreach (var v in new[] { s_mouse.delta, s_mouse.scroll })
                if (v.ReadValue() != Vector2.zero) motion.AddRange(new (AxisControl, float)[] { (v.x, 0f), (v.y, 0f) });
            if (motion.Count > 0) s_queue.Insert(0, (s_mouse, motion));
            foreach (var a in s_enabled.ToArray()) a.Evaluate();
            while (s_queue.Count > 0)
            {
                var (device, values) = s_queue[0];
                s_queue.RemoveAt(0);
                Apply(device, values);
            }
        }

        static void Apply(InputDevice device, List<(AxisControl leaf, float value)> values)
        {
            var before = device.allControls.Select(c => c.ReadValueAsObject()).ToArray();
            foreach (var (leaf, value) in values) leaf.Set(value);
            device.Sync();
            var changed = device.allControls.Where((c, i) => !Equals(before[i], c.ReadValueAsObject())).ToList();
            if (changed.Count == 0) return;
            onEvent?.Invoke(new InputEventPtr(device, changed), device);
            foreach (var op in s_rebinds.ToArray()) op.OnEvent(changed);
            foreach (var a in s_enabled.ToArray()) a.Evaluate();
        }

        // Back to a fresh player: nothing held, nothing queued, no action enabled (used between tests).
        internal static void Reset()
        {
            s_queue.Clear();
            s_rebinds.Clear();
            foreach (var a in s_enabled.ToArray()) a.Disable();
            foreach (var leaf in s_devices.SelectMany(d => d.allControls).OfType<AxisControl>())
            {
                leaf.m_value = 0f;
                if (leaf is ButtonControl b) b.m_pressedIn = b.m_releasedIn = -1;
            }
        }
    }

    public static class InputControlPath
    {
        public static string TryGetDeviceLayout(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (path.StartsWith("<")) { int end = path.IndexOf('>'); return end > 1 ? path.Substring(1, end - 1) : null; }
            if (path.StartsWith("/")) return path.Substring(1).Split('/')[0];
            return null;
        }

        static string ControlPart(string path)
        {
            int cut = path.StartsWith("<") ? path.IndexOf('>') + 1 : path.IndexOf('/', 1);
            return cut <= 0 || cut >= path.Length ? "" : path.Substring(cut).Trim('/');
        }

        public static InputControl TryFindControl(InputControl control, string path)
        {
            var layout = TryGetDeviceLayout(path);
            var device = control?.device;
            if (device == null || layout == null || !InputSystem.IsFirstLayoutBasedOnSecond(device.layout, layout)) return null;
            var part = ControlPart(path);
            return part.Length == 0 ? device : device.Find(part);
        }

        // Every control of every device that the path names.
        internal static List<InputControl> Resolve(string path) =>
            InputSystem.s_devices.Select(d => TryFindControl(d, path)).Where(c => c != null).ToList();

        // True if the control is the one the path names, or lies on a device the bare "<Layout>" names.
        internal static bool Matches(InputControl control, string path)
        {
            var found = TryFindControl(control, path);
            return found == control || found is InputDevice;
        }

        // The path a rebind stores: "<Layout>/control".
        internal static string Generalize(InputControl control) => "<" + control.device.layout + ">/" + control.RelativePath;
    }

    // What the start calls to drive the devices, by Input System path ("<Keyboard>/e", "<Gamepad>/leftStick").
    public static class InputStandIn
    {
        public static bool Press(string controlPath) => Set(controlPath, 1f);
        public static bool Release(string controlPath) => Set(controlPath, 0f);

        static bool Set(string controlPath, float value)
        {
            if (!(InputControlPath.Resolve(controlPath).FirstOrDefault() is AxisControl leaf)) return false;
            InputSystem.Queue(leaf.device, new List<(AxisControl, float)> { (leaf, value) });
            return true;
        }

        public static bool SetStick(string controlPath, float x, float y)
        {
            var control = InputControlPath.Resolve(controlPath).FirstOrDefault();
            var values = new List<(AxisControl, float)>();
            if (control is DpadControl d)
                values.AddRange(new (AxisControl, float)[] { (d.right, x > 0.5f ? 1f : 0f), (d.left, x < -0.5f ? 1f : 0f), (d.up, y > 0.5f ? 1f : 0f), (d.down, y < -0.5f ? 1f : 0f) });
            else if (control is Vector2Control v)
                values.AddRange(new (AxisControl, float)[] { (v.x, x), (v.y, y) });
            else return false;
            InputSystem.Queue(control.device, values);
            return true;
        }

        public static void Reset() => InputSystem.Reset();
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct StateEvent { }
    public struct DeltaStateEvent { }

    // One applied state event: its device and the controls whose value it changed.
    public struct InputEventPtr
    {
        readonly InputDevice m_device;
        readonly List<InputControl> m_changed;
        internal InputEventPtr(InputDevice device, List<InputControl> changed) { m_device = device; m_changed = changed; }

        public int deviceId => m_device?.deviceId ?? 0;
        public bool IsA<TOtherEvent>() where TOtherEvent : struct => typeof(TOtherEvent) == typeof(StateEvent);

        public IEnumerable<InputControl> EnumerateChangedControls(InputDevice device = null, float magnitudeThreshold = 0f) =>
            (m_changed ?? new List<InputControl>()).Where(c => (device == null || c.device == device) && c.EvaluateMagnitude() >= magnitudeThreshold);
    }
}
