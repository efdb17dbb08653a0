namespace Assets.Project.Items.Scripts
{
    public enum EquipmentSlot
    {
        /// <summary>
        /// None is value zero and never a key in EquipmentContainer, so lookups with it return
        /// null.
        /// </summary>
        None,
        Head,
        Chest,
        Body = Chest,
        Legs,
        Boots,
        Feet = Boots,
        /// <summary>Boots and gauntlets share this armour slot.</summary>
        BootsGauntlets = Boots,
        Hands = Boots,
        Primary,
        /// <summary>The main (right) hand; ranged weapons are held here too.</summary>
        MainHand = Primary,
        Mainhand = Primary,
        RightHand = Primary,
        HandRight = Primary,
        RightPaw = Primary,
        PrimaryHand = Primary,
        PrimaryWeapon = Primary,
        Weapon = Primary,
        RangedWeapon = Primary,
        Shield,
        /// <summary>The off (left) hand: a shield or an off-hand weapon.</summary>
        OffHand = Shield,
        OffHandWeapon = Shield,
        LeftHand = Shield,
        HandLeft = Shield,
        LeftPaw = Shield,
        MagicAccessory = Shield,
        Back,
        /// <summary>The equipped backpack.</summary>
        Backpack = Back,
        Amulet,
        Ring1,
        Ring2,
        Special,
        Quest = Special,
        /// <summary>Main hand of a second weapon set held for swapping.
        /// It adds weight but no other stats while held in reserve.</summary>
        Reserve,
        ReservePrimary = Reserve,
        /// <summary>Off hand of the reserve weapon set.</summary>
        ReserveOffHand,
        /// <summary>Ammunition is carried in the bags: EquipmentContainer holds no such slot.</summary>
        Ammunition
    }
}
