/*
 * Plays a timed rune-disc effect. Begin activates the object, records the start time and restarts
 * the particles. After that, Update passes the elapsed time to Sample each frame, which sets the
 * disc's scale, spin, alpha and light intensity. Emission stops shortly before the end, and the
 * object deactivates once the fade has had time to finish. Stop ends the effect early by sampling
 * the final moment.
 */
using System;
using UnityEngine;
namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Efeito do ritual arcano: o disco de runas cresce, gira e pulsa com partículas e luz, e apaga ao fim.
    /// </summary>
    public sealed class ArcaneRitualFx : MonoBehaviour
    {
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        [SerializeField] private Transform runes;
        [SerializeField] private Renderer runeRenderer;
        [SerializeField] private ParticleSystem[] particles = Array.Empty<ParticleSystem>();
        [SerializeField] private Light glow;
        [SerializeField] private float glowIntensity = 2.2f;
        [SerializeField] private float length = 6f;
        /// <summary>
        /// Created on first use and then reused, so sampling does not allocate each frame.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// A value of -1 means idle. Otherwise it holds the Time.time at which Begin ran.
        /// </summary>
        private float started = -1f;
        public float Length => length;
        public bool Playing => started >= 0f;

        public void Configure(Transform disc, Renderer discRenderer, ParticleSystem[] systems,
            Light light, float seconds, float intensity)
        {
            runes = disc;
            runeRenderer = discRenderer;
            particles = systems;
            glow = light;
            length = seconds;
            glowIntensity = intensity;
        }

        public void Begin(float seconds = 0f)
        {
            // Zero or a negative value keeps the configured length.
            if (seconds > 0f) length = seconds;
            gameObject.SetActive(true);
            started = Time.time;
            foreach (var p in particles)
                if (p != null) { p.Clear(true); p.Play(true); }
        }

        public void Stop()
        {
            // Sampling at length gives power 0, so rune alpha and glow drop to zero while the
            // object stays active.
            started = -1f;
            foreach (var p in particles)
                if (p != null) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Sample(length);
        }

        /// <summary>
        /// Prevents a re-enabled object from resuming a run that was cut off.
        /// </summary>
        private void OnDisable() { started = -1f; }

        private void Update()
        {
            if (started < 0f) return;
            float seconds = Time.time - started;
            Sample(seconds);
            // Emission stops 0.9 seconds before the end so the remaining particles die during the
            // fade.
            if (seconds >= length - 0.9f)
                foreach (var p in particles)
                    if (p != null && p.isEmitting) p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // For example, with length 6, emission stops at 5.1 s, the fade runs from 5 to 6 s and
            // the object deactivates at 7.2 s.
            if (seconds >= length + 1.2f) { started = -1f; gameObject.SetActive(false); }
        }

        public void Sample(float seconds)
        {
            // Rise goes from 0 to 1 over the first 0.6 s. For example, at 0.3 s rise is 0.5, fall
            // is 1 with length 6, and power is 0.5.
            float rise = Mathf.SmoothStep(0f, 1f, seconds / 0.6f);
            float fall = 1f - Mathf.SmoothStep(0f, 1f, (seconds - (length - 1f)) / 1f);
            float power = Mathf.Clamp01(Mathf.Min(rise, fall));
            // The pulse varies between 0.7 and 1.0.
            float heartbeat = 0.85f + 0.15f * Mathf.Sin(seconds * 5.2f); // pulso perceptível no disco
            if (runes != null)
            {
                runes.localScale = Vector3.one * Mathf.Lerp(0.7f, 1f, rise);
                runes.localRotation = Quaternion.Euler(90f, 0f, seconds * 18f);
            }
            if (runeRenderer != null)
            {
                if (block == null) block = new MaterialPropertyBlock();
                runeRenderer.GetPropertyBlock(block);
                // The base colour comes from the shared material each time, so alpha scaling never
                // compounds. The property block changes only this renderer.
                var c = runeRenderer.sharedMaterial != null && runeRenderer.sharedMaterial.HasProperty(BaseColor)
                    ? runeRenderer.sharedMaterial.GetColor(BaseColor)
                    : Color.white;
                c.a *= power * heartbeat;
                block.SetColor(BaseColor, c);
                runeRenderer.SetPropertyBlock(block);
            }
            if (glow != null) glow.intensity = glowIntensity * power * heartbeat;
        }
    }
}
