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
        Legs,
        Boots,
        Primary,
        Shield,
        Back,
        Amulet,
        Ring1,
        Ring2,
        Special,
        /// <summary>Main hand of a second weapon set held for swapping.
        /// It adds weight but no other stats while held in reserve.</summary>
        Reserve,
        /// <summary>Off hand of the reserve weapon set.</summary>
        ReserveOffHand
    }
}
