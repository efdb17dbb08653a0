using UnityEngine;
using Assets.Project.Core.Scripts;
using GameState = Assets.Project.Core.Scripts.GameState;
using Assets.Project.Enemies.Scripts;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// An attacker in a guard-defense encounter. It raids the guarded objective; once the gate
    /// is closed, or for a few seconds after it is hurt while the guard change has been accepted,
    /// it goes for the player instead.
    /// </summary>
    public sealed class GuardDefenseRaider : MonoBehaviour
    {
        const float RetaliateSeconds = 5f;

        EnemyBrain brain;
        EnemyHealth health;
        Transform guard;
        Transform hero;
        float previous;
        float retaliateUntil;
        bool gateClosed;

        /// <summary>From now on this attacker targets the player instead of the objective.</summary>
        public void GateClosed()
        {
            gateClosed = true;
        }

        public void Configure(Transform objective, Transform player)
        {
            guard = objective;
            hero = player;
            brain = GetComponent<EnemyBrain>();
            health = GetComponent<EnemyHealth>();
            // Seeded with the current health so the first change event compares against it rather
            // than against zero.
            previous = health.CurrentHealth;
            health.OnHealthChanged += Hurt;
            brain.SetEncounterTarget(guard);
            brain.OnAlerted(guard.position);
        }

        /// <summary>
        /// previous is updated on every change, heals included, so only a drop below the last
        /// reported value arms the timer.
        /// </summary>
        void Hurt(float current, float max)
        {
            // Lost health only makes it retaliate once the guard change has been accepted.
            if (current < previous && GameState.ChangingGuard.Accepted)
                retaliateUntil = Time.time + RetaliateSeconds;

            previous = current;
        }

        void Update()
        {
            // Until Configure has run, health and brain are null and the raider does nothing.
            if (health == null || !health.IsAlive || brain == null || !brain.enabled)
                return;

            bool defender = gateClosed || Time.time < retaliateUntil;
            // Without a player, even a defending raider keeps targeting the objective.
            Transform target = defender && hero != null ? hero : guard;

            if (target != null) brain.SetEncounterTarget(target);
        }

        void OnDestroy()
        {
            if (health != null) health.OnHealthChanged -= Hurt;
        }
    }
}
