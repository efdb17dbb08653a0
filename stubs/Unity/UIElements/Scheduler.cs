// Stand-in for the Unity engine: UI Toolkit's scheduler (element.schedule). Items run once a frame, after LateUpdate,
// on unscaled time in milliseconds, and only while their element is on a panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct TimerState
    {
        public long start;
        public long now;
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    sealed class VisualElementScheduler : IVisualElementScheduler
    {
        /// <summary>
        /// One list holds the items of every element and every panel, and RunDue walks it in the
        /// order items were added or last resumed. Unity instead keeps a scheduler on each panel.
        /// </summary>
        static readonly List<Item> s_items = new List<Item>();
        readonly VisualElement m_element;
        public VisualElementScheduler(VisualElement element) { m_element = element; }

        static long Now => (long)(Time.unscaledTime * 1000.0);

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => new Item(m_element, timerUpdateEvent);
        public IVisualElementScheduledItem Execute(Action updateEvent) => new Item(m_element, _ => updateEvent());

        internal static void RunDue()
        {
            long now = Now;
            foreach (var item in s_items.ToArray())
            {
                if (!item.isActive || item.element.panel == null) continue;
                if (item.until != null && item.until()) { item.Pause(); continue; }
                if (item.duration > 0 && now - item.startAt > item.duration) { item.Pause(); continue; }
                long due = item.last < 0 ? item.startAt : item.last + item.interval;
                if (now < due) continue;
                var state = new TimerState { start = item.last < 0 ? item.startAt : item.last, now = now };
                item.last = now;
                if (item.interval <= 0 && item.duration <= 0) item.Pause();
                try { item.action(state); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        sealed class Item : IVisualElementScheduledItem
        {
            internal readonly Action<TimerState> action;
            internal long startAt, last = -1, interval, duration;
            internal Func<bool> until;
            public Item(VisualElement element, Action<TimerState> action) { this.element = element; this.action = action; startAt = Now; Resume(); }
            public VisualElement element { get; }
            public bool isActive { get; private set; }
            public void Resume() { if (isActive) return; isActive = true; s_items.Add(this); }
            public void Pause() { if (!isActive) return; isActive = false; s_items.Remove(this); }
            public void ExecuteLater(long delayMs) { startAt = Now + delayMs; last = -1; Resume(); }
            public IVisualElementScheduledItem StartingIn(long delayMs) { startAt = Now + delayMs; return this; }
            public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs; return this; }
            public IVisualElementScheduledItem Until(Func<bool> stopCondition) { until = stopCondition; return this; }
            public IVisualElementScheduledItem ForDuration(long durationMs) { duration = durationMs; return this; }
        }
    }
}
