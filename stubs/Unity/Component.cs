// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour with its life cycle
// (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy), coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public new string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        public bool CompareTag(string t) => m_gameObject.CompareTag(t);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName) => m_gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_gameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_gameObject.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => m_gameObject.SendMessage(methodName, options);
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_gameObject.BroadcastMessage(methodName, value, options);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            // Destroying the Transform takes its whole GameObject down here, whereas Unity refuses
            // that with a logged error and leaves the object in place.
            if (this is Transform) { m_gameObject?.DestroyNow(); return; }
            if (this is Behaviour b) b.Shutdown();
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
            OnComponentRemoved();
        }
        internal virtual void OnComponentRemoved() { }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_live;   // OnEnable has run and OnDisable has not

        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; RefreshLive(); }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && IsAlive(this);

        internal void RefreshLive()
        {
            if (GameObject.s_suspendAwake > 0) return;
            bool want = IsAlive(this) && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
            // Awake runs here only once the component is enabled and its object is active, whereas
            // Unity calls Awake on a script of an active object even while that component is
            // disabled.
            if (this is MonoBehaviour mb && want && !mb.m_awoken) mb.EnsureAwake();
            if (want == m_live) return;
            m_live = want;
            if (want) { EngineLoop.Register(this); OnBecameLive(); Messages.Invoke(this, "OnEnable"); }
            else
            {
                Messages.Invoke(this, "OnDisable");
                OnBecameDead();
            }
        }
        internal virtual void OnBecameLive() { }
        internal virtual void OnBecameDead() { }

        internal void Shutdown()
        {
            if (m_live) { m_live = false; Messages.Invoke(this, "OnDisable"); OnBecameDead(); }
            if (this is MonoBehaviour mb && mb.m_awoken) Messages.Invoke(this, "OnDestroy");
            else if (!(this is MonoBehaviour)) Messages.Invoke(this, "OnDestroy");
            if (this is MonoBehaviour m) m.StopAllCoroutines();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        public bool useGUILayout { get; set; } = true;

        internal void EnsureAwake()
        {
            if (m_awoken || !IsAlive(this)) return;
            m_awoken = true;
            Messages.Invoke(this, "Awake");
        }

        internal override void OnBecameDead()
        {
            // Deactivating the object stops its coroutines; disabling the component alone does not.
            if (m_gameObject == null || !m_gameObject.activeInHierarchy || !IsAlive(this)) StopAllCoroutines();
        }

        public static void print(object message) => Debug.Log(message);

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            EngineLoop.AddCoroutine(co);
            co.Step();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Messages.Find(GetType(), methodName);
            if (m == null) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            var co = StartCoroutine(routine);
            if (co != null) co.m_methodName = methodName;
            return co;
        }
        public void StopCoroutine(Coroutine routine) { routine?.Stop(); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in m_coroutines.ToArray()) if (co.m_root == routine) co.Stop();
        }
        public void StopCoroutine(string methodName)
        {
            foreach (var co in m_coroutines.ToArray()) if (co.m_methodName == methodName) co.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (var co in m_coroutines.ToArray()) co.Stop();
            m_coroutines.Clear();
        }

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        /// <summary>
        /// A repeat rate of zero or less makes this a single call here, since EngineLoop.RunInvokes
        /// repeats only rates above zero, whereas Unity throws for such a rate.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
    }
}
