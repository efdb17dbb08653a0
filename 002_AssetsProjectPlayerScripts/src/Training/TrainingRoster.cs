/*
 * Builds the lists the training altars offer from the enemy and item catalogs. Foes and Items
 * share one pattern: walk the catalog's known ids, drop missing or blank entries, apply a filter,
 * drop repeated ids, and sort by name. For foes, the filter is the boss flag plus
 * CombatTraining.CanFight; for items, it is a slot predicate plus CombatTraining.CanWield. Bosses
 * are further split by membership in the FloorBosses table, which also supplies route order and
 * floors. Every list query rebuilds its list, and the item queries take a fresh snapshot of what
 * the player carries.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;

namespace Assets.Project.Player.Scripts.Training
{
    /// <summary>
    /// What the altars offer: every enemy from the catalog that training can fight, and the
    /// weapons and armor training lets the player wield.
    /// </summary>
    public static class TrainingRoster
    {
        /// <summary>
        /// Foes fills Id from the definition's own Id rather than the catalog key it was found
        /// under.
        /// </summary>
        public sealed class Foe
        {
            public readonly string Id;
            public readonly string Name;
            public readonly bool Boss;
            public readonly EnemyDefinition Definition;

            public Foe(string id, string name, bool boss, EnemyDefinition definition = null)
            {
                Id = id;
                Name = name;
                Boss = boss;
                Definition = definition;
            }
        }

        /// <summary>
        /// Each call rebuilds the list from the catalog, so callers get a fresh, name-sorted copy.
        /// </summary>
        public static List<Foe> Bosses() => Foes(true);

        public static List<Foe> Monsters() => Foes(false);

        /// <summary>
        /// Which floor a boss lives on, taken from the route table; 0 when the boss is not
        /// on the route.
        /// </summary>
        public static int FloorOf(string enemyId)
        {
            // For example, core:bronze_judge is row 1, so this returns 4; an id not in the table
            // gives -1 and returns 0. Ids must match exactly.
            var row = RouteIndex(enemyId);
            return row < 0 ? 0 : FloorBosses[row].floor;
        }

        /// <summary>
        /// A linear scan that returns the first matching row, or -1. It serves both as the
        /// membership test and as the route order.
        /// </summary>
        private static int RouteIndex(string enemyId) =>
            Array.FindIndex(FloorBosses, b => b.id == enemyId);

        /// <summary>
        /// The bosses on the main route (the <see cref="FloorBosses"/> table), or every other
        /// boss when <paramref name="mainRoute"/> is false.
        /// </summary>
        public static List<Foe> Bosses(bool mainRoute)
        {
            List<Foe> all = Bosses();
            // Keeps a boss when its table membership equals mainRoute. Table entries the catalog
            // lacks, or that training cannot fight, are simply absent.
            var picked = all.FindAll(f => (RouteIndex(f.Id) >= 0) == mainRoute);

            // Sorting by table index puts frost_matriarch before frozen_king even though both are
            // on floor 5. The off-route list keeps the name order from Foes.
            if (mainRoute)
            {
                // In route order.
                picked.Sort((a, b) => RouteIndex(a.Id).CompareTo(RouteIndex(b.Id)));
            }

            return picked;
        }

        static List<Foe> Foes(bool boss)
        {
            var foes = new List<Foe>();

            foreach (string id in EnemyCatalog.KnownIds())
            {
                EnemyDefinition definition = EnemyCatalog.Find(id);

                // An entry is skipped when its definition is missing or has no Id, when it falls
                // on the wrong side of the boss split, when training cannot fight it, or when its
                // Id is already listed. The last case collapses catalog keys that resolve to the
                // same definition Id.
                if (definition == null || string.IsNullOrEmpty(definition.Id))
                {
                    continue;
                }

                if (IsBoss(definition) != boss)
                {
                    continue;
                }

                if (!CombatTraining.CanFight(definition.Id))
                {
                    continue;
                }

                if (foes.Exists(f => f.Id == definition.Id))
                {
                    continue;
                }

                foes.Add(new Foe(definition.Id, definition.DisplayName, boss, definition));
            }

            // Sorting ignores case and uses the current culture, so the order can differ between
            // locales.
            foes.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return foes;
        }

        /// <summary>
        /// False for a null definition or one without boss data.
        /// </summary>
        public static bool IsBoss(EnemyDefinition definition) =>
            definition != null && definition.boss != null && definition.boss.IsBoss;

        /// <summary>A main-hand piece of equipment with a weapon category.</summary>
        public static bool IsWeapon(ItemData data) =>
            data != null
            && data.itemType == ItemType.Equipment
            && data.equipmentSlot == EquipmentSlot.HandRight
            && data.weaponCategory != WeaponCategory.None;

        /// <summary>
        /// The main-hand weapons training lets the player wield, given whether the player
        /// carries each one (equipped or in a container).
        /// </summary>
        public static List<ItemData> MainWeapons()
        {
            // Whether the player carries each item is passed to CanWield as a flag, so the same
            // weapon can be allowed or refused depending on whether it is carried.
            HashSet<string> carried = Carried();
            return Items(data => IsWeapon(data) && CombatTraining.CanWield(data.Id, carried.Contains(data.Id)));
        }

        /// <summary>The off-hand options for this main hand: shields, and — for one-handed blades — off-hand weapons.</summary>
        public static List<ItemData> OffHands(ItemData main)
        {
            // A two-handed main hand leaves no off-hand choices. With a null main hand only
            // shields qualify, since off-hand weapons also need the main hand to be one.
            if (main != null && main.RequiresBothHands)
            {
                return new List<ItemData>();
            }

            HashSet<string> carried = Carried();
            return Items(data =>
                (data.IsShield || (main != null && main.IsOffHandWeapon && data.IsOffHandWeapon))
                && CombatTraining.CanWield(data.Id, carried.Contains(data.Id)));
        }

        /// <summary>
        /// Accepts any equipment for the slot without a weapon check; ForSlot sends both hand slots
        /// elsewhere.
        /// </summary>
        public static List<ItemData> Armor(EquipmentSlot slot)
        {
            HashSet<string> carried = Carried();
            return Items(data =>
                data.itemType == ItemType.Equipment
                && data.equipmentSlot == slot
                && CombatTraining.CanWield(data.Id, carried.Contains(data.Id)));
        }

        /// <summary>
        /// Only HandLeft uses main, since off-hand options depend on the chosen main hand.
        /// </summary>
        public static List<ItemData> ForSlot(EquipmentSlot slot, ItemData main)
        {
            switch (slot)
            {
                case EquipmentSlot.HandLeft:
                    return OffHands(main);
                case EquipmentSlot.HandRight:
                    return MainWeapons();
                default:
                    return Armor(slot);
            }
        }

        static List<ItemData> Items(Predicate<ItemData> keep)
        {
            var found = new List<ItemData>();

            foreach (string id in ItemCatalog.KnownIds())
            {
                ItemData data = ItemCatalog.Find(id);

                if (data == null || string.IsNullOrEmpty(data.Id))
                {
                    continue;
                }

                // Drops items the predicate rejects and Ids already listed, then sorts by itemName
                // the same way Foes sorts by name.
                if (!keep(data) || found.Exists(d => d.Id == data.Id))
                {
                    continue;
                }

                found.Add(data);
            }

            found.Sort((a, b) => string.Compare(a.itemName, b.itemName, StringComparison.CurrentCultureIgnoreCase));
            return found;
        }

        static HashSet<string> Carried()
        {
            // Without an inventory the set stays empty, so every CanWield call in this class is
            // told the item is not carried.
            var carried = new HashSet<string>(StringComparer.Ordinal);
            InventoryManager inventory = InventoryManager.Instance;

            if (inventory == null)
            {
                return carried;
            }

            if (inventory.Equipment != null)
            {
                foreach (KeyValuePair<EquipmentSlot, Item> worn in inventory.Equipment.GetAllEquippedItems())
                {
                    if (worn.Value?.data != null)
                    {
                        carried.Add(worn.Value.data.Id);
                    }
                }
            }

            foreach (IContainer container in inventory.GetPlayerContainers())
            {
                if (container == null)
                {
                    continue;
                }

                // Reads every index below Capacity; slots whose item or data is null are skipped.
                for (int slot = 0; slot < container.Capacity; slot++)
                {
                    Item held = container.GetItemAt(slot);

                    if (held?.data != null)
                    {
                        carried.Add(held.data.Id);
                    }
                }
            }

            return carried;
        }

        /// <summary>Hand slots first.</summary>
        public static readonly EquipmentSlot[] Slots =
        {
            EquipmentSlot.HandRight,
            EquipmentSlot.HandLeft,
            EquipmentSlot.Head,
            EquipmentSlot.Chest,
            EquipmentSlot.Hands,
            EquipmentSlot.Legs,
        };

        /// <summary>
        /// The main route's bosses in order, each with the floor it lives on.
        /// </summary>
        public static readonly (string id, int floor)[] FloorBosses =
        {
            ("core:executioner", 2),
            ("core:bronze_judge", 4),
            ("core:frost_matriarch", 5),
            ("core:frozen_king", 5),
            ("core:weaver", 6),
            ("core:plague_boar", 6),
        };
    }
}
