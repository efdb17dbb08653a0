using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.Project.Core.Scripts.Scenes
{
    /// <summary>
    /// Central scene-transition service: loads a gameplay scene asynchronously behind the
    /// reusable loading screen, and raises <see cref="SceneReady"/> once the new scene is
    /// usable so interested scripts can finish setup deterministically.
    /// </summary>
    public sealed class SceneLoader : MonoBehaviour
    {
        /// <summary>Prefab spawned on the first load (must live in a Resources folder).</summary>
        public const string LoadingScreenResource = "UI/LoadingScreen";

        /// <summary>Minimum visible time so the fade never reads as a stutter on fast loads.</summary>
        private const float MinimumDisplayTime = 1.1f;

        /// <summary>
        /// Created on first use by GetOrCreate, on a DontDestroyOnLoad object, so its coroutine
        /// survives the scene change.
        /// </summary>
        private static SceneLoader _instance;

        private ILoadingScreen _screen;

        public static bool IsLoading { get; private set; }

        /// <summary>Name of the scene currently being loaded; equals the loaded scene once ready.</summary>
        public static string TargetScene { get; private set; }

        /// <summary>Raised with the loaded scene's name once its objects are initialized.</summary>
        public static event System.Action<string> SceneReady;

        /// <summary>
        /// Resets static state and subscribers even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _instance = null;
            IsLoading = false;
            TargetScene = null;
            SceneReady = null;
        }

        /// <summary>
        /// Starts an asynchronous transition to <paramref name="sceneName"/> (which must be in
        /// Build Settings). Ignored while another transition is running. Returns whether one started.
        /// </summary>
        public static bool Load(string sceneName, string caption = null)
        {
            // Every request is recorded before any check, so rejected requests show up too.
            Assets.Project.Core.Scripts.QA.QaAudit.Record("scene_request", new
            {
                scene = sceneName,
            });
            // The demo check comes before the IsLoading check, so a blocked scene shows its notice
            // even during a load.
            if (!Assets.Project.Core.Scripts.GameState.DemoScope.AllowsScene(sceneName))
            {
                Assets.Project.Core.Scripts.QA.QaAudit.Record("scene_rejected", new
                {
                    scene = sceneName,
                    error = "demo_boundary",
                });
                Assets.Project.Core.Scripts.Events.EventBus.Publish(new Assets.Project.Core.Scripts.Events.NoticeEvent(
                    "This passage continues beyond the demo. Return to Valedouro when your expedition is complete.",
                    Vector3.zero,
                    false));
                return false;
            }
            if (IsLoading)
            {
                Assets.Project.Core.Scripts.QA.QaAudit.Record("scene_rejected", new
                {
                    scene = sceneName,
                    error = "already_loading",
                });
                return false;
            }

            SceneLoader loader = GetOrCreate();
            Assets.Project.Core.Scripts.QA.QaAudit.Record("scene_load_begin", new
            {
                scene = sceneName,
            });
            // The coroutine runs on the persistent loader, not the caller, so unloading the
            // caller's scene does not stop it.
            loader.StartCoroutine(loader.LoadRoutine(sceneName, caption));
            return true;
        }

        private static SceneLoader GetOrCreate()
        {
            if (_instance != null) { return _instance; }

            var hostObject = new GameObject("[SceneLoader]");
            DontDestroyOnLoad(hostObject);
            _instance = hostObject.AddComponent<SceneLoader>();
            _instance.CreateScreen();
            return _instance;
        }

        private void CreateScreen()
        {
            var prefab = Resources.Load<GameObject>(LoadingScreenResource);
            // A missing prefab or component leaves _screen null; loads then go ahead without an
            // overlay and every screen call is skipped.
            if (prefab == null)
            {
                Debug.LogWarning("[SceneLoader] Prefab 'Resources/UI/LoadingScreen' não encontrado; trocando de cena sem tela de carregamento.");
                return;
            }

            GameObject screen = Instantiate(prefab, transform);
            screen.name = prefab.name;
            _screen = screen.GetComponent<ILoadingScreen>();
            if (_screen == null)
            {
                Debug.LogWarning($"[SceneLoader] O prefab '{prefab.name}' não tem um componente ILoadingScreen.");
            }
        }

        private IEnumerator LoadRoutine(string sceneName, string caption)
        {
            // StartCoroutine runs synchronously up to the first yield, so IsLoading is already
            // true when Load returns.
            IsLoading = true;
            TargetScene = sceneName;
            float startTime = Time.unscaledTime;

            if (_screen != null)
            {
                _screen.SetProgress(0f);
                // Waits until the screen is fully shown before loading, so the old scene stays
                // covered.
                yield return _screen.Show(caption);
            }

            // Never start a scene frozen.
            Time.timeScale = 1f;

            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName);
            // A null operation means the scene cannot be loaded. The screen is hidden and
            // IsLoading cleared, but SceneReady is not raised and TargetScene keeps the failed
            // name.
            if (operation == null)
            {
                Debug.LogError($"[SceneLoader] A cena '{sceneName}' não está no Build Profile / Build Settings.");
                if (_screen != null) { yield return _screen.Hide(); }
                IsLoading = false;
                yield break;
            }

            // Activation is held back so the minimum display time can pass before the switch.
            operation.allowSceneActivation = false;

            // Unity reports up to 0.9f until the scene is activated — remap it for the bar.
            while (operation.progress < 0.9f)
            {
                _screen?.SetProgress(operation.progress / 0.9f * 0.9f);
                yield return null;
            }
            _screen?.SetProgress(0.9f);

            // startTime is taken before Show, so Show's duration counts. Example: a load that is
            // ready after 0.3 s still waits until 1.1 s.
            while (Time.unscaledTime - startTime < MinimumDisplayTime) { yield return null; }

            operation.allowSceneActivation = true;
            while (!operation.isDone) { yield return null; }

            // Two frames for the new scene to initialize before the overlay starts fading out.
            yield return null;
            yield return null;
            _screen?.SetProgress(1f);
            // Realtime, so the wait does not depend on timeScale.
            yield return new WaitForSecondsRealtime(0.15f);

            if (_screen != null) { yield return _screen.Hide(); }

            // IsLoading is cleared before SceneReady, so handlers may start another load.
            IsLoading = false;
            SceneReady?.Invoke(sceneName);
        }
    }
}
