/*
 * Picks targets for goblins and skeletons so they fight each other, moving an enemy's brain
 * between the hero and the nearest visible foe of the other faction. Every enabled instance joins
 * a shared static list that Scan searches, and CanFight is the one gate used both for retaliation
 * and for scanning. Scan runs from Update at most every 0.3 seconds, and PreferHero and Retaliate
 * change that schedule through nextScan. The factionTarget flag records whether the brain's
 * current target came from a faction choice, so the hero can be restored once no foe is left.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts
{
    // Lets goblins and skeletons fight each other. Bosses, protected enemies, training
    // enemies and enemies whose target an encounter owns stay out of it.
    [DisallowMultipleComponent]
    public sealed class EnemyFactionCombat : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled instances, filled in OnEnable and emptied in OnDisable; being
        /// static, it outlives scenes unless ResetStatics clears it.
        /// </summary>
        private static readonly List<EnemyFactionCombat> all = new List<EnemyFactionCombat>();
        private static readonly HashSet<string> goblins = new HashSet<string>
        {
            "core:goblin", "core:goblin_slinger", "core:goblin_brute", "core:goblin_shaman", "core:goblin_miner",
        };
        private static readonly HashSet<string> skeletons = new HashSet<string>
        {
            "core:skeleton", "core:skeleton_captain",
        };

        private EnemyBrain brain;
        private Assets.Project.Enemies.Scripts.EnemyHealth health;
        private EnemyVision vision;
        private Transform hero;
        private float nextScan;
        private float preferHeroUntil;
        /// <summary>
        /// True only while the last accepted SetFactionTarget call made here aimed at a faction
        /// enemy rather than the hero.
        /// </summary>
        private bool factionTarget;

        public static bool AreHostileIds(string a, string b)
        {
            // Hostile only across factions: two goblin ids, two skeleton ids, an unknown id or a
            // null all give false.
            return a != null && b != null &&
                   ((goblins.Contains(a) && skeletons.Contains(b)) ||
                    (skeletons.Contains(a) && goblins.Contains(b)));
        }

        public static bool CanFight(EnemyHealth a, EnemyHealth b)
        {
            if (a == null || b == null || a == b || !a.IsAlive || !b.IsAlive ||
                a.EncounterProtected || b.EncounterProtected ||
                a.TrainingOwner != null || b.TrainingOwner != null ||
                (a.GetComponent<EnemyBrain>()?.EncounterOwnsTarget ?? false) ||
                (b.GetComponent<EnemyBrain>()?.EncounterOwnsTarget ?? false))
                return false;

            var idA = a.GetComponent<Assets.Project.Enemies.Scripts.Setup.EnemyIdentity>();
            var idB = b.GetComponent<Assets.Project.Enemies.Scripts.Setup.EnemyIdentity>();
            // Bosses never join faction fights, whatever their id.
            if (idA?.Definition?.boss?.IsBoss == true || idB?.Definition?.boss?.IsBoss == true)
                return false;
            return AreHostileIds(idA?.EnemyId, idB?.EnemyId);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration, before the first scene loads, so the list starts
            // empty when play restarts without a domain reload.
            all.Clear();
        }

        private void Awake()
        {
            brain = GetComponent<EnemyBrain>();
            health = GetComponent<Assets.Project.Enemies.Scripts.EnemyHealth>();
            vision = GetComponent<EnemyVision>();
            hero = brain != null ? brain.player : null;
        }

        private void OnEnable() { if (!all.Contains(this)) all.Add(this); }
        private void OnDisable() { all.Remove(this); }

        public void PreferHero(Transform target)
        {
            if (target == null)
                return;
            hero = target;
            // For six seconds Scan targets the hero ahead of any faction enemy; zeroing nextScan
            // lets the very next Scan act on it.
            preferHeroUntil = Time.time + 6f;
            nextScan = 0f;
        }

        public void Retaliate(Transform attacker)
        {
            if (brain != null && CanFight(health, attacker != null ? attacker.GetComponent<EnemyHealth>() : null))
            {
                factionTarget = brain.SetFactionTarget(attacker);
                // Holds off the next Scan for 0.6 seconds instead of the usual 0.3, so the
                // retaliation is not overridden at once.
                nextScan = Time.time + 0.6f;
            }
        }

        private void Update()
        {
            Scan(Time.time);
        }

        public void Scan(float now)
        {
            if (now < nextScan || brain == null || !brain.enabled || health == null || !health.IsAlive || vision == null || brain.EncounterOwnsTarget)
                return;
            nextScan = now + 0.3f;

            // Without a hero given, look the player up by tag.
            if (hero == null)
            {
                var tagged = GameObject.FindGameObjectWithTag("Player");
                if (tagged != null)
                    hero = tagged.transform;
            }

            // For a while after PreferHero, the hero is the target.
            if (preferHeroUntil > now && hero != null)
            {
                if (brain.SetFactionTarget(hero))
                    factionTarget = false;
                return;
            }

            // Keep a current faction target while it can still be fought and seen.
            var player = brain.player != null ? brain.player.GetComponent<EnemyHealth>() : null;
            if (player != null && CanFight(health, player) &&
                vision.CanSee(player.transform, true, vision.detectionRange))
                return;

            EnemyHealth best = null;
            // Only enemies strictly closer than the detection range count; with a range of 10, a
            // foe 6 units away (36 < 100) qualifies and then tightens the bound to 36.
            var bestDistanceSq = vision.detectionRange * vision.detectionRange;
            foreach (var other in all)
            {
                if (other == null || other == this || other.brain == null || !other.brain.enabled || !CanFight(health, other.health))
                    continue;
                var distanceSq = (other.transform.position - transform.position).sqrMagnitude;
                // Besides the vision check, the line between both bodies at 0.65 units up must be
                // clear.
                if (distanceSq >= bestDistanceSq || !vision.CanSee(other.transform, false, 0f) ||
                    !Assets.Project.Core.Scripts.Combat.CombatSight.IsClear(transform.position + Vector3.up * 0.65f,
                        other.transform.position + Vector3.up * 0.65f))
                    continue;
                bestDistanceSq = distanceSq;
                best = other.health;
            }

            // The hero wins when visible and no farther away than the nearest faction enemy.
            if (hero != null && vision.CanSee(hero, false, 0f) &&
                (hero.position - transform.position).sqrMagnitude <= bestDistanceSq)
            {
                // If no foe was found, the bound is still the full range squared, so a visible
                // hero within range wins; on a tie the hero wins too.
                if (brain.SetFactionTarget(hero))
                    factionTarget = false;
                return;
            }

            // Only a faction choice made here is undone: with no foe left the hero comes back, and
            // the flag clears only if the brain accepts the change.
            if (best != null)
            {
                if (brain.SetFactionTarget(best.transform))
                    factionTarget = true;
            }
            else if (factionTarget && hero != null && brain.SetFactionTarget(hero))
            {
                factionTarget = false;
            }
        }
    }
}
