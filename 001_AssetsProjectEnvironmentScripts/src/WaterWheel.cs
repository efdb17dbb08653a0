using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Roda d'água do Campo: dois eixos com giro só seu. <see cref="axle"/> = roda + engrenagem de
    /// coroa, giram em X local; <see cref="spindle"/> = fuso vertical (lanterna + mó de cima), gira
    /// em Y local, em sentido contrário. A mó tem <c>gearRatio</c> voltas por volta da roda
    /// (dentes da coroa ÷ fusos da lanterna). As rotações locais são reescritas a cada passo.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WaterWheel : MonoBehaviour
    {
        // Eixo (roda + engrenagem de coroa): gira em X local.
        [Tooltip("Eixo (roda + engrenagem de coroa): gira em X local.")]
        [SerializeField] Transform axle;
        // Fuso vertical (lanterna + mó de cima): gira em Y local.
        [Tooltip("Fuso vertical (lanterna + mó de cima): gira em Y local.")]
        [SerializeField] Transform spindle;
        // Graus por segundo da roda. Negativo: o pé da roda anda para +Z (a favor da correnteza).
        [Tooltip("Graus por segundo da roda. Negativo: o pé da roda anda para +Z (a favor da correnteza).")]
        [SerializeField] float degreesPerSecond = -30f;
        // Voltas da mó por volta da roda (dentes da coroa ÷ fusos da lanterna).
        [Tooltip("Voltas da mó por volta da roda (dentes da coroa ÷ fusos da lanterna).")]
        [SerializeField, Min(0.1f)] float gearRatio = 2.4f;
        /// <summary>
        /// Kept in [0, 360) by Mathf.Repeat so float precision holds over long runs.
        /// </summary>
        float _wheelAngle;
        float _spindleAngle;

        public Transform Axle => axle;
        public Transform Spindle => spindle;
        public float DegreesPerSecond => degreesPerSecond;
        public float GearRatio => gearRatio;

        /// <summary>Liga os eixos pelo código (os prefabs vêm com os campos).</summary>
        public void Configure(Transform axleTransform, Transform spindleTransform, float speed, float ratio)
        {
            axle = axleTransform;
            spindle = spindleTransform;
            degreesPerSecond = speed;
            // Same 0.1 floor as the Min attribute on the field.
            gearRatio = Mathf.Max(0.1f, ratio);
        }

        void Update() => Step(Time.deltaTime);

        /// <summary>Avanço explícito do giro (Update usa Time.deltaTime).</summary>
        public void Step(float dt)
        {
            // Zero or negative steps do nothing, so a paused game leaves the transforms untouched
            // and time cannot run the wheel backwards.
            if (dt <= 0f) return;
            _wheelAngle = Mathf.Repeat(_wheelAngle + degreesPerSecond * dt, 360f);
            // Opposite sign, scaled by the ratio: -30°/s with 2.4 turns the spindle at +72°/s.
            _spindleAngle = Mathf.Repeat(_spindleAngle - degreesPerSecond * gearRatio * dt, 360f);
            // The local rotation is replaced whole, so any other rotation set on these transforms
            // is lost each step.
            if (axle != null) axle.localRotation = Quaternion.Euler(_wheelAngle, 0f, 0f);
            if (spindle != null) spindle.localRotation = Quaternion.Euler(0f, _spindleAngle, 0f);
        }
    }
}
