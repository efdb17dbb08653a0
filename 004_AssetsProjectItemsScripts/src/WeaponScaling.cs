using System.Text;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Stats;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    /// <summary>
    /// Attribute-graded weapon damage. Each weapon carries up to three coefficients (strength, dexterity and
    /// intelligence on ItemData, default 0). Strength and dexterity scale through AttributeRules.PhysicalScaling,
    /// intelligence through AttributeRules.Saturation.
    /// </summary>
    public static class WeaponScaling
    {
        /// <summary>The three stats a weapon can scale with, in display order.</summary>
        public static readonly CharacterAttribute[] Scalable =
        {
            CharacterAttribute.Strength, CharacterAttribute.Dexterity, CharacterAttribute.Intelligence
        };

        /// <summary>The coefficient for this stat on this weapon. Negative values from bad data clamp to 0.</summary>
        public static float Coefficient(ItemData data, CharacterAttribute attribute)
        {
            // A null data gives 0 for every stat, and so does an attribute outside the three
            // scalable ones.
            if (data == null) return 0f;
            switch (attribute)
            {
                case CharacterAttribute.Strength: return Mathf.Max(0f, data.strengthScaling);
                case CharacterAttribute.Dexterity: return Mathf.Max(0f, data.dexterityScaling);
                case CharacterAttribute.Intelligence: return Mathf.Max(0f, data.intelligenceScaling);
                default: return 0f;
            }
        }

        /// <summary>Does this weapon have any attribute grading at all?</summary>
        public static bool Scales(ItemData data)
        {
            return Coefficient(data, CharacterAttribute.Strength) > 0f
                || Coefficient(data, CharacterAttribute.Dexterity) > 0f
                || Coefficient(data, CharacterAttribute.Intelligence) > 0f;
        }

        /// <summary>Fraction added on top of the base damage: each scaled stat contributes its coefficient times its
        /// tier speed (AttributeRules.PhysicalScaling, or Saturation for intelligence). 0.98 means +98%.</summary>
        public static float BonusFraction(ItemData data, AttributeValues attributes)
        {
            // Without data the bonus is 0, so Scaled returns the base damage and BonusDamage
            // returns 0.
            if (data == null) return 0f;
            float bonus = 0f;
            foreach (var attribute in Scalable)
            {
                // Intelligence uses the Saturation curve, while strength and dexterity use
                // PhysicalScaling.
                float speed = attribute == CharacterAttribute.Intelligence
                    ? AttributeRules.Saturation(attributes[attribute])
                    : AttributeRules.PhysicalScaling(attributes[attribute]);
                // For example, a coefficient of 0.5 at a speed of 0.8 adds 0.4, or +40%.
                bonus += Coefficient(data, attribute) * speed;
            }
            return bonus;
        }

        /// <summary>Base damage after the attribute bonus.</summary>
        public static float Scaled(float baseDamage, ItemData data, AttributeValues attributes)
        {
            // For example, base 100 with a fraction of 0.98 gives 198.
            return baseDamage * (1f + BonusFraction(data, attributes));
        }

        /// <summary>The attribute bonus rounded to whole damage points.</summary>
        public static int BonusDamage(float baseDamage, ItemData data, AttributeValues attributes)
        {
            // Only the bonus is rounded, so base plus this value can differ by one from rounding
            // Scaled. Mathf.RoundToInt sends halves to the even number, so 2.5 becomes 2.
            return Mathf.RoundToInt(baseDamage * BonusFraction(data, attributes));
        }

        /// <summary>Grade line listing each scaled stat's short name and grade, using the shared grade scale.</summary>
        public static string GradeLine(ItemData data)
        {
            var sb = new StringBuilder();
            foreach (var attribute in Scalable)
            {
                float coefficient = Coefficient(data, attribute);
                // Stats with no grading are left out, so a weapon with no scaling, or null data,
                // gives an empty line.
                if (coefficient <= 0f) continue;
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(Loc.T(AttributeRules.ShortName(attribute))).Append(' ').Append(AttributeRules.Grade(coefficient));
            }
            return sb.ToString();
        }
    }
}
