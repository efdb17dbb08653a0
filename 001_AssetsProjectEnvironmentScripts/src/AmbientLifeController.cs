/*
 * Runs ambient particle emitters near the main camera. On each throttled check it reads the
 * clock's night factor and the heard rain. RefreshEffects then gives each emitter a squared
 * distance, or infinity when time of day, rain or range rules it out. Within each kind it ranks
 * emitters by that distance and plays the nearest ones up to that kind's budget. The others are
 * stopped, either by letting their live particles finish or by clearing them. Bird emitters also
 * have their renderer bounds fitted to the flock, and birds still in view are kept alive briefly.
 */
using System;
using Assets.Project.Core.Scripts.Weather;
using Assets.Project.Core.Scripts.WorldTime;
using UnityEngine;
namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Vida ambiente perto da câmera: vaga-lumes à noite, pássaros de dia, folhas
    /// com qualquer tempo. Só os emissores mais próximos de cada tipo tocam, dentro
    /// da distância de cada um; chuva cala vaga-lumes e pássaros.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AmbientLifeController : MonoBehaviour
    {
        /// <summary>
        /// Unity serializes enum fields by value, so these explicit numbers keep saved emitters
        /// mapped to the same kind.
        /// </summary>
        public enum EffectKind
        {
            Fireflies = 0,
            Leaves = 1,
            Birds = 2,
        }

        /// <summary>
        /// Marked serializable so the emitters array can be edited and stored by Unity; distance is
        /// a range in world units.
        /// </summary>
        [Serializable]
        public struct Emitter
        {
            public ParticleSystem particles;
            public EffectKind kind;
            public float distance;
        }

        [SerializeField] private Emitter[] emitters = Array.Empty<Emitter>();
        /// <summary>
        /// The number of seconds between refreshes. The minimum of 0.1 stops the check from running
        /// almost every frame.
        /// </summary>
        [SerializeField, Min(0.1f)] private float checkInterval = 0.4f;
        /// <summary>
        /// A reusable buffer for reading bird particles. KeepBirdsInView grows it to maxParticles.
        /// </summary>
        private ParticleSystem.Particle[] _birds = new ParticleSystem.Particle[32];
        private Camera _camera;
        /// <summary>
        /// The Time.time at which the next refresh runs. When it is 0, the next unpaused Update
        /// refreshes at once.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Holds one squared distance per emitter, in the same order as emitters. Infinity marks an
        /// emitter that may not play.
        /// </summary>
        private float[] _distances;

        public Emitter[] Emitters => emitters;
        public int ActiveEmitterCount { get; private set; }
        public int LiveParticleCount
        {
            get
            {
                int total = 0;
                foreach (var emitter in emitters)
                    if (emitter.particles != null) total += emitter.particles.particleCount;
                return total;
            }
        }

        /// <summary>Quantos emissores de um tipo podem tocar ao mesmo tempo.</summary>
        public static int Budget(EffectKind kind) => kind == EffectKind.Birds ? 1 : 3;

        public static bool AllowedAtNightFactor(EffectKind kind, float night)
        {
            // The threshold is 0.45. For example, at night 0.5 fireflies are allowed and birds are
            // not, and leaves are allowed at any value.
            if (kind == EffectKind.Fireflies) return night >= 0.45f;
            return kind != EffectKind.Birds || night < 0.45f;
        }

        /// <summary>
        /// Leaves ignore rain. The other kinds need rain below 0.25, so at 0.3 only leaves can stay
        /// on.
        /// </summary>
        public static bool AllowedInRain(EffectKind kind, float rain) => kind == EffectKind.Leaves || rain < 0.25f;

        public void Configure(Emitter[] entries)
        {
            // Old emitters are stopped first so that entries dropped from the new array do not
            // keep playing.
            StopAll();
            emitters = entries ?? Array.Empty<Emitter>();
            _distances = new float[emitters.Length];
            _nextCheck = 0f;
        }

        private void Awake()
        {
            _distances = new float[emitters.Length];
            foreach (var emitter in emitters)
            {
                // Os pássaros voam longe do emissor: caixa larga para não sumirem da tela.
                if (emitter.particles != null && emitter.kind == EffectKind.Birds)
                    emitter.particles.GetComponent<ParticleSystemRenderer>().localBounds =
                        new Bounds(Vector3.forward * 77f, new Vector3(12f, 14f, 160f));
            }
            // Starts with everything silent until the first refresh decides what plays.
            StopAll();
        }

        private void OnDisable()
        {
            StopAll();
        }

        private void Update()
        {
            // While time is paused, no refresh happens and emitters keep whatever state they had.
            if (Time.timeScale <= 0f || Time.time < _nextCheck) return;
            _nextCheck = Time.time + checkInterval;
            // Looks up Camera.main again when the cached camera is gone or disabled.
            if (_camera == null || !_camera.isActiveAndEnabled) _camera = Camera.main;
            if (_camera == null)
            {
                StopAll();
                return;
            }
            // Without a world clock the night factor is 0, which is treated as full day.
            float night = WorldClock.Current != null ? WorldClock.Current.NightFactor : 0f;
            RefreshEffects(_camera.transform.position, night, WorldWeather.HeardRain);
        }

        public void RefreshEffects(Vector3 observer, float night, float rain = 0f)
        {
            // Rebuilds the buffer if its length no longer matches the emitters array.
            if (_distances == null || _distances.Length != emitters.Length)
                _distances = new float[emitters.Length];

            for (int i = 0; i < emitters.Length; i++)
            {
                var emitter = emitters[i];
                // Squared distance avoids a square root and is compared against distance squared.
                _distances[i] = emitter.particles == null
                    ? float.PositiveInfinity
                    : (emitter.particles.transform.position - observer).sqrMagnitude;
                // For example, with distance 20 the limit is 400. An emitter 15 units away (225)
                // stays eligible, and one 25 units away (625) becomes infinity.
                if (!AllowedAtNightFactor(emitter.kind, night) || !AllowedInRain(emitter.kind, rain)
                    || _distances[i] > emitter.distance * emitter.distance)
                    _distances[i] = float.PositiveInfinity;
            }

            ActiveEmitterCount = 0;
            for (int i = 0; i < emitters.Length; i++)
            {
                var emitter = emitters[i];
                if (emitter.particles == null) continue;
                // Bird bounds and lifetimes are updated on every check, whether or not this
                // emitter is chosen to play.
                if (emitter.kind == EffectKind.Birds) KeepBirdsInView(emitter.particles);

                // Counts same-kind emitters ranked ahead of this one. Equal distances are broken
                // by lower index, so every emitter gets a distinct rank.
                int closer = 0;
                for (int other = 0; other < emitters.Length; other++)
                {
                    if (emitters[other].kind != emitter.kind) continue;
                    if (_distances[other] < _distances[i] || (_distances[other] == _distances[i] && other < i))
                        closer++;
                }

                var particles = emitter.particles;
                // For example, firefly emitters at squared distances 4, 9, 9 and 16 get ranks 0,
                // 1, 2 and 3. With a budget of 3, the fourth stops. Birds play only the nearest
                // one.
                if (!float.IsPositiveInfinity(_distances[i]) && closer < Budget(emitter.kind))
                {
                    ActiveEmitterCount++;
                    if (!particles.isPlaying) particles.Play(false);
                }
                else if (!AllowedInRain(emitter.kind, rain) && AllowedAtNightFactor(emitter.kind, night))
                {
                    // A chuva chegou: deixa as partículas vivas terminarem.
                    if (particles.isEmitting) particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
                else if (emitter.kind == EffectKind.Birds)
                {
                    // Bird emission stops, but birds already flying finish their path.
                    if (particles.isEmitting) particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
                else if (!particles.isStopped || particles.particleCount > 0)
                {
                    // Other kinds are cleared at once. The condition skips the call when the
                    // system is already stopped and empty.
                    particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
        }

        /// <summary>Ajusta a caixa do bando ao voo e segura um pouco mais os pássaros
        /// que estão à vista quando iam sumir.</summary>
        private void KeepBirdsInView(ParticleSystem particles)
        {
            var main = particles.main;
            // The buffer is grown so that GetParticles can return every live bird.
            if (_birds.Length < main.maxParticles) Array.Resize(ref _birds, main.maxParticles);
            int count = particles.GetParticles(_birds);
            bool kept = false;
            // Starting from a 4-unit cube keeps the bounds from collapsing when there are few or
            // no birds.
            var bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
            for (int i = 0; i < count; i++)
            {
                // Positions are already in world space in World simulation. Otherwise they are
                // converted from the emitter's local space.
                Vector3 world = main.simulationSpace == ParticleSystemSimulationSpace.World
                    ? _birds[i].position
                    : particles.transform.TransformPoint(_birds[i].position);
                // The point is encapsulated in local space because renderer localBounds is local.
                bounds.Encapsulate(particles.transform.InverseTransformPoint(world));
                // A bird with under 2 seconds left, for which ForestPerches.InView returns true,
                // is given 3 seconds more.
                if (_birds[i].remainingLifetime < 2f
                    && ForestPerches.InView(_camera != null ? _camera : Camera.main, world))
                {
                    _birds[i].remainingLifetime = 3f;
                    kept = true;
                }
            }
            // Pads the fitted box by 2 units of total size on each axis.
            bounds.Expand(2f);
            particles.GetComponent<ParticleSystemRenderer>().localBounds = bounds;
            // Particles are written back only when a lifetime was actually changed.
            if (kept) particles.SetParticles(_birds, count);
        }

        private void StopAll()
        {
            // The count is reset because no emitter remains playing.
            ActiveEmitterCount = 0;
            foreach (var emitter in emitters)
                if (emitter.particles != null)
                    emitter.particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }
}
