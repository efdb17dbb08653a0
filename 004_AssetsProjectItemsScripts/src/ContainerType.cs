namespace Assets.Project.Items.Scripts
{
    public enum ContainerType
    {
        /// <summary>
        /// Backpack is value zero, so an unset field reads as Backpack.
        /// </summary>
        Backpack,
        Bag,
        Chest,
        Storage,
        Loot,
        Pockets,
        Wallet,
        Potions
    }
}
