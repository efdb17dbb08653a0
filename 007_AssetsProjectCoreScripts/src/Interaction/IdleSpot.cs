using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    /// <summary>
    /// Ponto de interesse do "herói parado": a fogueira, a mesa de comida, um banco.
    /// Só os spots ATIVOS entram em <see cref="All"/>: desativado, o spot não existe.
    /// </summary>
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class IdleSpot : MonoBehaviour
    {
        [SerializeField] private IdleSpotKind kind;

        /// <summary>Distância (m, no chão) em que o herói parado repara no lugar.</summary>
        [Tooltip("Distância (m, no chão) em que o herói parado repara no lugar.")]
        [SerializeField, Min(0.1f)] private float radius = 2.4f;

        /// <summary>Mais perto que isto o herói não fica (dá um passo para trás em vez de entrar no fogo).</summary>
        [Tooltip("Mais perto que isto o herói não fica (dá um passo para trás em vez de entrar no fogo).")]
        [SerializeField, Min(0f)] private float personalSpace = 0.75f;

        /// <summary>
        /// Registry of enabled spots only. OnEnable adds and OnDisable removes, so a disabled spot
        /// never comes back from Nearest.
        /// </summary>
        private static readonly List<IdleSpot> Active = new();

        #region API

        public IdleSpotKind Kind => kind;

        public float Radius => radius;

        public float PersonalSpace => personalSpace;

        public static IReadOnlyList<IdleSpot> All => Active;

        /// <summary>Configura tudo de uma vez.</summary>
        public void Configure(IdleSpotKind spotKind, float spotRadius, float space)
        {
            kind = spotKind;
            // Same floors as the inspector Min attributes: radius stays at least 0.1 and personal
            // space is never negative.
            radius = Mathf.Max(0.1f, spotRadius);
            personalSpace = Mathf.Max(0f, space);
        }

        #endregion

        private void OnEnable()
        {
            // Keeps each spot listed once if OnEnable runs again without an OnDisable in between.
            if (!Active.Contains(this))
            {
                Active.Add(this);
            }
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        /// <summary>
        /// The static list outlives a play session when the domain is not reloaded. It is emptied
        /// at startup so spots from the last session do not linger.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Active.Clear();
        }

        /// <summary>Spot mais próximo em linha RETA, sem considerar visão.</summary>
        public static IdleSpot Nearest(Vector3 position)
        {
            IdleSpot best = null;
            var bestDistance = float.MaxValue;

            for (var i = 0; i < Active.Count; i++)
            {
                var spot = Active[i];

                if (spot == null)
                {
                    continue;
                }

                var offset = spot.transform.position - position;

                // Spots more than 1.5 m above or below the position are skipped. The rest are
                // measured on the ground plane only.
                if (Mathf.Abs(offset.y) > 1.5f) // andar de cima / de baixo
                {
                    continue;
                }

                offset.y = 0f;
                var distance = offset.magnitude;

                // The position must lie within the spot's own radius. Among those, the closest
                // wins: spots at 2 m (radius 2.4) and 3 m (radius 5) give the 2 m one. With no
                // spot in range the result is null.
                if (distance <= spot.radius && distance < bestDistance)
                {
                    best = spot;
                    bestDistance = distance;
                }
            }

            return best;
        }
    }
}
