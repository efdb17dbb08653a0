using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Stats
{
    /// <summary>
    /// The five-point attribute sheet - Vitality, Endurance, Strength, Dexterity, Intelligence.
    /// Every character starts at 10 in each. A level grants three points (level 1 has none), and
    /// no attribute exceeds 99 - you can't min-max everything.
    ///
    /// Returns rise along a softening curve: early points pay most, mid points a little less, and
    /// points past 30 and past 50 pay almost nothing. So a 10 → 20 is a clear gain, 20 → 30
    /// still matters, 30 → 50 is worth less, and past 50 each point is marginal. (The 30/50
    /// "tiers" are just the two softer legs of this one curve - there's no separate 31–50 or
    /// 51–99 formula. Past 30 a point still counts, only more slowly; past 50 less slowly still.)
    /// This file is the single place those curves live; the derived stats below are pure
    /// functions of the attribute values, so combat and UI never fork.
    /// </summary>
    public static class AttributeRules
    {
        /// <summary>
        /// Every attribute begins here, and Gain measures from this value, so at 10 an attribute
        /// adds nothing to any derived stat.
        /// </summary>
        public const int StartValue = 10;
        public const int PointsPerLevel = 3;
        public const int MaxValue = 99;

        /// <summary>Where each softer leg of the gain curve begins (see the class summary).</summary>
        public const int FirstSoftCap = 30;
        public const int SecondSoftCap = 50;

        public const float BaseLoad = 45f;

        /// <summary>Attribute points granted at a level - level 1 grants none, then three per level.</summary>
        public static int PointsForLevel(int level)
        {
            // Level 1 or below gives 0 points; level 5 gives (5 - 1) * 3 = 12. A zero or negative
            // level clamps to 0 rather than going negative.
            return Mathf.Max(0, level - 1) * PointsPerLevel;
        }

        /// <summary>
        /// Returns earned above the start value of 10 along the three-leg softening curve used
        /// by every derived effect - see the class summary for the legs. Negative
        /// "gains" (a debuff below 10) scale at the early leg's rate, so the curve stays
        /// continuous through zero.
        /// </summary>
        public static float Gain(int value, float early, float mid, float late)
        {
            // Exactly 10 returns 0. Below 10 the result is negative, e.g. 8 with early 3 gives -6.
            if (value <= StartValue)
            {
                return (value - StartValue) * early;
            }

            // Worked example with the health rates (3, 1.5, 0.5): 40 gives (30 - 10) * 3 = 60,
            // plus (40 - 30) * 1.5 = 15, so 75 in total. 60 gives 60 + 20 * 1.5 + 10 * 0.5 = 95.
            var gain = ((Mathf.Min(value, FirstSoftCap) - StartValue) * early);
            if (value > FirstSoftCap)
            {
                // Each leg is capped at its own upper bound, so a value past 50 still earns the
                // full 20 points of the middle leg.
                gain += (Mathf.Min(value, SecondSoftCap) - FirstSoftCap) * mid;
            }

            if (value > SecondSoftCap)
            {
                gain += (value - SecondSoftCap) * late;
            }

            return gain;
        }

        public static float MaxHealth(float baseHealth, int vitality)
        {
            // Floored at 1 so a large debuff below 10 never leaves zero or negative health.
            return Mathf.Max(1f, baseHealth + Gain(vitality, 3f, 1.5f, 0.5f));
        }

        public static float MaxStamina(float baseStamina, int endurance)
        {
            // Floored at 10, so stamina never drops below that however low Endurance goes.
            return Mathf.Max(10f, baseStamina + Gain(endurance, 2f, 1f, 0.5f));
        }

        public static float MaxMana(float baseMana, int intelligence)
        {
            // Floored at 0; mana can reach zero but never goes negative.
            return Mathf.Max(0f, baseMana + Gain(intelligence, 6f, 3f, 1f));
        }

        /// <summary>How much you can carry before rolling, running and jumping degrade.</summary>
        public static float MaxLoad(int endurance, int strength)
        {
            // Strength's late rate is 0, so Strength past 50 adds no load. At END 10 and STR 10
            // this gives 45; at END 30 and STR 30 it gives 45 + 30 + 10 = 85. The result never
            // drops below 5.
            return Mathf.Max(5f, BaseLoad + Gain(endurance, 1.5f, 1f, 0.5f) + Gain(strength, 0.5f, 0.25f, 0f));
        }

        /// <summary>
        /// Fraction of weapon scaling that actually counts: 0 at 10, approaching 1 at max.
        /// </summary>
        public static float Saturation(int value)
        {
            // At 50 this gives 20 * 0.025 + 20 * 0.0125 = 0.75. At 99 it gives 0.75 + 49 * 0.005 =
            // 0.995. Anything at or below 10 clamps to 0.
            return Mathf.Clamp01(Gain(value, 0.025f, 0.0125f, 0.005f));
        }

        /// <summary>Weapon scaling coefficient for one attribute at a given value.</summary>
        public static float PhysicalScaling(int value)
        {
            // At 30 this gives 2.0, at 50 it gives 2.8, and at 99 it gives 3.535. Values below 10
            // clamp to 0, so the coefficient is never negative.
            return Mathf.Max(0f, Gain(value, 0.1f, 0.04f, 0.015f));
        }

        /// <summary>Letter grade from a scaling coefficient.</summary>
        public static string Grade(float coefficient)
        {
            // Thresholds are tested from highest down, so they must stay in descending order. Zero
            // or a negative coefficient falls through to the dash.
            if (coefficient >= 1.4f) return "S";
            if (coefficient >= 1.1f) return "A";
            if (coefficient >= 0.8f) return "B";
            if (coefficient >= 0.5f) return "C";
            if (coefficient >= 0.25f) return "D";
            return coefficient > 0f ? "E" : "–";
        }

        public static string DisplayName(CharacterAttribute attribute)
        {
            switch (attribute)
            {
                case CharacterAttribute.Vitality: return "Vitality";
                case CharacterAttribute.Endurance: return "Endurance";
                case CharacterAttribute.Strength: return "Strength";
                case CharacterAttribute.Dexterity: return "Dexterity";
                case CharacterAttribute.Intelligence: return "Intelligence";
                // An attribute without a case here shows its raw enum name.
                default: return attribute.ToString();
            }
        }

        public static string ShortName(CharacterAttribute attribute)
        {
            switch (attribute)
            {
                case CharacterAttribute.Vitality: return "VIT";
                case CharacterAttribute.Endurance: return "END";
                case CharacterAttribute.Strength: return "STR";
                case CharacterAttribute.Dexterity: return "DEX";
                case CharacterAttribute.Intelligence: return "INT";
                default: return "?";
            }
        }

        public static string Description(CharacterAttribute attribute)
        {
            switch (attribute)
            {
                case CharacterAttribute.Vitality: return "Raises health (and, with it, posture).";
                case CharacterAttribute.Endurance: return "Raises stamina and equip load.";
                case CharacterAttribute.Strength: return "Raises damage of strength weapons and a little equip load.";
                case CharacterAttribute.Dexterity: return "Raises damage of dexterity weapons and the bow.";
                case CharacterAttribute.Intelligence: return "Raises mana and spell damage.";
                default: return "";
            }
        }
    }
}
