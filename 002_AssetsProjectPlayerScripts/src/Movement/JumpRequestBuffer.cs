namespace Assets.Project.Player.Scripts.Movement
{
    /// <summary>
    /// Remembers a jump request that arrived mid-attack, so it fires the moment the swing allows one instead of being dropped.
    /// </summary>
    public sealed class JumpRequestBuffer
    {
        private float _expires = float.NegativeInfinity;

        /// <summary>Seconds a mid-attack request is kept alive before it is discarded.</summary>
        public float BufferTime { get; set; } = 0.65f;

        public void Press(float now, bool duringAttack)
        {
            // A press outside an attack clears any pending request instead of buffering it.
            _expires = duringAttack ? now + BufferTime : float.NegativeInfinity;
        }

        public void Clear()
        {
            _expires = float.NegativeInfinity;
        }

        /// <summary>Returns true once for a buffered request, but only when <paramref name="canJump"/> is true.</summary>
        public bool TryConsume(float now, bool canJump)
        {
            // For example, a press at 2.0 with BufferTime 0.65 can be consumed through 2.65. With
            // nothing buffered, _expires is negative infinity, so this always returns false.
            if (now > _expires)
            {
                Clear();
                return false;
            }

            // The request stays pending, not cleared, until it either fires or expires.
            if (!canJump)
            {
                return false;
            }

            Clear();
            return true;
        }
    }
}
