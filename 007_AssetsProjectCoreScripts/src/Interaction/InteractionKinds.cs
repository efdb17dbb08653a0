namespace Assets.Project.Core.Scripts.Interaction
{
    public enum ConversationKind
    {
        Talk,
        Inspect,
        Info
    }

    public enum IdleSpotKind
    {
        /// <summary>A fire the idle hero warms his hands at.</summary>
        Campfire,
        Warm = Campfire
    }
}
