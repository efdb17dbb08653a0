namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// A citizen whose working hours can be interrupted.
    /// </summary>
    public interface INpcShift
    {
        /// <summary>True while the citizen is off duty.</summary>
        bool OffDuty { get; }
    }
}
