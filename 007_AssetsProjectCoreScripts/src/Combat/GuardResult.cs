namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>
    /// What a guard made of an attack. One member per outcome; the other names callers use for
    /// the same outcome are aliases of it.
    /// </summary>
    public enum GuardResult
    {
        /// <summary>No guard stopped it: the hit landed in full.</summary>
        NoGuardApplied,
        /// <summary>Held by the guard (or absorbed by a dodge or invulnerability): no damage.</summary>
        Blocked,
        PartialParry,
        PerfectParry,

        None = NoGuardApplied,
        Hit = NoGuardApplied,
        Unguarded = NoGuardApplied,
        FullBlock = Blocked,
        Absorbed = Blocked,
        Partial = PartialParry,
        Perfect = PerfectParry,
        Parried = PerfectParry,
        Special = PerfectParry
    }
}
