/*
 * Global registry of ILadder instances. Register ignores null and duplicates, and Version rises on
 * every actual add or remove, so readers can cache All and rebuild it only when Version differs.
 */
using System.Collections.Generic;

namespace Assets.Project.Core.Scripts.Interaction
{
    public static class Ladders
    {
        private static readonly List<ILadder> _all = new List<ILadder>();

        public static IReadOnlyList<ILadder> All => _all;
        public static int Version { get; private set; }

        public static void Register(ILadder ladder)
        {
            if (ladder == null || _all.Contains(ladder))
            {
                return;
            }

            _all.Add(ladder);
            Version++;
        }

        public static void Unregister(ILadder ladder)
        {
            if (_all.Remove(ladder))
            {
                Version++;
            }
        }
    }
}
