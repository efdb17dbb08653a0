namespace Assets.Project.Core.Scripts.WorldTime
{
    /// <summary>The part of the day an hour falls in; see DayCycle.PhaseAt.</summary>
    public enum DayPhase
    {
        Night,
        Dawn,
        Day,
        Dusk
    }
}
