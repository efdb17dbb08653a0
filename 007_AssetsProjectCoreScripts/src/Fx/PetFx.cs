/*
 * Static entry points for pet visual effects. Spawn, Orbit, Bolt and Ring return early outside
 * play mode and otherwise forward to PetFxPlayer.Instance. Burst, Splash and PuffCloud build
 * randomized velocities and scales, then call Spawn for each particle. CreateProp copies a child
 * named after the effect kind from a prefab that is loaded from Resources once and cached. If that
 * child is missing, it falls back to a small cube with its collider removed.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.Fx
{
    public static class PetFx
    {
        public const string PrefabResource = "Pets/PetFx";

        private static GameObject _library;
        /// <summary>
        /// Set before the load attempt, so a missing prefab is looked up and warned about only
        /// once; later calls just return null.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Clears the cache at subsystem registration, so each play session reloads the prefab even
        /// when static fields survive between runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _library = null; _loaded = false; }

        public static void Spawn(PetFxKind kind, Vector3 position, float scale = 1f)
        {
            Spawn(kind, position, Vector3.zero, scale);
        }

        public static void Spawn(PetFxKind kind, Vector3 position, Vector3 velocity, float scale = 1f)
        {
            if (!Application.isPlaying) return;
            PetFxPlayer.Instance.Play(kind, position, velocity, scale, null, 0f, 0f, Vector3.zero);
        }

        public static void Orbit(PetFxKind kind, Transform anchor, Vector3 offset, int count, float seconds, float scale = 1f)
        {
            if (!Application.isPlaying || anchor == null) return;
            // Each copy gets phase i/count, spreading the copies evenly: count 4 gives 0, 0.25,
            // 0.5 and 0.75. A count of zero or less plays nothing.
            for (int i = 0; i < count; i++)
                PetFxPlayer.Instance.Play(kind, anchor.position + offset, Vector3.zero, scale, anchor, seconds, (float)i / Mathf.Max(1, count), offset);
        }

        public static void Bolt(PetFxKind kind, Vector3 from, Transform target, Vector3 targetOffset, float seconds, float scale = 1f)
        {
            Bolt(kind, from, target, targetOffset, seconds, 0f, scale);
        }

        public static void Bolt(PetFxKind kind, Vector3 from, Transform target, Vector3 targetOffset,
            float seconds, float linger, float scale)
        {
            if (!Application.isPlaying || target == null) return;
            // Travel time is floored at 0.05 seconds and linger at zero, so callers can pass zero
            // or negative values.
            PetFxPlayer.Instance.PlayBolt(kind, from, target, targetOffset, Mathf.Max(0.05f, seconds), Mathf.Max(0f, linger), scale);
        }

        public static void Ring(PetFxKind kind, Vector3 center, float radius, float seconds, Transform anchor = null)
        {
            if (!Application.isPlaying) return;
            // Radius and duration are both floored at 0.05.
            PetFxPlayer.Instance.PlayRing(kind, center, Mathf.Max(0.05f, radius), Mathf.Max(0.05f, seconds), anchor);
        }

        public static void Burst(PetFxKind kind, Vector3 center, int count, float speed, float up, float scale = 1f)
        {
            if (!Application.isPlaying) return;
            for (int i = 0; i < count; i++)
            {
                // Slot i plus up to 0.7 of a slot of jitter keeps particles evenly spread but
                // uneven. For example, count 4, i 1 and jitter 0.35 give 1.35/4 of a turn, about
                // 2.12 radians.
                float angle = (i + Random.value * 0.7f) / Mathf.Max(1, count) * Mathf.PI * 2f;
                // Horizontal speed is scaled by 0.75 to 1.15 and upward speed by 0.6 to 1.2.
                Vector3 velocity = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (speed * Random.Range(0.75f, 1.15f))
                                   + Vector3.up * (up * Random.Range(0.6f, 1.2f));
                Spawn(kind, center, velocity, scale * Random.Range(0.8f, 1.15f));
            }
        }

        public static void Splash(Vector3 position, int count, float spread, float scale = 1f)
        {
            // The play-mode check happens inside Spawn. A count of zero skips the loop, so the
            // division by count below never sees zero.
            for (int i = 0; i < count; i++)
            {
                float angle = (i + Random.value * 0.6f) / count * Mathf.PI * 2f;
                Vector3 velocity = new Vector3(Mathf.Cos(angle) * spread, Random.Range(1.4f, 2.4f), Mathf.Sin(angle) * spread);
                Spawn(PetFxKind.Drop, position, velocity, scale * Random.Range(0.7f, 1.1f));
            }
        }

        /// <summary>Nuvem de fumaça/poeira baixinha no chão: pisar, andar, cair.</summary>
        public static void PuffCloud(Vector3 position, float radius = 0.25f, int count = 6)
        {
            for (int i = 0; i < count; i++)
            {
                // The same disc offset serves as the start position and the horizontal velocity,
                // so puffs drift outward from the centre while rising at 0.4.
                Vector2 disc = Random.insideUnitCircle * radius;
                Spawn(PetFxKind.Puff, position + new Vector3(disc.x, Random.Range(0.05f, 0.25f), disc.y),
                    new Vector3(disc.x, 0.4f, disc.y), Random.Range(0.8f, 1.2f));
            }
        }

        public static GameObject CreateProp(PetFxKind kind, Transform parent)
        {
            GameObject template = Template(kind);
            GameObject prop;
            if (template != null)
            {
                // Passing false keeps the template's local position, rotation and scale under the
                // new parent.
                prop = Object.Instantiate(template, parent, false);
            }
            else
            {
                prop = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Discard(prop.GetComponent<Collider>());
                prop.transform.SetParent(parent, false);
                prop.transform.localScale = Vector3.one * 0.06f;
            }

            prop.name = kind.ToString();
            // Activates the copy whatever the template's own active state is.
            prop.SetActive(true);
            // Colliders are removed from the whole hierarchy and shadows are turned off, so props
            // only serve as visuals.
            foreach (Collider collider in prop.GetComponentsInChildren<Collider>()) Discard(collider);
            foreach (Renderer renderer in prop.GetComponentsInChildren<Renderer>())
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return prop;
        }

        private static void Discard(Object target)
        {
            if (target == null) return;
            // Destroy is deferred and only works in play mode, so edit-mode callers need
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(target);
            else Object.DestroyImmediate(target);
        }

        internal static GameObject Template(PetFxKind kind)
        {
            if (!_loaded)
            {
                _loaded = true;
                _library = Resources.Load<GameObject>(PrefabResource);
                if (_library == null) Debug.LogWarning("[Pets] Efeitos Resources/Pets/PetFx não encontrados; usando cubinhos. Rode 'Bread And Blades > Pets > Gerar pets e Marola'.");
            }
            if (_library == null) return null;
            // Find only matches direct children by name, so prefab child names must equal the
            // PetFxKind member names exactly.
            Transform child = _library.transform.Find(kind.ToString());
            return child != null ? child.gameObject : null;
        }
    }
}
