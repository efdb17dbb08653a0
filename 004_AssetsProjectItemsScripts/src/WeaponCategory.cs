namespace Assets.Project.Items.Scripts
{
    public enum WeaponCategory
    {
        /// <summary>
        /// None is value zero, which an unset field holds.
        /// </summary>
        None,
        Sword,
        Axe,
        Dagger,
        Spear,
        Mace,
        Bow,
        Staff,
        Greatsword,
        Katana,
        Scythe,
        Gauntlets
    }
}
