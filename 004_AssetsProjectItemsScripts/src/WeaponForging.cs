using Assets.Project.Core.Scripts.Localization;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    /// <summary>
    /// Weapon forging arithmetic. A weapon has a level (0..25) and a condition (0..100). Higher level lifts the attack
    /// directly; a worn or broken weapon hits for less.
    /// </summary>
    public static class WeaponForging
    {
        /// <summary>Top of the level track.</summary>
        public const int MaxLevel = 25;
        /// <summary>Fresh, unforged steel.</summary>
        public const int MaxDurability = 100;
        /// <summary>One durability point is lost per this many hits.</summary>
        public const int HitsPerDurabilityPoint = 6;

        public static bool IsWeapon(Item item)
        {
            // Only a single, non-stackable Weapon in the Primary slot with positive damage counts.
            // Wear and condition rules ignore everything else.
            if (item?.data == null || item.quantity != 1 || item.data.isStackable || item.data.itemType != ItemType.Weapon)
                return false;
            var slot = item.data.equipmentSlot;
            return slot == EquipmentSlot.Primary && item.data.damage > 0;
        }

        public static int Level(Item item)
        {
            // A null item reads as level 0, and stored levels outside 0..25 are clamped.
            return Mathf.Clamp(item != null ? item.reinforcementLevel : 0, 0, MaxLevel);
        }

        /// <summary>"Iron Dagger +3"— the suffix is omitted at +0 so an unforged weapon reads exactly as it always did.</summary>
        public static string Name(Item item)
        {
            if (item?.data == null) return "Weapon";
            return Loc.T(item.data.itemName) + (Level(item) > 0 ? $" +{Level(item)}" : "");
        }

        /// <summary>Base damage plus the level bonus: +6% of base per level (rounded, minimum +1 per level) so a dagger
        /// and a greatsword both visibly grow, without one of them trampling the other.</summary>
        public static int DamageAt(Item item, int level)
        {
            if (item?.data == null) return 0;
            level = Mathf.Clamp(level, 0, MaxLevel);
            // With base 10 at level 3, round(1.8)=2 is below the +3 floor, giving 13. With base
            // 100 at level 3, the result is 118.
            return item.data.damage + Mathf.Max(level, Mathf.RoundToInt(item.data.damage * 0.06f * level));
        }

        public static float ConditionMultiplier(Item item)
        {
            if (!IsWeapon(item)) return 1f;
            // Durability 0 or below gives half damage, 1..20 gives 80%, and anything above gives
            // full damage. Non-weapons always give 1.
            return item.durability <= 0 ? 0.5f : (item.durability <= 20 ? 0.8f : 1f);
        }

        /// <summary>The displayed attack: level damage times the condition multiplier.</summary>
        public static int Damage(Item item)
        {
            // For example, 13 × 0.8 = 10.4 shows as 10.
            return Mathf.RoundToInt(DamageAt(item, Level(item)) * ConditionMultiplier(item));
        }

        public static bool IsBroken(Item item)
        {
            return IsWeapon(item) && item.durability <= 0;
        }

        /// <summary>Counts one hit of wear; returns true when a durability point was lost.</summary>
        public static bool Wear(Item item) => Wear(item, out _);

        public static bool Wear(Item item, out bool broke)
        {
            broke = false;
            if (!IsWeapon(item) || item.durability <= 0) return false;
            // The counter is incremented before the check, so every sixth hit costs a point and
            // resets it. A broken weapon gains no wear.
            if (++item.wear < HitsPerDurabilityPoint) return false;
            item.wear = 0;
            item.durability = Mathf.Clamp(item.durability - 1, 0, MaxDurability);
            broke = item.durability == 0;
            return true;
        }

        public static string StoneId(int tier)
        {
            // Tier 9 has its own id. Any other tier number is formatted as given, without a range
            // check.
            return tier == 9 ? "core:ancient_forge_stone" : $"core:smithing_stone_{tier}";
        }

        public static bool IsStone(string id)
        {
            // Only tiers 1 through 9 count as stones.
            for (int t = 1; t <= 9; t++)
                if (id == StoneId(t)) return true;
            return false;
        }

        public static string StoneName(int tier)
        {
            return tier == 9 ? "Ancient smithing stone" : $"Smithing stone shard [{tier}]";
        }
    }
}
