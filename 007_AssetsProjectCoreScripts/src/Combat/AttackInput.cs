namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>An attack button press as the combo chain reads it.</summary>
    public enum AttackInput
    {
        None,
        Light,
        Heavy,
        AirLight,
        AirHeavy,
        HeavyCharged,

        JumpLight = AirLight,
        JumpHeavy = AirHeavy
    }
}
