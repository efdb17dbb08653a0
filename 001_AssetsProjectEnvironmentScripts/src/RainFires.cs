/*
 * Runs campfires through the weather: each Tick takes the rain amount, hours since rain, wetness
 * and frame time, and the first Tick scans the scene's campfire idle spots once, skipping any with
 * something overhead. A lit fire gathers soak in heavy rain and dries otherwise; full soak douses
 * it, after which its strength fades, it puffs smoke through one shared particle system for a
 * while, and it relights once rain has stopped for its rolled number of hours. Apply then pushes
 * each fire's strength into its flames, sparks, flicker, sound, hazard and idle spot.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Interaction;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Campfires in the rain: a lasting downpour puts them out, a doused fire smokes while it
    /// fades, and it relights after enough dry hours.
    /// </summary>
    public sealed class RainFires
    {
        public const float SoakSeconds = 16f;

        /// <summary>Dry hours a doused fire waits before it relights, from a 0..1 roll.</summary>
        public static float RelightDelay(float roll)
        {
            // A roll of 0 gives 0.2 hours, 1 gives 0.95 and 0.5 gives 0.575; the clamp keeps
            // out-of-range rolls inside that span.
            return Mathf.Lerp(0.2f, 0.95f, Mathf.Clamp01(roll));
        }

        /// <summary>
        /// Shared by every fire; it stays null when no puff material exists, and Puff then emits
        /// nothing.
        /// </summary>
        private readonly ParticleSystem _smoke;
        private ParticleSystem.EmitParams _emit;
        /// <summary>
        /// Set on the first Find so the scene is scanned only once.
        /// </summary>
        private bool _found;
        private int _mask;
        private readonly List<Fire> _fires = new List<Fire>();

        public int Count => _fires.Count;

        public RainFires(Transform parent)
        {
            _mask = LayerMask.GetMask("Default", "Ground", "Obstacle", "Foliage");

            Material material = WeatherMaterials.For(WeatherShape.Puff);
            // Without the material no smoke object is built at all.
            if (material == null) return;

            GameObject go = new GameObject("FireSmoke");
            go.transform.SetParent(parent, false);

            _smoke = go.AddComponent<ParticleSystem>();
            _smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = _smoke.main;
            main.loop = true;
            main.playOnAwake = false;
            // Everything is positioned and given velocity per particle.
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Caps live puffs across all fires: a douse emits 9 and each later puff 2.
            main.maxParticles = 300;

            ParticleSystem.EmissionModule emission = _smoke.emission;
            // Emission is off so particles come only from the Emit calls in Puff.
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = _smoke.shape;
            shape.enabled = false;

            ParticleSystem.SizeOverLifetimeModule size = _smoke.sizeOverLifetime;
            size.enabled = true;
            // Each puff grows linearly from half to 1.6 times its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 1.6f));

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material; // the soft puff: wet-wood smoke is not a rain streak
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            System.Collections.Generic.List<ParticleSystemVertexStream> streams = new System.Collections.Generic.List<ParticleSystemVertexStream>();
            streams.Add(ParticleSystemVertexStream.Position);
            streams.Add(ParticleSystemVertexStream.Color);
            streams.Add(ParticleSystemVertexStream.UV);
            // AgePercent hands the material each particle's normalised age.
            streams.Add(ParticleSystemVertexStream.AgePercent);
            renderer.SetActiveVertexStreams(streams);

            // Playing is needed so particles emitted by hand are simulated.
            _smoke.Play();
        }

        /// <summary>A campfire, its effects, and its state in the rain.</summary>
        internal sealed class Fire
        {
            public IdleSpot Spot;
            public Transform Root;            // the campfire prefab instance
            public ParticleSystem[] Particles;
            public float[] BaseRate;
            public float[] BaseSize;
            public CampfireFlicker Flicker;
            public LoopingSound Loop;
            public ParticleSystem Sparks;
            public bool Lit = true;
            public float Strength = 1f;       // 1 = roaring, 0 = embers
            public float Soak;                // 0..1, rises in rain
            public float RelightAfter;        // dry hours
            /// <summary>
            /// Starts well in the past so the 25 second smoke window is already over for a fire
            /// that was never doused.
            /// </summary>
            public float DousedAt = -100f;
            public float NextPuff;
        }

        public void Tick(float rain, float hoursSinceRain, float wetness, float dt)
        {
            if (!_found) Find(rain, hoursSinceRain, wetness);

            for (int i = 0; i < _fires.Count; i++)
            {
                Fire fire = _fires[i];
                // Such a fire is skipped entirely, Apply included.
                if (fire.Root == null) continue; // scene unloaded under it

                if (fire.Lit)
                {
                    // It takes a lasting downpour to put one out: a light shower does not.
                    float change = rain > 0.3f ? ((rain - 0.15f) / SoakSeconds) : -0.025f;
                    fire.Soak = Mathf.Clamp(fire.Soak + change * dt, 0f, 1f);

                    // At rain 1 and soak 0.5 the target is 1 - 0.4 - 0.15 = 0.45, approached at
                    // 0.6 a second.
                    float target = 1f - 0.4f * Mathf.Clamp01(rain) - 0.3f * fire.Soak;
                    fire.Strength = Mathf.MoveTowards(fire.Strength, target, dt * 0.6f);

                    // Dousing only flips state; the fade to embers happens in the other branch on
                    // later ticks.
                    if (fire.Soak >= 1f) Douse(fire);
                }
                else
                {
                    // Out: fades to embers and smokes for a while.
                    fire.Strength = Mathf.MoveTowards(fire.Strength, 0f, dt / 2.5f);

                    // A fire found already out has zero strength and the old DousedAt, so it never
                    // smokes.
                    if (fire.Strength > 0f || Time.time < fire.DousedAt + 25f)
                        if (Time.time >= fire.NextPuff)
                        {
                            fire.NextPuff = Time.time + Random.Range(0.6f, 1.6f);
                            Puff(fire.Root.position + Vector3.up * 0.25f, 2, 0.6f);
                        }

                    // Both conditions must hold, and the hour count is compared with this fire's
                    // own roll.
                    if (rain < 0.02f && hoursSinceRain >= fire.RelightAfter)
                        Relight(fire);
                }

                Apply(fire);
            }
        }

        /// <summary>Brings every fire back to full, dry and lit.</summary>
        public void Restore()
        {
            foreach (Fire fire in _fires)
            {
                if (fire.Root == null) continue;

                fire.Lit = true;
                fire.Strength = 1f;
                fire.Soak = 0f;
                Apply(fire);
            }
        }

        private void Find(float rain, float hoursSinceRain, float wetness)
        {
            _found = true;

            foreach (IdleSpot spot in IdleSpot.All)
            {
                if (spot == null || spot.Kind != IdleSpotKind.Campfire) continue;

                Transform root = spot.transform;
                // CoveredByRay adds its clearance, so the upward cast starts 1.6 m above the spot
                // and reaches 30 m.
                Vector3 head = root.position + Vector3.up * 0.4f;

                // A fire standing under a roof cannot get wet, so it is left alone.
                if (RainCover.CoveredByRay(head, 1.2f, _mask)) continue;

                Fire fire = new Fire
                {
                    Spot = spot,
                    Root = root,
                    Flicker = root.GetComponentInChildren<CampfireFlicker>(true),
                    Loop = root.GetComponent<LoopingSound>(),
                    RelightAfter = RelightDelay(Random.value)
                };

                // Only the flames and sparks scale with the fire's strength.
                List<ParticleSystem> all = new List<ParticleSystem>();
                // Only systems named Flames or Sparks are scaled; their rate and size are captured
                // here so Apply always scales from these base values.
                foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (particles.name == "Flames" || particles.name == "Sparks") all.Add(particles);
                    if (particles.name == "Sparks") fire.Sparks = particles;
                }
                fire.Particles = all.ToArray();
                fire.BaseRate = new float[fire.Particles.Length];
                fire.BaseSize = new float[fire.Particles.Length];
                for (int i = 0; i < fire.Particles.Length; i++)
                {
                    fire.BaseRate[i] = fire.Particles[i].emission.rateOverTimeMultiplier;
                    fire.BaseSize[i] = fire.Particles[i].main.startSizeMultiplier;
                }

                // Found in the shower, or in wet wood that has not dried out yet.
                if (rain > 0.45f || (wetness > 0.6f && hoursSinceRain < fire.RelightAfter))
                {
                    fire.Lit = false;
                    fire.Strength = 0f;
                    fire.Soak = 1f;
                }

                _fires.Add(fire);
            }
        }

        private void Douse(Fire fire)
        {
            fire.Lit = false;
            // A fresh roll per douse, so fires relight at different times.
            fire.RelightAfter = RelightDelay(Random.value);
            // Makes the first smoke puff due on the next tick; DousedAt opens the 25 s smoke
            // window.
            fire.NextPuff = Time.time;
            fire.DousedAt = Time.time;

            Vector3 at = fire.Root.position + Vector3.up * 0.2f;
            Sfx.Play("core:fire_hiss", at, 1f, 1f);
            Puff(at, 9, 1f);
        }

        private void Relight(Fire fire)
        {
            fire.Lit = true;
            fire.Soak = 0f;
            // Starting low lets strength climb at 0.6 a second toward the target; hazard and idle
            // spot return once it passes 0.15, about a quarter second later.
            fire.Strength = 0.05f;

            Sfx.Play("core:fire_relight", fire.Root.position + Vector3.up * 0.2f, 1f, 1f);
            if (fire.Sparks != null) fire.Sparks.Emit(18);
        }

        private void Apply(Fire fire)
        {
            float s = Mathf.Clamp01(fire.Strength);

            for (int i = 0; i < fire.Particles.Length; i++)
            {
                ParticleSystem particles = fire.Particles[i];
                if (particles == null) continue;

                ParticleSystem.EmissionModule emission = particles.emission;
                emission.rateOverTimeMultiplier = fire.BaseRate[i] * s;

                ParticleSystem.MainModule main = particles.main;
                // At zero strength particles still start at 45 percent of their base size.
                main.startSizeMultiplier = fire.BaseSize[i] * Mathf.Lerp(0.45f, 1f, s);

                // Systems are restarted above 0.01 but never stopped here; at zero they keep
                // playing with a zero rate.
                if (s > 0.01f && !particles.isPlaying) particles.Play();
            }

            if (fire.Flicker != null) fire.Flicker.Strength = s;

            CampfireHazard hazard = fire.Root.GetComponent<CampfireHazard>();
            // The hazard is live only while the fire is lit and above 0.15, so embers are
            // harmless.
            if (hazard != null) hazard.SetLit(fire.Lit && s > 0.15f);

            if (fire.Loop != null) fire.Loop.Gain = s;

            // The idle spot goes away as the fire does: embers do not draw campers.
            if (fire.Spot != null) fire.Spot.enabled = s > 0.15f;
        }

        private void Puff(Vector3 at, int count, float strength)
        {
            if (_smoke == null) return;

            for (int i = 0; i < count; i++)
            {
                // Puffs start within 0.18 m of the point and up to 0.15 m above it.
                Vector2 spread = Random.insideUnitCircle * 0.18f;
                _emit.position = at + new Vector3(spread.x, Random.Range(0f, 0.15f), spread.y);
                // The strength argument scales upward speed here and start size below: douse puffs
                // use 1, lingering smoke 0.6.
                _emit.velocity = new Vector3(Random.Range(-0.08f, 0.08f), Random.Range(0.35f, 0.7f) * strength, Random.Range(-0.08f, 0.08f));
                _emit.startLifetime = Random.Range(1.4f, 2.4f);
                _emit.startSize = Random.Range(0.18f, 0.32f) * strength;

                float grey = Random.Range(0.75f, 0.95f);
                _emit.startColor = new Color(grey, grey, grey, Random.Range(0.5f, 0.8f));
                _smoke.Emit(_emit, 1);
            }
        }
    }
}
