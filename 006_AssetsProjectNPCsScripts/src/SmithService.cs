namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// The kinds of trade at the forge.
    /// </summary>
    public enum SmithService
    {
        /// <summary>
        /// Buy is zero; reordering members changes every stored value.
        /// </summary>
        Buy,

        Repair,

        Reforge,

        Sell,
    }
}
