using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A guttering campfire: intensity rolls on layered Perlin noise and the light
    /// drifts a hair around its base.
    /// </summary>
    [RequireComponent(typeof(Light))]
    public class CampfireFlicker : MonoBehaviour
    {
        private Light _light;
        private Vector3 _basePosition;
        private float _seed;

        /// <summary>Sets the base intensity and the flicker amplitude.</summary>
        public void Configure(float intensity, float variation)
        {
            baseIntensity = intensity;
            flicker = variation;
        }

        [SerializeField] private float baseIntensity = 2.2f;
        [SerializeField] private float flicker = 0.7f;
        [SerializeField] private float speed = 7f;
        /// <summary>0 = dying embers, 1 = a proper blaze.</summary>
        public float Strength { get; set; } = 1f;

        private void Awake()
        {
            _light = GetComponent<Light>();
            _basePosition = transform.localPosition;
            // This random time offset keeps several fires from flickering in unison.
            _seed = Random.value * 100f;
        }

        private void Update()
        {
            var t = Time.time * speed + _seed;
            // The 0.7 and 0.3 weights keep n near 0..1, centred around 0.5.
            float n = Mathf.PerlinNoise(t, 0.37f) * 0.7f + Mathf.PerlinNoise(t * 2.3f, 1.7f) * 0.3f;
            // Strength scales the glow linearly but the swing only by its square root,
            // so a dim fire keeps more flicker relative to its base.
            var s = Mathf.Clamp01(Strength);
            // For example, base 2.2, flicker 0.7 and strength 0.25 give a glow of 0.55 and a swing
            // of ±0.35. The result is clamped at 0 so intensity is never negative.
            _light.intensity = Mathf.Max(0f, baseIntensity * s + (n - 0.5f) * 2f * flicker * Mathf.Sqrt(s));
            // The light drifts at most ±0.03 sideways and ±0.02 vertically around its starting
            // local position.
            transform.localPosition = _basePosition + new Vector3(
                (Mathf.PerlinNoise(t * 0.5f, 3.1f) - 0.5f) * 0.06f,
                (Mathf.PerlinNoise(5.2f, t * 0.5f) - 0.5f) * 0.04f, 0f);
        }
    }
}
