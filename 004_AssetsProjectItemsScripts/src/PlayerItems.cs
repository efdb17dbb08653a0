/*
 * Checks for and consumes quest items across every container InventoryManager reports for the
 * player. Has asks each container through HasItem with the id as given. TakeOne normalizes the id,
 * compares it with each item's Id and removes one unit from the first match, in container order
 * and then slot order. Both return false when no InventoryManager exists.
 */
using System;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Items.Scripts.Inventory;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    // Consultas/consumo de itens de missão sobre os repositórios do jogador, para
    // quest/marco/NPC. Percorre todos os repositórios do jogador, não só a mochila.
    public static class PlayerItems
    {
        /// <param name="itemId">Id do item.</param>
        public static bool Has(string itemId)
        {
            var inventory = InventoryManager.Instance;
            if (inventory == null || string.IsNullOrEmpty(itemId)) return false;

            foreach (var container in inventory.GetPlayerContainers())
                if (container != null && container.HasItem(itemId))
                    return true;

            return false;
        }

        /// <summary>Consome 1 unidade de um item de missão. true = consumido.</summary>
        public static bool TakeOne(string itemId)
        {
            var inventory = InventoryManager.Instance;
            // Normalizing here lets a caller pass 'sword' and still match an item whose Id is
            // 'core:sword'.
            if (inventory == null || !ContentId.TryNormalize(itemId, out var key, out _)) return false;

            foreach (var container in inventory.GetPlayerContainers())
            {
                if (container == null) continue;
                for (int i = 0; i < container.Capacity; i++)
                {
                    var item = container.GetItemAt(i);
                    if (item == null || item.data == null || item.data.Id != key) continue;

                    // A stack is taken out whole, reduced by one and put back at the same index,
                    // so 3 becomes 2; a single unit simply empties the slot.
                    if (item.quantity > 1)
                    {
                        var taken = container.RemoveItemAt(i);
                        taken.quantity--;
                        container.AddItemAt(taken, i);
                    }
                    else
                    {
                        container.RemoveItemAt(i);
                    }
                    // Stops at the first match, so only one unit is consumed even when several
                    // stacks hold the item.
                    return true;
                }
            }
            return false;
        }
    }
}
