// Stand-in for the Unity engine: the Input System's InputAction and InputBinding. An enabled action reads
// its bindings (control paths and composites) from the devices at each input update and runs its phases
// as Unity does: a Button starts and performs on press and cancels on release; a Value starts when
// actuated, performs on each change and cancels back at zero; a PassThrough performs on each change.
// The Press interaction (behavior 0 press, 1 release, 2 press and release) is honoured; other
// interactions act as none. Processors: invert, invertVector2, scale, scaleVector2, normalizeVector2.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding
    {
        public string name { get; set; }
        public string id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;

        public static InputBinding MaskByGroup(string group) => new InputBinding { groups = group };

        internal bool InGroup(string group) =>
            string.IsNullOrEmpty(group) || (groups ?? "").Split(';').Any(g => string.Equals(g, group, StringComparison.OrdinalIgnoreCase));

        public override string ToString() => $"{action}:{effectivePath}";
    }

    public sealed class InputAction
    {
        internal InputBinding[] m_bindings = new InputBinding[0];
        object m_value;
        float m_magnitude;
        bool m_pressed;
        int m_pressedIn = -1, m_releasedIn = -1, m_performedIn = -1;

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; }
        public string interactions { get; }
        public string processors { get; }
        public InputActionMap actionMap { get; internal set; }
        public IReadOnlyList<InputBinding> bindings => m_bindings;
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public InputControl activeControl { get; private set; }
        public bool triggered => m_performedIn == InputSystem.s_update;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.interactions = interactions;
            this.processors = processors;
            this.expectedControlType = expectedControlType ?? (type == InputActionType.Button ? "Button" : null);
            if (binding != null) m_bindings = new[] { new InputBinding { path = binding, action = name } };
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            InputSystem.s_enabled.Add(this);
            // A held button does not fire on enable; a Value action takes its current state at the next update.
            if (type != InputActionType.Value) (m_value, m_magnitude, _) = ReadBindings();
            m_pressed = type != InputActionType.Value && m_magnitude >= ButtonControl.DefaultPressPoint;
        }

        public void Disable()
        {
            if (!enabled) return;
            if (phase == InputActionPhase.Started || phase == InputActionPhase.Performed) Fire(InputActionPhase.Canceled);
            enabled = false;
            InputSystem.s_enabled.Remove(this);
            phase = InputActionPhase.Disabled;
            activeControl = null;
            m_value = null;
            m_magnitude = 0f;
            m_pressed = false;
        }

        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(enabled ? m_value : null, m_magnitude);
        public object ReadValueAsObject() => enabled ? m_value : null;
        public bool IsPressed() => enabled && m_pressed;
        public bool IsInProgress() => phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
        public bool WasPressedThisFrame() => m_pressedIn == InputSystem.s_update;
        public bool WasReleasedThisFrame() => m_releasedIn == InputSystem.s_update;
        public bool WasPerformedThisFrame() => triggered;

        public override string ToString() => actionMap != null ? actionMap.name + "/" + name : name;

        internal static TValue Convert<TValue>(object value, float magnitude) where TValue : struct
        {
            // A value of another type is converted here instead: float gives the magnitude, bool
            // the magnitude against the default press point, Vector2 a float on x, and anything
            // else the default; Unity throws an InvalidOperationException when the requested type
            // does not match the control's value type.
            if (value is TValue v) return v;
            object r = default(TValue);
            if (typeof(TValue) == typeof(float)) r = magnitude;
            else if (typeof(TValue) == typeof(bool)) r = magnitude >= ButtonControl.DefaultPressPoint;
            else if (typeof(TValue) == typeof(Vector2) && value is float f) r = new Vector2(f, 0f);
            return (TValue)r;
        }

        // ---- the update ----
        internal void Evaluate()
        {
            var (value, magnitude, control) = ReadBindings();
            bool was = m_pressed, pressed = magnitude >= ButtonControl.DefaultPressPoint;
            bool changed = !Equals(value, m_value), wasActuated = m_magnitude > 0f;
            if (pressed && !was) m_pressedIn = InputSystem.s_update;
            if (!pressed && was) m_releasedIn = InputSystem.s_update;
            m_pressed = pressed;
            m_value = value;
            m_magnitude = magnitude;
            if (control != null && magnitude > 0f) activeControl = control;

            var press = Regex.Match((interactions ?? "") + ";" + string.Join(";", m_bindings.Select(b => b.interactions)),
                @"Press(\(behavior=(\d)\))?", RegexOptions.IgnoreCase);
            if (press.Success)
            {
                // Only the behavior parameter is read: the Press interaction's pressPoint
                // parameter is ignored and the default press point always decides, unlike Unity,
                // which honours it.
                int behavior = press.Groups[2].Success ? press.Groups[2].Value[0] - '0' : 0;
                if (pressed && !was) { Fire(InputActionPhase.Started); if (behavior != 1) Fire(InputActionPhase.Performed); }
                else if (!pressed && was && IsInProgress()) { if (behavior != 0) Fire(InputActionPhase.Performed); Fire(InputActionPhase.Canceled); }
            }
            else if (type == InputActionType.Button)
            {
                if (pressed && !was) { Fire(InputActionPhase.Started); Fire(InputActionPhase.Performed); }
                else if (!pressed && was && IsInProgress()) Fire(InputActionPhase.Canceled);
            }
            else if (type == InputActionType.Value)
            {
                if (magnitude > 0f && !wasActuated) { Fire(InputActionPhase.Started); Fire(InputActionPhase.Performed); }
                else if (magnitude > 0f && changed) Fire(InputActionPhase.Performed);
                else if (magnitude <= 0f && wasActuated) Fire(InputActionPhase.Canceled);
            }
            else if (changed) Fire(InputActionPhase.Performed);
            if (magnitude <= 0f && type != InputActionType.PassThrough) activeControl = null;
        }

        void Fire(InputActionPhase newPhase)
        {
            phase = newPhase;
            if (newPhase == InputActionPhase.Performed) m_performedIn = InputSystem.s_update;
            var context = new CallbackContext(this, newPhase);
            InputSystem.Notify(this, newPhase == InputActionPhase.Started ? InputActionChange.ActionStarted
                : newPhase == InputActionPhase.Performed ? InputActionChange.ActionPerformed : InputActionChange.ActionCanceled);
            actionMap?.Triggered(context);
            var handlers = newPhase == InputActionPhase.Started ? started : newPhase == InputActionPhase.Performed ? performed : canceled;
            foreach (Action<CallbackContext> h in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try { h(context); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (newPhase == InputActionPhase.Canceled) phase = InputActionPhase.Waiting;
        }

        // The bound value with the largest actuation, with the control it came from.
        internal (object value, float magnitude, InputControl control) ReadBindings()
        {
            (object value, float magnitude, InputControl control) best = (null, 0f, null);
            for (int i = 0; i < m_bindings.Length; i++)
            {
                var b = m_bindings[i];
                if (b.isPartOfComposite) continue;
                var candidates = b.isComposite ? new[] { ReadComposite(i) }
                    : InputControlPath.Resolve(b.effectivePath).Select(c => (Process(c.ReadValueAsObject(), b.processors), c.EvaluateMagnitude(), c));
                foreach (var r in candidates)
                    if (best.value == null || r.Item2 > best.magnitude) best = (Process(r.Item1, processors), r.Item2, r.Item3);
            }
            return best;
        }

        (object, float, InputControl) ReadComposite(int index)
        {
            var kind = m_bindings[index].effectivePath ?? "";
            var parts = new Dictionary<string, (float value, InputControl control)>(StringComparer.OrdinalIgnoreCase);
            for (int i = index + 1; i < m_bindings.Length && m_bindings[i].isPartOfComposite; i++)
                foreach (var c in InputControlPath.Resolve(m_bindings[i].effectivePath))
                {
                    float v = c.ReadValueAsObject() is float f ? f : c.EvaluateMagnitude();
                    var key = m_bindings[i].name ?? "";
                    if (!parts.TryGetValue(key, out var old) || v > old.value) parts[key] = (v, c);
                }
            float P(string n) => parts.TryGetValue(n, out var p) ? p.value : 0f;
            var control = parts.Values.OrderByDescending(p => p.value).Select(p => p.control).FirstOrDefault();
            if (kind.StartsWith("2DVector", StringComparison.OrdinalIgnoreCase) || kind.StartsWith("Dpad", StringComparison.OrdinalIgnoreCase))
            {
                // Each part is read as its raw float in every mode, whereas in Unity's digital
                // modes (0 and 1) each part counts as a button, 1 when pressed and 0 otherwise;
                // for example, a half-pulled right part gives 0.5 here but 1 in Unity.
                var v = new Vector2(P("right") - P("left"), P("up") - P("down"));
                if (!Regex.IsMatch(kind, @"mode\s*=\s*[12]") && v != Vector2.zero) v = v.normalized;
                var value = Process(v, m_bindings[index].processors);
                return (value, ((Vector2)value).magnitude, control);
            }
            if (kind.StartsWith("1DAxis", StringComparison.OrdinalIgnoreCase) || kind.StartsWith("Axis", StringComparison.OrdinalIgnoreCase))
            {
                // The axis composite's minValue, maxValue and whichSideWins parameters are
                // ignored: the result is always positive minus negative, so both sides fully held
                // give 0, and no scaling to a range is done as Unity does.
                var value = Process(P("positive") - P("negative"), m_bindings[index].processors);
                return (value, Math.Abs((float)value), control);
            }
            // Button with one or two modifiers: the button's value while every modifier is held.
            bool held = parts.Keys.Where(k => k.StartsWith("modifier", StringComparison.OrdinalIgnoreCase)).All(k => P(k) >= ButtonControl.DefaultPressPoint);
            float button = held ? Math.Max(P("button"), P("binding")) : 0f;
            return (button, button, control);
        }

        static object Process(object value, string list)
        {
            if (string.IsNullOrEmpty(list) || value == null) return value;
            // Names that match none of the five cases below are skipped silently, as is a known
            // processor applied to a value of the wrong type.
            foreach (Match m in Regex.Matches(list, @"(\w+)(?:\(([^)]*)\))?"))
            {
                var args = m.Groups[2].Value.Split(',').Select(a => a.Split('=')).Where(a => a.Length == 2)
                    .ToDictionary(a => a[0].Trim(), a => a[1].Trim(), StringComparer.OrdinalIgnoreCase);
                float Arg(string n, float d) => args.TryGetValue(n, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : d;
                bool Flag(string n, bool d) => args.TryGetValue(n, out var s) ? s == "true" || s == "1" : d;
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "invert" when value is float f: value = -f; break;
                    case "scale" when value is float f: value = f * Arg("factor", 1f); break;
                    case "invertvector2" when value is Vector2 v: value = new Vector2(Flag("invertX", true) ? -v.x : v.x, Flag("invertY", true) ? -v.y : v.y); break;
                    case "scalevector2" when value is Vector2 v: value = new Vector2(v.x * Arg("x", 1f), v.y * Arg("y", 1f)); break;
                    case "normalizevector2" when value is Vector2 v: value = v.normalized; break;
                }
            }
            return value;
        }

        public struct CallbackContext
        {
            readonly object m_value;
            readonly float m_magnitude;
            internal CallbackContext(InputAction action, InputActionPhase phase)
            {
                this.action = action;
                this.phase = phase;
                control = action.activeControl;
                m_value = phase == InputActionPhase.Canceled ? null : action.m_value;
                m_magnitude = phase == InputActionPhase.Canceled ? 0f : action.m_magnitude;
            }
            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public InputControl control { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(m_value, m_magnitude);
            public object ReadValueAsObject() => m_value;
            public bool ReadValueAsButton() => m_magnitude >= ButtonControl.DefaultPressPoint;
        }
    }
}
