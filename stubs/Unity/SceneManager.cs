// Stand-in for the Unity engine: scenes by name, loaded whole or alongside, at once or over frames.
// A scene's objects are what its builder creates: the start (stubs/UnityPlayer) registers one per
// scene name in SceneManager.Builders, as a built scene list would hold them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_handle;
        internal Scene(int handle) { m_handle = handle; }

        public int handle => m_handle;
        internal SceneManager.SceneData Data => SceneManager.Get(m_handle);
        public string name { get => Data?.name; set { if (Data != null) Data.name = value; } }
        /// <summary>
        /// Made from the name under a fixed folder, whatever the scene, while Unity gives the scene
        /// asset's real path.
        /// </summary>
        public string path => Data == null ? "" : $"Assets/Scenes/{Data.name}.unity";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.loaded;
        public bool isDirty => false;
        public int rootCount => GetRootGameObjects().Length;
        internal bool IsPreview => false;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_handle;
            return GameObject.s_all.Where(g => Object.IsAlive(g) && g.transform.parent == null && g.scene.m_handle == h).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }

        public bool Equals(Scene other) => m_handle == other.m_handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_handle;
        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public string name; public int buildIndex; public bool loaded; }

        /// The scenes the player can load, by name, each with the code that creates its objects.
        public static readonly Dictionary<string, Action<Scene>> Builders = new Dictionary<string, Action<Scene>>();

        static readonly Dictionary<int, SceneData> s_scenes = new Dictionary<int, SceneData>();
        static readonly List<int> s_order = new List<int>();
        static int s_nextHandle = 1;
        static int s_active;
        static int s_dontDestroy;
        static readonly List<(AsyncOperation op, string name, LoadSceneMode mode, int frames)> s_pending = new List<(AsyncOperation, string, LoadSceneMode, int)>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneData Get(int handle) => s_scenes.TryGetValue(handle, out var d) ? d : null;

        static Scene NewScene(string name, int buildIndex)
        {
            int h = s_nextHandle++;
            s_scenes[h] = new SceneData { name = name, buildIndex = buildIndex, loaded = true };
            s_order.Add(h);
            return new Scene(h);
        }

        internal static Scene DontDestroyScene
        {
            get
            {
                if (s_dontDestroy == 0) { s_dontDestroy = NewScene("DontDestroyOnLoad", -1).handle; s_order.Remove(s_dontDestroy); }
                return new Scene(s_dontDestroy);
            }
        }

        public static Scene GetActiveScene()
        {
            if (s_active == 0) s_active = NewScene("Untitled", -1).handle;
            return new Scene(s_active);
        }

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.handle == s_dontDestroy) return false;
            var old = GetActiveScene();
            s_active = scene.handle;
            if (old != scene) activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static int sceneCount => s_order.Count;
        public static int loadedSceneCount => s_order.Count;
        public static int sceneCountInBuildSettings => Builders.Count;
        public static Scene GetSceneAt(int index) => new Scene(s_order[index]);
        public static Scene GetSceneByName(string name) => new Scene(s_order.FirstOrDefault(h => s_scenes[h].name == name));

        internal static bool CanLoad(string name) => name != null && Builders.ContainsKey(name);

        static int BuildIndex(string name) => Builders.Keys.ToList().IndexOf(name);

        public static Scene CreateScene(string sceneName) => NewScene(sceneName, -1);
        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters) => NewScene(sceneName, -1);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) return;
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.MoveToScene(scene);
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int buildIndex) => LoadScene(Builders.Keys.ElementAt(buildIndex), LoadSceneMode.Single);
        /// <summary>
        /// The scene is built at once, before this call returns, while Unity finishes a LoadScene
        /// only in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!CanLoad(sceneName)) { Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings."); return; }
            DoLoad(sceneName, mode);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int buildIndex) => LoadSceneAsync(Builders.Keys.ElementAt(buildIndex), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!CanLoad(sceneName)) { Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings."); return null; }
            var op = new AsyncOperation();
            s_pending.Add((op, sceneName, mode, 0));
            return op;
        }

        /// <summary>
        /// The scene is unloaded and the operation finished before this returns, even for the last
        /// loaded scene, while Unity unloads over later frames and refuses to unload the last
        /// scene.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            Unload(scene.handle);
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        /// Moves the loads that are under way on by one frame (called by the player loop).
        internal static void Tick()
        {
            // Progress here follows frames, not any loading work: each pending load gains 0.3 per
            // Tick up to 0.9, so with activation allowed it loads on its third Tick (0.3, 0.6,
            // 0.9). The return after a finished load means at most one load completes per Tick,
            // and the loads after it in the list gain no progress that frame.
            for (int i = 0; i < s_pending.Count; i++)
            {
                var p = s_pending[i];
                p.frames++;
                s_pending[i] = p;
                p.op.SetProgress(Mathf.Min(0.9f, p.frames * 0.3f));
                if (p.op.progress >= 0.9f && p.op.allowSceneActivation)
                {
                    s_pending.RemoveAt(i);
                    DoLoad(p.name, p.mode);
                    p.op.Complete();
                    return;
                }
            }
        }

        static void Unload(int handle)
        {
            if (!s_scenes.ContainsKey(handle) || handle == s_dontDestroy) return;
            var scene = new Scene(handle);
            foreach (var go in scene.GetRootGameObjects()) go.DestroyNow();
            s_scenes[handle].loaded = false;
            s_order.Remove(handle);
            sceneUnloaded?.Invoke(scene);
            s_scenes.Remove(handle);
            if (s_active == handle) s_active = s_order.FirstOrDefault(h => h != s_dontDestroy);
        }

        static void DoLoad(string sceneName, LoadSceneMode mode)
        {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
                foreach (var h in s_order.ToArray()) if (h != s_dontDestroy) Unload(h);
            var scene = NewScene(sceneName, BuildIndex(sceneName));
            int previousActive = s_active;
            if (mode == LoadSceneMode.Single) s_active = scene.handle;
            var saved = s_active;
            s_active = scene.handle;
            GameObject.s_suspendAwake++;
            try { Builders[sceneName](scene); }
            catch (Exception e) { Debug.LogException(e); }
            finally { GameObject.s_suspendAwake--; }
            s_active = saved;
            foreach (var root in scene.GetRootGameObjects()) root.ActivateTree();
            Time.MarkLevelLoad();
            sceneLoaded?.Invoke(scene, mode);
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, scene);
        }

        internal static void Reset()
        {
            s_scenes.Clear(); s_order.Clear(); s_pending.Clear();
            s_active = 0; s_dontDestroy = 0;
        }
    }
}

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress { get; private set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        /// <summary>
        /// A handler added after Complete is never called here, while Unity calls it at once when
        /// the operation is already done.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void SetProgress(float p) => progress = p;
        internal void Complete()
        {
            progress = 1f;
            isDone = true;
            completed?.Invoke(this);
        }
    }
}
