// Stand-in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_until) return true;
                m_until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        internal string m_methodName;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        object m_wait;
        float m_resumeAt;
        bool m_realtime;
        internal bool m_done;
        int m_stepFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }

        internal bool WaitsForEndOfFrame => m_wait is WaitForEndOfFrame;
        internal bool WaitsForFixedUpdate => m_wait is WaitForFixedUpdate;

        internal void Stop()
        {
            m_done = true;
            m_owner?.m_coroutines.Remove(this);
        }

        /// Whether the thing it waits on is over, so that it may run on.
        internal bool Ready(EngineLoop.Phase phase)
        {
            if (phase == EngineLoop.Phase.Update && Time.frameCount <= m_stepFrame) return false;
            switch (m_wait)
            {
                case null: return phase == EngineLoop.Phase.Update;
                case WaitForSeconds _: return phase == EngineLoop.Phase.Update && (m_realtime ? Time.realtimeSinceStartup : Time.time) >= m_resumeAt;
                case WaitForEndOfFrame _: return phase == EngineLoop.Phase.EndOfFrame;
                case WaitForFixedUpdate _: return phase == EngineLoop.Phase.Fixed;
                case Coroutine c: return phase == EngineLoop.Phase.Update && c.m_done;
                case AsyncOperation op: return phase == EngineLoop.Phase.Update && op.isDone;
                default: return phase == EngineLoop.Phase.Update;
            }
        }

        internal void Step()
        {
            if (m_done) return;
            m_stepFrame = Time.frameCount;
            m_wait = null;
            while (m_stack.Count > 0)
            {
                if (!Object.IsAlive(m_owner)) { Stop(); return; }
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more) { m_stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { m_stack.Push(nested); continue; }
                if (cur is CustomYieldInstruction custom)
                {
                    if (!custom.keepWaiting) continue;
                    m_stack.Push(new WaitCustom(custom));
                    m_wait = null;
                    return;
                }
                if (cur is WaitForSeconds w) { m_resumeAt = Time.time + w.m_Seconds; m_realtime = false; }
                m_wait = cur;
                return;
            }
            Stop();
        }

        sealed class WaitCustom : IEnumerator
        {
            readonly CustomYieldInstruction m_inner;
            public WaitCustom(CustomYieldInstruction inner) { m_inner = inner; }
            public object Current => null;
            public bool MoveNext() => m_inner.keepWaiting;
            public void Reset() { }
        }
    }
}
