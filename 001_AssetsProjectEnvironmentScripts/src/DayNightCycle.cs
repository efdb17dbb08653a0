using Assets.Project.Core.Scripts.WorldTime;
using UnityEngine;
using UnityEngine.Rendering;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Applies the day/night curves by driving a <see cref="Light"/>, ambient light,
    /// fog and a controller-owned global sky shader. It does not mutate authored skybox
    /// materials, so every look‑dev change is visible while authoring.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public class DayNightCycle : MonoBehaviour
    {
        [Header("Arco do sol")]
        [Tooltip("Direção do nascente, em graus em volta do eixo Y (0 = leste em +X).")]
        [SerializeField] private float sunAzimuth = -25f;
        [Tooltip("Inclinação do arco: 0 passa a pino ao meio-dia; mais alto = sol mais baixo e sombras mais longas.")]
        [SerializeField, Range(0f, 70f)] private float arcTilt = 38f;

        [SerializeField] private DayNightPreset preset;
        [Tooltip("Luz direcional que faz o papel de sol e de lua.")]
        [SerializeField] private Light sun;

        [Tooltip("Volume com o visual da noite. O peso dele acompanha a escuridão.")]
        [SerializeField] private Volume nightVolume;

        [Header("Editor")]
        [Tooltip("Hora mostrada fora do Play Mode (e em jogo, se a cena não tiver WorldClock).")]
        [SerializeField, Range(0f, 24f)] private float previewHour = 10f;

        /// <summary>
        /// -1 marks "nothing applied yet", so the next hour check always fails and Apply runs.
        /// </summary>
        private float _lastHour = -1f;
        private AreaMood _mood = AreaMood.Neutral;
        private AreaMood _moodFrom = AreaMood.Neutral;
        private AreaMood _moodTo = AreaMood.Neutral;
        private float _moodDuration;
        /// <summary>
        /// A value of 1 means no mood blend is running.
        /// </summary>
        private float _moodBlend = 1f;
        private float _clouds;
        private float _rain;
        private float _flash;
        private float _rainbow;
        private bool _weatherDirty;

        private static readonly int SkyTopId = Shader.PropertyToID("_BB_SkyTop");
        private static readonly int SkyHorizonId = Shader.PropertyToID("_BB_SkyHorizon");
        private static readonly int SkyGroundId = Shader.PropertyToID("_BB_SkyGround");
        private static readonly int SunDirId = Shader.PropertyToID("_BB_SunDir");
        private static readonly int SunColorId = Shader.PropertyToID("_BB_SunColor");
        private static readonly int MoonDirId = Shader.PropertyToID("_BB_MoonDir");
        private static readonly int MoonColorId = Shader.PropertyToID("_BB_MoonColor");
        private static readonly int StarsId = Shader.PropertyToID("_BB_Stars");
        private static readonly int OvercastId = Shader.PropertyToID("_BB_Overcast");
        private static readonly int LightningId = Shader.PropertyToID("_BB_Lightning");
        private static readonly int RainbowId = Shader.PropertyToID("_BB_Rainbow");

        /// <summary>The hour currently displayed (0–24). Public so other scripts can react to time of day.</summary>
        public float CurrentHour
        {
            get
            {
                // Priority: the rest time-lapse hour, then WorldClock, then previewHour.
                // previewHour is also used in play when there is no clock.
                if (Application.isPlaying && RestTimeLapse.Current != null)
                    return RestTimeLapse.Current.VisualHour;
                var clock = WorldClock.Current;
                return Application.isPlaying && clock != null ? clock.Hour : previewHour;
            }
        }
        public DayNightPreset Preset => preset;
        public AreaMood Mood => _mood;
        /// <summary>How much open air should let the current weather show.</summary>
        public float Outdoors => 1f - Mathf.Clamp01(_mood.ignoreClock);

        private void OnEnable()
        {
            _lastHour = -1f;
            Apply(CurrentHour);
            // The rain controller is only added in play, and only if the object
            // doesn't carry one already.
            if (Application.isPlaying && GetComponent<RainController>() == null)
                gameObject.AddComponent<RainController>();
        }

        private void OnDisable()
        {
            // Don't leave the shader property set in edit mode once we're gone.
            Shader.SetGlobalVector("_BB_Mist", Vector4.zero);
            // Reset these globals so a disabled controller doesn't leave overcast, lightning or a
            // rainbow in other views.
            Shader.SetGlobalFloat(OvercastId, 0f);
            Shader.SetGlobalFloat(LightningId, 0f);
            Shader.SetGlobalFloat(RainbowId, 0f);
        }

        private void OnValidate()
        {
            // Changing hour → force a refresh on the next LateUpdate (covers the
            // edit mode, where LateUpdate runs under ExecuteAlways).
            _lastHour = -1f;
        }

        private void LateUpdate()
        {
            float hour = CurrentHour;
            if (_moodBlend < 1f)
            {
                // A duration of 0 ends the blend at once. Example: with 2 s at 60 fps, each frame
                // adds about 0.0083.
                _moodBlend = _moodDuration > 0f
                    ? Mathf.Min(1f, _moodBlend + Time.deltaTime / _moodDuration)
                    : 1f;
                _mood = AreaMood.Lerp(_moodFrom, _moodTo,
                    Mathf.SmoothStep(0f, 1f, _moodBlend));
                // During a blend Apply runs every frame and the return skips the hour-change test.
                Apply(hour);
                return;
            }

            // 0.0005 h is about 1.8 s of game time; smaller clock steps are not redrawn unless the
            // weather changed.
            if (!_weatherDirty && Mathf.Abs(hour - _lastHour) < 0.0005f) return; // no change
            Apply(hour);
        }

        /// <summary>
        /// Change the open-air sky without rewriting authored materials. Clouds and rain
        /// are continuous; flash is the separate lightning pulse; the rainbow only shows
        /// with a visible sun.
        /// </summary>
        public void SetWeather(float clouds, float rain, float flash, float rainbow)
        {
            clouds = Mathf.Clamp01(clouds);
            rain = Mathf.Clamp01(rain);
            flash = Mathf.Clamp01(flash);
            rainbow = Mathf.Clamp01(rainbow);
            // Tiny changes are ignored, and the flash has the tighter threshold. Only a real
            // change marks the weather dirty.
            if (Mathf.Abs(clouds - _clouds) < .002f && Mathf.Abs(rain - _rain) < .002f
                && Mathf.Abs(rainbow - _rainbow) < .002f && Mathf.Abs(flash - _flash) < .001f) return;
            _clouds = clouds; _rain = rain; _flash = flash; _rainbow = rainbow; _weatherDirty = true;
        }

        /// <summary>
        /// Blends a colour toward its own luminance with a slight cool cast, by
        /// <paramref name="amount"/>; the grey target is scaled by
        /// <paramref name="brightness"/>.
        /// </summary>
        internal static Color Overcast(Color color, float amount, float brightness = 1f)
        {
            if (amount <= 0f) return color;
            // Luma weights .299/.587/.114. Example: white at amount 1 becomes (0.94, 0.97, 1.04)
            // times brightness.
            float luminance = color.r * .299f + color.g * .587f + color.b * .114f;
            Color sky = new Color(luminance * .94f, luminance * .97f, luminance * 1.04f,
                color.a) * brightness;
            return Color.Lerp(color, sky, Mathf.Clamp01(amount));
        }

        /// <summary>Faz o ambiente convergir para outro perfil em vez de trocar o tudo de uma vez.</summary>
        public void SetAreaMood(AreaMood mood, float blendSeconds)
        {
            // The blend starts from the current, possibly half-blended, mood, so interrupting a
            // blend doesn't jump.
            _moodFrom = _mood;
            _moodTo = mood;
            _moodDuration = Mathf.Max(0f, blendSeconds);
            _moodBlend = 0f;
            // Zero or negative seconds snap to the new mood and apply at once.
            if (_moodDuration <= 0f)
            {
                _moodBlend = 1f;
                _mood = mood;
                Apply(CurrentHour);
            }
        }

        public void Configure(DayNightPreset newPreset, Light newSun,
                              Volume newNightVolume, float newPreviewHour)
        {
            preset = newPreset;
            sun = newSun;
            nightVolume = newNightVolume;
            previewHour = newPreviewHour;
            _lastHour = -1f;
        }

        // Mistura a curva do horário com a cor do meio-dia, na medida em que o
        // ambiente ignora o relógio.
        private Color AreaGradient(Gradient gradient, float t)
        {
            // An ignoreClock of 1 pins the colour to noon (0.5), whatever the hour.
            return Color.Lerp(gradient.Evaluate(t), gradient.Evaluate(.5f),
                _mood.ignoreClock);
        }

        /// <summary>Applies the day for an arbitrary hour 0–24 — usable in Edit Mode.</summary>
        public void Apply(float hour)
        {
            // These are recorded before the preset check, so a missing preset doesn't cause a
            // retry every frame.
            _lastHour = hour;
            _weatherDirty = false;
            if (preset == null) return;

            // Indoors (ignoreClock 1) clouds, rain and flash all drop to 0.
            float openAir = 1f - Mathf.Clamp01(_mood.ignoreClock);
            float clouds = _clouds * openAir;
            float rain = _rain * openAir;
            float flash = _flash * openAir;
            Color lightning = new Color(.75f, .8f, 1f) * flash;

            // Strip to 0‑24 so the Inspector hour fields can exceed it; the graph and
            // the sun/moon arcs still see the canonical time of day.
            hour = DayCycle.Wrap(hour);
            float f = hour / 24f;                 // 0 = 00:00, 0.5 = 12:00, 1 = 24:00
            float night = DayCycle.NightFactor(hour);

            // Two independent celestial arcs; the moon's is tilted 12° further
            // than the sun's.
            Vector3 sunDir = ArcDirection(DayCycle.SunProgress(hour), arcTilt);
            Vector3 moonDir = ArcDirection(DayCycle.MoonProgress(hour), arcTilt + 12f);
            // Cada astro ganha presença parcial perto do próprio horizonte.
            float sunVisible = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-.04f, .16f, sunDir.y));
            // Each body's visibility is 0 at y ≤ -0.04, 1 at y ≥ 0.16, and 0.5 at y = 0.06.
            float moonVisible = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-.04f, .16f, moonDir.y));

            // ── Main light: sun by day, moon by night ──
            Color sunCol = preset.sunColor.Evaluate(f);
            if (sun != null)
            {
                // The higher body drives the one light; the other shows only through the shader
                // globals.
                bool day = sunDir.y >= moonDir.y;   // a luz principal é a do sol
                Vector3 lightDir = day ? sunDir : moonDir;
                // In a directional light, local +Z points from the source to the
                // subject. Below the horizon the visibility fade takes the light out.
                sun.transform.rotation = Quaternion.LookRotation(-lightDir, Vector3.up);
                sun.color = Overcast(day ? sunCol : preset.moonColor, clouds * .5f, 1f);
                // At full cloud the intensity falls to 30% and the shadow strength to 35%.
                sun.intensity = (day ? preset.sunIntensity * sunVisible
                    : preset.moonIntensity * moonVisible)
                    * _mood.sun * Mathf.Lerp(1f, .3f, clouds);
                // A cloud mass softens the shadow instead of hiding the sun whole.
                sun.shadowStrength = preset.shadowStrength * (day ? sunVisible :
                    moonVisible) * Mathf.Lerp(1f, .35f, clouds);
                // The light turns off once intensity is at most 0.001, such as when both bodies
                // are below the horizon.
                sun.enabled = sun.intensity > 0.001f;
            }

            // Ambient comes from the area-adjusted gradients, greyed by cloud,
            // brightened by lightning and lifted by the night fill.
            Color tint = _mood.ambientTint * _mood.ambient;
            // By day, cloud lifts the grey target up to ×1.12. At full night there is no lift.
            float cloudDepth = Mathf.Lerp(1f, 1.12f, clouds * (1f - night));
            Color fill = preset.nightFillColor
                * (preset.nightFillIntensity * night * openAir * _mood.ambient);
            // Trilight is forced on each Apply so the three colours below are the ones used.
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Overcast(AreaGradient(preset.ambientSky, f)
                * tint, clouds * .6f, cloudDepth) + lightning * 1.2f + fill * .65f;
            RenderSettings.ambientEquatorColor = Overcast(AreaGradient(preset.ambientEquator, f)
                * tint, clouds * .6f, cloudDepth) + lightning * .8f + fill;
            RenderSettings.ambientGroundColor = Overcast(AreaGradient(preset.ambientGround, f)
                * tint, clouds * .5f, cloudDepth) + lightning * .4f + fill * .55f;

            // ── Fog (in and around the Unity scene) ──
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            Color fc = AreaGradient(preset.fogColor, f);
            // An area mood may tint the fog, but keeps the fog's own brightness.
            float fogLuma = Mathf.Max(fc.r, Mathf.Max(fc.g, fc.b));
            RenderSettings.fogColor = Overcast(Color.Lerp(fc, _mood.fogTint * fogLuma,
                _mood.fogTintAmount), clouds * .75f, 1f)
                + lightning * .5f;

            // Example: full night outdoors, nightFogScale 0.8, fogDistance 1 and rain 1 give 0.56,
            // so fog runs from about 10.1 to 42.
            float distanceScale = Mathf.Lerp(1f, preset.nightFogScale, night
                * (1f - _mood.ignoreClock)) * _mood.fogDistance
                * Mathf.Lerp(1f, .7f, rain);
            RenderSettings.fogStartDistance = preset.fogStart * distanceScale;
            RenderSettings.fogEndDistance = preset.fogEnd * distanceScale;
            // Rain thickens the open-air volumetric mist a little.
            float mist = preset.mistDensity * openAir * (1f + .35f * rain);

            // ── Shared globals read by the Bread And Blades sky shaders ──
            Shader.SetGlobalVector("_BB_Mist",
                new Vector4(mist, preset.mistHeight, preset.mistHeightFalloff,
                            Mathf.Lerp(1f, 0.3f, night)));
            // RenderSettings.sun keeps its previous light when no sun is assigned.
            if (sun != null) RenderSettings.sun = sun; // the shader reads "this directional light"

            Shader.SetGlobalColor(SkyTopId,
                Overcast(preset.skyTop.Evaluate(f), clouds * .85f, .92f) + lightning * .6f);
            Shader.SetGlobalColor(SkyHorizonId,
                Overcast(preset.skyHorizon.Evaluate(f), clouds * .8f, 1.02f) + lightning * .8f);
            Shader.SetGlobalColor(SkyGroundId,
                Overcast(preset.skyGround.Evaluate(f), clouds * .7f));
            Shader.SetGlobalVector(SunDirId,
                new Vector4(sunDir.x, sunDir.y, sunDir.z, sunVisible));
            Shader.SetGlobalColor(SunColorId, sunCol);
            Shader.SetGlobalVector(MoonDirId,
                new Vector4(moonDir.x, moonDir.y, moonDir.z, moonVisible));
            Shader.SetGlobalColor(MoonColorId, preset.moonColor);
            // Stars need both night and a clear sky; full cloud hides them.
            Shader.SetGlobalFloat(StarsId, preset.starsIntensity * night * (1f - clouds));
            Shader.SetGlobalFloat(OvercastId, clouds);
            Shader.SetGlobalFloat(LightningId, flash);
            // The rainbow needs a visible sun and fades under cloud.
            Shader.SetGlobalFloat(RainbowId, _rainbow * openAir * sunVisible * (1f - .8f * clouds));

            // ── Night Volumes (post‑processing): one weight, computed here ──
            if (nightVolume != null) nightVolume.weight = night * (1f - _mood.ignoreClock);
        }

        /// <summary>
        /// Unit vector of an arc by `progress` (0 at dawn, 0.5 at the noon zenith,
        /// 1 at dusk): swung by `tilt` out of the world plane and rotated around Y.
        /// At `tilt` 0 it always crosses straight overhead.
        /// </summary>
        private Vector3 ArcDirection(float progress, float tilt)
        {
            float a = progress * Mathf.PI;
            float b = tilt * Mathf.Deg2Rad;
            // Progress 0 gives (1,0,0) and 0.5 gives (0, cos b, sin b) before the azimuth turn. At
            // tilt 38 the noon height is about 0.79.
            Vector3 arc = new Vector3(Mathf.Cos(a), Mathf.Sin(a) * Mathf.Cos(b),
                                      Mathf.Sin(a) * Mathf.Sin(b));
            return Quaternion.Euler(0f, sunAzimuth, 0f) * arc.normalized;
        }
    }
}
