using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.GameState;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Helpers for world scripts that watch several storage keys together.
    ///
    /// Only the world scope is ever read here. Keys go through ContentId, and bare paths come back in the
    /// core package.
    /// </summary>
    public static class StorageKeys
    {
        /// <summary>Keys turned into content ids (bare paths into core); empty or invalid ones dropped, each kept once.</summary>
        public static string[] Normalize(IEnumerable<string> keys)
        {
            var result = new List<string>();
            // An empty result makes AllSet true, so callers check Length before trusting it.
            if (keys == null) return result.ToArray();

            foreach (string key in keys)
            {
                // Duplicates are compared after normalizing, so two spellings of one id keep only
                // the first. Order is first-seen.
                if (!string.IsNullOrEmpty(key)
                    && ContentId.TryNormalize(key, out string id, out _, "core")
                    && !result.Contains(id))
                    result.Add(id);
            }
            return result.ToArray();
        }

        /// <summary>How many of these are 1 right now. World scope only.</summary>
        public static int CountSet(string[] keys)
        {
            int count = 0;
            if (keys == null) return 0;
            foreach (string key in keys)
                if (Storage.World.Get(key) == 1) count++;
            return count;
        }

        /// <summary>Every one is 1. A null or empty list is true.</summary>
        public static bool AllSet(string[] keys) => keys == null || CountSet(keys) == keys.Length;

        /// <summary>True when the key is one of these.</summary>
        public static bool Contains(string[] keys, string key)
        {
            // This is plain string equality with no normalizing, so key must already be in the
            // normalized form to match.
            if (keys == null || key == null) return false;
            foreach (string other in keys)
                if (other == key) return true;
            return false;
        }
    }
}
