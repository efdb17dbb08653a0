using Assets.Project.Core.Scripts.Content;

namespace Assets.Project.Items.Scripts
{
    /// <summary>
    /// Resolves an item's row in every shop's stock list. The per-item <see cref="ItemData.shopCategory"/> wins; otherwise
    /// a deterministic inference from the item's kind — so the entire catalog is sorted with no data entry, and a designer
    /// only has to override the handful of items the heuristic gets wrong. Anything that falls through maps to
    /// <see cref="ShopCategory.None"/> and is treated as unstocked rather than invented.
    /// </summary>
    public static class ShopCategories
    {
        // Use effects the inference recognises that aren't expressible any other way.
        public const string LearnSpellEffect = "core:learn_spell";
        public const string RebirthEffect = "core:rebirth";

        /// <summary>
        /// Null maps to None. A shopCategory of Auto means "not set" and falls through to
        /// inference; an explicit None keeps the item off the shelves.
        /// </summary>
        public static ShopCategory Of(ItemData item)
        {
            if (item == null) return ShopCategory.None;
            if (item.shopCategory != ShopCategory.Auto) return item.shopCategory;

            switch (item.itemType)
            {
                case ItemType.QuestItem:
                    return ShopCategory.None;      // story gifts are never stocked

                case ItemType.Container:
                    return ShopCategory.Supplies;  // tonic flasks and the like

                case ItemType.Material:
                    // Infusion stones are forge parts, everything else is loot.
                    return WeaponForging.IsStone(item.Id) ? ShopCategory.Smithing : ShopCategory.Trophies;

                case ItemType.Miscellaneous:
                    return ShopCategory.Trophies;

                case ItemType.Consumable:
                    // Checked in this order because a learn-spell tome is also a consumable, and the spell it teaches is
                    // what should decide its shelf, not the fact that it gets used up.
                    if (!string.IsNullOrEmpty(item.learnedSpellId) || Is(item.useEffect, LearnSpellEffect) || Is(item.useEffect, RebirthEffect))
                        return ShopCategory.Arcane;
                    // The cure prefix is matched after trimming, ordinal and case-sensitive. Any
                    // drink or any positive restore is enough for Remedies.
                    if (ItemUse.IsDrink(item) || item.healthRestore > 0 || item.manaRestore > 0 || (item.useEffect ?? "").Trim().StartsWith("core:cure_", System.StringComparison.Ordinal))
                        return ShopCategory.Remedies;
                    return ShopCategory.Supplies;

                default:
                    // Everything else — gear. The kind and the equipment slot together decide the shelf.
                    switch (item.equipmentSlot)
                    {
                        case EquipmentSlot.Primary:
                        case EquipmentSlot.Reserve:
                            // Staffs in a weapon slot go with spell gear on Arcane rather than
                            // Weapons.
                            return item.weaponCategory == WeaponCategory.Staff ? ShopCategory.Arcane : ShopCategory.Weapons;
                        case EquipmentSlot.Shield:
                        case EquipmentSlot.ReserveOffHand:
                            return ShopCategory.Weapons;
                        case EquipmentSlot.Head:
                        case EquipmentSlot.Chest:
                        case EquipmentSlot.Legs:
                        case EquipmentSlot.Boots:
                            return ShopCategory.Armor;
                        case EquipmentSlot.Back:
                            return ShopCategory.Supplies;
                        case EquipmentSlot.Amulet:
                        case EquipmentSlot.Ring1:
                        case EquipmentSlot.Ring2:
                        case EquipmentSlot.Special:
                            return ShopCategory.Arcane;
                        default:
                            return ShopCategory.Trophies;
                    }
            }
        }

        private static bool Is(string value, string expected)
        {
            // Only the value is trimmed. A null value never matches because the expected constants
            // are non-null.
            return string.Equals(value?.Trim(), expected, System.StringComparison.Ordinal);
        }
    }
}
