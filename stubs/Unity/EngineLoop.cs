// Stand-in for the Unity engine: the player loop. The start (stubs/UnityPlayer) and the tests call
// EngineLoop.Frame() to run one frame: fixed steps, Start, Update, coroutines, Invoke, LateUpdate,
// the end of frame and the destroys that were asked for. Other stand-in parts hook in by the events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public enum Phase { Fixed, Update, EndOfFrame }

        /// The length of one frame in seconds (unscaled).
        public static float FrameStep = 1f / 60f;

        /// Run at the start of a frame (the Input System updates its devices here).
        public static event Action BeforeFrame;
        /// Run after each FixedUpdate pass (physics steps and sends its trigger messages here).
        public static event Action AfterFixedUpdate;
        /// Run after LateUpdate (UI Toolkit's scheduler runs here).
        public static event Action AfterLateUpdate;
        /// Run after the frame's destroys (input state of "this frame" is cleared here).
        public static event Action AfterFrame;
        /// Builds the parts of a primitive (collider, mesh filter, renderer).
        public static Action<GameObject, PrimitiveType> PrimitiveBuilder;

        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static bool s_sortDirty;
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();
        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        sealed class InvokeEntry { public MonoBehaviour target; public string method; public float at; public float repeat; public bool cancelled; }

        internal static int OrderOf(Type t)
        {
            if (!s_order.TryGetValue(t, out var o))
                s_order[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        internal static void Register(Behaviour b)
        {
            if (s_behaviours.Contains(b)) return;
            s_behaviours.Add(b);
            s_sortDirty = true;
        }

        internal static void AddCoroutine(Coroutine c) => s_coroutines.Add(c);

        internal static void ScheduleDestroy(Object obj, float delay) => s_destroys.Add((obj, Time.time + Math.Max(0f, delay)));

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat) =>
            s_invokes.Add(new InvokeEntry { target = target, method = method, at = Time.time + time, repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            foreach (var e in s_invokes) if (e.target == target && (method == null || e.method == method)) e.cancelled = true;
        }

        internal static bool IsInvoking(MonoBehaviour target, string method) =>
            s_invokes.Any(e => !e.cancelled && e.target == target && (method == null || e.method == method));

        static Behaviour[] Live()
        {
            s_behaviours.RemoveAll(b => !b.m_live || !Object.IsAlive(b));
            if (s_sortDirty)
            {
                var sorted = s_behaviours.Select((b, i) => (b, i)).OrderBy(x => OrderOf(x.b.GetType())).ThenBy(x => x.i).Select(x => x.b).ToList();
                s_behaviours.Clear();
                s_behaviours.AddRange(sorted);
                s_sortDirty = false;
            }
            return s_behaviours.ToArray();
        }

        static void Send(string message)
        {
            foreach (var b in Live())
                if (b.m_live && b is MonoBehaviour mb && Object.IsAlive(mb) && mb.m_started) Messages.Invoke(mb, message);
        }

        /// Runs every behaviour's Start that has not run yet (before its first Update).
        public static void RunPendingStarts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                var pending = Live().OfType<MonoBehaviour>().Where(m => !m.m_started && m.m_live).ToArray();
                if (pending.Length == 0) return;
                foreach (var mb in pending)
                {
                    if (mb.m_started || !mb.m_live || !Object.IsAlive(mb)) continue;
                    mb.m_started = true;
                    Messages.Invoke(mb, "Start");
                }
            }
        }

        static void StepCoroutines(Phase phase)
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (!Object.IsAlive(co.m_owner)) { co.Stop(); continue; }
                if (co.Ready(phase)) co.Step();
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        /// Runs one frame of the player loop.
        public static void Frame()
        {
            Time.BeginFrame(FrameStep);
            SceneManagement.SceneManager.Tick();
            BeforeFrame?.Invoke();
            while (Time.TakeFixedStep())
            {
                Send("FixedUpdate");
                AfterFixedUpdate?.Invoke();
                StepCoroutines(Phase.Fixed);
            }
            Time.EndFixed();
            RunPendingStarts();
            Send("Update");
            RunInvokes();
            StepCoroutines(Phase.Update);
            Send("LateUpdate");
            AfterLateUpdate?.Invoke();
            StepCoroutines(Phase.EndOfFrame);
            RunDestroys();
            AfterFrame?.Invoke();
        }

        static void RunInvokes()
        {
            foreach (var e in s_invokes.ToArray())
            {
                if (e.cancelled || !Object.IsAlive(e.target)) { e.cancelled = true; continue; }
                if (Time.time < e.at) continue;
                Messages.Invoke(e.target, e.method);
                if (e.repeat > 0f) e.at += e.repeat; else e.cancelled = true;
            }
            s_invokes.RemoveAll(e => e.cancelled);
        }

        public static void RunDestroys()
        {
            var due = s_destroys.Where(d => Time.time >= d.at).ToArray();
            s_destroys.RemoveAll(d => Time.time >= d.at);
            foreach (var d in due) if (Object.IsAlive(d.obj)) d.obj.DestroyNow();
        }

        /// While objects are placed (a scene built, the start's spawn), Awake waits for their fields.
        public static void SuspendAwake() => GameObject.s_suspendAwake++;
        public static void ResumeAwake(IEnumerable<GameObject> roots)
        {
            GameObject.s_suspendAwake--;
            foreach (var go in roots) if (Object.IsAlive(go)) go.ActivateTree();
        }

        /// Forgets every object, scene, timer and clock: a fresh player (used between tests).
        public static void ResetAll()
        {
            foreach (var go in GameObject.s_all.ToArray()) if (Object.IsAlive(go) && go.transform.parent == null) go.DestroyNow();
            GameObject.s_all.Clear();
            foreach (var so in ScriptableObject.s_live.ToArray()) so.DestroyNow();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_destroys.Clear();
            s_invokes.Clear();
            Time.Reset();
            Random.InitState(12345);
            Application.ResetQuit();
            SceneManagement.SceneManager.Reset();
            Resources.ResetCache();
            PlayerPrefs.Forget();
            Application.ResetQuit();
        }
    }
}
