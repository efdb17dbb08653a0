using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>NPCs are found BY NAME: plans refer to an NPC by the name of its object in
    /// the scene. The scene is scanned at most once per frame.</summary>
    public static class NpcDirectory
    {
        static readonly Dictionary<string, Transform> ByName = new Dictionary<string, Transform>();
        /// <summary>
        /// -1 never equals a frame count, so the first Find always builds the table.
        /// </summary>
        static int _builtAt = -1;

        public static Transform Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            // Rebuilt at most once per frame.
            if (_builtAt != Time.frameCount)
                Rebuild();

            // A destroyed object stays in the table until the next rebuild; the t != null check
            // turns it into null.
            return ByName.TryGetValue(name, out Transform t) && t != null ? t : null;
        }

        static void Rebuild()
        {
            _builtAt = Time.frameCount;
            ByName.Clear();

            Add(Object.FindObjectsByType<NpcChore>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            Add(Object.FindObjectsByType<NpcLife>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            Add(Object.FindObjectsByType<MerchantNpc>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            Add(Object.FindObjectsByType<BlacksmithNpc>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            Add(Object.FindObjectsByType<PetKeeperNpc>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            Add(Object.FindObjectsByType<Fisherman>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        }

        static void Add(MonoBehaviour[] found)
        {
            foreach (MonoBehaviour b in found)
            {
                // First name wins: types scanned earlier take precedence, and a later object with
                // the same name is ignored.
                if (b != null && !ByName.ContainsKey(b.name))
                    ByName[b.name] = b.transform;
            }
        }
    }
}
