namespace Assets.Project.Environment.Scripts
{
    /// <summary>Where a trap is in its cycle. Idle is the default a trap starts in.</summary>
    public enum TrapPhase
    {
        Idle,
        Warning,
        Active
    }
}
