using Assets.Project.Core.Scripts.Stats;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Items.Scripts.Equipment
{
    /// <summary>
    /// Holds one item per slot, enforces hand pairing and requirements, and raises events on every
    /// change.
    /// </summary>
    [Serializable]
    public class EquipmentContainer
    {
        private Dictionary<EquipmentSlot, Item> equippedItems;
        // Set while restoring a save: item requirements are not checked then.
        private bool restoring;

        /// <summary>
        /// The flag must stay set across both CanEquip and the CanEquip inside EquipItemInSlot. The
        /// finally clears it even when a check or an event handler throws.
        /// </summary>
        public bool RestoreItemInSlot(Item item, EquipmentSlot slot)
        {
            restoring = true;
            try
            {
                if (!CanEquip(item, slot)) return false;
                EquipItemInSlot(item, slot);
                return true;
            }
            finally { restoring = false; }
        }

        public EquipmentContainer()
        {
            equippedItems = new Dictionary<EquipmentSlot, Item>();
            InitializeSlots();
        }

        /// <summary>
        /// Every slot except None gets a key, so None always reads as empty and returns null.
        /// </summary>
        private void InitializeSlots()
        {
            equippedItems[EquipmentSlot.Head] = null;
            equippedItems[EquipmentSlot.Chest] = null;
            equippedItems[EquipmentSlot.Legs] = null;
            equippedItems[EquipmentSlot.Boots] = null;
            equippedItems[EquipmentSlot.Primary] = null;
            equippedItems[EquipmentSlot.Shield] = null;
            equippedItems[EquipmentSlot.Back] = null;
            equippedItems[EquipmentSlot.Amulet] = null;
            equippedItems[EquipmentSlot.Ring1] = null;
            equippedItems[EquipmentSlot.Ring2] = null;
            equippedItems[EquipmentSlot.Special] = null;
            equippedItems[EquipmentSlot.Reserve] = null;
            equippedItems[EquipmentSlot.ReserveOffHand] = null;
        }

        // ───── Weapon sets ─────
        //
        // The Reserve and ReserveOffHand slots hold a second weapon set.
        // They add weight but no armor, damage, attributes or set bonuses.

        public static bool IsReserveSlot(EquipmentSlot slot) =>
            slot == EquipmentSlot.Reserve || slot == EquipmentSlot.ReserveOffHand;

        public static bool IsMainHandSlot(EquipmentSlot slot) =>
            slot == EquipmentSlot.Primary || slot == EquipmentSlot.Reserve;

        /// <summary>
        /// Hands pair up: each main-hand slot has an off-hand partner slot.
        /// </summary>
        public static bool IsOffHandSlot(EquipmentSlot slot) =>
            slot == EquipmentSlot.Shield || slot == EquipmentSlot.ReserveOffHand;

        /// <summary>
        /// Non-hand slots map to None, which GetEquippedItem answers with null.
        /// </summary>
        public static EquipmentSlot PartnerOf(EquipmentSlot slot)
        {
            switch (slot)
            {
                case EquipmentSlot.Primary: return EquipmentSlot.Shield;
                case EquipmentSlot.Shield: return EquipmentSlot.Primary;
                case EquipmentSlot.Reserve: return EquipmentSlot.ReserveOffHand;
                case EquipmentSlot.ReserveOffHand: return EquipmentSlot.Reserve;
                default: return EquipmentSlot.None;
            }
        }

        public bool HasReserveWeapons =>
            !IsSlotEmpty(EquipmentSlot.Reserve) || !IsSlotEmpty(EquipmentSlot.ReserveOffHand);

        public Item ReserveWeapon => GetEquippedItem(EquipmentSlot.Reserve);

        public Item ReserveOffHand => GetEquippedItem(EquipmentSlot.ReserveOffHand);

        /// <summary>
        /// An unmet requirement on either reserve piece cancels the swap;
        /// the slots then keep what they held.
        /// </summary>
        public bool SwapWeaponSets()
        {
            if (!HasReserveWeapons) return false;
            if (ItemRequirements.Refusal(ReserveWeapon?.data) != null ||
                ItemRequirements.Refusal(ReserveOffHand?.data) != null)
                return false;

            // All four are read before any write, since the writes overwrite them.
            var mainWeapon = GetEquippedItem(EquipmentSlot.Primary);
            var mainOffHand = GetEquippedItem(EquipmentSlot.Shield);
            var reserve = GetEquippedItem(EquipmentSlot.Reserve);
            var reserveOffHand = GetEquippedItem(EquipmentSlot.ReserveOffHand);

            // Slots are written directly, so pairing checks are bypassed and only one Changed
            // fires for the whole swap.
            equippedItems[EquipmentSlot.Primary] = reserve;
            equippedItems[EquipmentSlot.Shield] = reserveOffHand;
            equippedItems[EquipmentSlot.Reserve] = mainWeapon;
            equippedItems[EquipmentSlot.ReserveOffHand] = mainOffHand;

            // Events fire only after all four slots hold their new items, so handlers see the
            // final layout.
            NotifyMoved(EquipmentSlot.Primary, mainWeapon, reserve);
            NotifyMoved(EquipmentSlot.Shield, mainOffHand, reserveOffHand);
            NotifyMoved(EquipmentSlot.Reserve, reserve, mainWeapon);
            NotifyMoved(EquipmentSlot.ReserveOffHand, reserveOffHand, mainOffHand);
            Changed();
            return true;
        }

        /// <summary>
        /// Raises the unequip and equip events for a slot whose item changed
        /// during a swap.
        /// </summary>
        private void NotifyMoved(EquipmentSlot slot, Item before, Item after)
        {
            // An unchanged slot, including one that was empty and stays empty, raises nothing.
            if (ReferenceEquals(before, after)) return;
            if (before != null)
                OnItemUnequipped?.Invoke(slot, before);
            if (after == null) return;
            // isEquipped is not cleared on unequip here because every moved item stays in some
            // slot.
            after.isEquipped = true;
            OnItemEquipped?.Invoke(slot, after);
        }

        public Item EquipItem(Item item)
        {
            // A refused or null item comes back as itself. On success the displaced item comes
            // back, which may be null.
            if (item == null || item.data == null)
                return item;

            var slot = SlotFor(item);
            if (!CanEquip(item, slot))
                return item;

            // UnequipItem raises its own events and Changed, so replacing an item fires Changed
            // twice.
            var previousItem = UnequipItem(slot);

            equippedItems[slot] = item;
            item.isEquipped = true;

            OnItemEquipped?.Invoke(slot, item);
            Changed();

            return previousItem;
        }

        public Item EquipItemInSlot(Item item, EquipmentSlot slot)
        {
            if (!CanEquip(item, slot))
                return item;

            if (!item.data.CanEquipInSlot(slot))
                return item;

            var previousItem = UnequipItem(slot);
            equippedItems[slot] = item;
            item.isEquipped = true;

            OnItemEquipped?.Invoke(slot, item);
            Changed();

            return previousItem;
        }

        /// <summary>
        /// Hands pair up: a second off-hand-capable weapon goes to the other
        /// hand when the main hand already holds one and the off hand is free.
        /// Everything else goes where its item says.
        /// </summary>
        public EquipmentSlot SlotFor(Item item)
        {
            if (item?.data == null) return EquipmentSlot.None;

            var primary = GetEquippedItem(EquipmentSlot.Primary);
            // Routes a second dagger-like weapon to the free off hand. The reference check keeps
            // the item already in Primary from being sent to Shield.
            if (item.data.IsOffHandWeapon
                && primary != null && !ReferenceEquals(primary, item)
                && primary.data != null && primary.data.IsOffHandWeapon
                && IsSlotEmpty(EquipmentSlot.Shield))
                return EquipmentSlot.Shield;

            return item.data.equipmentSlot;
        }

        /// <summary>
        /// True when <see cref="RefusalReason"/> finds nothing against the item in that slot.
        /// </summary>
        public bool CanEquip(Item item, EquipmentSlot slot) => RefusalReason(item, slot) == null;

        /// <summary>
        /// Why a piece won't go in this slot, or null when it will go.
        /// </summary>
        public string RefusalReason(Item item, EquipmentSlot slot)
        {
            if (item?.data == null || !item.data.CanEquipInSlot(slot))
                return "This item doesn't go in this slot.";

            // Requirements are skipped while restoring and for reserve slots.
            if (!restoring && !IsReserveSlot(slot))
            {
                var unmet = ItemRequirements.Refusal(item.data);
                if (unmet != null) return unmet;
            }

            // An item object occupies one slot at most. Re-equipping it into its own slot is
            // allowed.
            if (IsEquippedElsewhere(item, slot))
                return "This item is already equipped.";

            // mine is the pair's main-hand item and partner its off-hand item, whichever of the
            // two slots is targeted.
            bool mainHand = IsMainHandSlot(slot);
            var mine = GetEquippedItem(mainHand ? slot : PartnerOf(slot));
            var partner = GetEquippedItem(mainHand ? PartnerOf(slot) : slot);

            if (mainHand)
            {
                // A two-handed weapon needs the off hand empty, or holding this same item.
                if (item.data.RequiresBothHands && partner != null && !ReferenceEquals(partner, item))
                    return partner.data != null && partner.data.IsShield
                        ? "This weapon uses both hands. Unequip the shield first."
                        : "This weapon uses both hands. Empty your left hand first.";
                // An off-hand weapon already in the off hand only stays paired with a main weapon
                // that can also go off-hand.
                if (partner?.data != null && partner.data.IsOffHandWeapon && !item.data.IsOffHandWeapon)
                    return "The left-hand weapon only pairs with an identical one. Remove it first.";
            }
            else if (IsOffHandSlot(slot))
            {
                // Nothing goes in the off hand while the main hand holds a two-handed weapon.
                if (mine?.data?.RequiresBothHands == true)
                    return "The right-hand weapon uses both hands.";
                if (item.data.IsOffHandWeapon)
                {
                    // A second off-hand weapon needs a different off-hand-capable weapon already
                    // in the main hand. Shields skip this check.
                    if (mine?.data == null || !mine.data.IsOffHandWeapon || ReferenceEquals(mine, item))
                        return "To use two, first equip one in your right hand.";
                }
            }

            return null;
        }

        private bool IsEquippedElsewhere(Item item, EquipmentSlot slot)
        {
            // Matching is by reference, so two separate items with equal data are distinct.
            foreach (var pair in equippedItems)
                if (pair.Key != slot && ReferenceEquals(pair.Value, item)) return true;
            return false;
        }

        // ───── Dual wielding ─────

        /// <summary>
        /// True when both the main hand and the off hand hold weapons that
        /// can be paired.
        /// </summary>
        public bool IsDualWielding
        {
            get
            {
                var mine = GetEquippedItem(EquipmentSlot.Primary);
                var shield = GetEquippedItem(EquipmentSlot.Shield);
                return mine?.data != null && shield?.data != null
                    && mine.data.IsOffHandWeapon && shield.data.IsOffHandWeapon;
            }
        }

        /// <summary>
        /// The weapon in the off hand - null while a shield, anything else,
        /// or nothing sits there.
        /// </summary>
        public Item OffHandWeapon
        {
            get
            {
                var shield = GetEquippedItem(EquipmentSlot.Shield);
                return shield?.data != null && shield.data.IsOffHandWeapon ? shield : null;
            }
        }

        /// <summary>
        /// Moves an off-hand weapon into its main hand when that hand is empty,
        /// for both the active and the reserve set.
        /// </summary>
        public bool PromoteOffHandWeapon()
        {
            // |= rather than || lets the reserve set be promoted even when the active set was.
            bool pulled = Promote(EquipmentSlot.Shield, EquipmentSlot.Primary);
            pulled |= Promote(EquipmentSlot.ReserveOffHand, EquipmentSlot.Reserve);
            return pulled;
        }

        private bool Promote(EquipmentSlot offSlot, EquipmentSlot mainSlot)
        {
            var offHand = GetEquippedItem(offSlot);
            if (offHand?.data == null || !offHand.data.IsOffHandWeapon || !IsSlotEmpty(mainSlot))
                return false;

            // UnequipItem clears isEquipped and raises its own events, so the flag is set again
            // afterwards.
            UnequipItem(offSlot);
            equippedItems[mainSlot] = offHand;
            offHand.isEquipped = true;
            OnItemEquipped?.Invoke(mainSlot, offHand);
            Changed();
            return true;
        }

        public Item UnequipItem(EquipmentSlot slot)
        {
            // Slot None or an empty slot returns null and raises nothing.
            if (!equippedItems.ContainsKey(slot) || equippedItems[slot] == null)
                return null;

            var item = equippedItems[slot];
            item.isEquipped = false;
            equippedItems[slot] = null;

            OnItemUnequipped?.Invoke(slot, item);
            Changed();

            return item;
        }

        public Item GetEquippedItem(EquipmentSlot slot)
        {
            if (equippedItems.ContainsKey(slot))
                return equippedItems[slot];
            return null;
        }

        public bool IsSlotEmpty(EquipmentSlot slot)
        {
            return !equippedItems.ContainsKey(slot) || equippedItems[slot] == null;
        }

        public Dictionary<EquipmentSlot, Item> GetAllEquippedItems()
        {
            // A copy of the map: edits to it do not change the slots, but the Item objects are
            // shared.
            return new Dictionary<EquipmentSlot, Item>(equippedItems);
        }

        public EquipmentStats CalculateTotalStats()
        {
            EquipmentStats totalStats = new EquipmentStats();

            foreach (var equipment in equippedItems)
            {
                if (equipment.Value != null && equipment.Value.data != null)
                {
                    // Carried weight counts every slot, reserve sets included.
                    totalStats.weight += WeightOf(equipment.Value);

                    // Reserve slots add nothing else.
                    if (IsReserveSlot(equipment.Key)) continue;

                    totalStats.armor += equipment.Value.data.armor;
                    // Forged weapons use their forged damage.
                    int damage = WeaponForging.IsWeapon(equipment.Value)
                        ? WeaponForging.Damage(equipment.Value)
                        : equipment.Value.data.damage;
                    // The off-hand weapon of a dual-wield pair deals a reduced share.
                    if (equipment.Key == EquipmentSlot.Shield
                        && ReferenceEquals(equipment.Value, OffHandWeapon) && IsDualWielding)
                        damage = Mathf.RoundToInt(damage * OffHandDamageShare);
                    totalStats.damage += damage;
                    totalStats.strength += equipment.Value.data.strength;
                    totalStats.dexterity += equipment.Value.data.dexterity;
                    totalStats.intelligence += equipment.Value.data.intelligence;
                    totalStats.vitality += equipment.Value.data.vitality;
                    // Negative poise is clamped to zero, while negative attributes still subtract.
                    totalStats.poise += Mathf.Max(0f, equipment.Value.data.poise);
                }
            }

            return totalStats;
        }

        /// <summary>
        /// One stack's weight: unit weight times how many it holds.
        /// </summary>
        public static float WeightOf(Item item)
        {
            // Negative unit weight counts as zero and a quantity below 1 as 1. Weight 1.5 with
            // quantity 4 gives 6.
            return item?.data == null ? 0f : Mathf.Max(0f, item.data.weight) * Mathf.Max(1, item.quantity);
        }

        /// <summary>
        /// Weight of everything equipped, reserve slots included.
        /// </summary>
        public float TotalWeight
        {
            get
            {
                float weight = 0f;
                foreach (var item in equippedItems.Values)
                    weight += WeightOf(item);
                return weight;
            }
        }

        /// <summary>
        /// Poise of everything in the active (non-reserve) slots.
        /// </summary>
        public float TotalPoise
        {
            get
            {
                float total = 0f;
                foreach (var item in ActiveItems())
                    if (item?.data != null) total += Mathf.Max(0f, item.data.poise);
                return total;
            }
        }

        /// <summary>
        /// Attribute bonuses of everything in the active (non-reserve) slots.
        /// </summary>
        public AttributeValues AttributeBonus
        {
            get
            {
                var total = default(AttributeValues);
                foreach (var item in ActiveItems())
                {
                    if (item?.data == null) continue;
                    total.vitality += item.data.vitality;
                    total.strength += item.data.strength;
                    total.dexterity += item.data.dexterity;
                    total.intelligence += item.data.intelligence;
                }
                return total;
            }
        }

        public List<Item> UnequipAll()
        {
            List<Item> removedItems = new List<Item>();

            // The keys are copied first because UnequipItem writes to the dictionary during the
            // loop. Changed fires once per occupied slot.
            foreach (var slot in new List<EquipmentSlot>(equippedItems.Keys))
            {
                var item = UnequipItem(slot);
                if (item != null)
                    removedItems.Add(item);
            }

            return removedItems;
        }

        // ───── Sets ─────
        //
        // Gear declares its set; the set declares its bonuses.

        /// <summary>Call when an equipped item changed without going through
        /// equip or unequip, so set bonuses are recounted.</summary>
        public void NotifyItemChanged()
        {
            Changed();
        }

        /// <summary>
        /// Computed on first read and cached until Changed clears it, so item data edited in place
        /// needs NotifyItemChanged.
        /// </summary>
        public ArmorSetSummary Sets => sets ?? (sets = ArmorSetSummary.Of(ActiveItems()));
        
        private ArmorSetSummary sets;

        /// <summary>
        /// Empty slots yield null, so every consumer skips nulls.
        /// </summary>
        private IEnumerable<Item> ActiveItems()
        {
            foreach (var pair in equippedItems)
                if (!IsReserveSlot(pair.Key)) yield return pair.Value;
        }

        private void Changed()
        {
            // The cache is cleared before the event, so handlers reading Sets get a recount.
            sets = null;
            OnEquipmentChanged?.Invoke();
        }

        /// <summary>
        /// Share of its damage that the off-hand weapon of a dual-wield pair deals.
        /// </summary>
        public const float OffHandDamageShare = 0.5f;

        /// <summary>
        /// Drops every subscriber, including ones added by other objects.
        /// </summary>
        public void ClearEvents()
        {
            OnItemEquipped = null;
            OnItemUnequipped = null;
            OnEquipmentChanged = null;
        }

        public event Action<EquipmentSlot, Item> OnItemEquipped;
        public event Action<EquipmentSlot, Item> OnItemUnequipped;
        public event Action OnEquipmentChanged;
    }

    [Serializable]
    public struct EquipmentStats
    {
        /// <summary>
        /// armor through vitality and poise come from active slots only, and weight from every
        /// slot.
        /// </summary>
        public int armor;
        public int damage;
        public int strength;
        public int dexterity;
        public int intelligence;
        public int vitality;

        /// <summary>Poise of the active slots.</summary>
        public float poise;

        /// <summary>Weight of everything equipped, as <see cref="EquipmentContainer.TotalWeight"/>.</summary>
        public float weight;

        public override string ToString()
        {
            return $"Armor: {armor}, Damage: {damage}, STR: {strength}, DEX: {dexterity}, INT: {intelligence}, VIT: {vitality}, Poise: {poise}, Weight: {weight}";
        }
    }
}
