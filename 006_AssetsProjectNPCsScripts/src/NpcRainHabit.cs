namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// How a character reacts to rain out of doors.
    /// </summary>
    public enum NpcRainHabit
    {
        /// <summary>
        /// Auto is zero, the value an unset field reads as.
        /// </summary>
        Auto,
        Indoor,
        Shelter,
        Umbrella,
        Hardy,
        Ward,
    }
}
