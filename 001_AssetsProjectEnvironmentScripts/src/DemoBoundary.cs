/*
 * While demo mode is enabled, it checks every scene as it loads. It locks any passage whose target
 * scene the demo does not allow. In Catacomb_2 it also keeps gates tied to the cells lever key
 * closed and makes that lever unavailable.
 */
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.Project.Environment.Scripts {
    /// <summary>Locks authored off-demo pathways in every loaded scene.</summary>
    public static class DemoBoundary {
        /// <summary>
        /// It registers before the first scene loads, so that scene is handled as well.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Listen() {
            // Removing the handler before adding it leaves only one subscription, even if Listen
            // runs more than once.
            SceneManager.sceneLoaded -= Apply;
            SceneManager.sceneLoaded += Apply;
        }

        private static void Apply(Scene scene, LoadSceneMode mode) {
            if (!DemoScope.Enabled) return;
            foreach (var root in scene.GetRootGameObjects()) {
                // Passing true includes inactive children, so passages that are switched on later
                // are already locked.
                foreach (var passage in root.GetComponentsInChildren<ScenePassage>(true)) {
                    if (!DemoScope.AllowsScene(passage.TargetScene))
                        passage.SetLocked(true,
                            "This passage continues beyond the demo. Return to Valedouro when your expedition is complete.");
                }
                // Catacomb_2's cell lever leads past the demo: keep its gate closed
                // and the lever out of use.
                if (scene.name == "Catacomb_2") {
                    foreach (var gate in root.GetComponentsInChildren<StorageGate>(true))
                        if (gate.Uses("core:catacomb2/cells_lever")) gate.SetClosedOverride(true);
                    foreach (var lever in root.GetComponentsInChildren<WorldLever>(true))
                        if (lever.StorageKey == "core:catacomb2/cells_lever")
                            lever.SetUnavailable(
                                "This passage continues beyond the demo. Return to Valedouro when your expedition is complete.");
                }
            }
        }
    }
}
