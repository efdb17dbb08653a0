/*
 * Resolves armor-set definitions by id from one of two sources. Once ModManager reports
 * initialization the shared content registry answers; before that, a dictionary is built lazily
 * from every ArmorSetDefinition asset under Resources/ArmorSets. Find normalizes the id before
 * either lookup, and All returns a new list drawn from whichever source is active. Reset runs at
 * subsystem registration and empties both the registry and the cached dictionary, so static state
 * from an earlier play session is not reused.
 */
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Modding;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Items.Scripts.Equipment
{
    /// <summary>
    /// Armor-set definitions: taken from the content registry once mods are
    /// initialized, otherwise from Resources/ArmorSets.
    /// </summary>
    public static class ArmorSetCatalog
    {
        public const string ResourcesFolder = "ArmorSets";
        public static ContentRegistry<ArmorSetDefinition> Registry { get; } = new ContentRegistry<ArmorSetDefinition>("armor set");
        /// <summary>
        /// Cache keyed by each asset's normalized Id; null means it has not been built yet.
        /// </summary>
        private static Dictionary<string, ArmorSetDefinition> _builtIn;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Registry.Clear();
            _builtIn = null;
        }

        public static ArmorSetDefinition Find(string id)
        {
            // An empty id or one that cannot be normalized gives null instead of reaching either
            // lookup.
            if (string.IsNullOrEmpty(id) || !ContentId.TryNormalize(id, out string normalized, out _)) return null;
            if (ModManager.IsInitialized) return Registry.Get(normalized);
            return BuiltIn().TryGetValue(normalized, out ArmorSetDefinition asset) ? asset : null;
        }

        /// <summary>All sets currently known.</summary>
        public static List<ArmorSetDefinition> All()
        {
            var result = new List<ArmorSetDefinition>();
            if (ModManager.IsInitialized)
            {
                // Registry ids whose Get returns null are skipped, so the list holds only
                // resolvable sets.
                foreach (string id in Registry.Ids)
                {
                    ArmorSetDefinition set = Registry.Get(id);
                    if (set != null) result.Add(set);
                }
                return result;
            }
            result.AddRange(BuiltIn().Values);
            return result;
        }

        private static Dictionary<string, ArmorSetDefinition> BuiltIn()
        {
            // Outside play mode the dictionary is rebuilt on every call, so edited assets are
            // picked up in the editor.
            if (_builtIn == null || !Application.isPlaying)
            {
                _builtIn = new Dictionary<string, ArmorSetDefinition>();
                // Assets whose setId does not normalize have an empty Id and are skipped; if two
                // assets share an Id, the one loaded last wins.
                foreach (ArmorSetDefinition asset in Resources.LoadAll<ArmorSetDefinition>(ResourcesFolder))
                    if (asset != null && asset.Id.Length > 0) _builtIn[asset.Id] = asset;
            }
            return _builtIn;
        }
    }
}
