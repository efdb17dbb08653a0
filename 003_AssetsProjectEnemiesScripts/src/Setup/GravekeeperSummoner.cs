/*
 * Summons one bone minion at a time for a boss while the boss is engaged or in combat. Start finds
 * the parent EnemyBrain and EnemyHealth, sets IndependentAttacks on the boss and schedules the
 * first cast 7 seconds out. Update finds floor to the boss's right, starts a visual and a sound,
 * then spawns the minion there after Telegraph seconds. No new cast starts while that minion
 * lives. Clear runs on death, evasion, disengaging or disable; it cancels the cast and destroys
 * the visual and the minion.
 */
using UnityEngine;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Enemies.Scripts.Fx;

namespace Assets.Project.Enemies.Scripts.Setup
{
    /// <summary>Gravekeeper bone summon; the boss owns this component instance.</summary>
    public sealed class GravekeeperSummoner : MonoBehaviour
    {
        public const float Interval = 13f;
        public const float Telegraph = 1.25f;
        private EnemyBrain owner;
        private EnemyHealth health;
        private EnemyHealth summoned;
        private float next;
        private float castAt = -1f;
        private Vector3 summonAt;
        private Fx.GravekeeperSummonVisual summonVisual;
        /// <summary>
        /// This is only ever 0 or 1, because only the last summoned minion is tracked.
        /// </summary>
        public int LivingSummons => summoned != null && summoned.CurrentHealth > 0f ? 1 : 0;
        /// <summary>
        /// A castAt of -1 means no telegraph is running.
        /// </summary>
        public bool IsCasting => castAt >= 0f;

        private void Start()
        {
            owner = GetComponentInParent<EnemyBrain>();
            if (owner != null) owner.IndependentAttacks = true;
            health = GetComponentInParent<EnemyHealth>();
            next = Time.time + 7f;
        }

        private void Update()
        {
            if (owner == null || health == null || health.CurrentHealth <= 0f || owner.IsFieldBossEvading)
            {
                Clear();
                return;
            }
            if (!owner.IsEngaged && !owner.InCombat)
            {
                Clear();
                return;
            }
            // While the minion lives, both the cast and the timer are frozen.
            if (LivingSummons > 0) return;
            if (castAt >= 0f)
            {
                if (Time.time < castAt + Telegraph) return;
                castAt = -1f;
                var prefab = EnemyDatabase.Instance != null ? EnemyDatabase.Instance.GenericEnemyPrefab : null;
                if (prefab != null)
                {
                    var minion = EnemyIdentity.Spawn(prefab, "core:gravekeeper_bones", summonAt,
                        owner.transform.rotation, null);
                    if (minion != null)
                    {
                        summoned = minion.GetComponent<EnemyHealth>();
                        // A summoned add earns no XP or loot.
                        if (summoned != null) summoned.NoRewards = true;
                        var ai = minion.GetComponent<EnemyBrain>();
                        if (ai != null) { ai.IndependentAttacks = true; ai.SetTerritory(owner.transform, 12f); }
                        minion.GetComponent<EnemyController>()?.PlaySpawn();
                        EnemyFx.Instance.Burst(summonAt, .65f, new Color(.4f, .9f, .72f, .65f), true,
                            new Color(.3f, .26f, .2f, .5f));
                    }
                }
                // The cooldown starts after the telegraph ends, even when the prefab or spawn was
                // missing.
                next = Time.time + Interval;
                return;
            }
            if (Time.time < next) return;
            // The probe starts 2 units to the boss's right and 3 up, and casts down 6 units onto
            // Ground or Obstacle layers only.
            if (!Physics.Raycast(owner.transform.position + owner.transform.right * 2f + Vector3.up * 3f,
                    Vector3.down, out var floor, 6f,
                    LayerMask.GetMask("Ground", "Obstacle"), QueryTriggerInteraction.Ignore))
            {
                // Retry soon: a blocked side must not stop the summon forever.
                next = Time.time + 2f; return;
            }
            summonAt = floor.point;
            castAt = Time.time;
            summonVisual = Assets.Project.Enemies.Scripts.Fx.GravekeeperSummonVisual.Play(summonAt);
            Sfx.Play("core:gravekeeper_gather", summonAt, 1f, 1f);
        }

        private void Clear()
        {
            castAt = -1f;
            if (summonVisual != null) Object.Destroy(summonVisual.gameObject);
            summonVisual = null;
            if (summoned != null) Object.Destroy(summoned.gameObject);
            summoned = null;
            // Any interruption restarts the 7-second warm-up delay.
            next = Time.time + 7f;
        }

        private void OnDisable() => Clear();
    }
}
