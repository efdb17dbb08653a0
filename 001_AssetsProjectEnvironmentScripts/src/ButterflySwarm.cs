using System.Collections.Generic;
using Assets.Project.Core.Scripts.Fx;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Populates a hand-built flower meadow with a small swarm spread over its flowers.
    /// Counts are budgeted and colors vary by flower and wing sprite.
    /// </summary>
    public static class ButterflySwarm
    {
        /// <summary>A meadow's budget — modest, because each one is a wing-flapping creature.</summary>
        public const int MaxButterflies = 24;
        /// <summary>No two flowers closer than this get a butterfly each.</summary>
        public const float Spacing = 6f;

        private static readonly PetFxKind[] Wings =
        {
            PetFxKind.ButterflyWingA, PetFxKind.ButterflyWingB, PetFxKind.ButterflyWingC,
        };

        /// <summary>
        /// Spawns into <paramref name="parent"/> for each (position, flowerRadius) pair.
        /// Returns how many were created.
        /// </summary>
        public static int Spawn(Transform parent, IReadOnlyList<(Vector3 position, float radius)> flowers)
        {
            var spaced = new List<Vector3>();
            var spawned = 0;
            var ordered = new List<(Vector3 position, float radius)>(flowers);
            // Sorting by position makes the spacing outcome, the count and the seeds independent
            // of the input list order.
            ordered.Sort((a, b) => Key(a.position).CompareTo(Key(b.position)));
            foreach (var (position, radius) in ordered)
            {
                if (spawned >= MaxButterflies) break;
                var crowded = false;
                foreach (var other in spaced)
                    if ((other - position).sqrMagnitude < Spacing * Spacing) { crowded = true; break; }
                if (crowded) continue;
                spaced.Add(position);

                var seed = Seed(position);
                // The low two bits of the seed decide whether the flower holds a pair.
                var count = (seed & 3) == 0 ? 2 : 1; // about one flower in four holds a pair
                // The budget is rechecked inside the loop, so a pair can be cut to one at the 24th
                // butterfly.
                for (var i = 0; i < count && spawned < MaxButterflies; i++, spawned++)
                {
                    var go = new GameObject("Butterfly");
                    go.transform.SetParent(parent, false);
                    // The wing comes from seed / 4, which is independent of the pair bits, and
                    // each butterfly of a pair takes the next wing. Adding i × 101 gives each of
                    // them its own seed.
                    go.AddComponent<Butterfly>().Init(position, radius, Wings[((seed / 4) + i) % Wings.Length], seed + i * 101);
                }
            }
            return spawned;
        }

        /// <summary>Stable order and seed across edits: sorted by position, not by list order.</summary>
        private static long Key(Vector3 p) => (long)Mathf.RoundToInt(p.x * 10f) * 100000 + Mathf.RoundToInt(p.z * 10f);

        private static int Seed(Vector3 p)
        {
            // Abs keeps the seed non-negative, so seed / 4 + i and the modulo give a usable wing
            // index.
            return Mathf.Abs((Mathf.RoundToInt(p.x * 73.1f) * 92821) ^ (Mathf.RoundToInt(p.z * 37.7f) * 68917));
        }
    }
}
