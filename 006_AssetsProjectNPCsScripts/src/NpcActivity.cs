namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// What a citizen is doing with his hours.
    /// </summary>
    public enum NpcActivity
    {
        /// <summary>
        /// Values follow declaration order, so inserting a member renumbers later ones.
        /// </summary>
        Work,
        Evening,
        Sleep,
        Morning,
    }
}
