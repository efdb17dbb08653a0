using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>
    /// Aliados que a arma do herói também acerta, além dos inimigos. Cada um se registra aqui,
    /// e os golpes cruzam esta lista na hora de acertar.
    /// </summary>
    public static class AllyTargets
    {
        /// <summary>
        /// Holds no duplicates and no nulls, because Register filters both.
        /// </summary>
        static readonly List<IAllyTarget> All = new List<IAllyTarget>();

        public static IReadOnlyList<IAllyTarget> Active => All;

        /// <summary>
        /// Clears the list at startup so entries from an earlier play session don't linger when
        /// domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { All.Clear(); }

        public static void Register(IAllyTarget target)
        {
            if (target != null && !All.Contains(target)) All.Add(target);
        }

        public static void Unregister(IAllyTarget target) { All.Remove(target); }

        /// <summary>Acerta os aliados cuja distância no plano fica dentro do raio mais o raio do alvo.</summary>
        public static int HitInSphere(Vector3 center, float radius, float damage, Vector3 sourcePosition, float knockbackForce,
                                      bool requireLineOfSight = false)
        {
            int hits = 0;
            // Iterates backwards so a TakeHit that unregisters the target being hit doesn't skip
            // the next entry.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                IAllyTarget target = All[i];
                if (target == null || target.Transform == null || !target.CanBeHit) continue;
                Vector3 offset = target.Transform.position - center;
                // Distance is measured on the horizontal plane only, so height differences never
                // prevent a hit.
                offset.y = 0f;
                float reach = radius + target.HitRadius;
                if (offset.sqrMagnitude > reach * reach) continue;
                // The sight line runs from 0.65 m above the source to 0.35 m above the target.
                if (requireLineOfSight && !CombatSight.IsClear(sourcePosition + Vector3.up * 0.65f,
                                                               target.Transform.position + Vector3.up * 0.35f)) continue;
                target.TakeHit(damage, sourcePosition, knockbackForce);
                hits++;
            }
            return hits;
        }
    }
}
