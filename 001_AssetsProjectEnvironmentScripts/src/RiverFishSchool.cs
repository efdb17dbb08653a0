/*
 * Keeps a group of RiverFish instances placed on water around this object. Start seeds a random
 * generator from the object's horizontal position. It then places up to count fish, each from a
 * randomly picked prefab, at water points found inside the radius, and gives each fish the centre,
 * radius, destination and its own seed. When a fish reports itself through Caught, a timed entry
 * is queued, and Update later respawns that same fish object near the pool's edge if it is still
 * Gone. Configure must run before Start for its values to be used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>The resident fish of a pool. Spawns fish from random prefabs on random water
    /// inside the radius, and refills a caught fish's spot after a few minutes. Put it where
    /// the fish should live.</summary>
    [DisallowMultipleComponent]
    public sealed class RiverFishSchool : MonoBehaviour
    {
        [SerializeField] private GameObject[] fishPrefabs = Array.Empty<GameObject>();
        [Min(1)] [SerializeField] private int count = 4;
        [Tooltip("Raio do poço (m): onde os peixes nadam à toa.")]
        [Min(0.8f)] [SerializeField] private float radius = 3.5f;
        [Tooltip("Segundos até outro peixe chegar no lugar de um pescado.")]
        [SerializeField] private Vector2 refillSeconds = new Vector2(150f, 300f);

        /// <summary>
        /// Every spawned fish stays in this list whether caught or not, because a caught fish is
        /// reused for its refill rather than replaced.
        /// </summary>
        private readonly List<RiverFish> _fish = new List<RiverFish>();
        /// <summary>
        /// Pending refills: the fish object to respawn and the Time.time at which to try.
        /// </summary>
        private readonly List<(RiverFish fish, float at)> _refill = new List<(RiverFish, float)>();
        private System.Random _random;

        public IReadOnlyList<RiverFish> Fish => _fish;
        public float Radius => radius;
        public int Count => count;

        /// <summary>Runtime setup: set the fish to use, the school size and radius before this
        /// object starts, so Start spawns the right fish instead of the empty defaults.</summary>
        public void Configure(GameObject[] prefabs, int fishCount, float poolRadius)
        {
            fishPrefabs = prefabs ?? Array.Empty<GameObject>();
            count = Mathf.Max(1, fishCount);
            radius = Mathf.Max(0.8f, poolRadius);
        }

        private void Start()
        {
            // The seed depends only on the rounded x and z, so a school left at the same spot
            // draws the same prefabs and points each run.
            int seed = Mathf.Abs((Mathf.RoundToInt(transform.position.x * 131f) * 7919)
                                 ^ (Mathf.RoundToInt(transform.position.z * 197f) * 104729));
            _random = new System.Random(seed);
            if (fishPrefabs == null || fishPrefabs.Length == 0)
            {
                Debug.LogWarning("[Peixes] " + name + ": sem prefab de peixe (rode 'Ambiente > Gerar peixes, boia e balde de pesca').", this);
                return;
            }
            for (int i = 0; i < count; i++)
            {
                // A single failed search stops the whole loop, so the school can end up with fewer
                // fish than count.
                if (!TryWaterPoint(radius, false, out Vector3 dest))
                {
                    Debug.LogWarning("[Peixes] " + name + ": não achei água em " + radius + " m (o rio mudou de lugar?).", this);
                    return;
                }
                GameObject prefab = fishPrefabs[_random.Next(fishPrefabs.Length)];
                // An empty prefab slot, or a prefab without RiverFish, is skipped and also leaves
                // fewer fish. Since i still advances, names can have gaps such as _00 followed by
                // _02.
                if (prefab == null) continue;
                GameObject instance = Instantiate(prefab, transform);
                instance.name = prefab.name + "_" + i.ToString("00");
                RiverFish fish = instance.GetComponent<RiverFish>();
                if (fish == null) { Destroy(instance); continue; }
                fish.Spawn(this, transform.position, radius, dest, _random.Next());
                _fish.Add(fish);
            }
        }

        /// <summary>Called by RiverFish when this one got caught: its slot comes back after a wait.</summary>
        internal void Caught(RiverFish fish)
        {
            // Fish this school did not spawn are ignored.
            if (fish == null || !_fish.Contains(fish)) return;
            // The wait is a random point between the two refillSeconds values: with (150, 300) and
            // a draw of 0.5 it is 225 s. Before Start has created the generator, the midpoint is
            // used.
            float wait = Mathf.Lerp(refillSeconds.x, refillSeconds.y, (float)(_random?.NextDouble() ?? 0.5));
            _refill.Add((fish, Time.time + wait));
        }

        private void Update()
        {
            // Walking backwards lets entries be removed and re-appended: a re-added retry lands
            // past the current index, so it is not seen again in this frame.
            for (int i = _refill.Count - 1; i >= 0; i--)
            {
                if (Time.time < _refill[i].at) continue;
                RiverFish fish = _refill[i].fish;
                _refill.RemoveAt(i);
                // A fish that was destroyed or is no longer Gone simply loses its refill.
                if (fish == null || fish.State != FishState.Gone) continue;
                if (TryWaterPoint(radius, true, out Vector3 dest))
                    fish.Spawn(this, transform.position, radius, dest, _random.Next());
                else
                    _refill.Add((fish, Time.time + 30f)); // no open water at the moment — try again shortly
            }
        }

        private bool TryWaterPoint(float within, bool edge, out Vector3 point)
        {
            // Makes up to 24 random tries. With edge set, the distance falls in 75–100% of within
            // (2.625–3.5 m for 3.5); otherwise the square root spreads points evenly over the
            // disc's area instead of crowding the centre.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                float angle = (float)_random.NextDouble() * Mathf.PI * 2f;
                float dist = edge
                    ? within * (0.75f + 0.25f * (float)_random.NextDouble())
                    : Mathf.Sqrt((float)_random.NextDouble()) * within;
                Vector3 candidate = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                if (WaterBody.TryGetSurfaceAt(candidate, out float surfaceY, out _))
                {
                    // The point sits 0.3 m under the reported surface. If every try fails, the
                    // school's own position comes back along with false.
                    point = new Vector3(candidate.x, surfaceY - 0.3f, candidate.z);
                    return true;
                }
            }
            point = transform.position;
            return false;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 0.7f, 1f, 0.8f);
            Gizmos.DrawWireSphere(transform.position, radius);
        }
    }
}
