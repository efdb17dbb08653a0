namespace Assets.Project.Items.Scripts
{
    /// <summary>
    /// The shop tab an item is listed under, independent of its item type.
    /// Auto classifies the item by its type.
    /// </summary>
    public enum ShopCategory
    {
        /// <summary>
        /// Auto is value zero, so an unset field classifies by type.
        /// </summary>
        Auto,
        None,
        NotForSale = None,
        Weapons,
        Armor,
        Smithing,
        Arcane,
        Remedies,
        Supplies,
        Trophies,
        Crystals,
    }
}
