/*
 * Describes a repeating trap timeline. Time plus phase is wrapped into the period; the first
 * warning seconds are Warning, the next active seconds are Active, and the rest is Idle, while a
 * period of 0 or less means always Active. With period 3, warning 0.5 and active 1, local times
 * 0.2, 1.0 and 2.0 give Warning, Active and Idle.
 */
using System;
using UnityEngine;

#nullable enable

namespace Assets.Project.Environment.Scripts
{
    /// <summary>Ritmo de uma armadilha: aviso, ativa e ociosa dentro de um período.</summary>
    [System.Serializable]
    public struct TrapCycle
    {
        [Tooltip("Segundos de um ciclo inteiro (0 = sempre ativa).")]
        [Min(0f)]
        public float period;

        [Tooltip("Adianta o ciclo (s): fases em escada fazem uma onda.")]
        public float phase;

        [Tooltip("Segundos de aviso antes de machucar.")]
        [Min(0f)]
        public float warning;

        [Tooltip("Segundos machucando.")]
        [Min(0f)]
        public float active;

        public TrapCycle(float period, float warning, float active, float phase = 0f)
        {
            this.period = period;
            this.warning = warning;
            this.active = active;
            this.phase = phase;
        }

        /// <summary>Sempre ativa.</summary>
        public static TrapCycle Always => new TrapCycle(0f, 0f, 0f);

        public bool IsAlways => period <= 0f;

        /// <summary>Segundo do ciclo [0..period).</summary>
        public float LocalTime(double time) =>
            IsAlways ? 0f : (float)PositiveMod(time + phase, period);

        public TrapPhase PhaseAt(double time)
        {
            if (IsAlways)
                return TrapPhase.Active;

            float localTime = LocalTime(time);
            if (localTime < warning)
                return TrapPhase.Warning;

            if (localTime < warning + active)
                return TrapPhase.Active;

            return TrapPhase.Idle;
        }

        /// <summary>[0..1] dentro da fase atual (Idle é o resto do ciclo).</summary>
        public float ProgressAt(double time)
        {
            if (IsAlways)
                return 1f;

            float localTime = LocalTime(time);
            if (localTime < warning)
                return warning > 0f ? localTime / warning : 1f;

            // In that example cycle, local time 1.0 gives (1.0 - 0.5) / 1 = 0.5 of the way through
            // the Active span.
            if (localTime < warning + active)
                return active > 0f ? (localTime - warning) / active : 1f;

            // If warning plus active reaches the period, Idle is never returned. A zero-length
            // span reports progress 1 instead of dividing by zero.
            float rest = period - warning - active;
            return rest > 0f ? (localTime - warning - active) / rest : 1f;
        }

        /// <summary>
        /// Keeps the result in [0, modulus) for negative inputs: -0.5 mod 3 gives -0.5, which is
        /// corrected to 2.5.
        /// </summary>
        private static double PositiveMod(double value, double modulus)
        {
            double result = value % modulus;
            return result < 0d ? result + modulus : result;
        }
    }
}
