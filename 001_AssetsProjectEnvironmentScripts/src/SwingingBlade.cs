/*
 * Drives a pendulum trap that stays Active and swings its pivot about the local z axis along a
 * sine of game time, using only the cycle's period and phase. While the hero is near, each
 * crossing of the middle starts a new pass that plays a sound and clears the list of targets
 * already cut. An oriented box around the blade then damages each target at most once per pass
 * while the angle is inside the cutting arc. When the trap is disabled, the swing eases to rest
 * over three seconds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Pêndulo que corta ao passar: toca <c>core:blade_swing</c> a cada passada e varre
    /// (Player+Enemy), dano uma vez por passada.
    /// </summary>
    [DisallowMultipleComponent]
    public class SwingingBlade : TrapBase
    {
        [SerializeField, Range(5f, 85f)]
        private float amplitude = 58f;

        [Tooltip("Centro e meia-medida da lâmina no espaço do pivô.")]
        [SerializeField]
        private Vector3 bladeCenter = new Vector3(0f, -3.6f, 0f);

        [SerializeField]
        private Vector3 bladeHalfExtents = new Vector3(0.75f, 0.3f, 0.22f);

        [Tooltip("Só corta com o pêndulo a menos destes graus do meio (onde ele passa rápido).")]
        [SerializeField, Range(5f, 80f)]
        private float cuttingArc = 38f;

        [Header("Pêndulo")]
        [SerializeField] private Transform pivot;

        private readonly List<Component> _cut = new List<Component>(4);
        /// <summary>
        /// This is the amplitude of the live swing. Awake sets it, and so does ConfigureBlade,
        /// which may run after Awake.
        /// </summary>
        private float _amplitudeNow;
        private float _lastAngle;
        /// <summary>
        /// Negative infinity means no damped stop is in progress.
        /// </summary>
        private float _disabledAt = float.NegativeInfinity;

        /// <summary>Pivô rotacionado.</summary>
        public Transform Pivot => pivot;

        public float Amplitude => amplitude;

        /// <summary>Configura pivô, amplitude e lâmina.</summary>
        public void ConfigureBlade(Transform pivotPart, float swingAmplitude, Vector3 center, Vector3 halfExtents)
        {
            pivot = pivotPart;
            amplitude = swingAmplitude;
            _amplitudeNow = swingAmplitude;
            bladeCenter = center;
            bladeHalfExtents = halfExtents;
        }

        private void Awake()
        {
            _amplitudeNow = amplitude;
        }

        /// <summary>Ângulo do pêndulo: oscila na amplitude dada, uma volta por período.</summary>
        public float AngleAt(double time, float amp)
        {
            if (cycle.period <= 0f)
                return 0f;

            // With period 3 and phase 0, time 0.75 gives beat 0.25, and sin(pi/2) = 1, so the
            // angle equals the full amplitude. A period of 0 keeps the blade at rest.
            double beat = (time + cycle.phase) / cycle.period;
            return amp * Mathf.Sin((float)(beat * 2d * System.Math.PI));
        }

        /// <summary>
        /// The phase is always Active, so OnPhaseChanged is only reached when Refresh forces Idle
        /// on disabling.
        /// </summary>
        protected override TrapPhase NextPhase(bool near) => TrapPhase.Active;

        protected override void OnPhaseChanged(TrapPhase from, TrapPhase to, bool near)
        {
        }

        protected override void Tick(TrapPhase phase, bool near)
        {
            float angle = AngleAt(Time.timeAsDouble, _amplitudeNow);
            Swing(angle);

            if (!near)
                return;

            // A change in the sign of the angle marks a crossing of the middle. The 0.01 floor
            // keeps a previous angle of about zero from counting as a pass.
            if (Mathf.Sign(angle) != Mathf.Sign(_lastAngle) && Mathf.Abs(_lastAngle) > 0.01f)
            {
                _cut.Clear(); // nova passada: todo mundo pode ser cortado de novo.
                Play("core:blade_swing", pivot != null ? pivot.TransformPoint(bladeCenter) : transform.position, true);
            }

            _lastAngle = angle;

            // With amplitude 58 and cutting arc 38, hits only happen while the angle is within 38
            // degrees of the middle.
            if (pivot == null || Mathf.Abs(angle) > cuttingArc)
                return;

            Vector3 bladeWorld = pivot.TransformPoint(bladeCenter);
            var hits = HazardTargets.InBox(bladeWorld, bladeHalfExtents, pivot.rotation);

            if (hits.Count == 0)
                return;

            // A direção do corte é para onde a lâmina vai (o deslocamento entre instantes).
            Quaternion velocity = Quaternion.AngleAxis(
                AngleAt(Time.timeAsDouble + 0.05, _amplitudeNow) - angle, pivot.forward);
            // Rotating the arm by the angle change over the next 0.05 s gives roughly where the
            // blade center will be. That places the source 0.8 m behind the blade, on the side it
            // is coming from.
            Vector3 armAtTarget = velocity * (bladeWorld - pivot.position) + pivot.position;
            Vector3 source = bladeWorld - (armAtTarget - bladeWorld).normalized * 0.8f;

            for (int i = 0; i < hits.Count; i++)
            {
                Component target = hits[i];
                if (_cut.Contains(target))
                    continue;

                _cut.Add(target);
                HazardTargets.Hurt(target, damage, source, knockback, false, enemyDamageScale,
                    0f, bleedSeconds);
            }
        }

        private void Swing(float angle)
        {
            if (pivot != null)
                pivot.localRotation = Quaternion.Euler(0f, 0f, angle);
        }

        protected override void OnDisabledChanged(bool disabled, bool live)
        {
            if (!disabled)
                return;

            // Disabling during play starts a damped stop, while disabling on start or load snaps
            // the blade to rest at once.
            _disabledAt = live ? Time.time : float.NegativeInfinity;

            if (!live)
                Swing(0f);
        }

        protected override void TickDisabled()
        {
            // Para de balançar com amortecimento.
            if (float.IsNegativeInfinity(_disabledAt))
                return;

            // Damp goes from 0 to 1 over 3 s. At 1.5 s the swing uses half of the serialized
            // amplitude, and once damp reaches 1 the angle is 0 and the damping stops.
            float damp = Mathf.Clamp01((Time.time - _disabledAt) / 3f);
            float angle = AngleAt(Time.timeAsDouble, amplitude * (1f - damp));
            Swing(angle);

            if (damp >= 1f)
                _disabledAt = float.NegativeInfinity;
        }
    }
}
