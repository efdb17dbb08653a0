// Stand-in for the Unity engine: GameObject, with its components, active state, tags, layers and scene.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal static int s_suspendAwake;   // while a scene is built, Awake waits until its references are set
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal Scene m_scene;
        internal bool m_inScene;
        Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            MoveToScene(SceneManager.GetActiveScene(), true);
            foreach (var t in components) AddComponent(t);
        }

        GameObject(string name, bool dormant)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        internal static GameObject CreateDormant(string name) => new GameObject(name, true);

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is stored as the tag here, while Unity throws when a tag is set that is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept as the layer here, while Unity accepts only layers 0 to 31 and logs an
        /// error for any other value.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public Scene scene => m_scene;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => IsAlive(this) && m_inScene && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public bool CompareTag(string t) => tag == t;

        // ---- scene membership ----
        internal void MoveToScene(Scene s, bool registerOnly = false)
        {
            if (!m_inScene) { m_inScene = true; s_all.Add(this); }
            m_scene = s;
            foreach (var c in m_transform.m_children) c.gameObject.MoveToScene(s);
        }

        internal void AttachDormant(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        /// Runs Awake and OnEnable for a freshly built tree (Instantiate, or a scene's objects).
        internal void ActivateTree()
        {
            if (s_suspendAwake > 0) return;
            if (!activeInHierarchy) return;
            var all = new List<GameObject>();
            Collect(this, all);
            // As Unity does, each script's OnEnable follows its own Awake.
            foreach (var go in all)
                foreach (var c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb && go.activeInHierarchy) mb.EnsureAwake();
                    if (c is Behaviour b && go.activeInHierarchy && IsAlive(c)) b.RefreshLive();
                }
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var c in go.m_transform.m_children.ToArray()) Collect(c.gameObject, into);
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            if (!value)
            {
                var all = new List<GameObject>();
                bool wasActive = activeInHierarchy;
                m_activeSelf = false;
                if (wasActive)
                {
                    Collect(this, all);
                    foreach (var go in all)
                        foreach (var c in go.m_components.ToArray())
                            if (c is Behaviour b) b.RefreshLive();
                }
                return;
            }
            m_activeSelf = true;
            if (activeInHierarchy) ActivateTree();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (!IsAlive(this)) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed.");
            if (type == typeof(Transform)) return m_transform;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && GetComponent(need) == null && !need.IsAbstract) AddComponent(need);
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && GetComponent(type) != null)
            {
                Debug.LogWarning($"Can't add component '{type.Name}' to {name} because it disallows multiple components.");
                return null;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (s_suspendAwake > 0) return c;
            if (c is MonoBehaviour mb && activeInHierarchy) mb.EnsureAwake();
            if (c is Behaviour b && IsAlive(c)) b.RefreshLive();
            return IsAlive(c) ? c : null;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_components) if (IsAlive(c) && HasTypeName(c.GetType(), type)) return c;
            return null;
        }
        static bool HasTypeName(Type t, string name)
        {
            for (; t != null; t = t.BaseType) if (t.Name == name) return true;
            return false;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !IsAlive(o)); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => IsAlive(c) && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => m_components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var c = GetComponent(type);
            if (c != null) return c;
            foreach (var child in m_transform.m_children.ToArray())
            {
                var found = child.gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectInChildren(this, includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            CollectInChildren(this, includeInactive, list);
            return list.Where(type.IsInstanceOfType).ToArray();
        }
        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_components) if (IsAlive(c) && c is T t) into.Add(t);
            foreach (var child in go.m_transform.m_children.ToArray()) CollectInChildren(child.gameObject, includeInactive, into);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            if (activeInHierarchy)
                foreach (var c in m_components.ToArray())
                    if (c is MonoBehaviour mb && IsAlive(mb)) any |= Messages.Invoke(mb, methodName, value, true);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        /// <summary>
        /// The options argument is ignored: each object up the parent chain gets the message with
        /// DontRequireReceiver, so nothing is logged when no script receives it, whereas Unity logs
        /// an error under RequireReceiver.
        /// </summary>
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            for (var t = m_transform; t != null; t = t.m_parent) t.gameObject.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }
        /// <summary>
        /// As in SendMessageUpwards, options is ignored and every object in the tree is sent
        /// DontRequireReceiver, so a message with no receiver logs nothing here, unlike Unity under
        /// RequireReceiver.
        /// </summary>
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            var all = new List<GameObject>();
            Collect(this, all);
            foreach (var go in all) go.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }

        // ---- find ----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split('/');
                foreach (var root in s_all.ToArray())
                    if (IsAlive(root) && root.activeInHierarchy && root.transform.parent == null && root.name == parts[0])
                    {
                        var t = parts.Length == 1 ? root.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            return s_all.FirstOrDefault(g => IsAlive(g) && g.activeInHierarchy && g.name == name && !g.scene.IsPreview);
        }
        /// <summary>
        /// A tag that is not defined simply matches no object here and gives null (an empty array
        /// in FindGameObjectsWithTag), while Unity throws for a tag that is not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => s_all.FirstOrDefault(g => IsAlive(g) && g.activeInHierarchy && g.tag == tag && !g.scene.IsPreview);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => s_all.Where(g => IsAlive(g) && g.activeInHierarchy && g.tag == tag && !g.scene.IsPreview).ToArray();

        /// <summary>
        /// Only a named GameObject is made here, and it gets components only from
        /// EngineLoop.PrimitiveBuilder when that hook is set; Unity always adds a MeshFilter, a
        /// MeshRenderer and a collider to each primitive.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            EngineLoop.PrimitiveBuilder?.Invoke(go, type);
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in m_components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            m_transform.SetParentRaw(null);
            m_destroyed = true;
            m_transform.m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public class MissingReferenceException : Exception { public MissingReferenceException(string message) : base(message) { } }
    public class UnassignedReferenceException : Exception { public UnassignedReferenceException(string message) : base(message) { } }
    public class MissingComponentException : Exception { public MissingComponentException(string message) : base(message) { } }

    /// Finds and calls the engine's messages (Awake, Update, OnTriggerEnter, ...) by name, as Unity does.
    public static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition)
                     .OrderBy(x => x.GetParameters().Length).FirstOrDefault();
                if (m != null) break;
            }
            s_cache[(type, name)] = m;
            return m;
        }

        /// Calls the message if the object has it; an exception is logged, as the engine does, and not thrown.
        public static bool Invoke(object target, string name, object arg = null, bool passArg = false)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return false;
            var ps = m.GetParameters();
            object[] args = ps.Length == 0 ? null : new[] { arg };
            if (ps.Length == 1 && arg == null && ps[0].ParameterType.IsValueType) args[0] = Activator.CreateInstance(ps[0].ParameterType);
            try
            {
                var result = m.Invoke(target, args);
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }
    }
}
