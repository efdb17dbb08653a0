using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A forest light shaft: its planes fade with the sun's intensity and take a
    /// moonlight tint when the sun light reads blue; its dust motes thin out as
    /// the light fades.
    /// </summary>
    public sealed class CanopyShaft : MonoBehaviour
    {
        private Renderer[] planes;
        private Color[] baseColors;
        private ParticleSystem dust;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Starting at -1 guarantees that the first Update applies colours.
        /// </summary>
        private float shown = -1f;
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color Moon = new Color(0.55f, 0.7f, 1f);

        private void Start()
        {
            // Inactive children are included, so planes that are enabled later still fade.
            planes = GetComponentsInChildren<MeshRenderer>(true);
            baseColors = new Color[planes.Length];
            for (int i = 0; i < planes.Length; i++)
                baseColors[i] = planes[i].sharedMaterial != null && planes[i].sharedMaterial.HasProperty(BaseColor)
                    ? planes[i].sharedMaterial.GetColor(BaseColor) : Color.white;
            dust = GetComponentInChildren<ParticleSystem>(true);
            block = new MaterialPropertyBlock();
        }

        private void Update()
        {
            var sun = RenderSettings.sun;
            // The shaft is at full day at a sun intensity of 1.1 or above. With no active sun it
            // counts as night (0).
            var day = sun != null && sun.isActiveAndEnabled ? Mathf.Clamp01(sun.intensity / 1.1f) : 0f;
            if (Mathf.Abs(day - shown) < 0.01f) return; // dusk wash is slow: refresh at that cadence, not per frame
            shown = day;
            bool moonlight = sun != null && sun.color.b > sun.color.r; // the cel sun's sky light is the moon
            for (int i = 0; i < planes.Length; i++)
            {
                var c = baseColors[i];
                var read = moonlight ? Color.Lerp(c, Moon, 0.7f) : c; // moonlight tints the shaft blue
                // At night the alpha falls to 12% of its base. For example, a base alpha of 0.5
                // becomes 0.06.
                read.a = c.a * Mathf.Lerp(0.12f, 1f, day);
                // The block is read first so other per-renderer values survive. The property block
                // leaves the shared material untouched.
                planes[i].GetPropertyBlock(block);
                block.SetColor(BaseColor, read);
                planes[i].SetPropertyBlock(block);
            }
            if (dust != null)
            {
                var emission = dust.emission;
                // Dust emission scales from 0.5 at night to 3 in full day.
                emission.rateOverTimeMultiplier = Mathf.Lerp(0.5f, 3f, day);
            }
        }
    }
}
