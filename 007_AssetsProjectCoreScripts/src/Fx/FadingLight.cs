using UnityEngine;

namespace Assets.Project.Core.Scripts.Fx
{
    /// <summary>
    /// Uma luz curta de cena: sobe rápido do zero até o peak, cai numa cauda longa e se destrói
    /// sozinha ao fim de seconds.
    /// </summary>
    [RequireComponent(typeof(Light))]
    public sealed class FadingLight : MonoBehaviour
    {
        private Light _light;
        private float _peak;
        private float _seconds;
        private float _age;

        public void Begin(float peak, float seconds)
        {
            _light = GetComponent<Light>();
            _peak = peak;
            // The floor keeps Update's division finite for zero or negative durations.
            _seconds = Mathf.Max(0.05f, seconds);
            _age = 0f;
            _light.intensity = 0f;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = _age / _seconds;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            // The first 12% of the lifetime ramps linearly to peak, then the intensity curves
            // down, e.g. t = 0.56 gives 0.5^1.6 ≈ 0.33 × peak.
            if (_light != null)
                _light.intensity = _peak * (t < 0.12f ? t / 0.12f : Mathf.Pow(1f - (t - 0.12f) / 0.88f, 1.6f));
        }
    }
}
