namespace Assets.Project.Items.Scripts
{
    public enum ItemType
    {
        /// <summary>
        /// Equipment is value zero, so an unset type reads as Equipment.
        /// </summary>
        Equipment,
        Consumable,
        Material,
        QuestItem,
        Container,
        Miscellaneous
    }
}
