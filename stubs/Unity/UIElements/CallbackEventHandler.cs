// Stand-in for the Unity engine: UI Toolkit's CallbackEventHandler and Focusable (callbacks by event type, with the
// trickle-down flag; focus and blur through the panel's FocusController) and the FocusController itself.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Entry { public Type type; public Delegate key; public Action<EventBase> call; public bool trickle; }
        List<Entry> m_callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => Add(typeof(TEventType), callback, e => callback((TEventType)e), useTrickleDown);

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => Add(typeof(TEventType), callback, e => callback((TEventType)e, userArgs), useTrickleDown);

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => m_callbacks?.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.key, callback) && c.trickle == (useTrickleDown == TrickleDown.TrickleDown));

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
            => m_callbacks?.RemoveAll(c => c.type == typeof(TEventType) && Equals(c.key, callback) && c.trickle == (useTrickleDown == TrickleDown.TrickleDown));

        void Add(Type type, Delegate key, Action<EventBase> call, TrickleDown trickle)
        {
            m_callbacks ??= new List<Entry>();
            bool t = trickle == TrickleDown.TrickleDown;
            // A callback registered twice in the same phase is kept once, as the engine does.
            if (m_callbacks.Exists(c => c.type == type && Equals(c.key, key) && c.trickle == t)) return;
            m_callbacks.Add(new Entry { type = type, key = key, call = call, trickle = t });
        }

        internal bool HasCallbacks(Type type) => m_callbacks != null && m_callbacks.Exists(c => c.type == type);

        // Runs this handler's trickle-down or bubble-up callbacks for the event (at the target, both in turn).
        internal void Invoke(EventBase evt, PropagationPhase phase, bool trickle)
        {
            if (m_callbacks == null) return;
            evt.currentTarget = this;
            evt.propagationPhase = phase;
            foreach (var c in m_callbacks.ToArray())
            {
                if (evt.isImmediatePropagationStopped) return;
                if (c.type != evt.GetType() || c.trickle != trickle) continue;
                try { c.call(evt); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        public abstract void SendEvent(EventBase e);
        // A control's own response to an event that reached it and was not prevented.
        internal virtual void DefaultAction(EventBase evt) { }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        /// <summary>
        /// Focus as written here ignores this flag and focuses the element itself. When the flag is
        /// set, Unity passes the focus on to the first focusable child.
        /// </summary>
        public bool delegatesFocus { get; set; }
        public virtual bool canGrabFocus => focusable;
        public abstract FocusController focusController { get; }
        public virtual void Focus()
        {
            if (!canGrabFocus) return;
            focusController?.SwitchFocus(this);
        }
        public virtual void Blur()
        {
            if (focusController != null && focusController.focusedElement == this) focusController.SwitchFocus(null);
        }
    }

    public class FocusController
    {
        readonly IPanel m_panel;
        internal FocusController(IPanel panel) { m_panel = panel; }
        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(Focusable next)
        {
            var old = focusedElement;
            if (old == next) return;
            focusedElement = next;
            if (old != null)
            {
                old.SendEvent(new BlurEvent { relatedTarget = next, focusController = this });
                old.SendEvent(new FocusOutEvent { relatedTarget = next, focusController = this });
            }
            if (next != null)
            {
                next.SendEvent(new FocusEvent { relatedTarget = old, focusController = this });
                next.SendEvent(new FocusInEvent { relatedTarget = old, focusController = this });
            }
        }

        // An element that leaves the panel loses the focus.
        internal void OnDetached(VisualElement element)
        {
            if (focusedElement is VisualElement f && (f == element || element.Contains(f))) focusedElement = null;
        }
    }
}
