/*
 * Item is a serializable stack of one ItemData with its own instance id, quantity, durability,
 * reinforcement and equipped flag. The public constructor resolves the data through
 * ItemCatalog.Canonical and clamps quantity, while the load constructor takes saved values as
 * given, clamping only reinforcement. The stack helpers report overflow or emptiness to the
 * caller, and Split and Clone make new instances with fresh ids.
 */
using System;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Items.Scripts.Equipment;

namespace Assets.Project.Items.Scripts
{
    [Serializable]
    public class Item
    {
        public string instanceId;
        public ItemData data;
        public int quantity;
        public int durability;
        /// <summary>
        /// Excluded from serialization, so it is not written with the other fields.
        /// </summary>
        [NonSerialized] public int wear;
        public int reinforcementLevel;
        public bool isEquipped;

        /// <summary>
        /// Quantity is clamped to 1..maxStackSize: 0 becomes 1, 50 with max 20 becomes 20, and a
        /// max of 0 is treated as 1.
        /// </summary>
        public Item(ItemData itemData, int qty = 1)
        {
            if (itemData == null)
            {
                throw new ArgumentNullException(nameof(itemData), "ItemData cannot be null when creating an Item");
            }

            itemData = ItemCatalog.Canonical(itemData);
            instanceId = Guid.NewGuid().ToString();
            data = itemData;
            // A live Item is never allowed to start empty.
            quantity = UnityEngine.Mathf.Clamp(qty, 1, UnityEngine.Mathf.Max(1, itemData.maxStackSize));
            durability = 100;
            isEquipped = false;
        }

        // Constructor for loading from save
        public Item(string id, ItemData itemData, int qty, int dur, bool equipped, int reinforcement = 0)
        {
            instanceId = id;
            data = itemData;
            quantity = qty;
            durability = dur;
            reinforcementLevel = UnityEngine.Mathf.Clamp(reinforcement, 0, 25);
            isEquipped = equipped;
        }

        /// <summary>
        /// Returns false once this stack is full; the other stack's size is not considered.
        /// </summary>
        public bool CanStackWith(Item other)
        {
            if (other == null || data == null || other.data == null) return false;
            return data.isStackable &&
                   data.Id == other.data.Id &&
                   quantity < data.maxStackSize;
        }

        /// <summary>
        /// Returns what did not fit: max 20, quantity 18, adding 5 gives 20 and returns 3.
        /// Non-stackable items return the full amount.
        /// </summary>
        public int AddToStack(int amount)
        {
            if (data == null)
            {
                UnityEngine.Debug.LogError("Item: Cannot add to stack - data is null");
                return amount;
            }

            if (!data.isStackable) return amount;

            int spaceLeft = data.maxStackSize - quantity;
            int toAdd = UnityEngine.Mathf.Min(amount, spaceLeft);
            quantity += toAdd;
            return amount - toAdd; // Return overflow
        }

        /// <summary>
        /// Refuses amounts above the quantity, leaving it unchanged; false after a removal means
        /// the stack reached 0.
        /// </summary>
        public bool RemoveFromStack(int amount)
        {
            if (amount > quantity) return false;
            quantity -= amount;
            return quantity > 0;
        }

        /// <summary>
        /// The copy gets a new id, is not equipped and carries no wear.
        /// </summary>
        public Item Clone()
        {
            if (data == null)
            {
                UnityEngine.Debug.LogError("Item: Cannot clone item - data is null");
                return null;
            }
            return new Item(Guid.NewGuid().ToString(), data, quantity, durability, false, reinforcementLevel);
        }

        public Item Split(int amountToSplit)
        {
            if (data == null)
            {
                UnityEngine.Debug.LogError("Item: Cannot split item - data is null");
                return null;
            }

            // Rejects amounts that would empty this stack: quantity 10 split 4 leaves 6 and
            // returns a new item of 4, while 10 returns null.
            if (amountToSplit >= quantity || amountToSplit <= 0 || amountToSplit > data.maxStackSize)
                return null;

            quantity -= amountToSplit;
            return new Item(data, amountToSplit) { durability = durability, reinforcementLevel = reinforcementLevel };
        }

        public override string ToString()
        {
            if (data == null) return $"Unknown Item x{quantity}";
            string name = data.itemName;
            return $"{Loc.T(name)} x{quantity}";
        }
    }
}
