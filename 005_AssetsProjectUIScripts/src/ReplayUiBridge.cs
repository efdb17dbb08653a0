/*
 * Plugs capture and restore hooks into QaReplayUi so custom UI elements can be saved to JSON and
 * rebuilt during a replay. A type table is built once from this assembly's concrete VisualElement
 * types that have a parameterless constructor, keyed by full name. Capture writes every
 * non-readonly field of a simple value type, walking up the hierarchy until VisualElement or
 * TextElement. Restore creates the type through that constructor and writes the fields back.
 * GamepadGlyph skips the table and goes through its button and family values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Assets.Project.Core.Scripts.QA.Replay;
using Assets.Project.Core.Scripts.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts
{
    public static class ReplayUiBridge
    {
        /// <summary>
        /// Non-public constructors are accepted because Restore creates instances with Activator's
        /// nonPublic flag.
        /// </summary>
        private static readonly Dictionary<string, Type> types = typeof(ReplayUiBridge).Assembly.GetTypes()
            .Where(t => typeof(VisualElement).IsAssignableFrom(t) && !t.IsAbstract &&
                        t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) != null)
            .ToDictionary(t => t.FullName, t => t);

        /// <summary>
        /// Running before scene load sets the hooks before any scene UI can be captured.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Install()
        {
            QaReplayUi.CustomCapture = Capture;
            QaReplayUi.CustomRestore = Restore;
        }

        /// <summary>
        /// Unity structs on this list get array encodings in Capture and Restore. Primitives, enums
        /// and strings go straight through JToken.
        /// </summary>
        private static bool Value(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Color) || t == typeof(Color32) || t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector4) || t == typeof(Rect);

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            // DeclaredOnly keeps each level from repeating inherited fields, and stopping at the
            // built-in bases keeps Unity's own fields out.
            for (Type current = type; current != null && current != typeof(VisualElement) && current != typeof(TextElement); current = current.BaseType)
                foreach (FieldInfo field in current.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && Value(field.FieldType))
                        yield return field;
        }

        private static string Capture(VisualElement element)
        {
            // GamepadGlyph is checked before the type table and stored as two integers.
            if (element is GamepadGlyph glyph) return JsonConvert.SerializeObject(new { button = (int)glyph.ReplayButton, family = (int)glyph.ReplayFamily });
            Type type = element.GetType();
            // A null result marks the element as one this bridge does not capture.
            if (!types.ContainsKey(type.FullName)) return null;

            JObject data = new JObject();
            foreach (FieldInfo field in Fields(type))
            {
                object value = field.GetValue(element);
                // Structs become flat arrays, so Color(1, 0.5, 0, 1) is written as [1, 0.5, 0, 1].
                data[field.Name] = value switch
                {
                    Color c => new JArray(c.r, c.g, c.b, c.a),
                    Color32 c => new JArray(c.r, c.g, c.b, c.a),
                    Vector2 v => new JArray(v.x, v.y),
                    Vector3 v => new JArray(v.x, v.y, v.z),
                    Vector4 v => new JArray(v.x, v.y, v.z, v.w),
                    Rect r => new JArray(r.x, r.y, r.width, r.height),
                    null => JValue.CreateNull(),
                    _ => JToken.FromObject(value)
                };
            }
            return data.ToString(Formatting.None);
        }

        private static VisualElement Restore(string name, string json)
        {
            JObject data = JObject.Parse(json);
            if (name == typeof(GamepadGlyph).FullName) return new GamepadGlyph((GamepadButtonHint)(int)data["button"], (GamepadFamily)(int)data["family"]);
            if (!types.TryGetValue(name, out Type type)) return null;

            // The true argument allows the non-public constructors admitted by the type table.
            VisualElement element = (VisualElement)Activator.CreateInstance(type, true);
            foreach (FieldInfo field in Fields(type))
            {
                // A field missing from the JSON keeps whatever value the constructor gave it.
                if (!data.TryGetValue(field.Name, out JToken token)) continue;
                // Index order must match the arrays written in Capture. A Rect, for example, is
                // read as x, y, width, height.
                object value = field.FieldType == typeof(Color) ? new Color((float)token[0], (float)token[1], (float)token[2], (float)token[3]) :
                    field.FieldType == typeof(Color32) ? new Color32((byte)token[0], (byte)token[1], (byte)token[2], (byte)token[3]) :
                    field.FieldType == typeof(Vector2) ? new Vector2((float)token[0], (float)token[1]) :
                    field.FieldType == typeof(Vector3) ? new Vector3((float)token[0], (float)token[1], (float)token[2]) :
                    field.FieldType == typeof(Vector4) ? new Vector4((float)token[0], (float)token[1], (float)token[2], (float)token[3]) :
                    field.FieldType == typeof(Rect) ? new Rect((float)token[0], (float)token[1], (float)token[2], (float)token[3]) :
                    token.ToObject(field.FieldType);
                field.SetValue(element, value);
            }
            return element;
        }
    }
}
