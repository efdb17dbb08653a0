namespace Assets.Project.Pets.Scripts
{
    /// <summary>
    /// Stable identifiers for the permanent pet abilities. They are
    /// separate from transactional item ids so renamed items can migrate
    /// owners without changing saved progress.
    /// </summary>
    public static class PetUpgrades
    {
        public const string Fetch = "core:fetch";
        public const string Attack = "core:attack";
        public const string Courier = "core:courier";
        public const string Vitality = "core:vitality";
        public const float VitalityHealthBonus = 0.5f;
        public const float VitalityRegenMultiplier = 2f;

        public static string Requirement(string upgradeId)
        {
            // Only Courier has a prerequisite, Fetch. Every other id, including unknown ones, gets
            // an empty string.
            return upgradeId == Courier ? Fetch : "";
        }
    }
}
