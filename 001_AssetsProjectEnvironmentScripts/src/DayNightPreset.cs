using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// The whole day, gathered in one place: the colors of the Bread And Blades sky
    /// package (each gradient goes from midnight, <c>00:00</c>, to midnight, <c>24:00</c>, passing through
    /// dawn at <c>~05:00</c> → midday sun at <c>12:00</c> → starry night after <c>19:00</c>),
    /// the
    /// shared scene lighting (directional sun/moon, trilight ambient, linear fog) and
    /// the post‑processing. One <see cref="DayNightCycle"/> drives the colors by time.
    ///
    /// Create instances via Create → Bread And Blades → Preset de dia e noite.
    /// </summary>
    [CreateAssetMenu(fileName = "DayNight_New", menuName = "Bread And Blades/Preset de dia e noite")]
    public class DayNightPreset : ScriptableObject
    {
        /// <summary>
        /// Unity calls Reset when the asset is created or reset from the Inspector, so new presets
        /// start with the default sky.
        /// </summary>
        private void Reset()
        {
            ApplyDefaults();
        }

        /// <summary>
        /// Preenche os gradientes e valores com o céu padrão do jogo: noite
        /// completa das 00:00 às 05:00, amanhecer esfriando, meio-dia aberto,
        /// poente quente, céu estrelado de noite. Chamado também pelo Reset.
        /// </summary>
        public void ApplyDefaults()
        {
            // Noite começa cedo e permanece fechada até a aurora.
            skyTop = Keys(C(0.035f, 0.05f, 0.13f), C(0.07f, 0.09f, 0.21f),
                C(0.33f, 0.42f, 0.68f), C(0.30f, 0.56f, 0.90f), C(0.33f, 0.53f, 0.86f),
                C(0.33f, 0.30f, 0.56f), C(0.08f, 0.09f, 0.22f));
            skyHorizon = Keys(C(0.07f, 0.10f, 0.22f), C(0.22f, 0.18f, 0.32f),
                C(0.99f, 0.64f, 0.44f), C(0.74f, 0.87f, 0.96f), C(0.88f, 0.83f, 0.76f),
                C(1.00f, 0.54f, 0.34f), C(0.22f, 0.16f, 0.31f));
            skyGround = Keys(C(0.03f, 0.04f, 0.08f), C(0.10f, 0.09f, 0.14f),
                C(0.42f, 0.32f, 0.30f), C(0.44f, 0.50f, 0.48f), C(0.46f, 0.44f, 0.40f),
                C(0.40f, 0.24f, 0.22f), C(0.08f, 0.07f, 0.12f));
            sunColor = Keys(C(1.00f, 0.48f, 0.28f), C(1.00f, 0.50f, 0.30f),
                C(1.00f, 0.60f, 0.36f), C(1.00f, 0.90f, 0.76f), C(1.00f, 0.86f, 0.68f),
                C(1.00f, 0.52f, 0.30f), C(1.00f, 0.45f, 0.26f));
            ambientSky = Keys(C(0.11f, 0.14f, 0.27f), C(0.16f, 0.17f, 0.30f),
                C(0.50f, 0.46f, 0.54f), C(0.58f, 0.66f, 0.78f), C(0.58f, 0.62f, 0.72f),
                C(0.52f, 0.40f, 0.48f), C(0.14f, 0.15f, 0.29f));
            ambientEquator = Keys(C(0.08f, 0.10f, 0.18f), C(0.14f, 0.13f, 0.20f),
                C(0.62f, 0.46f, 0.40f), C(0.55f, 0.58f, 0.56f), C(0.58f, 0.56f, 0.50f),
                C(0.64f, 0.42f, 0.34f), C(0.11f, 0.11f, 0.20f));
            ambientGround = Keys(C(0.04f, 0.04f, 0.07f), C(0.06f, 0.06f, 0.08f),
                C(0.20f, 0.16f, 0.14f), C(0.30f, 0.28f, 0.23f), C(0.30f, 0.27f, 0.22f),
                C(0.22f, 0.15f, 0.14f), C(0.05f, 0.05f, 0.08f));
            fogColor = Keys(C(0.07f, 0.09f, 0.18f), C(0.18f, 0.17f, 0.28f),
                C(0.84f, 0.62f, 0.52f), C(0.66f, 0.78f, 0.88f), C(0.74f, 0.74f, 0.74f),
                C(0.86f, 0.54f, 0.42f), C(0.16f, 0.14f, 0.27f));

            // These values equal the field initialisers, so a reset asset and a fresh instance
            // agree.
            starsIntensity = 1.4f;
            sunIntensity = 1.6f;

            moonColor = new Color(0.58f, 0.68f, 1.00f);
            moonIntensity = 0.32f;
            shadowStrength = 0.85f;

            // Soft ambience: the readable moonlight. Not sky colour, not paintable fog.
            nightFillColor = new Color(0.48f, 0.42f, 0.78f);
            nightFillIntensity = 0.30f;

            // Both distances are multiplied by the same scale at runtime, so fogStart must stay
            // below fogEnd at every hour.
            fogStart = 18f;
            fogEnd = 75f;
            nightFogScale = 0.8f; // run the Unity‑side fog tighter at night

            // Baixa o suficiente para horizontes e silhuetas distantes ficarem
            // legíveis.
            mistDensity = 0.018f;
            mistHeight = 0.8f;
            mistHeightFalloff = 0.38f;
        }

        private static Color C(float r, float g, float b) => new Color(r, g, b, 1f);

        /// <summary>
        /// Midnight is used at both 0 and 1, so the colour wraps seamlessly from 24:00 to 00:00.
        /// </summary>
        private static Gradient Keys(Color midnight, Color dawn, Color sunrise, Color day,
            Color dusk, Color sunset, Color night)
        {
            // Key positions as fractions of the day: 05:00 dawn, 06:00 sunrise,
            // about 07:29 day, 18:00 dusk, 19:00 sunset, 20:00 night.
            var gradient = new Gradient { mode = GradientMode.Blend };
            // Unity gradients hold at most eight colour keys and this uses all eight, so adding a
            // key means dropping one. Example: 0.20833334 × 24 = 5 h.
            gradient.SetKeys(new[] {
                new GradientColorKey(midnight, 0f),
                new GradientColorKey(dawn, 0.20833334f),
                new GradientColorKey(sunrise, 0.25f),
                new GradientColorKey(day, 0.3116667f),
                new GradientColorKey(dusk, 0.75f),
                new GradientColorKey(sunset, 19f / 24f),
                new GradientColorKey(night, 0.8333334f),
                new GradientColorKey(midnight, 1f)
            }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return gradient;
        }

        [Header("Céu (shader Bread And Blades/Stylized Sky)")]
        public Gradient skyTop = new Gradient();
        public Gradient skyHorizon = new Gradient();
        public Gradient skyGround = new Gradient();
        [Tooltip("Brilho das estrelas na noite fechada.")]
        [Min(0f)] public float starsIntensity = 1.4f;

        [Header("Sol")]
        public Gradient sunColor = new Gradient();
        [Min(0f)] public float sunIntensity = 1.6f;

        [Header("Lua (a mesma luz direcional, à noite)")]
        public Color moonColor = new Color(0.58f, 0.68f, 1.00f);
        [Min(0f)] public float moonIntensity = 0.32f;
        [Range(0f, 1f)] public float shadowStrength = 0.85f;

        [Header("Luz ambiente (Trilight)")]
        public Gradient ambientSky = new Gradient();
        public Gradient ambientEquator = new Gradient();
        public Gradient ambientGround = new Gradient();

        [Header("Preenchimento da noite (difuso, sem sombras)")]
        [Tooltip("Azul-violeta discreto para ler personagens nas sombras, sem clarear céu ou neblina.")]
        public Color nightFillColor = new Color(0.48f, 0.42f, 0.78f);
        [Min(0f)] public float nightFillIntensity = 0.30f;

        [Header("Neblina (linear)")]
        public Gradient fogColor = new Gradient();
        [Min(0f)] public float fogStart = 18f;
        [Min(0f)] public float fogEnd = 75f;
        [Tooltip("Multiplica as distâncias da neblina à noite (menor = mais fechada).")]
        [Range(0.3f, 1.5f)] public float nightFogScale = 0.8f;

        [Header("Névoa volumétrica ao ar livre")]
        [Tooltip("Densidade da névoa baixa; zero desliga a camada volumétrica.")]
        [Range(0f, 0.04f)] public float mistDensity = 0.018f;
        [Tooltip("Altitude da camada baixa no mundo; os morros emergem da névoa dos vales.")]
        public float mistHeight = 0.8f;
        [Min(0.05f)] public float mistHeightFalloff = 0.38f;
    }
}
