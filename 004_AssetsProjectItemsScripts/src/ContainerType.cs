/*
 * Lists the kinds of item container; some names are aliases that share a value, such as
 * StorageChest and Chest.
 */
namespace Assets.Project.Items.Scripts
{
    public enum ContainerType
    {
        Backpack,
        Bag,
        Chest,
        StorageChest = Chest,
        Storage,
        Loot,
        Pockets,
        /// <summary>The player's pockets.</summary>
        Inventory = Pockets,
        Wallet,
        Currency = Wallet,
        Potions,
        Potion = Potions
    }
}
