/*
 * Lets the side-quest system count, remove and grant items by installing three static hooks on
 * SideQuests before any scene loads. Count and Take compare normalised content ids against the
 * player's stacks, and Give turns a quest's reward fields into either an armory weapon claim or a
 * catalog item, plus copper coins. InventoryManager.Instance is read at each call, so the hooks
 * just report nothing found or nothing received while no inventory exists.
 */
using System;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Items.Scripts.Inventory;
using Assets.Project.Core.Scripts.Localization;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    /// <summary>
    /// Connects side-quest state with the player's item containers. GameState owns quest records without referencing UI
    /// or inventory assemblies; this tiny bridge lets it check and consume item requirements.
    /// </summary>
    public static class SideQuestInventory
    {
        /// <summary>
        /// Wires this class's trigger into the game. Runs once when the game starts, before any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Assigning replaces any hook already set, so these three are the ones SideQuests
            // calls from then on.
            SideQuests.CountItem = Count;
            SideQuests.TakeItems = Take;
            SideQuests.GiveReward = Give;
        }

        private static string Normalize(string id)
        {
            // When normalisation fails, the raw id is kept and only an identical stored id will
            // match.
            return ContentId.TryNormalize(id, out string normalized, out _, "core") ? normalized : id;
        }

        public static int Count(string itemId)
        {
            if (InventoryManager.Instance == null || string.IsNullOrEmpty(itemId)) return 0;
            string wanted = Normalize(itemId);
            int total = 0;
            foreach (var container in InventoryManager.Instance.GetPlayerContainers())
                if (container != null)
                    for (int i = 0; i < container.Capacity; i++)
                    {
                        var item = container.GetItemAt(i);
                        // Math.Max counts a stack with quantity 0 or less as one item, so stacks
                        // of 3 and 0 total 4.
                        if (item?.data != null && item.data.Id == wanted) total += Math.Max(1, item.quantity);
                    }
            return total;
        }

        public static bool Take(string itemId, int amount)
        {
            // A non-positive amount succeeds without touching any inventory.
            if (amount <= 0) return true;
            var inventories = AdventureArsenal.PlayerInventories(InventoryManager.Instance);
            if (inventories.Count == 0) return false;
            string wanted = Normalize(itemId);
            // The lambda edits the slot arrays that TryTransaction passes in, and its result
            // reports whether the whole amount was found.
            return Inventory.Inventory.TryTransaction(inventories, slots =>
            {
                int remaining = amount;
                foreach (var stacks in slots)
                    for (int i = 0; i < stacks.Length && remaining > 0; i++)
                    {
                        var item = stacks[i];
                        if (item?.data == null || item.data.Id != wanted) continue;
                        // Example: taking 5 from stacks of 3 and 4 clears the first stack
                        // (remaining 2) and leaves 2 in the second.
                        int used = Math.Min(remaining, Math.Max(1, item.quantity));
                        remaining -= used;
                        if (item.quantity > used) item.quantity -= used;
                        else stacks[i] = null;
                    }
                return remaining == 0;
            });
        }

        public static string Give(SideQuestDefinition quest)
        {
            if (quest == null)
            {
                return null;
            }

            var inventory = InventoryManager.Instance;
            string received = null;
            if (!string.IsNullOrEmpty(quest.RewardItem))
            {
                string wanted = Normalize(quest.RewardItem);
                // The five-character "core:" prefix is removed because the id is looked up bare in
                // AdventureArsenal.Weapons.
                string armourId = wanted.StartsWith("core:") ? wanted.Substring(5) : wanted;
                if (Array.IndexOf(AdventureArsenal.Weapons, armourId) >= 0)
                {
                    // The discovery note names RewardGiver, falling back to Giver when it is null.
                    AdventureArsenal.Discover(armourId, "Reward from " + (quest.RewardGiver ?? quest.Giver) + ": " + quest.Title + ".");
                    AdventureArsenal.TryClaim(armourId, AdventureArsenal.PlayerInventories(inventory), out received);
                }
                else
                {
                    ItemData reward = ItemCatalog.Find(wanted);
                    // The message stays null if the item is not in the catalog, there is no
                    // inventory, or storing fails.
                    received = reward != null && inventory != null && inventory.StoreForPlayer(new Item(reward, 1)) ? "Received: " + reward.itemName : null;
                }
            }
            if (quest.RewardCoins > 0 && inventory != null)
            {
                var coin = ItemCatalog.Find("core:copper_coin");
                // All coins go in as one Item whose quantity is RewardCoins, and they never change
                // the returned message.
                if (coin != null) inventory.StoreForPlayer(new Item(coin, 1) { quantity = quest.RewardCoins });
            }
            return received;
        }
    }
}
