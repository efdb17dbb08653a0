namespace Assets.Project.Items.Scripts
{
    public enum WeaponCategory
    {
        /// <summary>
        /// None is value zero, which an unset field holds.
        /// </summary>
        None,
        Sword,
        MediumBlade = Sword,
        Axe,
        GreatAxe = Axe,
        Dagger,
        Spear,
        Mace,
        HammerOneHand = Mace,
        Bow,
        /// <summary>The ranged weapon that takes ammunition.</summary>
        RangedWeapon = Bow,
        Staff,
        /// <summary>The spell-casting weapon.</summary>
        StaffWand = Staff,
        Magic = Staff,
        SpellToken = Staff,
        Greatsword,
        LargeBlade = Greatsword,
        Katana,
        Katar = Katana,
        Scythe,
        Gauntlets,
        Gauntlet = Gauntlets,
        Gloves = Gauntlets,
        Rapier = Gauntlets + 1,
        /// <summary>A weapon whose model sits on the left-hand socket.</summary>
        OffHand
    }
}
