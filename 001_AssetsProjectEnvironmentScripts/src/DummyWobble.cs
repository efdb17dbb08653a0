using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Balanço do boneco de treino quando leva uma pancada. Cada arma bate com o <em>peso</em> dela: um golpe
    /// leve faz ele balançar de leve; um golpe pesado quase deita o boneco.
    /// <para/>
    /// A inclinação é uma mola com amortecimento (massa-mola simples), integrada em passos semi-implícitos.
    /// <para/>
    /// A mesma conta de mola vale num eixo a mais: a torção em torno do eixo vertical, para que um golpe
    /// de lado também gire o boneco.
    /// </summary>
    public sealed class DummyWobble
    {
        /// <summary>Rigidez da mola da inclinação — mais rígido = volta mais rápido.</summary>
        public float Stiffness = 90f;
        /// <summary>Amortecimento da inclinação.</summary>
        public float Damping = 4.5f;
        /// <summary>Limite da inclinação (graus).</summary>
        public float MaxLean = 30f;
        /// <summary>Rigidez da mola da torção em torno do eixo vertical do boneco.</summary>
        public float TwistStiffness = 45f;
        /// <summary>Amortecimento da torção — faz o giro parar em vez de ficar vibrando.</summary>
        public float TwistDamping = 2.6f;
        /// <summary>Limite da torção (graus).</summary>
        public float MaxTwist = 75f;
        /// <summary>Quão depressa o <see cref="Pop"/> decai por segundo.</summary>
        public float PopDecay = 6f;

        /// <summary>Inclinação atual do boneco pra frente/trás e pros lados, em graus.</summary>
        public Vector2 Lean { get; private set; }

        /// <summary>Velocidade da inclinação, em graus por segundo.</summary>
        public Vector2 LeanVelocity { get; private set; }

        /// <summary>Torção em torno do eixo vertical, em graus.</summary>
        public float Twist { get; private set; }

        /// <summary>Velocidade da torção, em graus por segundo.</summary>
        public float TwistVelocity { get; private set; }

        /// <summary>Intensidade do impacto mais recente; vai a 1 a cada pancada e decai até 0.</summary>
        public float Pop { get; private set; }

        /// <summary>O boneco voltou ao repouso.</summary>
        public bool Resting =>
            Lean.sqrMagnitude < 0.0025f && LeanVelocity.sqrMagnitude < 0.01f
            && Mathf.Abs(Twist) < 0.05f && Mathf.Abs(TwistVelocity) < 0.1f && Pop <= 0f;

        /// <summary>Uma pancada de arma: soma à velocidade da inclinação na direção dada (vista de cima) a
        /// velocidade do golpe, e à torção a velocidade de giro dada.</summary>
        public void Kick(Vector2 direction, float speed, float twistSpeed = 0f)
        {
            // A near-zero direction adds no lean, but twist and Pop still apply. Negative speeds
            // count as 0, so a kick never pulls the dummy toward the hitter.
            if (direction.sqrMagnitude > 1e-6f)
                LeanVelocity += direction.normalized * Mathf.Max(0f, speed);
            TwistVelocity += twistSpeed;
            Pop = 1f;
        }

        /// <summary>Avança a simulação. O passo é subdividido para que a mola rígida continue estável
        /// mesmo com quadros longos.</summary>
        public void Step(float dt)
        {
            if (dt <= 0f) return;

            // Subpassos de no máximo 0,01 s (até 20), com o passo total limitado a 0,2 s.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / 0.01f), 1, 20);
            // The simulated time is capped at 0.2 s, so a longer frame advances the dummy less
            // than real time. Substeps are ceil(dt / 0.01), clamped to 1–20. For example, dt 0.05
            // gives 5 substeps of 0.01 s, and dt 0.5 gives 20 substeps of 0.01 s (0.2 / 20).
            float h = Mathf.Min(dt, 0.2f) / steps;
            var lean = Lean; var leanVel = LeanVelocity;
            float twist = Twist, twistVel = TwistVelocity;
            for (int s = 0; s < steps; s++)
            {
                // Velocity is updated before position, and position then uses the new velocity.
                // This semi-implicit ordering keeps the stiff spring from gaining energy; swapping
                // the two lines lets the wobble grow.
                leanVel += (-Stiffness * lean - Damping * leanVel) * h;
                lean += leanVel * h;
                float m = lean.magnitude;
                if (m > MaxLean)
                {
                    var d = lean / m;
                    lean = d * MaxLean;
                    float a = Vector2.Dot(leanVel, d);
                    // The factor 1.5 removes the outward speed and reverses half of it, so the
                    // dummy bounces off the lean limit instead of sticking to it.
                    if (a > 0f) leanVel -= d * a * 1.5f; // no limite, rebate a velocidade que empurra pra fora
                }
                twistVel += (-TwistStiffness * twist - TwistDamping * twistVel) * h;
                // Clamping the twist leaves its velocity untouched, so at the limit the spring
                // alone has to turn it back.
                twist = Mathf.Clamp(twist + twistVel * h, -MaxTwist, MaxTwist);
            }
            Lean = lean; LeanVelocity = leanVel; Twist = twist; TwistVelocity = twistVel;

            // Pop decays over the full dt, not the capped time. At PopDecay 6 it falls from 1 to 0
            // in about 0.17 s.
            Pop = Mathf.Max(0f, Pop - PopDecay * dt);
        }

        /// <summary>Zera tudo — o boneco volta parado ao repouso.</summary>
        public void Reset()
        {
            Lean = LeanVelocity = Vector2.zero;
            Twist = TwistVelocity = 0f;
            Pop = 0f;
        }
    }
}
