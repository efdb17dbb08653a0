namespace Assets.Project.Player.Scripts.Movement
{
    /// <summary>
    /// Decides, once per tick, whether the hero is "in combat": true while engaged, and it drops off
    /// <see cref="Grace"/> seconds after the last engagement ends.
    /// </summary>
    public sealed class CombatPresence
    {
        public const float DefaultGrace = 3.0f;

        public float Grace;

        /// <summary>
        /// Negative infinity keeps InCombat false until the first engagement.
        /// </summary>
        private float _lastEngagedAt = float.NegativeInfinity;

        public CombatPresence(float grace = DefaultGrace) => Grace = grace;

        public bool InCombat { get; private set; }

        public bool Tick(bool engaged, float now)
        {
            if (engaged)
            {
                _lastEngagedAt = now;
            }

            // For example, with Grace 3 and the last engagement at 10, this stays true through now
            // = 13.
            InCombat = now - _lastEngagedAt <= Grace;
            return InCombat;
        }
    }
}
