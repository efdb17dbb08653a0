using Assets.Project.Core.Scripts.Combat;

namespace Assets.Project.Player.Scripts.Combat
{
    /// <summary>
    /// The short guard window. Raising the guard only arms the window;
    /// each raise may use it once and then waits the rearm time. Holding the
    /// guard never re-arms it. Pure math so the rule is testable without a scene.
    /// </summary>
    public sealed class GuardTiming
    {
        private float _raisedAt = float.NegativeInfinity;
        private float _lastWindowAt = float.NegativeInfinity;
        private bool _windowOpen;

        public float PerfectWindow { get; set; } = .15f;
        public float PartialWindow { get; set; } = .32f;
        public float RearmTime { get; set; } = .45f;
        public bool IsRaised { get; private set; }

        public void Raise(float now)
        {
            // A repeat raise is ignored, so the window age counts from the first raise.
            if (IsRaised) return;
            IsRaised = true;
            _raisedAt = now;
            // Raises at 1.0 and 1.3 are 0.3 apart, under 0.45, so the second gets no window. The
            // first raise always arms.
            _windowOpen = now - _lastWindowAt >= RearmTime;
            if (_windowOpen) _lastWindowAt = now;
        }

        public void Lower() => IsRaised = false;

        public GuardResult Evaluate(float now)
        {
            if (!IsRaised) return GuardResult.Unguarded;
            if (_windowOpen)
            {
                float age = now - _raisedAt;
                // Up to 0.15 s is perfect and up to 0.32 s partial. After that, or with no window,
                // it is absorbed.
                if (age <= PerfectWindow) return GuardResult.Perfect;
                if (age <= PartialWindow) return GuardResult.Partial;
            }
            return GuardResult.Absorbed;
        }

        /// <summary>
        /// After a parry the next raise arms regardless of rearm time.
        /// </summary>
        public void Parried() => _lastWindowAt = float.NegativeInfinity;
    }
}
