namespace Assets.Project.Core.Scripts.Stats
{
    /// <summary>Carry-load tier; see EquipLoad.</summary>
    public enum LoadTier
    {
        Light,
        Medium,
        Heavy,
        Overloaded,

        /// <summary>The normal (controlled) load.</summary>
        Controlado = Medium
    }

    /// <summary>Movement multipliers and permissions of a load tier; see EquipLoad.EffectsOf.</summary>
    public struct LoadEffects
    {
        public float RollSpeed;
        public float RollInvulnerability;
        public float RollStaminaCost;
        public float StaminaRegen;
        public float SprintSpeed;
        public float MoveSpeed;
        public bool CanRoll;
        public bool CanSprint;
        public bool CanJump;
    }
}
