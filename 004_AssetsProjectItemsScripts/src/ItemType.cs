namespace Assets.Project.Items.Scripts
{
    public enum ItemType
    {
        /// <summary>
        /// Equipment is value zero, so an unset type reads as Equipment.
        /// </summary>
        Equipment,
        /// <summary>Weapons are authored as Equipment in the Primary slot.</summary>
        Weapon = Equipment,
        Consumable,
        Material,
        QuestItem,
        Quest = QuestItem,
        Container,
        Miscellaneous
    }
}
