namespace Assets.Project.Core.Scripts.Modding
{
    /// <summary>
    /// Reads one content folder of every active mod: BeginLoad, then LoadFile for each of its
    /// *.json files, then EndLoad. Loaders run by Order; see ModManager.RegisterLoader.
    /// </summary>
    public interface IContentLoader
    {
        string Folder { get; }
        int Order { get; }
        void BeginLoad(ContentLoadContext context);
        void LoadFile(ModContentFile file, ContentLoadContext context);
        void EndLoad(ContentLoadContext context);
    }
}
