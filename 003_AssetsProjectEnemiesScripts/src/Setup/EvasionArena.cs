using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Setup
{
    /// <summary>
    /// O território de UM encontro esquivador: o centro (= a posição do objeto), o raio e o lado
    /// proibido, repassados a cada <see cref="EnemyEvasion"/> entre os filhos.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EvasionArena : MonoBehaviour
    {
        [SerializeField] private float radius = 4.4f;

        [Tooltip("Direção (mundo) do lado proibido; zero = nenhum.")]
        [SerializeField] private Vector3 blockedSide;

        [Tooltip("Distância (m) do centro, nessa direção, a partir da qual o chão é proibido.")]
        [SerializeField] private float blockedBeyond = 1.3f;
        /// <summary>
        /// Starts dirty so that the first LateUpdate pushes the arena to the children.
        /// </summary>
        private bool dirty = true;

        private readonly List<EnemyEvasion> evasions = new List<EnemyEvasion>();

        /// <summary>Raio configurado na instância.</summary>
        public float Radius => radius;

        /// <summary>Direção (mundo) do lado proibido; zero = nenhum.</summary>
        public Vector3 BlockedSide => blockedSide;

        /// <summary>Distância a partir da qual o chão, nessa direção, é proibido.</summary>
        public float BlockedBeyond => blockedBeyond;

        /// <summary>
        /// Redefine a arena; os filhos recebem os novos valores no próximo LateUpdate.
        /// </summary>
        /// <param name="arenaRadius">Raio no chão.</param>
        /// <param name="side">Direção do lado proibido (zero = nenhum).</param>
        /// <param name="beyond">Distância a partir da qual o chão, nessa direção, é proibido.</param>
        public void Configure(float arenaRadius, Vector3 side, float beyond)
        {
            radius = arenaRadius;
            blockedSide = side;
            blockedBeyond = beyond;
            dirty = true;
        }

        /// <summary>
        /// Children joining or leaving get the arena on the next push.
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            dirty = true;
        }

        private void OnEnable()
        {
            dirty = true;
        }

        // Só quando algo mudou: repassa a arena a todos os EnemyEvasion ativos entre os filhos.
        private void LateUpdate()
        {
            // Only Configure, enabling and child changes mark it dirty, so moving the object alone
            // does not re-send the center. The list is reused to avoid allocating, and it includes
            // components on this object itself.
            if (!dirty)
                return;

            dirty = false;
            GetComponentsInChildren(evasions);
            foreach (EnemyEvasion e in evasions)
                e.SetArena(transform.position, radius, blockedSide, blockedBeyond);
        }
    }
}
