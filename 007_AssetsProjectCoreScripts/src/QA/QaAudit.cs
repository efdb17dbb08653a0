/*
 * Forwards optional QA evidence to a pluggable Sink, and that Sink also acts as the on/off switch.
 * Event<T> uses cached reflection to flatten an object's public fields into a name-to-value
 * dictionary, masking or scrubbing sensitive values, and it tallies how long that took and how
 * often it threw. Reset clears all shared static state when the runtime subsystems register.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Assets.Project.Core.Scripts.QA
{
    public static class QaAudit
    {
        public const string Symbol = "BREAD_AND_BLADES_QA_AUDIT";

        /// <summary>
        /// Receives (kind, payload); assigning it turns auditing on and null turns it off.
        /// </summary>
        internal static Action<string, object> Sink;
        /// <summary>
        /// Total Stopwatch ticks spent converting Event snapshots, added atomically; divide by
        /// Stopwatch.Frequency for seconds.
        /// </summary>
        internal static long SnapshotTicks;
        internal static long SnapshotFailures;
        internal static string CharacterName;

        public static bool Enabled => Sink != null;

        /// <summary>
        /// Runs before the first scene loads, so sink, field cache and counters start empty each
        /// play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Sink = null;
            Fields.Clear();
            CharacterName = null;
            SnapshotTicks = SnapshotFailures = 0;
        }

        /// <summary>
        /// Unless one of these symbols is defined, the compiler removes the call sites, including
        /// evaluation of their arguments.
        /// </summary>
        [Conditional(Symbol), Conditional("UNITY_EDITOR")]
        public static void Record(string kind, object data = null)
        {
            try
            {
                Sink?.Invoke(kind, data);
            }
            catch
            {
                // The game must not fail because evidence/storage failed.
            }
        }

        [Conditional(Symbol), Conditional("UNITY_EDITOR")]
        public static void Event<T>(T data)
        {
            // Checked first so a disabled audit pays for no timestamp or reflection.
            if (Sink == null) return;
            var started = Stopwatch.GetTimestamp();
            try
            {
                var type = typeof(T);
                if (!Fields.TryGetValue(type, out var fields))
                    Fields[type] = fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public);
                var values = new Dictionary<string, object>();
                foreach (var field in fields)
                {
                    var value = field.GetValue(data);
                    if (field.Name == "Slot") value = "[slot]";
                    else if (value is Vector3 vector) value = new[] { vector.x, vector.y, vector.z };
                    else if (value is GameObject go) value = go == null ? null : new { entityId = go.GetEntityId().ToString(), tag = go.tag };
                    else if (value is Enum en) value = en.ToString();
                    else if (value is string text) value = Scrub(text);
                    else if (value != null && !value.GetType().IsPrimitive) continue;
                    values[field.Name] = value;
                }
                // Only conversion time is counted, not the sink call that follows.
                Interlocked.Add(ref SnapshotTicks,
                    Stopwatch.GetTimestamp() - started);
                Sink?.Invoke(type.Name, values);
            }
            catch
            {
                // A throw during conversion or inside the sink is counted and swallowed.
                Interlocked.Increment(ref SnapshotFailures);
            }
        }

        public static string Scrub(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
                value = value.Replace(home, "[user]").Replace(home.Replace('\\', '/'), "[user]");
            if (!string.IsNullOrEmpty(CharacterName))
                value = value.Replace(CharacterName, "[character]");
            // Long text keeps only its first 4096 characters; for example, a 5000-character stack
            // is cut to 4096.
            return value.Length <= 4096 ? value : value.Substring(0, 4096);
        }

        private static readonly Dictionary<Type, FieldInfo[]> Fields = new();
    }
}
