using UnityEngine;

namespace Assets.Project.Core.Scripts.Stats
{
    /// <summary>
    /// Poise - resistance to posture damage. Higher Poise scales down the posture a hit deals,
    /// and a hit that is small enough relative to Poise is shrugged off entirely.
    /// </summary>
    public static class PoiseRules
    {
        /// <summary>
        /// A posture hit SHRUGS when it is at most this fraction of Poise.
        /// </summary>
        public const float ShrugFraction = 0.4f;

        /// <summary>
        /// Multiplier on posture damage taken. Poise has no base defense by itself - Poise 0
        /// means a hit lands unmitigated.
        /// </summary>
        public static float PostureTakenMultiplier(float poise)
        {
            // Poise 0 gives 1 (full posture damage), 100 gives 0.5, and 300 gives 0.25. Negative
            // poise is treated as 0.
            return 100f / (100f + Mathf.Max(0f, poise));
        }

        /// <summary>True when a posture hit is small enough to be negated outright.</summary>
        public static bool ShrugsOff(float postureDamage, float poise)
        {
            // With poise 50, hits of 20 or less are shrugged off. Poise 0 never shrugs, not even a
            // zero hit.
            return poise > 0f && postureDamage <= poise * ShrugFraction;
        }
    }
}
