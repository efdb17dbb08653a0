/*
 * Spawns up to six squirrels near perch trees when the scene named World loads. Boot subscribes to
 * sceneLoaded and also handles the scene that is already active. A root object named
 * ForestWildlife marks a scene as done, so repeated calls place nothing more. Candidate trees come
 * from the perch list, which Loaded rebuilds first.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.Project.Environment.Scripts
{
    public static class ForestWildlife
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Unsubscribing first keeps the handler registered only once if Boot runs again.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
            Loaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        static void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "World") return;
            foreach (var root in scene.GetRootGameObjects()) if (root.name == "ForestWildlife") return;
            var squirrel = Resources.Load<GameObject>("Wildlife/Squirrel");
            if (squirrel == null) { Debug.LogWarning("[ForestWildlife] Generate the forest wildlife assets before Play."); return; }
            ForestPerches.Refresh(scene);
            var parent = new GameObject("ForestWildlife");
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(parent, scene);
            int placed = 0;
            foreach (var perch in ForestPerches.All)
            {
                var anchor = perch.Tree.position;
                // Skips trees within 20 horizontal units of the origin and any tree within 18
                // units of a squirrel already placed.
                if (new Vector2(anchor.x, anchor.z).sqrMagnitude < 20f * 20f) continue;
                bool distinct = true;
                foreach (Transform child in parent.transform)
                    if ((child.position - anchor).sqrMagnitude < 18f * 18f) { distinct = false; break; }
                if (!distinct) continue;
                // Use only terrain beside the tree base so a squirrel never spawns on a roof, branch or shrub.
                if (!Physics.Raycast(anchor + new Vector3(.9f, 5f, .35f), Vector3.down, out var hit, 20f,
                        LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore)) continue;
                // A small sphere just above the ground hit rejects spots where an obstacle is in
                // the way.
                if (Physics.CheckSphere(hit.point + Vector3.up * .22f, .16f, LayerMask.GetMask("Obstacle"), QueryTriggerInteraction.Ignore)) continue;
                // The yaw comes from the tree's x coordinate, so it differs between trees but is
                // the same on every load; x 10 gives 130 degrees.
                var animal = Object.Instantiate(squirrel, hit.point + Vector3.up * .015f, Quaternion.Euler(0f, anchor.x * 13f, 0f), parent.transform);
                animal.name = "Woodland squirrel " + placed;
                // placed counts only successful spawns and also serves as the name suffix.
                if (++placed >= 6) break;
            }
        }
    }
}
