// Stand-in for the Unity engine: UI Toolkit's events. An event is sent to its target along the path from the panel's
// root: the trickle-down pass, the target, then the bubble-up pass (for events that bubble); StopPropagation,
// StopImmediatePropagation and PreventDefault are honoured, and controls run their default action afterwards.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public enum PropagationPhase { None, TrickleDown, AtTarget, BubbleUp, DefaultAction }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        protected EventBase() { timestamp = (long)(Time.unscaledTime * 1000f); }
        public long timestamp { get; }
        public virtual bool bubbles => true;
        public virtual bool tricklesDown => true;
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where disposing an event returns it to its
        /// pool.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Each call makes a new event here, unlike Unity, which takes one from a pool and resets
        /// it.
        /// </summary>
        public static T GetPooled() => new T();
    }

    // ---- pointer and click ----
    public interface IPointerEvent
    {
        int pointerId { get; }
        string pointerType { get; }
        bool isPrimary { get; }
        int button { get; }
        int pressedButtons { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        Vector3 deltaPosition { get; }
        float deltaTime { get; }
        int clickCount { get; }
        EventModifiers modifiers { get; }
        bool shiftKey { get; }
        bool ctrlKey { get; }
        bool commandKey { get; }
        bool altKey { get; }
        bool actionKey { get; }
    }
    public interface IMouseEvent { }

    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }

    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8 }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public string pointerType { get; set; } = "mouse";
        public bool isPrimary { get; set; } = true;
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Vector3 deltaPosition { get; set; }
        public float deltaTime { get; set; }
        public int clickCount { get; set; } = 1;
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        /// <summary>
        /// Control or Command both count here, unlike Unity, where the action key is Command on
        /// macOS and Control on other platforms.
        /// </summary>
        public bool actionKey => ctrlKey || commandKey;
    }
    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    /// <summary>
    /// Neither trickles down nor bubbles here, unlike Unity, where pointer enter and leave events
    /// trickle down but do not bubble up.
    /// </summary>
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { public int pointerId { get; set; } }

    // ---- keyboard and navigation ----
    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        /// <summary>
        /// As on the pointer events, either Control or Command counts here, not Unity's choice by
        /// platform.
        /// </summary>
        public bool actionKey => (modifiers & (EventModifiers.Control | EventModifiers.Command)) != 0;
    }

    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; set; }
        public Vector2 move { get; set; }
        public EventModifiers modifiers { get; set; }
        public static NavigationMoveEvent GetPooled(Direction direction)
        {
            var e = new NavigationMoveEvent { direction = direction };
            e.move = direction switch
            {
                Direction.Left => new Vector2(-1f, 0f), Direction.Right => new Vector2(1f, 0f),
                Direction.Up => new Vector2(0f, 1f), Direction.Down => new Vector2(0f, -1f), _ => default,
            };
            return e;
        }
    }
    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : EventBase<NavigationCancelEvent> { }

    // ---- focus ----
    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; set; }
        public FocusController focusController { get; set; }
    }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { public override bool bubbles => false; }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { public override bool bubbles => false; }

    // ---- layout, panel, values ----
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
    }
    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
    }
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        public override bool bubbles => false;
        public override bool tricklesDown => false;
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
    }

    public interface IChangeEvent { }
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// Only a few of Unity's key codes are defined here, and those present keep Unity's numbers.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Delete = 127,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    }
}
