using Newtonsoft.Json.Linq;

namespace Assets.Project.Core.Scripts.Saving
{
    /// <summary>
    /// One part of the game's state in a save file, stored under <see cref="Key"/>. On load the
    /// sections restore in ascending <see cref="RestoreOrder"/>; a section the file lacks resets.
    /// </summary>
    public interface ISaveSection
    {
        string Key { get; }
        int RestoreOrder { get; }
        JToken Capture();
        void Restore(JToken token);
        void ResetToDefault();
    }

    /// <summary>A section that also fills the summary the menus show for a slot.</summary>
    public interface ISaveSummaryContributor
    {
        void FillSummary(SaveSummary summary);
    }
}
