/*
 * Treats the lit fire as a damage zone, checked on a half-second clock. Each check overlaps a box
 * on the Player and Enemy layers, then keeps only bodies whose root position lies inside the flame
 * cylinder. It hits each body once with contact damage and sets it burning through BurningBody.
 * Two registries follow: AllyTargets members not already hit take the same damage and burn, and
 * HeatReactiveTargets members in the flame only react. Step is public, so callers can drive it
 * directly; Update feeds it the frame delta.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// The lit campfire is a real, small hazard: stepping into it burns and sets the
    /// body alight. Contact is checked twice a second.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CampfireHazard : MonoBehaviour
    {
        [SerializeField] private float flameRadius = 0.2f;
        [SerializeField] private float flameHeight = 0.62f;
        [SerializeField] private float contactDamage = 3f;
        [SerializeField] private float burnSeconds = 3f;
        [SerializeField] private float burnDps = 4.5f;

        /// <summary>
        /// While unlit, Step returns at once and the clock stays where it was.
        /// </summary>
        private bool lit = true;
        /// <summary>
        /// The clock starts at zero, so the first lit Step checks immediately.
        /// </summary>
        private float clock;
        /// <summary>
        /// The overlap buffer keeps at most 32 colliders per check.
        /// </summary>
        private readonly Collider[] colliders = new Collider[32];
        /// <summary>
        /// The set stops a body with several colliders from being hit twice, and lets the ally pass
        /// skip anyone already hit.
        /// </summary>
        private readonly HashSet<Component> seen = new();

        public bool IsLit => lit;
        public void SetLit(bool value) => lit = value;

        /// <summary>True when the point lies inside the flame's cylinder.</summary>
        public bool ContainsFeet(Vector3 feet)
        {
            var local = transform.InverseTransformPoint(feet);
            // The test runs in local space, so scale stretches the cylinder; it allows 0.04 below
            // the base.
            return local.y >= -0.04f && local.y <= flameHeight && local.x * local.x + local.z * local.z <= flameRadius * flameRadius;
        }

        private void Update() => Step(Time.deltaTime);
        public void Step(float dt)
        {
            if (!lit || dt <= 0f) return;
            clock -= dt;
            if (clock > 0f) return;
            clock = 0.5f; // the fire is felt twice a second, never every frame

            var half = new Vector3(flameRadius, flameHeight * 0.5f, flameRadius);
            // The box is centred half the flame height up and scaled by the absolute lossy scale,
            // so a mirrored transform still gives positive extents; trigger colliders are ignored.
            var count = Physics.OverlapBoxNonAlloc(transform.TransformPoint(Vector3.up * flameHeight * 0.5f), Vector3.Scale(half, Abs(transform.lossyScale)),
                colliders, transform.rotation, LayerMask.GetMask("Player", "Enemy"), QueryTriggerInteraction.Ignore);
            seen.Clear();
            for (var i = 0; i < count; i++)
            {
                // An IHazardReceiver found on a parent is preferred; otherwise the nearest
                // IDamageable is used.
                var target = colliders[i].GetComponentInParent<IHazardReceiver>() as Component
                             ?? colliders[i].GetComponentInParent<IDamageable>() as Component;
                if (target == null || !seen.Add(target) || !ContainsFeet(target.transform.position)) continue;
                // Receivers of full hazard effects take the contact damage and burn duration in a
                // single call and are not ignited here.
                if (target is IHazardEffectReceiver physical)
                    physical.ReceiveHazardEffects(contactDamage, transform.position, 0f, false, burnSeconds, 0f);
                else if (target is IDamageable damageable && target is ICombatTarget combat && combat.IsAlive)
                {
                    var source = transform.position;
                    var environmental = target as IEnvironmentalDamageReceiver;
                    // The environmental damage path is used when the target offers it, both now
                    // and for every burn tick.
                    if (environmental != null) environmental.ReceiveEnvironmentalDamage(contactDamage, source);
                    else damageable.TakeDamage(contactDamage, source, 0f);
                    // Unity's null check on the captured component stops the burn once the target
                    // is destroyed.
                    var captured = target;
                    BurningBody.Ignite(target.gameObject, burnSeconds, burnDps,
                        amount => { if (captured != null) { if (environmental != null) environmental.ReceiveEnvironmentalDamage(amount, source); else damageable.TakeDamage(amount, source, 0f); } },
                        () => captured != null && combat.IsAlive);
                }
            }
            // An ally that is not itself a Component never matches the seen set, so only an ally
            // that is a Component and was hit in the collider pass gets skipped.
            for (var d = AllyTargets.Active.Count - 1; d >= 0; d--)
            {
                var registered = AllyTargets.Active[d];
                var t = registered?.Transform;
                if (t == null || !registered.CanBeHit || !ContainsFeet(t.position) || seen.Contains(registered as Component)) continue;
                registered.TakeHit(contactDamage, transform.position, 0f);
                var captured = t; var source = transform.position;
                // Burn ticks continue only while the ally still exists and can be hit.
                BurningBody.Ignite(t.gameObject, burnSeconds, burnDps, amount => { if (captured != null && registered.CanBeHit) registered.TakeHit(amount, source, 0f); }, () => captured != null && registered.CanBeHit);
            }
            for (var i = HeatReactiveTargets.Active.Count - 1; i >= 0; i--)
            {
                var reactive = HeatReactiveTargets.Active[i];
                // Heat-reactive targets receive the fire's position and burn duration but no
                // damage.
                if (reactive?.HeatTransform != null && ContainsFeet(reactive.HeatTransform.position))
                    reactive.ReactToHeat(transform.position, burnSeconds);
            }
        }

        private static Vector3 Abs(Vector3 value) => new(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
    }
}
