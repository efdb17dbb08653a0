using System;

namespace Assets.Project.Player.Scripts.Combat
{
    /// <summary>Hit-time combat state. The timestamp is injected for deterministic tests.</summary>
    public sealed class BattleState
    {
        public const float Duration = 15f;
        /// <summary>
        /// Negative infinity keeps the state inactive until the first hit. Each hit restarts the
        /// full 15 seconds.
        /// </summary>
        private float _until = float.NegativeInfinity;

        public void RecordActivity(float now) => _until = now + Duration;
        public float Remaining(float now) => Math.Max(0f, _until - now);
        public bool IsActive(float now) => Remaining(now) > 0f;
    }
}
