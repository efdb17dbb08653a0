using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Weather;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    ///     The composition root for rain. It reads the one authored sky, builds cover and effects
    ///     the first time the sky has weather, and quiets them when the weather goes away.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(DayNightCycle))]
    public sealed class RainController : MonoBehaviour
    {
        /// <summary>
        /// Shader vector: (rain, wetness, storm, clouds x exposure).
        /// </summary>
        private static readonly int RainId = Shader.PropertyToID("_BB_Rain");

        /// <summary>Seconds the exposure takes to follow the hero in or out of the open.</summary>
        private const float ExposureFade = 1.5f;

        private DayNightCycle _cycle;
        private RainCover _cover;
        private RainVisuals _visuals;
        private RainAudio _audio;
        private RainLightning _lightning;
        private RainFires _fires;
        private PuddleField _puddles;
        private Transform _hero;
        private bool _built;
        /// <summary>
        /// Below 0 means unset: the first frame takes the target at once instead of fading in.
        /// </summary>
        private float _exposure = -1f;

        public static RainController Current { get; private set; }

        public float Rain { get; private set; }

        /// <summary>How much of the rain the hero is under, 0..1.</summary>
        public float Exposure => Mathf.Max(0f, _exposure);

        public RainCover Cover => _cover;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs before scenes load, so a stale Current is not carried into play mode when the
            // domain is not reloaded.
            Current = null;
        }

        private void Awake()
        {
            _cycle = GetComponent<DayNightCycle>();
            // The first controller claims Current; later ones leave it alone.
            if (Current == null) Current = this;
        }

        private void OnDestroy()
        {
            if (Current == this) Current = null;
            Shader.SetGlobalVector(RainId, Vector4.zero);
            // No rain is heard once this object is gone.
            WorldWeather.HeardRain = 0f;
            _fires?.Restore();
            _cover?.Dispose();
            _visuals?.Dispose();
            // The cycle can outlive this object, so its weather goes back to contributing
            // nothing rather than keeping its last value.
            if (_cycle != null) _cycle.SetWeather(0f, 0f, 0f, 0f);
        }

        private void LateUpdate()
        {
            var world = WorldWeather.Current;
            if (world == null || !world.isActiveAndEnabled)
            {
                // Once built, this runs every frame the world is missing.
                if (Rain > 0f || _built) Quiet();
                return;
            }

            var dt = Time.deltaTime;
            // Exposure eases toward how much the hero stands in the open; nothing until the
            // area is known.
            var target = AreaKnown()
                ? (_cycle != null ? _cycle.Outdoors : 1f)
                : 0f;
            _exposure = _exposure < 0f
                ? target
                : Mathf.MoveTowards(_exposure, target, Time.unscaledDeltaTime / ExposureFade);
            var exposure = Exposure;
            // Rain, storm and wetness reach the hero only as far as the hero is in the open;
            // indoors they go to 0.
            var rain = world.Rain * exposure;
            var storm = world.Storm * exposure;
            var wetness = world.Wetness * exposure;
            Rain = rain;
            WorldWeather.HeardRain = rain;

            // Nothing is built until weather first appears; after that the built path always runs.
            if (world.Rain <= 0.001f && world.Clouds <= 0.001f && world.Rainbow <= 0.001f
                && wetness <= 0.01f && !_built)
            {
                // Nothing to show and nothing built yet: keep the sky clear.
                if (_cycle != null) _cycle.SetWeather(0f, 0f, 0f, 0f);
                Shader.SetGlobalVector(RainId, Vector4.zero);
                return;
            }
            if (!_built) Build();

            var camera = Camera.main;
            var focus = Focus(camera);
            var raining = rain > 0.001f;
            // Cover is still followed for an hour after rain while the ground is wetter than 0.05.
            var wetGround = raining || (world.HoursSinceRain < 1f && wetness > 0.05f);
            if (wetGround)
            {
                _cover.Follow(focus);
                _cover.Probe(128);
            }

            _lightning.Tick(storm, camera, dt);

            // The sky gets the world's values unscaled by exposure.
            if (_cycle != null) _cycle.SetWeather(world.Clouds, world.Rain, _lightning.Flash, world.Rainbow);
            Shader.SetGlobalVector(RainId, new Vector4(rain, wetness, storm, world.Clouds * exposure));

            // Wind is scaled from 1.5x when calm to 6.5x in a full storm.
            var wind = AmbientWind.At(focus) * (1.5f + 5f * storm);
            _visuals.Tick(camera, focus, rain, wind, wetGround ? _cover : null, dt);

            var inside = WorldAreaTracker.Current != null && WorldAreaTracker.Current.Interior;
            // Cover is only followed while the ground is wet, so shelter is false otherwise.
            var sheltered = wetGround && _cover.IsCovered(focus + Vector3.up * 0.5f, 1.2f);
            // Drips run for 0.6 h after rain and taper linearly, none while rain is above 0.05.
            // Wetness 0.5 at 0.3 h gives 0.75 x 0.5 = 0.375.
            var dripping = world.HoursSinceRain < 0.6f
                ? Mathf.Clamp01(wetness * 1.5f)
                  * (1f - world.HoursSinceRain / 0.6f)
                  * (rain > 0.05f ? 0f : 1f)
                : 0f;
            var listener = camera != null ? camera.transform.position : focus;
            _audio.Tick(rain, inside, sheltered, dripping, listener,
                wetGround ? _cover : null, dt);

            _fires.Tick(rain, world.HoursSinceRain, wetness, dt);

            // Exposure-scaled, so puddles dry out while the hero is indoors.
            if (_puddles != null) _puddles.Wetness = wetness;
        }

        /// <summary>
        ///     True once the hero's area is tracked, when the world has no areas at all, or
        ///     after a short grace at level start.
        /// </summary>
        private static bool AreaKnown()
        {
            return WorldAreaTracker.Current != null
                || WorldArea.All.Count == 0
                || Time.timeSinceLevelLoad > ExposureFade;
        }

        private Vector3 Focus(Camera camera)
        {
            if (_hero == null)
            {
                var player = GameObject.FindGameObjectWithTag("Player");
                if (player != null) _hero = player.transform;
            }
            // Focus falls back from the hero to the camera, then to this object.
            return _hero != null ? _hero.position : (camera != null ? camera.transform.position : transform.position);
        }

        private void Build()
        {
            // Set first, so Build runs once.
            _built = true;
            // Cover comes first; the puddle field is bound to it below.
            _cover = new RainCover();
            _visuals = new RainVisuals(transform);
            _audio = new RainAudio(transform);
            _lightning = new RainLightning(transform);
            _fires = new RainFires(transform);
            var puddles = new GameObject("Puddles");
            puddles.transform.SetParent(transform, false);
            _puddles = puddles.AddComponent<PuddleField>();
            _puddles.Bind(_cover);
        }

        private void Quiet()
        {
            Rain = 0f;
            WorldWeather.HeardRain = 0f;
            Shader.SetGlobalVector(RainId, Vector4.zero);
            if (_cycle != null) _cycle.SetWeather(0f, 0f, 0f, 0f);
            if (!_built) return;
            _lightning.Stop();
            // Silenced at once, not faded: nothing drives these voices any more.
            _audio.Silence();
            // One tick at zero rain with no cover brings the visuals down.
            _visuals.Tick(Camera.main, transform.position, 0f, Vector2.zero, null, Time.deltaTime);
            _fires.Restore();
            // Puddles dry at their own rate instead of vanishing.
            if (_puddles != null) _puddles.Wetness = 0f;
        }
    }
}
