using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>
    /// Pedidos de tremor (trauma) da câmera: ataques e eventos pedem tremor aqui, sem conhecer
    /// a câmera; quem aplica o tremor se inscreve em Requested.
    /// </summary>
    public static class CameraShake
    {
        /// <summary>
        /// Presets lie within the 0..1 range that Add clamps to.
        /// </summary>
        public const float Light = 0.18f;
        public const float Medium = 0.4f;
        public const float Heavy = 0.7f;

        public static event System.Action<float> Requested;

        /// <summary>
        /// Drops subscribers left over from an earlier play session when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Requested = null;

        public static void Add(float trauma)
        {
            // Zero or negative trauma is ignored. Anything above 1 is sent as 1.
            if (trauma <= 0f) return;
            Requested?.Invoke(Mathf.Clamp01(trauma));
        }
    }
}
