/*
 * Coin-for-goods trades between a MerchantDefinition and the player's inventory containers. Unit
 * prices come from MerchantDefinition.Price, and changes to items are made inside
 * Inventory.TryTransaction: its delegate edits the slot arrays, taking stacks or coins out and
 * then planning the received stack with PlanAdd, and its boolean result decides whether the trade
 * happens. Before each step the delegate rewrites a local failure text, so a refusal reports the
 * step that failed. Totals are computed as long values and refused above int.MaxValue before any
 * cast to int.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;
using Inventory = Assets.Project.Items.Scripts.Inventory;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>Standard coin-for-goods trading for a merchant and an actor inventory.</summary>
    public static class MerchantTrade
    {
        /// <summary>
        /// Upper bound on the quantity accepted by TryTrade.
        /// </summary>
        public const int QuantityLimit = 999;

        /// <summary>How many a container holds of an item, optionally ignoring equipped ones.</summary>
        public static long Count(IReadOnlyList<Inventory.Inventory> containers, string id,
            bool sellableOnly = false)
        {
            // Negative stack quantities count as 0; with sellableOnly, equipped stacks are
            // skipped.
            long count = 0;
            foreach (Inventory.Inventory container in containers)
                foreach (Item slot in container.Items)
                    if (slot?.data != null && slot.data.Id == id && (!sellableOnly || !slot.isEquipped))
                        count += Math.Max(0, slot.quantity);
            return count;
        }

        public static List<Inventory.Inventory> PlayerContainers(InventoryManager manager)
        {
            List<Inventory.Inventory> containers = new List<Inventory.Inventory>();
            if (manager == null) return containers;
            // Only containers that are Inventory.Inventory are kept; any other IContainer is left
            // out.
            foreach (IContainer container in manager.GetPlayerContainers())
                if (container is Inventory.Inventory inventory) containers.Add(inventory);
            return containers;
        }

        static bool CanSell(MerchantDefinition merchant, Item item, string itemId)
        {
            // A stack qualifies only when it is unequipped, has a positive quantity and the
            // merchant would pay more than 0 for it. With an id it must match that id; without
            // one, it must be a Quest or Miscellaneous item that no side request reserves.
            if (item?.data == null || item.isEquipped || item.quantity <= 0
                || merchant.Price(item.data, false) <= 0) return false;
            return itemId != null ? item.data.Id == itemId : IsFind(item) && !ForRequest(item);
        }

        // Finds are the item types a general sale takes.
        static bool IsFind(Item item)
            => item.data.itemType is ItemType.Quest or ItemType.Miscellaneous;

        // A find reserved by an open side request is kept out of a general sale.
        static bool ForRequest(Item item)
            => Assets.Project.Core.Scripts.GameState.SideQuests.Reserved(item.data.Id) > 0;

        /// <summary>Total coins a sale would pay right now (0 without finds).</summary>
        public static long SaleValue(MerchantDefinition merchant,
            IReadOnlyList<Inventory.Inventory> containers, string itemId = null)
        {
            // Uses the same filter as TrySellAll, so the preview matches the payout; for example,
            // 3 units at 12 each add 36.
            if (merchant == null || containers == null) return 0;
            long total = 0;
            foreach (Inventory.Inventory container in containers)
                foreach (Item item in container.Items)
                    if (CanSell(merchant, item, itemId))
                        total += (long)merchant.Price(item.data, false) * item.quantity;
            return total;
        }

        /// <summary>Atomically consumes every eligible find and creates the coin payment in the same transaction.</summary>
        public static bool TrySellAllLoot(MerchantDefinition merchant,
            IReadOnlyList<Inventory.Inventory> containers, out string message,
            Func<string, ItemData> lookup = null)
        {
            return TrySellAll(merchant, containers, itemId: null, out message, lookup);
        }

        /// <summary>Atomically sells every eligible stack of one chosen item.</summary>
        public static bool TrySellAllOfItem(MerchantDefinition merchant,
            IReadOnlyList<Inventory.Inventory> containers, string itemId,
            out string message, Func<string, ItemData> lookup = null)
        {
            // An empty id is refused here because a null id means a general sale in TrySellAll.
            if (string.IsNullOrEmpty(itemId))
            {
                message = "Choose an item to sell."; return false;
            }
            return TrySellAll(merchant, containers, itemId, out message, lookup);
        }

        static bool TrySellAll(MerchantDefinition merchant,
            IReadOnlyList<Inventory.Inventory> containers, string itemId,
            out string message, Func<string, ItemData> lookup)
        {
            // Stays as the reported message when nothing qualifies.
            message = "No finds to sell.";
            if (merchant == null || containers == null || containers.Count == 0) return false;
            ItemData currency = (lookup ?? ItemCatalog.Find)(merchant.currencyId);
            if (currency == null) { message = "Merchant's currency unavailable."; return false; }
            long total = 0, count = 0;
            string failure = message;
            bool sold = Inventory.Inventory.TryTransaction(containers, slots =>
            {
                // Every find the merchant pays for and the player owns (equipped gear stays):
                // the whole bag in the same transaction as the coins it pays.
                foreach (Item[] container in slots)
                    for (int i = 0; i < container.Length; i++)
                    {
                        Item item = container[i];
                        if (!CanSell(merchant, item, itemId)) continue;
                        // The product is computed in long, so a single large stack cannot wrap
                        // around before the limit check.
                        total += (long)merchant.Price(item.data, false) * item.quantity;
                        count += item.quantity;
                        // PlanAdd takes an int amount, so the sale is refused as soon as the
                        // running total passes int.MaxValue.
                        if (total > int.MaxValue) { failure = "Sale value exceeds the coin limit."; return false; }
                        // Clearing the slot takes the whole stack, since a sale always sells every
                        // unit.
                        container[i] = null;
                    }
                if (count == 0) return false;
                // Set after the stacks are cleared, so a false result from PlanAdd reports missing
                // room for the coins.
                failure = "No room to receive all the coins. The sale was canceled.";
                return Inventory.Inventory.PlanAdd(containers, slots, currency, (int)total);
            }, null);
            // Checked on the containers after the transaction, and only for a general sale.
            bool kept = itemId == null && KeptForRequests(merchant, containers);
            message = sold ? $"Sold {count} unit(s) for {total} coins." : failure;
            if (kept) message += "\nItems a request still needs were kept.";
            return sold;
        }

        /// <summary>Whether a general sale left behind an item an open request still needs.</summary>
        static bool KeptForRequests(MerchantDefinition merchant,
            IReadOnlyList<Inventory.Inventory> containers)
        {
            // Mirrors CanSell with no id, except that it looks for a find an open request still
            // reserves.
            foreach (Inventory.Inventory container in containers)
                foreach (Item item in container.Items)
                    if (item?.data != null && !item.isEquipped && item.quantity > 0
                        && merchant.Price(item.data, false) > 0 && IsFind(item) && ForRequest(item))
                        return true;
            return false;
        }

        public static bool TryTrade(MerchantDefinition merchant,
            IReadOnlyList<Inventory.Inventory> containers, string itemId,
            int quantity, bool buying, out string message,
            Func<string, ItemData> lookup = null)
        {
            lookup ??= ItemCatalog.Find;
            message = "This item couldn't be traded.";
            // Quantity must be 1 to QuantityLimit (999).
            if (merchant == null || containers == null || containers.Count == 0
                || quantity < 1 || quantity > QuantityLimit) return false;
            ItemData data = lookup(itemId);
            ItemData currency = lookup(merchant.currencyId);
            // Price returns 0 for null data, so the unitPrice check below also refuses unknown
            // items.
            int unitPrice = merchant.Price(data, buying);
            // For example, 999 units at 3,000,000 give 2,997,000,000, which is above int.MaxValue
            // (2,147,483,647), so the trade is refused.
            long total = (long)unitPrice * quantity;
            if (data == null || currency == null || data.Id == currency.Id
                || unitPrice <= 0 || total > int.MaxValue) return false;
            string failure = buying ? "You don't have enough coins."
                : "You don't have that many to sell.";
            bool traded = Inventory.Inventory.TryTransaction(containers, slots =>
            {
                // Buying takes the total in coins; selling takes the given number of units of the
                // item.
                if (!Remove(slots, buying ? currency.Id : data.Id, buying ? (int)total : quantity))
                    return false;
                // Rewritten only after the removal succeeded, so the message now names the
                // receiving step; drinks get the potion pouch limits.
                failure = buying ? ItemUse.IsDrink(data)
                    ? "Your potion pouch holds two types, up to five of each."
                    : "No room in your pockets or backpack." : "No room to receive the coins.";
                return Inventory.Inventory.PlanAdd(containers, slots, buying ? data : currency,
                    buying ? quantity : (int)total);
            }, null);
            message = traded
                ? buying ? $"Bought {quantity} × {data.itemName} for {total} coins."
                    : $"Sold {quantity} × {data.itemName} for {total} coins."
                : failure;
            return traded;
        }

        /// <summary>
        /// Walks the containers in order and takes from unequipped stacks of the id until the
        /// amount is covered, clearing slots it empties. It returns true only when the whole amount
        /// was found; for example, 7 taken from stacks of 5 and 4 empties the first and leaves 2 in
        /// the second.
        /// </summary>
        static bool Remove(List<Item[]> containers, string id, int amount)
        {
            foreach (Item[] container in containers)
                for (int i = 0; i < container.Length && amount > 0; i++)
                {
                    Item item = container[i];
                    if (item?.data == null || item.data.Id != id || item.isEquipped) continue;
                    int remove = Math.Min(amount, item.quantity);
                    amount -= remove;
                    item.quantity -= remove;
                    if (item.quantity == 0) container[i] = null;
                }
            return amount == 0;
        }
    }
}
