// Stand-in for the Unity engine: the Input System's action maps, the actions asset read from Unity's
// .inputactions JSON (maps with actions and bindings, composites, control schemes; an .inputactions file
// in a Resources folder loads as one) and InputActionReference.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap
    {
        internal readonly List<InputAction> m_actions = new List<InputAction>();
        internal event Action<InputAction.CallbackContext> m_triggered;

        public string name { get; }
        public string id { get; }
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => m_actions;
        public bool enabled => m_actions.Count > 0 && m_actions.All(a => a.enabled);

        public InputActionMap(string name = null, string id = null) { this.name = name; this.id = id ?? Guid.NewGuid().ToString(); }

        public void Enable() { foreach (var a in m_actions) a.Enable(); }
        public void Disable() { foreach (var a in m_actions) a.Disable(); }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var found = m_actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return found;
        }

        internal void Triggered(InputAction.CallbackContext context) => m_triggered?.Invoke(context);

        public override string ToString() => asset != null ? asset.name + ":" + name : name;
    }

    public sealed class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> m_maps = new List<InputActionMap>();
        // Each control scheme: its name, its binding group and the device layouts it asks for.
        internal readonly List<(string name, string bindingGroup, string[] devices)> m_schemes = new List<(string, string, string[])>();

        public IReadOnlyList<InputActionMap> actionMaps => m_maps;
        public bool enabled => m_maps.Any(m => m.enabled);
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);

        // An .inputactions file under a Resources folder loads as this asset (Resources.Load, `set ... res:`).
#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterLoader() => Resources.TextLoaders[".inputactions"] = FromJson;
#pragma warning restore CA2255

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            asset.LoadFromJson(json);
            return asset;
        }

        public void LoadFromJson(string json)
        {
            var root = JObject.Parse(json);
            name = (string)root["name"] ?? name;
            m_maps.Clear();
            m_schemes.Clear();
            foreach (var m in root["maps"] ?? new JArray())
            {
                var map = new InputActionMap((string)m["name"], (string)m["id"]) { asset = this };
                foreach (var a in m["actions"] ?? new JArray())
                {
                    Enum.TryParse((string)a["type"] ?? "Value", true, out InputActionType type);
                    map.m_actions.Add(new InputAction((string)a["name"], type, null, (string)a["interactions"], (string)a["processors"],
                        string.IsNullOrEmpty((string)a["expectedControlType"]) ? null : (string)a["expectedControlType"]) { actionMap = map });
                }
                int index = 0;
                foreach (var b in m["bindings"] ?? new JArray())
                {
                    var action = map.FindAction((string)b["action"]);
                    if (action == null) continue;
                    var binding = new InputBinding
                    {
                        name = (string)b["name"], path = (string)b["path"], interactions = (string)b["interactions"],
                        processors = (string)b["processors"], groups = (string)b["groups"], action = action.name,
                        isComposite = (bool?)b["isComposite"] ?? false, isPartOfComposite = (bool?)b["isPartOfComposite"] ?? false,
                        id = (string)b["id"] ?? $"{map.name}/{action.name}/{index}",
                    };
                    index++;
                    action.m_bindings = action.m_bindings.Append(binding).ToArray();
                }
                m_maps.Add(map);
            }
            foreach (var s in root["controlSchemes"] ?? new JArray())
                m_schemes.Add(((string)s["name"], (string)s["bindingGroup"] ?? (string)s["name"],
                    (s["devices"] ?? new JArray()).Select(d => InputControlPath.TryGetDeviceLayout((string)d["devicePath"])).Where(l => l != null).ToArray()));
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var found = m_maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase) || m.id == nameOrId);
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}' in '{name}'", nameof(nameOrId));
            return found;
        }

        // "Action" in any map, or "Map/Action".
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash > 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            if (found == null && actionNameOrId != null)
                found = m_maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return found;
        }

        public void Enable() { foreach (var m in m_maps) m.Enable(); }
        public void Disable() { foreach (var m in m_maps) m.Disable(); }
        void OnDestroy() => Disable();
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }
        public void Set(InputAction action) => this.action = action;
        public static InputActionReference Create(InputAction action)
        {
            var reference = CreateInstance<InputActionReference>();
            reference.Set(action);
            return reference;
        }
    }
}
