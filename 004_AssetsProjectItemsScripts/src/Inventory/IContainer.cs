/*
 * Declares the contract for an item container: its id, name, kind, capacity, item list, and
 * index-based operations to add, remove, swap, move, sort and clear. The added and removed events
 * pass an Item with an int, and a separate event signals any change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Items.Scripts.Inventory
{
    public interface IContainer
    {
        string ContainerId { get; }
        string ContainerName { get; }
        ContainerType ContainerType { get; }
        int Capacity { get; }
        int ItemCount { get; }
        List<Item> Items { get; }

        event Action<Item, int> OnItemAdded;
        event Action<Item, int> OnItemRemoved;
        event Action OnContainerChanged;

        bool AddItem(Item item);
        bool AddItemAt(Item item, int index);
        bool RemoveItem(Item item);
        Item RemoveItemAt(int index);
        bool HasItem(string itemId);
        Item GetItemAt(int index);
        bool SwapItems(int indexA, int indexB);
        bool MoveItem(int fromIndex, int toIndex);
        void SortByName();
        void Clear();
        bool IsFull();
        bool CanAddItem(Item item);
    }
}
