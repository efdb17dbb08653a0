namespace Assets.Project.Items.Scripts
{
    /// <summary>
    /// How likely a weapon's hit is to interrupt the enemy's action, by weapon class.
    /// </summary>
    public static class WeaponInterrupt
    {
        /// <summary>Interrupt points of bare fists.</summary>
        public const float Unarmed = 5f;

        /// <summary>Interrupt points by weapon class.</summary>
        public static float ForCategory(WeaponCategory category)
        {
            // Any category not listed, including None, gets the bare-fist value of 5. Bows sit
            // below it at 4, and Maces top the list at 24, above Axes at 22.
            switch (category)
            {
                case WeaponCategory.Dagger: return 6f;
                case WeaponCategory.Gauntlets: return 7f;
                case WeaponCategory.Katana: return 8f;
                case WeaponCategory.Spear: return 10f;
                case WeaponCategory.Sword: return 11f;
                case WeaponCategory.Scythe: return 13f;
                case WeaponCategory.Greatsword: return 18f;
                case WeaponCategory.Mace: return 24f;
                case WeaponCategory.Axe: return 22f;
                case WeaponCategory.Bow: return 4f;
                case WeaponCategory.Staff: return 6f;
                default: return Unarmed;
            }
        }
    }
}
