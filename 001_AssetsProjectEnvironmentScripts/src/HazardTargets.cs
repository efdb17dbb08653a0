/*
 * Finds Player- and Enemy-layer characters inside a box or sphere and applies hazard damage and
 * ailment buildup to them. InBox and InSphere fill one shared collider buffer, then Collect maps
 * each collider to its owning character and returns one shared list, so a caller must finish with
 * the result before the next query overwrites it. Hurt handles heroes (IHazardReceiver) and
 * enemies (IDamageable) differently, while Poison and Frost look for receivers on the target
 * object itself.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Varredura da armadilha: formas de Physics (caixa, esfera) acertando heróis e
    /// inimigos pela mesma máscara (Player e Enemy).
    /// </summary>
    public static class HazardTargets
    {
        /// <summary>
        /// Both queries share this buffer, so overlaps beyond its 24 slots are not reported;
        /// trigger colliders are ignored by both queries.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[24];
        private static readonly List<Component> Found = new List<Component>(8);

        /// <summary>
        /// -1 means the mask has not been built yet; the getter builds it on first use and then
        /// reuses it.
        /// </summary>
        private static int _mask = -1;

        public static int Mask
        {
            get
            {
                if (_mask == -1)
                {
                    _mask = LayerMask.GetMask(new[]
                    {
                        "Player",
                        "Enemy"
                    });
                }

                return _mask;
            }
        }

        /// <summary>Zera o cache da máscara ao recarregar o domínio.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _mask = -1;

        /// <summary>Caixa girada com o frame do pêndulo.</summary>
        public static List<Component> InBox(Vector3 center, Vector3 halfExtents, Quaternion rotation)
        {
            int count = Physics.OverlapBoxNonAlloc(
                center, halfExtents, Buffer, rotation, Mask, QueryTriggerInteraction.Ignore);

            return Collect(count);
        }

        /// <summary>Área esférica.</summary>
        public static List<Component> InSphere(Vector3 center, float radius)
        {
            int count = Physics.OverlapSphereNonAlloc(
                center, radius, Buffer, Mask, QueryTriggerInteraction.Ignore);

            return Collect(count);
        }

        /// <summary>
        /// A character with several colliders is added only once. When a parent has both
        /// interfaces, the hero interface is checked first, so Hurt takes the hero path for it.
        /// </summary>
        private static List<Component> Collect(int count)
        {
            Found.Clear();

            for (int i = 0; i < count; i++)
            {
                Collider c = Buffer[i];
                if (c == null)
                    continue;

                Component target = c.GetComponentInParent<IHazardReceiver>() as Component;
                if (target == null)
                    target = c.GetComponentInParent<IDamageable>() as Component;

                if (target != null && !Found.Contains(target))
                    Found.Add(target);
            }

            return Found;
        }

        public static bool IsHero(Component target) => target is IHazardReceiver;

        /// <summary>Herói: <c>IHazardReceiver</c>; inimigo: <c>IDamageable</c> (dano escalado, meio empurrão).</summary>
        public static void Hurt(Component target, float damage, Vector3 source, float knockback,
            bool ignoreInvulnerability = false, float enemyScale = 1f,
            float burnSeconds = 0f, float bleedSeconds = 0f)
        {
            if (target == null || damage <= 0f)
                return;

            if (target is IHazardReceiver hero)
            {
                // Heroes that accept effects also get the burn and bleed seconds; other heroes get
                // plain damage, and those seconds are dropped.
                if (target is IHazardEffectReceiver effectHero)
                    effectHero.ReceiveHazardEffects(damage, source, knockback, ignoreInvulnerability, burnSeconds, bleedSeconds);
                else
                    hero.ReceiveHazard(damage, source, knockback, ignoreInvulnerability);
                return;
            }

            // Enemies take scaled damage and half the knockback. With damage 15, scale 0.5 and
            // knockback 4, that is 7.5 damage and a push of 2, and a scale of 0 skips the call
            // entirely. The invulnerability flag and the burn and bleed seconds only reach heroes.
            if (target is IDamageable enemy && enemyScale > 0f)
                enemy.TakeDamage(damage * enemyScale, source, knockback * 0.5f);
        }

        // Acúmulos de efeito aplicados direto no alvo.
        public static void Poison(Component target, float buildup, float exposureDamage = 0f)
        {
            if (target == null || buildup <= 0f) return;
            // An exposure receiver takes precedence and also gets the exposure damage. Otherwise
            // only the buildup goes to an ailment receiver, if one is on the same object.
            if (target.GetComponent<IPoisonExposureReceiver>() is { } poison)
                poison.ReceivePoisonExposure(buildup, exposureDamage);
            else
                target.GetComponent<IAilmentReceiver>()?.AddPoison(buildup);
        }

        public static void Frost(Component target, float buildup)
        {
            if (target == null || buildup <= 0f) return;
            target.GetComponent<IFrostReceiver>()?.AddFrost(buildup);
        }
    }
}
