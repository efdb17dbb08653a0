/*
 * Plays short particle bursts through one static hub: the instance enabled last becomes current.
 * Burst moves that hub's system for the given kind to a position and emits its count there. Kind
 * values index the systems and counts arrays by their declared order.
 */
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Emite uma salpicadura curta de partículas no ponto coletado (erva, resina, orvalho,
    /// lasca) e na dobra (`Kind.Fold`).
    /// </summary>
    public sealed class ResearchFxHub : MonoBehaviour
    {
        public enum Kind { Herbs, Resin, Dew, Mica, Fold, DustVeil, LightMotes, Find, Solve }

        private static ResearchFxHub current;

        [SerializeField] private ParticleSystem[] systems = new ParticleSystem[5];
        [SerializeField] private int[] counts = { 14, 10, 12, 8, 60 };

        public void Configure(ParticleSystem[] bursts, int[] amounts)
        {
            systems = bursts;
            counts = amounts;
        }

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            // Clears the static reference only when this instance still holds it, so disabling an
            // older hub leaves a newer one current.
            if (current == this) current = null;
        }

        /// <summary>Sem hub ligado, nada.</summary>
        public static void Burst(Kind kind, Vector3 position)
        {
            if (current == null) return;
            int index = (int)kind;
            if (index >= current.systems.Length || current.systems[index] == null) return;
            var system = current.systems[index];
            system.transform.position = position;
            system.Emit(new ParticleSystem.EmitParams { position = position, applyShapeToPosition = true },
                current.counts[index]);
        }
    }
}
