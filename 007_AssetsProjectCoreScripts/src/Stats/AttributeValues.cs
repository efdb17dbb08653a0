/*
 * A five-integer value type that serves both as a character's attributes and as a set of
 * per-attribute bonuses. The indexer maps CharacterAttribute to its field, the operators combine
 * two sets field by field, and Clamped bounds each field. Equality and hashing cover all five
 * fields, so equal sets behave the same as dictionary keys.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Stats
{
    /// <summary>
    /// A full set of the five attribute values, usable both for current attributes and for
    /// per-attribute bonuses.
    /// </summary>
    [Serializable]
    public struct AttributeValues : IEquatable<AttributeValues>
    {
        /// <summary>
        /// Matches the five fields below.
        /// </summary>
        public const int Count = 5;

        public int vitality;
        public int endurance;
        public int strength;
        public int dexterity;
        public int intelligence;

        public AttributeValues(int vitality, int endurance, int strength, int dexterity, int intelligence)
        {
            this.vitality = vitality;
            this.endurance = endurance;
            this.strength = strength;
            this.dexterity = dexterity;
            this.intelligence = intelligence;
        }

        public static AttributeValues All(int value)
        {
            return new AttributeValues(value, value, value, value, value);
        }

        /// <summary>
        /// Unknown enum values read as 0, and writes to them are dropped without error.
        /// </summary>
        public int this[CharacterAttribute attribute]
        {
            get
            {
                switch (attribute)
                {
                    case CharacterAttribute.Vitality: return vitality;
                    case CharacterAttribute.Endurance: return endurance;
                    case CharacterAttribute.Strength: return strength;
                    case CharacterAttribute.Dexterity: return dexterity;
                    case CharacterAttribute.Intelligence: return intelligence;
                    default: return 0;
                }
            }
            set
            {
                switch (attribute)
                {
                    case CharacterAttribute.Vitality: vitality = value; break;
                    case CharacterAttribute.Endurance: endurance = value; break;
                    case CharacterAttribute.Strength: strength = value; break;
                    case CharacterAttribute.Dexterity: dexterity = value; break;
                    case CharacterAttribute.Intelligence: intelligence = value; break;
                }
            }
        }

        /// <summary>
        /// JsonIgnore keeps this derived sum out of Newtonsoft output; it is recomputed on every
        /// read, e.g. All(10).Total is 50.
        /// </summary>
        [JsonIgnore] public int Total { get { return vitality + endurance + strength + dexterity + intelligence; } }

        /// <summary>
        /// Field-by-field sum: All(10) plus a bonus of (0, 0, 5, 0, 0) gives strength 15 and leaves
        /// the rest at 10.
        /// </summary>
        public static AttributeValues operator +(AttributeValues a, AttributeValues b)
        {
            return new AttributeValues(
                a.vitality + b.vitality,
                a.endurance + b.endurance,
                a.strength + b.strength,
                a.dexterity + b.dexterity,
                a.intelligence + b.intelligence);
        }

        /// <summary>
        /// Field-by-field difference, which can go negative: All(10) minus All(12) is All(-2).
        /// Clamped can bound the result.
        /// </summary>
        public static AttributeValues operator -(AttributeValues a, AttributeValues b)
        {
            return new AttributeValues(
                a.vitality - b.vitality,
                a.endurance - b.endurance,
                a.strength - b.strength,
                a.dexterity - b.dexterity,
                a.intelligence - b.intelligence);
        }

        /// <summary>
        /// Each field is clamped on its own: (5, 120, 10, 10,
        /// 10).Clamped(AttributeRules.StartValue, AttributeRules.MaxValue) gives (10, 99, 10, 10,
        /// 10).
        /// </summary>
        public AttributeValues Clamped(int min, int max)
        {
            return new AttributeValues(
                Mathf.Clamp(vitality, min, max),
                Mathf.Clamp(endurance, min, max),
                Mathf.Clamp(strength, min, max),
                Mathf.Clamp(dexterity, min, max),
                Mathf.Clamp(intelligence, min, max));
        }

        public bool Equals(AttributeValues other)
        {
            return vitality == other.vitality && endurance == other.endurance &&
                   strength == other.strength && dexterity == other.dexterity &&
                   intelligence == other.intelligence;
        }

        public override bool Equals(object obj)
        {
            // A boxed AttributeValues compares by value; any other object type, or null, is
            // unequal.
            return obj is AttributeValues && Equals((AttributeValues)obj);
        }

        public override int GetHashCode()
        {
            // A base-31 polynomial over the fields in declaration order, so swapped values hash
            // differently. All(10) gives 9543050.
            return (((vitality * 31 + endurance) * 31 + strength) * 31 + dexterity) * 31 + intelligence;
        }

        public override string ToString()
        {
            return $"VIT {vitality}, FOL {endurance}, FOR {strength}, DES {dexterity}, INT {intelligence}";
        }
    }
}
