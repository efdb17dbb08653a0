// Stand-in for the Unity engine: the Input System's binding overrides (apply, remove, save to and load from
// JSON in Unity's {"bindings":[{action,id,path}]} form), binding display strings and the interactive
// rebind, which takes the first control pressed that passes its filters and stores it as an override path.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            action.m_bindings[bindingIndex].overridePath = path;
            InputSystem.Notify(action, InputActionChange.BoundControlsChanged);
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex)
        {
            action.m_bindings[bindingIndex].overridePath = null;
            InputSystem.Notify(action, InputActionChange.BoundControlsChanged);
        }

        static IEnumerable<InputAction> Actions(InputActionAsset asset) => asset.actionMaps.SelectMany(m => m.actions);

        public static void RemoveAllBindingOverrides(this InputActionAsset asset)
        {
            foreach (var action in Actions(asset))
                for (int i = 0; i < action.m_bindings.Length; i++) action.m_bindings[i].overridePath = null;
            InputSystem.Notify(asset, InputActionChange.BoundControlsChanged);
        }

        public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
        {
            var list = new JArray();
            foreach (var action in Actions(asset))
                foreach (var b in action.m_bindings.Where(b => b.overridePath != null))
                    list.Add(new JObject { ["action"] = action.ToString(), ["id"] = b.id, ["path"] = b.overridePath, ["interactions"] = "", ["processors"] = "" });
            return new JObject { ["bindings"] = list }.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
        {
            if (removeExisting) asset.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(json)) return;
            foreach (var entry in JObject.Parse(json)["bindings"] ?? new JArray())
                foreach (var action in Actions(asset))
                    for (int i = 0; i < action.m_bindings.Length; i++)
                        if (action.m_bindings[i].id == (string)entry["id"]) action.m_bindings[i].overridePath = (string)entry["path"];
            InputSystem.Notify(asset, InputActionChange.BoundControlsChanged);
        }

        public static string GetBindingDisplayString(this InputAction action, int bindingIndex)
        {
            var b = action.m_bindings[bindingIndex];
            if (!b.isComposite)
            {
                var path = b.effectivePath ?? "";
                var control = InputControlPath.Resolve(path).FirstOrDefault();
                return control?.displayName ?? (path.Length == 0 ? "" : InputControl.DisplayNameOf(path.Substring(path.LastIndexOfAny(new[] { '/', '>' }) + 1)));
            }
            // Parts in their order in the asset; a 2D vector reads up/left/down/right ("W/A/S/D").
            var order = new List<string> { "up", "left", "down", "right" };
            var parts = new List<(int at, string text)>();
            for (int i = bindingIndex + 1; i < action.m_bindings.Length && action.m_bindings[i].isPartOfComposite; i++)
                parts.Add((order.IndexOf((action.m_bindings[i].name ?? "").ToLowerInvariant()), action.GetBindingDisplayString(i)));
            return string.Join("/", parts.OrderBy(p => p.at).Select(p => p.text));
        }

        // Every binding in the mask's group, composites as one, joined by " | ".
        public static string GetBindingDisplayString(this InputAction action, InputBinding bindingMask)
        {
            var shown = new List<string>();
            for (int i = 0; i < action.m_bindings.Length; i++)
            {
                var b = action.m_bindings[i];
                if (b.isPartOfComposite) continue;
                bool inGroup = b.InGroup(bindingMask.groups);
                for (int p = i + 1; b.isComposite && p < action.m_bindings.Length && action.m_bindings[p].isPartOfComposite; p++)
                    inGroup |= action.m_bindings[p].InGroup(bindingMask.groups);
                if (inGroup) shown.Add(action.GetBindingDisplayString(i));
            }
            return string.Join(" | ", shown.Where(s => s.Length > 0));
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation(action, Math.Max(0, bindingIndex));

        public sealed class RebindingOperation : IDisposable
        {
            readonly int m_index;
            readonly List<string> m_excluding = new List<string>(), m_including = new List<string>(), m_cancelling = new List<string>();
            Action<RebindingOperation> m_onComplete, m_onCancel;

            internal RebindingOperation(InputAction action, int bindingIndex) { this.action = action; m_index = bindingIndex; }

            public InputAction action { get; }
            public InputControl selectedControl { get; private set; }
            public bool started => InputSystem.s_rebinds.Contains(this);
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithControlsExcluding(string path) { m_excluding.Add(path); return this; }
            public RebindingOperation WithControlsHavingToMatchPath(string path) { m_including.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { m_cancelling.Add(binding); return this; }
            // The match is taken in the update that brings it; there is no second candidate to wait for.
            public RebindingOperation OnMatchWaitForAnother(float seconds) => this;
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { m_onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { m_onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (!started) InputSystem.s_rebinds.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!started) return;
                InputSystem.s_rebinds.Remove(this);
                canceled = true;
                m_onCancel?.Invoke(this);
            }

            public void Dispose() => InputSystem.s_rebinds.Remove(this);

            internal void OnEvent(List<InputControl> changed)
            {
                bool buttonsOnly = action.type == InputActionType.Button || action.expectedControlType == "Button";
                foreach (var c in changed)
                {
                    if (c.synthetic || c.noisy || c is InputDevice || c.EvaluateMagnitude() < ButtonControl.DefaultPressPoint) continue;
                    if (m_cancelling.Any(p => InputControlPath.Matches(c, p))) { Cancel(); return; }
                    if (buttonsOnly && !(c is ButtonControl)) continue;
                    if (m_excluding.Any(p => InputControlPath.Matches(c, p))) continue;
                    if (m_including.Count > 0 && !m_including.Any(p => InputControlPath.Matches(c, p))) continue;
                    InputSystem.s_rebinds.Remove(this);
                    selectedControl = c;
                    action.ApplyBindingOverride(m_index, InputControlPath.Generalize(c));
                    completed = true;
                    m_onComplete?.Invoke(this);
                    return;
                }
            }
        }
    }
}
