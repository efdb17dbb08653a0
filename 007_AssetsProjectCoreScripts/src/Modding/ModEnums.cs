namespace Assets.Project.Core.Scripts.Modding
{
    public enum ModSource
    {
        BuiltIn,
        User
    }

    /// <summary>A mod's state; the first is the default of a mod just found on disk.</summary>
    public enum ModState
    {
        Discovered,
        Disabled,
        Failed,
        Loaded,

        Found = Discovered,
        Active = Loaded
    }

    public enum ModLogLevel
    {
        Info,
        Warning,
        Error
    }
}
