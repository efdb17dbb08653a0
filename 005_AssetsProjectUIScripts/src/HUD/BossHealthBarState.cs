using UnityEngine;

namespace Assets.Project.UI.Scripts.HUD
{
    /// <summary>
    /// Pure smoothing state for a boss HP bar.
    /// Damage drains immediately while a delayed ghost follows and keeps accumulating if hits
    /// arrive before the previous loss is displayed. Healing raises the ghost immediately.
    /// </summary>
    public sealed class BossHealthBarState
    {
        public const float HoldSeconds = 0.65f;

        private float _previous;
        private float _holdUntil;
        private bool _initialized;

        public float Health { get; private set; }
        public float Chip { get; private set; }
        public float Damage { get; private set; }

        public void SetHealth(float current, float maximum, float time)
        {
            var fraction = maximum > 0f ? Mathf.Clamp01(current / maximum) : 0f;
            // The first value snaps both bars with no drain animation.
            if (!_initialized)
            {
                _initialized = true;
                Health = Chip = fraction;
                _previous = current;
                return;
            }

            // Damage is in raw health units, not a fraction. A hit inside the hold window adds to
            // it; a later hit starts over. For example, a hit of 10 at t=0 and 5 at t=0.5 gives
            // Damage 15, held until 1.15.
            if (current < _previous && fraction < Health)
            {
                Damage = (time <= _holdUntil ? Damage : 0f) + (_previous - current);
                _holdUntil = time + HoldSeconds;
            }
            else if (fraction > Health)
            {
                // Healing lifts the ghost at once and cancels the pending loss.
                Chip = fraction;
                Damage = 0f;
                _holdUntil = time;
            }

            Health = fraction;
            _previous = current;
        }

        public void Tick(float time, float delta)
        {
            if (time < _holdUntil)
                return;
            // After the hold, the ghost drains at 0.55 of a full bar per second, so a full bar
            // takes about 1.8 s.
            Chip = Mathf.MoveTowards(Chip, Health, Mathf.Max(0f, delta) * 0.55f);
            // Damage clears 1.1 s after the hold ends.
            if (time > _holdUntil + 1.1f)
                Damage = 0f;
        }
    }
}
