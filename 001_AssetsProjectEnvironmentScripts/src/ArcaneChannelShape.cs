using UnityEngine;
namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Geometria pura do feixe de magia: perna reta até o alvo ou curva que sai na direção dada, com espiral ancorada nas pontas.
    /// O LineRenderer fica só com a escrita dos pontos — testável sem objetos de cena.
    /// </summary>
    public static class ArcaneChannelShape
    {
        /// <summary>Cor do fio: verde claro que clareia com a energia (energy ∈ [0,1]).</summary>
        public static Color ThreadColor(float energy, float alpha = 1f)
        {
            // Energy outside [0, 1] is not clamped.
            return new Color(
                r: 0.43f + energy * 0.035f,
                g: 1f + energy * 0.025f,
                b: 0.77f + energy * 0.025f,
                a: alpha);
        }

        public static void Draw(LineRenderer line, Vector3[] curve, Vector3 from, Vector3 direction,
            Vector3 target, int strand, int strandCount, float clock, float energy,
            float reach = 1f, float pathOffset = 0f, bool bend = false)
        {
            var toTarget = target - from;
            float length = toTarget.magnitude;
            // With from and target nearly equal, the supplied direction sets the frame, so it must
            // be nonzero.
            Vector3 forward = length > 0.001f ? toTarget / length : direction.normalized;
            var side = Vector3.Cross(forward, Vector3.up);
            // When forward is vertical, crossing with up gives zero, so right is used instead.
            if (side.sqrMagnitude < 0.001f) side = Vector3.Cross(forward, Vector3.right);
            side.Normalize();
            var up = Vector3.Cross(side, forward);
            for (int i = 0; i < curve.Length; i++)
            {
                // The curve needs at least two points; s runs from 0 to 1.
                float s = (float)i / (curve.Length - 1);
                // A reach below 1 draws only the first part of the path.
                float depth = s * reach;
                float rest = 1f - depth;
                // A cubic Bezier: it leaves along direction × 0.3 and enters the target along
                // forward.
                Vector3 core = bend
                    ? rest * rest * rest * from
                      + 3f * rest * rest * depth * (from + direction * 0.3f)
                      + 3f * rest * depth * depth * (target - forward * 0.22f)
                      + depth * depth * depth * target
                    : Vector3.Lerp(from, target, depth);
                // A negative strand draws the bare core with no spiral.
                if (strand >= 0)
                {
                    // A espiral avança ao longo do feixe e gira com o tempo.
                    float angle = (pathOffset + depth * length) * 8f - clock * 7f
                                  + strand * Mathf.PI * 2f / strandCount;
                    // Sin(depth·π) is zero at both ends, which anchors the spiral there. The peak
                    // radius is 0.055, or 0.077 at energy 1.
                    float radius = 0.055f * (1f + energy * 0.4f) * Mathf.Sin(depth * Mathf.PI);
                    core += (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
                }
                curve[i] = core;
            }
            line.positionCount = curve.Length;
            line.SetPositions(curve);
        }
    }
}
