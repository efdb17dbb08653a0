using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Items.Scripts.Inventory;
using System;
using System.Collections.Generic;

namespace Assets.Project.Items.Scripts.Saving
{
    /// <summary>
    /// Save data class for the inventory save section
    /// </summary>
    [Serializable]
    public class InventorySaveData
    {
        /// <summary>
        /// Coins are saved as a count and restored as one copper coin stack in the wallet.
        /// </summary>
        public int coins;
        public int selectedPotion;
        /// <summary>
        /// The lists start empty, but Restore still handles them being null in a save.
        /// </summary>
        public List<EquipmentSaveData> equipment = new List<EquipmentSaveData>();
        public List<ContainerSaveData> containers = new List<ContainerSaveData>();
        public List<OrphanItemSaveData> orphans = new List<OrphanItemSaveData>();
    }

    /// <summary>
    /// Save data for equipment items
    /// </summary>
    [Serializable]
    public class EquipmentSaveData
    {
        public EquipmentSlot slot;
        public string itemId;
        public int quantity;
        public int durability;
        public int reinforcementLevel;
        public string instanceId; // a identidade desta instância
    }

    /// <summary>
    /// Save data for containers
    /// </summary>
    [Serializable]
    public class ContainerSaveData
    {
        public string containerId;
        public string containerName;
        public ContainerType containerType;
        public int capacity;
        public List<ItemSaveData> items = new List<ItemSaveData>();
    }

    /// <summary>
    /// Save data for items in inventory
    /// </summary>
    [Serializable]
    public class ItemSaveData
    {
        /// <summary>
        /// The slot index within the container. Restore places the item there only if that slot
        /// accepts it.
        /// </summary>
        public int index;
        public string itemId;
        public int quantity;
        public int durability;
        public int reinforcementLevel;
        public string instanceId; // a identidade desta instância
    }

    /// <summary>
    /// Item from a save that could not be restored (unknown item or no space). It remembers its
    /// container or equipment slot and is returned once that becomes possible.
    /// </summary>
    [Serializable]
    public class OrphanItemSaveData
    {
        public string containerId;
        /// <summary>
        /// Set only for items that came from an equipment slot. Orphans from containers have a
        /// containerId and no slot instead.
        /// </summary>
        public EquipmentSlot? slot;
        public string itemId;
        public int quantity;
        public int durability;
        public int reinforcementLevel;
        public string instanceId; // a identidade desta instância
    }
}
