using System.Collections;

namespace Assets.Project.Core.Scripts.Scenes
{
    /// <summary>The screen SceneLoader shows while a scene loads (Resources UI/LoadingScreen).</summary>
    public interface ILoadingScreen
    {
        IEnumerator Show(string caption);
        void SetProgress(float progress);
        IEnumerator Hide();
    }
}
