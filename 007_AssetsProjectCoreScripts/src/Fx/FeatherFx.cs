/*
 * Builds particle effects in world space and keeps a pool of prefab impact effects. In FeatherFx,
 * each particle effect starts from Emitter, which returns an idle, non-looping system with zero
 * emission rate. Burst and Gather then apply the shared feather look from Feathers, and Wisps
 * applies its own settings. Burst, Gather and Wisps pass the system to Emit, which fires every
 * particle at once and lets the object destroy itself when finished. ImpactFxPool creates its host
 * on the first Spawn call. Acquire reuses a free entry for the prefab or instantiates a new one up
 * to a fixed cap, and Update moves expired entries back to per-prefab free stacks.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.Fx
{
    /// <summary>
    /// Builds the feather-magic particle systems at runtime: bursts, wisps, the following shedding
    /// emitter, the gather vortex and a fading accent light.
    /// </summary>
    public static class FeatherFx
    {
        public static readonly Color Violet = new Color(0.68f, 0.22f, 1.00f); // #ad38ff
        public static readonly Color DeepViolet = new Color(0.42f, 0.08f, 0.78f);

        /// <summary>
        /// Every emitter gets this same stream list, so any material from StatusFxMaterials
        /// receives position, color, UV, particle age and a stable per-particle random value in the
        /// same order.
        /// </summary>
        private static readonly System.Collections.Generic.List<ParticleSystemVertexStream> Streams =
            new System.Collections.Generic.List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position,
                ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV,
                ParticleSystemVertexStream.AgeLifetime,
                ParticleSystemVertexStream.StableRandomX,
            };

        /// <summary>Creates a stopped, non-looping world-space emitter that renders with the shared
        /// status-fx material for <paramref name="shape"/>.</summary>
        public static ParticleSystem Emitter(Transform parent, Vector3 position, StatusFxShape shape, string name, int maxParticles)
        {
            var go = new GameObject(name);
            if (parent != null)
            {
                // The local transform is not kept, and the world position is set right after, so
                // the object sits at the given point whatever the parent's transform is.
                go.transform.SetParent(parent, false);
            }
            go.transform.position = position;
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured, so particles from the
            // default settings never show and the modules are set on an idle system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = maxParticles;
            // World simulation leaves particles where they were born when the emitter moves, which
            // makes the Shedding emitter leave a trail behind its target.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = ps.emission;
            // Nothing is emitted over time: one-shot effects get all their particles from Emit,
            // and Shedding sets its own rate.
            emission.rateOverTime = 0f;
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = StatusFxMaterials.For(shape);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.SetActiveVertexStreams(Streams);
            return ps;
        }

        /// <summary>Burst: feathers thrown outward from a small sphere.</summary>
        public static void Burst(Vector3 at, int count, float speed, Color shaft, float radius = 0.25f)
        {
            // The max particle count equals the count, so the single emit of count particles fits
            // exactly.
            var ps = Emitter(null, at, StatusFxShape.Feather, "FeatherBurst", count);
            Feathers(ps, new Vector2(1.3f, 2.2f), new Vector2(0.20f, 0.32f), shaft);
            var main = ps.main;
            // Each feather gets a start speed between 45% and 100% of speed, for example 1.8 to 4
            // when speed is 4. The speed limit set in Feathers then slows them into a drift.
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.45f, speed);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            Emit(ps, count);
        }

        /// <summary>Gather: a vortex that pulls feathers inward from a sphere over the given time.</summary>
        public static void Gather(Vector3 at, int count, float radius, Color shaft, float seconds)
        {
            var ps = Emitter(null, at, StatusFxShape.Feather, "FeatherGather", count);
            // Lifetime is 0.9 to 1.0 times seconds, so feathers die about when the inward pull
            // brings them to the centre.
            Feathers(ps, new Vector2(seconds * 0.9f, seconds), new Vector2(0.14f, 0.22f), shaft);
            var main = ps.main;
            // Start speed and gravity are zeroed, overriding Feathers, so only the
            // velocity-over-lifetime module moves the feathers.
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            shape.radiusThickness = 0f;         // birth on the sphere surface, pull toward the centre
            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = velocity.y = velocity.z = new ParticleSystem.MinMaxCurve(0f);
            // The inward speed is radius / seconds × 1.1, so a feather covers slightly more than
            // the radius in time. For example, radius 2 and seconds 1 give -2.2 per second. The
            // 0.1 floor keeps this finite when seconds is 0, which gives -22 for radius 2, but the
            // lifetime above still uses the unclamped seconds.
            velocity.radial = new ParticleSystem.MinMaxCurve(-radius / Mathf.Max(0.1f, seconds) * 1.1f);
            // An orbital speed around the vertical axis swirls the inward flow into a vortex.
            velocity.orbitalY = new ParticleSystem.MinMaxCurve(2.2f);
            var noise = ps.noise;
            // Noise and the speed limit from Feathers are turned off because they would disturb
            // the pull: a limit of 0.7 would cap an inward speed of 2.2.
            noise.enabled = false;
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = false;
            Emit(ps, count);
        }

        /// <summary>Wisps: a brief upward shimmer of tinted wisps from an upward cone.</summary>
        public static void Wisps(Vector3 at, int count, Color tint, float rise, float size = 0.5f, float radius = 0.35f)
        {
            // Wisps do not call Feathers, so they have no gravity, tumble, drag or noise, only the
            // settings below.
            var ps = Emitter(null, at, StatusFxShape.Wisp, "WispBurst", count);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 1.05f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            // Each wisp gets a colour between the tint and the tint moved 25% toward white.
            main.startColor = new ParticleSystem.MinMaxGradient(tint, Color.Lerp(tint, Color.white, 0.25f));
            main.startSpeed = new ParticleSystem.MinMaxCurve(rise * 0.5f, rise);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // The cone is rotated -90 degrees about X, which turns its local forward axis upward,
            // so wisps rise.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.angle = 28f;
            shape.radius = radius;
            Emit(ps, count);
        }

        /// <summary>Shedding: a small looping emitter parented to the transform it follows. The caller
        /// keeps it and stops it when it is no longer needed.</summary>
        public static ParticleSystem Shedding(Transform follow, Vector3 localOffset, Color shaft, float rate)
        {
            // With a follow transform, localOffset is turned into a world point and the emitter is
            // parented. With a null follow, localOffset is used as a world position and the
            // emitter has no parent.
            var ps = Emitter(follow, follow != null ? follow.TransformPoint(localOffset) : localOffset,
                StatusFxShape.Feather, "FeatherShedding", 64);
            Feathers(ps, new Vector2(1.2f, 1.9f), new Vector2(0.12f, 0.20f), shaft);
            var main = ps.main;
            // Looping overrides Emitter's default. Emit is not used here, so no stop action is set
            // and the object stays after it is stopped.
            main.loop = true;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);
            var emission = ps.emission;
            // Rate is particles per second. With lifetimes up to 1.9 seconds, a rate above about
            // 33 can fill the 64-particle cap.
            emission.rateOverTime = rate;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.20f;
            ps.Play();
            return ps;
        }

        /// <summary>A shadowless point light that fades out over <paramref name="seconds"/>.</summary>
        public static Light Flash(Vector3 at, Color color, float intensity, float range, float seconds)
        {
            var go = new GameObject("FeatherFlash");
            go.transform.position = at;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // Fading is handed to the FadingLight component, which gets the starting intensity and
            // duration.
            go.AddComponent<FadingLight>().Begin(intensity, seconds);
            // The light is returned so the caller can still change it.
            return light;
        }

        /// <summary>The shared feather look: slow drifting fall with damped speed, a tumble and a
        /// light noise sway.</summary>
        private static void Feathers(ParticleSystem ps, Vector2 life, Vector2 size, Color shaft)
        {
            // Feathers runs after Emitter and before each caller's own settings, so callers can
            // override any of these fields, as Gather does with gravity, noise and the limit.
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            // Each feather gets a colour between the shaft colour and a point halfway toward
            // DeepViolet.
            main.startColor = new ParticleSystem.MinMaxGradient(shaft, Color.Lerp(shaft, DeepViolet, 0.5f));
            // Start rotation is in radians here, so each feather gets a random angle anywhere on
            // the full circle.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
            var rotation = ps.rotationOverLifetime;
            rotation.enabled = true;
            // Each feather spins at a random rate between -3 and 3 radians per second.
            rotation.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
            var drag = ps.limitVelocityOverLifetime;
            drag.enabled = true;
            // Speeds above 0.7 are damped toward the limit, so a fast burst slows into a gentle
            // drift.
            drag.limit = new ParticleSystem.MinMaxCurve(0.7f);
            drag.dampen = 0.12f;
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.55f);
            noise.frequency = 0.7f;
            noise.scrollSpeed = 0.4f;
        }

        /// <summary>
        /// The Destroy stop action is set before Play, so the object removes itself once the
        /// non-looping system ends and its particles die. Because the rate is zero, Emit(count) is
        /// the only source of particles.
        /// </summary>
        private static void Emit(ParticleSystem ps, int count)
        {
            var main = ps.main;
            main.stopAction = ParticleSystemStopAction.Destroy;
            ps.Play();
            ps.Emit(count);
        }
    }

    /// <summary>
    /// Small reusable impact/VFX pool: prefabs recycle by deactivation/reset instead of
    /// Instantiate/Destroy per call; a hard capacity on the total number of pooled instances keeps
    /// spawning bounded. The pool lives on its own host object, created on first use.
    /// </summary>
    public sealed class ImpactFxPool : MonoBehaviour
    {
        /// <summary>
        /// There is one host per play session. The SubsystemRegistration reset below clears this
        /// reference, so a leftover one cannot survive into the next session when domain reload is
        /// disabled.
        /// </summary>
        private static ImpactFxPool instance;
        /// <summary>
        /// Inactive entries are kept per prefab and popped for reuse.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<GameObject, System.Collections.Generic.Stack<Entry>> free
            = new System.Collections.Generic.Dictionary<GameObject, System.Collections.Generic.Stack<Entry>>();
        /// <summary>
        /// Entries being shown are listed here. Update scans them for expiry.
        /// </summary>
        private readonly System.Collections.Generic.List<Entry> active = new System.Collections.Generic.List<Entry>();
        /// <summary>
        /// Counts instances the pool owns, both active and free. The cap is checked only when a new
        /// instance must be made.
        /// </summary>
        private int created;
        private const int Capacity = 128;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            instance = null;
        }

        private void OnDestroy()
        {
            // Clearing the reference lets the next Spawn build a new host after this one is
            // destroyed.
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>Spawns (or constructs, the first time) a pooled copy of <paramref name="prefab"/> at
        /// the given point. Returns null beyond the pool capacity — callers treat that as a
        /// skippable visual, never an error.</summary>
        public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, float lifetime = 2f, float scale = 1f)
        {
            // A null prefab or a call outside play mode gives null, with no host created.
            if (prefab == null || !Application.isPlaying)
            {
                return null;
            }
            if (instance == null)
            {
                var host = new GameObject("ImpactFxPool");
                instance = host.AddComponent<ImpactFxPool>();
            }
            return instance.Acquire(prefab, position, rotation, lifetime, scale);
        }

        private GameObject Acquire(GameObject prefab, Vector3 position, Quaternion rotation, float lifetime, float scale)
        {
            Entry entry = null;
            if (free.TryGetValue(prefab, out var stack))
            {
                // Entries whose instance was destroyed while waiting are popped and dropped until
                // a live one turns up or the stack is empty.
                while (stack.Count > 0 && (entry == null || entry.Instance == null))
                {
                    entry = stack.Pop();
                }
            }
            if (entry == null || entry.Instance == null)
            {
                // Reused entries do not count against the cap. Only a new instance needs free
                // capacity.
                if (created >= Capacity)
                {
                    return null;
                }
                var instantiated = Object.Instantiate(prefab, transform);
                entry = new Entry
                {
                    Template = prefab,
                    Instance = instantiated,
                    Particles = instantiated.GetComponentsInChildren<ParticleSystem>(true),
                    Lights = instantiated.GetComponentsInChildren<Light>(true),
                };
                // Records each light's enabled state at creation, so every later reuse can restore
                // it.
                entry.LightEnabled = new bool[entry.Lights.Length];
                for (int i = 0; i < entry.Lights.Length; i++)
                {
                    entry.LightEnabled[i] = entry.Lights[i].enabled;
                }
                foreach (var ps in entry.Particles)
                {
                    var main = ps.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy; // caller-set scale, no compounding
                    // No stop action, so a finished system leaves the pooled object alone.
                    // Deactivation is handled in Update.
                    main.stopAction = ParticleSystemStopAction.None;
                }
                created++;
            }
            var instance = entry.Instance;
            instance.transform.SetPositionAndRotation(position, rotation);
            // Scale is relative to the prefab's own scale and clamped to 0.01–100. For example,
            // prefab scale 2 with scale 3 gives 6, and scale 0 becomes 0.01.
            instance.transform.localScale = prefab.transform.localScale * Mathf.Clamp(scale, 0.01f, 100f);
            foreach (var ps in entry.Particles)
            {
                if (ps != null)
                {
                    // Stopping and clearing first means particles from the previous use don't
                    // carry over to the new spot.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            for (int i = 0; i < entry.Lights.Length; i++)
            {
                if (entry.Lights[i] != null)
                {
                    entry.Lights[i].enabled = entry.LightEnabled[i]; // reset lights the previous life faded
                }
            }
            // The object is activated only after it has been placed, scaled and reset, and Play
            // follows activation.
            instance.SetActive(true);
            foreach (var ps in entry.Particles)
            {
                if (ps != null)
                {
                    ps.Play();
                }
            }
            // A lifetime of zero or less falls back to 2 seconds. For example, lifetime 0 gives an
            // expiry of Time.time + 2.
            entry.Until = Time.time + (lifetime > 0f ? lifetime : 2f);
            active.Add(entry);
            return instance;
        }

        private void Update()
        {
            // The loop runs backward so RemoveAt does not skip the next entry.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var entry = active[i];
                // An entry stays while its instance is alive and Time.time is before its expiry.
                if (entry.Instance != null && Time.time < entry.Until)
                {
                    continue;
                }
                active.RemoveAt(i);
                if (entry.Instance == null)
                {
                    created--; // instance destroyed mid-flight, capacity returned; nothing to recycle
                    continue;
                }
                foreach (var ps in entry.Particles)
                {
                    if (ps != null)
                    {
                        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
                entry.Instance.SetActive(false);
                if (entry.Template == null)
                {
                    Object.Destroy(entry.Instance); // instances of destroyed prefab assets
                    created--;
                    continue;
                }
                // A free stack for a prefab is created the first time one of its instances is
                // returned.
                if (!free.TryGetValue(entry.Template, out var stack))
                {
                    free[entry.Template] = stack = new System.Collections.Generic.Stack<Entry>();
                }
                stack.Push(entry);
            }
        }

        /// <summary>
        /// Holds one pooled instance, the prefab it came from, its cached particle systems and
        /// lights, their enabled states at creation, and its expiry time.
        /// </summary>
        private sealed class Entry
        {
            public GameObject Template;
            public GameObject Instance;
            public ParticleSystem[] Particles;
            public Light[] Lights;
            public bool[] LightEnabled;
            public float Until;
        }
    }
}
