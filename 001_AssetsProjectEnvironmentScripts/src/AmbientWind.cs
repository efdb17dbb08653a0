using UnityEngine;
namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// O vento do campo, numa conta só: uma direção que vaga e a variação natural
    /// da rajada (Perlin deslocado pela passagem da frente contra o vento), sobre
    /// uma brisa de ponto de partida — folhas, poeira e o que mais balançar leem daqui.
    /// </summary>
    public static class AmbientWind
    {
        /// <summary>Vento leve de base: sensível o bastante para folhas miúdas e
        /// poeira mexerem.</summary>
        public const float Breeze = 0.25f;

        /// <summary>O vento que vale no ponto (horizontal, unidades de velocidade).</summary>
        public static Vector2 At(Vector3 position)
        {
            // Uses Time.time.
            return At(position, Time.time);
        }

        /// <summary>O mesmo vento num tempo qualquer, sem tocar no relógio real.</summary>
        public static Vector2 At(Vector3 position, float time)
        {
            // A direção vaga devagar em torno de 0,35 rad.
            float angle = 0.35f + 0.7f * (Mathf.PerlinNoise(time * 0.011f, 3.7f) - 0.5f);
            // The angle stays near 0.35 ± 0.35 rad because Perlin output sits near [0, 1].
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // As rajadas andam ao longo da direção do vento.
            float gust = Mathf.PerlinNoise(
                Vector2.Dot(new Vector2(position.x, position.z), direction) * 0.060f - time * 0.35f,
                position.x * 0.013f + position.z * 0.017f);
            // Gust values below 0.35 add nothing. For example, a gust of 0.75 gives 0.25 + 0.4 ×
            // 1.5 = 0.85. Subtracting time moves the pattern downwind.
            float strength = Breeze + Mathf.Max(0f, gust - 0.35f) * 1.5f;
            return direction * strength;
        }
    }
}
