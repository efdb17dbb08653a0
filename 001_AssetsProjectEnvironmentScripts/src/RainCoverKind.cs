namespace Assets.Project.Environment.Scripts
{
    /// <summary>What a RainCover cell found above it. Unknown (not yet probed) is the default.</summary>
    public enum RainCoverKind
    {
        Unknown,
        Void,
        Solid,
        Canopy,
        Water
    }
}
