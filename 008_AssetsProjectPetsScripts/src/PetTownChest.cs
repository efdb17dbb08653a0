/*
 * Gives delivery pets one shared village chest and a delivery pouch. Each is found by a fixed
 * container id, and is created with a fixed name, type and capacity when the manager has none.
 * Both lookups return null when no manager is given.
 */
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Inventory;

namespace Assets.Project.Pets.Scripts
{
    /// <summary>Normal persistent chest shared by every delivery pet.</summary>
    public static class PetTownChest
    {
        public const string ContainerId = "chest:valedouro_town";
        public const string DisplayName = "Village Chest";
        public const int Capacity = 30;
        public const string PouchId = "pet:pouch";
        public const string PouchName = "Delivery pouch";
        public const int PouchCapacity = 10;

        public static IContainer Get(InventoryManager manager)
        {
            if (manager == null) return null;
            // Get-or-create: CreateContainer runs only when GetContainer returns null for this id.
            return manager.GetContainer(ContainerId)
                ?? manager.CreateContainer(ContainerId, DisplayName, ContainerType.Chest, Capacity);
        }

        public static IContainer Pouch(InventoryManager manager)
        {
            if (manager == null) return null;
            return manager.GetContainer(PouchId)
                ?? manager.CreateContainer(PouchId, PouchName, ContainerType.Bag, PouchCapacity);
        }
    }
}
