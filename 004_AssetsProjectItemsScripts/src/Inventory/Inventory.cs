/*
 * Holds items in a fixed number of nullable slots guarded by a per-instance lock. The container
 * type decides what is accepted: a wallet takes only copper coins, a potion pouch takes only
 * drinks, and carried storage refuses both. Wallets and pouches keep one stack per item id, capped
 * by StackLimit, while general containers merge through Item.CanStackWith and AddToStack and
 * otherwise fill the first empty slot. Most single-container changes raise their events while the
 * lock is held. For changes across several containers, TryTransaction locks them all, hands a
 * planner such as PlanAdd cloned slot arrays to edit, validates the result and only then swaps it
 * in.
 */
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Project.Items.Scripts.Inventory
{
    [Serializable]
    public class Inventory : IContainer
    {
        [SerializeField] private string containerId;
        [SerializeField] private string containerName;
        [SerializeField] private ContainerType containerType;
        [SerializeField] private int capacity;
        /// <summary>
        /// Always holds exactly capacity entries: the constructor and Clear fill it with nulls,
        /// SortByName pads it back, and TryTransaction only installs arrays whose length equals
        /// capacity. A null entry is an empty slot.
        /// </summary>
        [SerializeField] private List<Item> items;
        // Id of the only item a wallet accepts.
        public const string CoinId = "core:copper_coin";

        public string ContainerId => containerId;
        public string ContainerName => containerName;
        public ContainerType ContainerType => containerType;
        public int Capacity => capacity;

        /// <summary>When set, this container refuses coins and drinks, which
        /// belong in the wallet and the potion pouch.</summary>
        public bool CarriedStorage { get; set; }

        /// <summary>
        /// Null data is never accepted, which also makes every caller that passes item?.data reject
        /// a null item.
        /// </summary>
        public bool Accepts(ItemData data)
        {
            if (data == null) return false;
            if (containerType == ContainerType.Wallet) return data.Id == CoinId;
            if (containerType == ContainerType.Potions) return ItemUse.IsDrink(data);
            return !CarriedStorage || (data.Id != CoinId && !ItemUse.IsDrink(data));
        }

        /// <summary>
        /// Wallet stacks are unbounded. Pouch stacks use PotionLimit with a floor of 1, so a limit
        /// of 0 still allows one potion. General containers use maxStackSize with a floor of 1 for
        /// stackable items and 1 for everything else.
        /// </summary>
        public int StackLimit(ItemData data)
        {
            if (containerType == ContainerType.Wallet) return int.MaxValue;
            if (containerType == ContainerType.Potions) return Math.Max(1, PotionLimit);
            return data != null && data.isStackable ? Math.Max(1, data.maxStackSize) : 1;
        }

        /// <summary>Wallet and potion pouch are dedicated: one stack holds all of
        /// their item.</summary>
        private bool Dedicated => containerType == ContainerType.Wallet || containerType == ContainerType.Potions;

        /// <summary>
        /// Edits the snapshot arrays in place; slots[i] must belong to containers[i]. Containers
        /// are tried in list order, each first topping up matching stacks and then filling empty
        /// slots. Returns true only when the whole amount fit. Edits made before running out of
        /// room stay in the arrays, and inside TryTransaction a false result means none of them are
        /// committed.
        /// </summary>
        public static bool PlanAdd(IReadOnlyList<Inventory> containers,
            List<Item[]> slots, ItemData data, int amount)
        {
            if (data == null || amount < 1 || containers == null || slots == null || containers.Count != slots.Count)
                return false;
            for (int container = 0; container < containers.Count && amount > 0; container++)
            {
                Inventory target = containers[container];
                if (!target.Accepts(data)) continue;
                int limit = target.StackLimit(data);
                // The existing total is summed as a long so wallet stacks near int.MaxValue cannot
                // overflow. In a dedicated container, room is what is left under the per-id limit;
                // for example, a pouch with limit 5 holding 3 potions has room 2. Other containers
                // only cap each stack, so their room is unlimited.
                long existing = 0;
                foreach (Item item in slots[container]) if (item?.data?.Id == data.Id) existing += item.quantity;
                int room = target.Dedicated ? (int)Math.Max(0, limit - existing) : int.MaxValue;
                foreach (Item item in slots[container])
                {
                    // Equipped stacks are never topped up, and non-stackable items merge only in a
                    // dedicated container.
                    if (item?.data?.Id != data.Id || item.isEquipped || !(data.isStackable || target.Dedicated)) continue;
                    // The amount added is the smallest of the amount left, the container room and
                    // the space left in this stack.
                    int add = Math.Min(amount, Math.Min(room, Math.Max(0, limit - item.quantity)));
                    item.quantity += add; amount -= add; room -= add;
                    if (amount == 0) return true;
                }
                for (int index = 0; index < slots[container].Length && amount > 0 && room > 0; index++)
                {
                    if (slots[container][index] != null) continue;
                    int add = Math.Min(amount, Math.Min(room, limit));
                    // New stacks get a fresh instance id and maximum durability and are not
                    // equipped.
                    slots[container][index] = new Item(Guid.NewGuid().ToString(), data, add, WeaponForging.MaxDurability, false);
                    amount -= add;
                    // Room shrinks only for dedicated containers, because general ones have no
                    // total cap.
                    if (target.Dedicated) room -= add;
                }
            }
            return amount == 0;
        }

        /// <summary>
        /// Puts the item into the single slot holding its id. That slot is the requested index,
        /// otherwise the first slot with the id, otherwise the first empty slot. The add is refused
        /// if the chosen slot is out of range or holds another item, or if the id also sits in
        /// another slot. Returns true only when the whole item moved.
        /// </summary>
        private bool AddDedicated(Item item, int index = -1)
        {
            // Accepts fails on null data, so item.quantity is never read from a null item.
            if (!Accepts(item?.data) || item.quantity < 1) return false;
            lock (lockObject)
            {
                int target = index;
                int existing = 0;
                for (int slot = 0; slot < items.Count; slot++)
                    if (items[slot]?.data?.Id == item.data.Id) { existing += items[slot].quantity; if (target < 0) target = slot; }
                if (target < 0) target = items.FindIndex(old => old == null);
                if (target < 0 || target >= capacity || (items[target] != null && items[target].data.Id != item.data.Id))
                    return false;
                for (int slot = 0; slot < items.Count; slot++)
                    if (slot != target && items[slot]?.data?.Id == item.data.Id) return false;
                // Capped by the limit minus the total already held. Example: a pouch limit of 5
                // with 4 held and 3 incoming adds 1.
                int add = Math.Min(item.quantity, Math.Max(0, StackLimit(item.data) - existing));
                // With an explicit index, only a full move is allowed, so a drop onto a slot never
                // splits the incoming stack.
                if (add == 0 || (index >= 0 && add != item.quantity)) return false;
                // A full move into an empty slot keeps the incoming instance id. A partial add
                // creates a stack with a new id, reduces the source quantity and returns false, so
                // the caller keeps the remainder.
                bool moved = add == item.quantity;
                if (items[target] != null) items[target].quantity += add;
                else items[target] = new Item(moved ? item.instanceId : Guid.NewGuid().ToString(),
                    item.data, add, item.durability, false, item.reinforcementLevel) { wear = item.wear };
                if (!moved) item.quantity -= add;
                // The event receives the stack now in the slot, not the incoming item.
                OnItemAdded?.Invoke(items[target], target);
                OnContainerChanged?.Invoke();
                return moved;
            }
        }

        /// <summary>
        /// Counts occupied slots, not the total quantity.
        /// </summary>
        public int ItemCount
        {
            get
            {
                lock (lockObject)
                {
                    int count = 0;
                    foreach (var item in items)
                    {
                        if (item != null) count++;
                    }
                    return count;
                }
            }
        }

        /// <summary>
        /// A copy of the slot list, nulls included; the Item objects themselves are shared with the
        /// container.
        /// </summary>
        public List<Item> Items
        {
            get
            {
                lock (lockObject)
                {
                    return new List<Item>(items);
                }
            }
        }

        public event Action<Item, int> OnItemAdded;
        public event Action<Item, int> OnItemRemoved;
        public event Action OnContainerChanged;

        // Per-stack limit of a potion pouch; starts at 5.
        public int PotionLimit { get; set; } = 5;

        /// <summary>
        /// One lock per container; TryTransaction takes several of these together.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// The slot count fixes capacity, and every slot starts empty.
        /// </summary>
        public Inventory(string id, string name, ContainerType type, int slots)
        {
            containerId = id;
            containerName = name;
            containerType = type;
            capacity = slots;
            items = new List<Item>(new Item[slots]);
        }

        /// <summary>
        /// Stackable items merge into each compatible stack in slot order, and any leftover is
        /// placed as the same object in the first empty slot. With no empty slot the method returns
        /// false, but the quantity already merged stays merged, item.quantity is reduced to the
        /// remainder and a change event is raised.
        /// </summary>
        public bool AddItem(Item item)
        {
            // Handles a null item too, because Accepts rejects null data before the dedicated
            // branch.
            if (!Accepts(item?.data)) return false;
            if (Dedicated) return AddDedicated(item);
            if (item == null) return false;
            lock (lockObject)
            {
                bool stacked = false;
                if (item.data != null && item.data.isStackable)
                {
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (items[i] != null && items[i].CanStackWith(item))
                        {
                            int leftover = items[i].AddToStack(item.quantity);
                            if (leftover == 0)
                            {
                                // Reports the incoming item and the index of the stack that
                                // absorbed it.
                                OnItemAdded?.Invoke(item, i);
                                OnContainerChanged?.Invoke();
                                return true;
                            }
                            item.quantity = leftover;
                            stacked = true;
                        }
                    }
                }

                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] == null)
                    {
                        items[i] = item;
                        OnItemAdded?.Invoke(item, i);
                        OnContainerChanged?.Invoke();
                        return true;
                    }
                }

                if (stacked) OnContainerChanged?.Invoke();
                return false;
            }
        }

        /// <summary>
        /// An empty slot takes the item object itself. A compatible stack absorbs what it can and
        /// returns false when some is left, with item.quantity reduced to that remainder. Any other
        /// occupant causes a refusal with no swap.
        /// </summary>
        public bool AddItemAt(Item item, int index)
        {
            if (!Accepts(item?.data)) return false;
            if (Dedicated) return AddDedicated(item, index);
            if (item == null || index < 0 || index >= capacity) return false;

            lock (lockObject)
            {
                if (items[index] == null)
                {
                    items[index] = item;
                    OnItemAdded?.Invoke(item, index);
                    OnContainerChanged?.Invoke();
                    return true;
                }
                else if (items[index].CanStackWith(item))
                {
                    int leftover = items[index].AddToStack(item.quantity);
                    if (leftover > 0) item.quantity = leftover;
                    OnContainerChanged?.Invoke();
                    return leftover == 0;
                }

                return false;
            }
        }

        /// <summary>
        /// Matches by reference and clears only the first slot holding that object.
        /// </summary>
        public bool RemoveItem(Item item)
        {
            if (item == null) return false;

            lock (lockObject)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i] == item)
                    {
                        items[i] = null;
                        OnItemRemoved?.Invoke(item, i);
                        OnContainerChanged?.Invoke();
                        return true;
                    }
                }
                return false;
            }
        }

        public Item RemoveItemAt(int index)
        {
            if (index < 0 || index >= capacity) return null;

            lock (lockObject)
            {
                if (items[index] == null) return null;

                var item = items[index];
                items[index] = null;
                OnItemRemoved?.Invoke(item, index);
                OnContainerChanged?.Invoke();
                return item;
            }
        }

        /// <summary>
        /// The id is normalized before comparison; an id that cannot be normalized gives false.
        /// </summary>
        public bool HasItem(string itemId)
        {
            if (string.IsNullOrEmpty(itemId) || !ContentId.TryNormalize(itemId, out string key, out _)) return false;
            lock (lockObject)
            {
                foreach (var item in items)
                    if (item?.data != null && item.data.Id == key) return true;
                return false;
            }
        }

        public Item GetItemAt(int index)
        {
            if (index < 0 || index >= capacity) return null;

            lock (lockObject)
            {
                return items[index];
            }
        }

        /// <summary>
        /// Equal indices are allowed; nothing moves, but the change event still fires.
        /// </summary>
        public bool SwapItems(int indexA, int indexB)
        {
            if (indexA < 0 || indexA >= capacity || indexB < 0 || indexB >= capacity) return false;

            lock (lockObject)
            {
                var temp = items[indexA];
                items[indexA] = items[indexB];
                items[indexB] = temp;
                OnContainerChanged?.Invoke();
                return true;
            }
        }

        /// <summary>
        /// Moving onto an empty slot relocates the item. Onto a compatible stack it merges, and a
        /// leftover stays in the source slot with a reduced quantity; onto anything else the two
        /// slots swap. Every one of these cases returns true, including a partial merge.
        /// </summary>
        public bool MoveItem(int fromIndex, int toIndex)
        {
            if (fromIndex < 0 || fromIndex >= capacity || toIndex < 0 || toIndex >= capacity || fromIndex == toIndex)
                return false;

            lock (lockObject)
            {
                if (items[fromIndex] == null) return false;

                var item = items[fromIndex];

                if (items[toIndex] == null)
                {
                    items[toIndex] = item;
                    items[fromIndex] = null;
                    OnContainerChanged?.Invoke();
                    return true;
                }
                else if (items[toIndex].CanStackWith(item))
                {
                    int leftover = items[toIndex].AddToStack(item.quantity);
                    if (leftover == 0)
                        items[fromIndex] = null;
                    else
                        item.quantity = leftover;

                    OnContainerChanged?.Invoke();
                    return true;
                }
                else
                {
                    var temp = items[fromIndex];
                    items[fromIndex] = items[toIndex];
                    items[toIndex] = temp;
                    OnContainerChanged?.Invoke();
                    return true;
                }
            }
        }

        /// <summary>
        /// Packs items with data to the front in itemName order and pads the end with empty slots;
        /// slots whose item has null data are not kept.
        /// </summary>
        public void SortByName()
        {
            lock (lockObject)
            {
                var validItems = new List<Item>();
                foreach (var item in items)
                {
                    if (item != null && item.data != null)
                        validItems.Add(item);
                }

                validItems = validItems.OrderBy(item => item.data.itemName).ToList();
                items.Clear();
                items.AddRange(validItems);

                while (items.Count < capacity)
                    items.Add(null);

                OnContainerChanged?.Invoke();
            }
        }

        /// <summary>
        /// Replaces the slot list with capacity empty slots; subscribers remain attached.
        /// </summary>
        public void Clear()
        {
            lock (lockObject)
            {
                items.Clear();
                items = new List<Item>(new Item[capacity]);
                OnContainerChanged?.Invoke();
            }
        }

        /// <summary>
        /// True only when every slot is occupied, even if those stacks could still take more.
        /// </summary>
        public bool IsFull()
        {
            lock (lockObject)
            {
                return items.All(item => item != null);
            }
        }

        /// <summary>
        /// A dedicated container needs the total after adding to stay within the limit, plus either
        /// an existing stack or an empty slot. A general container answers true as soon as
        /// CanStackWith accepts any slot or any slot is empty.
        /// </summary>
        public bool CanAddItem(Item item)
        {
            if (!Accepts(item?.data)) return false;
            if (Dedicated)
            {
                long existing = items.Where(old => old?.data?.Id == item.data.Id)
                    .Sum(old => (long)old.quantity);
                return (existing > 0 || items.Exists(old => old == null))
                    && existing + item.quantity <= StackLimit(item.data);
            }
            if (item == null || item.data == null) return false;

            lock (lockObject)
            {
                if (item.data.isStackable)
                {
                    foreach (var invItem in items)
                    {
                        if (invItem != null && invItem.CanStackWith(item))
                            return true;
                    }
                }

                foreach (var invItem in items)
                {
                    if (invItem == null) return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Removes every subscriber from all three events.
        /// </summary>
        public void ClearEvents()
        {
            lock (lockObject)
            {
                OnItemAdded = null;
                OnItemRemoved = null;
                OnContainerChanged = null;
            }
        }

        /// <summary>
        /// Applies a multi-container transfer only after building a whole
        /// snapshot. Containers are locked in deterministic ascending order and
        /// validated as one set, so neither item duplication nor deadlock can
        /// occur when two transfers touch the same inventories.
        /// </summary>
        public static bool TryTransaction(IReadOnlyList<Inventory> containers,
            Func<List<Item[]>, bool> plan, Action onCommit = null)
        {
            // Locks are taken in ordinal ContainerId order, while the snapshot and the plan keep
            // the caller's order, so index i of the snapshot always belongs to containers[i].
            if (containers == null || containers.Count == 0 || plan == null) return false;
            var ordered = new List<Inventory>(containers);
            if (ordered.Exists(c => c == null)) return false;
            ordered.Sort((a, b) => string.CompareOrdinal(a.ContainerId, b.ContainerId));

            bool Apply(int depth)
            {
                if (depth < ordered.Count)
                {
                    // Each recursion level holds one lock, so all of them are held when the
                    // deepest level builds, validates and commits, and all are released as the
                    // calls unwind.
                    lock (ordered[depth].lockObject) return Apply(depth + 1);
                }
                // Items are cloned so the plan can change quantities freely; nothing touches the
                // live objects until validation passes.
                var snapshot = new List<Item[]>(containers.Count);
                foreach (Inventory container in containers)
                {
                    var slots = new Item[container.capacity];
                    for (int i = 0; i < slots.Length; i++)
                    {
                        Item item = container.items[i];
                        if (item != null) slots[i] = new Item(item.instanceId, item.data,
                            item.quantity, item.durability, item.isEquipped, item.reinforcementLevel)
                            { wear = item.wear };
                    }
                    snapshot.Add(slots);
                }
                // The plan may refuse, and it must also leave the list count unchanged.
                if (!plan(snapshot) || snapshot.Count != containers.Count) return false;
                for (int i = 0; i < snapshot.Count; i++)
                {
                    // Every slot array must match its container's capacity, and every item must be
                    // accepted with a quantity from 1 up to StackLimit; dedicated containers must
                    // also not hold the same id twice.
                    if (snapshot[i] == null || snapshot[i].Length != containers[i].capacity) return false;
                    foreach (Item item in snapshot[i])
                    {
                        if (item == null) continue;
                        if (!containers[i].Accepts(item.data) || item.quantity < 1 ||
                            item.quantity > containers[i].StackLimit(item.data)) return false;
                    }
                    if (containers[i].Dedicated)
                    {
                        var ids = new HashSet<string>();
                        foreach (Item item in snapshot[i])
                            if (item != null && !ids.Add(item.data.Id)) return false;
                    }
                }
                // When a slot still holds the same instance id as before, the live object is kept
                // and receives the new quantity, durability, wear and reinforcement, so references
                // held elsewhere stay valid. Items that changed slots or are new stay as the
                // clones.
                for (int i = 0; i < snapshot.Count; i++)
                {
                    for (int j = 0; j < snapshot[i].Length; j++)
                    {
                        Item old = containers[i].items[j];
                        Item added = snapshot[i][j];
                        if (old != null && added != null && old.instanceId == added.instanceId)
                        {
                            old.quantity = added.quantity;
                            old.durability = added.durability;
                            old.wear = added.wear;
                            old.reinforcementLevel = added.reinforcementLevel;
                            snapshot[i][j] = old;
                        }
                    }
                    // Swap only after every container in the set has a valid plan.
                    containers[i].items = new List<Item>(snapshot[i]);
                }
                onCommit?.Invoke();
                return true;
            }
            // Duplicate ids, including the same container passed twice, are refused before any
            // lock is taken.
            for (int i = 1; i < ordered.Count; i++)
                if (ordered[i].ContainerId == ordered[i - 1].ContainerId) return false;
            if (!Apply(0)) return false;
            // Change events fire only after every lock is released, once per container in the
            // caller's order.
            foreach (Inventory container in containers) container.OnContainerChanged?.Invoke();
            return true;
        }
    }
}
