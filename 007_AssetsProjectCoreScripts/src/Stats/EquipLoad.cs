using System;

namespace Assets.Project.Core.Scripts.Stats
{
    /// <summary>
    /// Carry load →
    /// movement. The running total of equipped items' weights sits against the capacity MaxLoad
    /// derives from attributes (Endurance + Strength). Four tiers: Light rolls faster, farther
    /// and cheaper; Medium is normal; Heavy rolls are slow and costly; Overloaded - load above
    /// capacity - you can't roll, run or jump, and you move more slowly.
    /// </summary>
    public static class EquipLoad
    {
        /// <summary>Up to this fraction of capacity is Light.</summary>
        public const float LightLimit = 0.3f;

        /// <summary>Up to this fraction is Medium; above it (and up to 100%) is Heavy.</summary>
        public const float MediumLimit = 0.7f;

        /// <summary>
        /// Both limits are inclusive, so a ratio of exactly 0.3 is Light. Example: weight 30
        /// against capacity 85 gives about 0.353, which is Medium.
        /// </summary>
        public static LoadTier TierFor(float weight, float maxLoad)
        {
            var ratio = Ratio(weight, maxLoad);
            if (ratio <= LightLimit)
            {
                return LoadTier.Light;
            }

            if (ratio <= MediumLimit)
            {
                return LoadTier.Medium;
            }

            // The small tolerance keeps a load equal to capacity in Heavy when float rounding
            // pushes the ratio just above 1.
            return ratio <= 1f + 0.0001f ? LoadTier.Heavy : LoadTier.Overloaded;
        }

        public static float Ratio(float weight, float maxLoad)
        {
            // Zero or negative weight counts as empty, so it is Light even when capacity is 0.
            if (weight <= 0f)
            {
                return 0f;
            }

            // Any positive weight against a zero or negative capacity gives infinity, which always
            // lands in Overloaded.
            return maxLoad > 0f ? weight / maxLoad : float.PositiveInfinity;
        }

        public static LoadEffects EffectsOf(LoadTier tier)
        {
            switch (tier)
            {
                case LoadTier.Light:
                    return new LoadEffects
                    {
                        RollSpeed = 1.15f, RollInvulnerability = 1.2f, RollStaminaCost = 0.85f,
                        StaminaRegen = 1f, SprintSpeed = 1f, MoveSpeed = 1f,
                        CanRoll = true, CanSprint = true, CanJump = true
                    };

                case LoadTier.Heavy:
                    return new LoadEffects
                    {
                        RollSpeed = 0.75f, RollInvulnerability = 0.7f, RollStaminaCost = 1.3f,
                        StaminaRegen = 0.85f, SprintSpeed = 0.9f, MoveSpeed = 1f,
                        CanRoll = true, CanSprint = true, CanJump = true
                    };

                // The roll figures match Heavy, but CanRoll is false, so those figures apply only
                // to a caller that ignores the flag.
                case LoadTier.Overloaded:
                    return new LoadEffects
                    {
                        RollSpeed = 0.75f, RollInvulnerability = 0.7f, RollStaminaCost = 1.3f,
                        StaminaRegen = 0.7f, SprintSpeed = 0.65f, MoveSpeed = 0.65f,
                        CanRoll = false, CanSprint = false, CanJump = false
                    };

                // Covers Medium and any unlisted tier: every multiplier is 1 and every action is
                // allowed.
                default:
                    return new LoadEffects
                    {
                        RollSpeed = 1f, RollInvulnerability = 1f, RollStaminaCost = 1f,
                        StaminaRegen = 1f, SprintSpeed = 1f, MoveSpeed = 1f,
                        CanRoll = true, CanSprint = true, CanJump = true
                    };
            }
        }

        public static string DisplayName(LoadTier tier)
        {
            switch (tier)
            {
                case LoadTier.Light: return "Light";
                case LoadTier.Heavy: return "Heavy";
                case LoadTier.Overloaded: return "Overloaded";
                // Medium and any unlisted tier both display as "Medium".
                default: return "Medium";
            }
        }

        public static string Description(LoadTier tier)
        {
            switch (tier)
            {
                case LoadTier.Light: return "Fast roll and longer invincibility.";
                case LoadTier.Heavy: return "Slow, costly roll; stamina recovers more slowly.";
                case LoadTier.Overloaded: return "You can't roll, run or jump.";
                default: return "Normal roll.";
            }
        }

        /// <summary>Accessor for the hero's current load tier; Medium until replaced.</summary>
        public static Func<LoadTier> Hero = () => LoadTier.Medium;
    }
}
