namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>Which store a key lives in: Storage.Player or Storage.World.</summary>
    public enum StorageScope
    {
        Player,
        World
    }
}
