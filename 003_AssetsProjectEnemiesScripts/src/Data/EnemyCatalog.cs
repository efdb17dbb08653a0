using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Modding;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Data
{
    /// <summary>
    /// Stable enemy ids to definitions. Installed mods win when the mod pipeline has
    /// started; otherwise the project asset is the normal core source.
    /// </summary>
    public static class EnemyCatalog
    {
        public const string Kind = "enemy";

        public static ContentRegistry<EnemyDefinition> Registry { get; } = new ContentRegistry<EnemyDefinition>(Kind);

        /// <summary>
        /// Empties the registry on subsystem registration so entries don't survive into the next
        /// play session when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Registry.Clear();

        /// <summary>The installed definition, or the project's own for unmodded ids.</summary>
        public static EnemyDefinition Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Once mods are initialized the registry is the only source; the database is not
            // consulted even for ids the registry lacks.
            if (ModManager.IsInitialized) return Registry.Get(id);
            var database = EnemyDatabase.Instance;
            return database != null ? database.Get(id) : null;
        }

        /// <summary>Every id this install can spawn, declared by mods or by core.</summary>
        public static IEnumerable<string> KnownIds()
        {
            // Without mods, ids come in database order. Duplicates in the list are repeated.
            if (ModManager.IsInitialized) return Registry.Ids;
            var ids = new List<string>();
            var database = EnemyDatabase.Instance;
            if (database == null) return ids;
            foreach (var definition in database.Definitions)
                if (definition != null && !string.IsNullOrEmpty(definition.Id)) ids.Add(definition.Id);
            return ids;
        }

        /// <summary>
        /// Always comes from the database, whether or not mods are running.
        /// </summary>
        public static GameObject GenericPrefab
        {
            get
            {
                var database = EnemyDatabase.Instance;
                return database != null ? database.GenericEnemyPrefab : null;
            }
        }
    }
}
