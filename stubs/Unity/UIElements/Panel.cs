// Stand-in for the Unity engine: UI Toolkit's runtime panel (IPanel): one per PanelSettings, its visual tree holding
// the roots of the UIDocuments that use those settings, ordered by sortingOrder; the focus controller; Pick. Once a
// frame (EngineLoop.AfterLateUpdate) it runs the scheduler, sends GeometryChangedEvent to elements whose plain layout
// changed, and calls generateVisualContent of elements marked for repaint.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum ContextType { Player, Editor }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        VisualElement Pick(Vector2 point);
    }

    public static class RuntimePanelUtils
    {
        // Screen pixels to panel coordinates: the panel is laid out at its reference size, one unit a pixel.
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public static class PointerCaptureHelper
    {
        public static void CapturePointer(this IEventHandler handler, int pointerId) => (handler as VisualElement)?.CapturePointer(pointerId);
        public static void ReleasePointer(this IEventHandler handler, int pointerId) => (handler as VisualElement)?.ReleasePointer(pointerId);
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => (handler as VisualElement)?.HasPointerCapture(pointerId) ?? false;
    }

    sealed class Panel : IPanel
    {
        internal static readonly List<Panel> s_panels = new List<Panel>();
        internal readonly PanelSettings settings;
        internal readonly List<UIDocument> documents = new List<UIDocument>();
        internal readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();

        static Panel() { EngineLoop.AfterLateUpdate += Update; }

        Panel(PanelSettings settings)
        {
            this.settings = settings;
            focusController = new FocusController(this);
            visualTree = new VisualElement { name = settings.name + "-container", pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public ContextType contextType => ContextType.Player;
        internal Vector2 size => new Vector2(settings.referenceResolution.x, settings.referenceResolution.y);
        internal float sortingOrder => settings.sortingOrder;

        internal static Panel For(PanelSettings settings)
        {
            var p = s_panels.FirstOrDefault(x => x.settings == (object)settings);
            if (p == null) s_panels.Add(p = new Panel(settings));
            return p;
        }

        internal void Attach(UIDocument doc)
        {
            if (!documents.Contains(doc)) documents.Add(doc);
            SortDocuments();
        }

        internal void Detach(UIDocument doc)
        {
            documents.Remove(doc);
            if (doc.m_root?.hierarchy.parent == visualTree) visualTree.hierarchy.Remove(doc.m_root);
            if (documents.Count == 0) s_panels.Remove(this);
        }

        internal void SortDocuments()
        {
            var ordered = documents.Select((d, i) => (d, i)).OrderBy(x => x.d.sortingOrder).ThenBy(x => x.i).Select(x => x.d.rootVisualElement).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                var root = ordered[i];
                if (root.hierarchy.parent == visualTree && visualTree.hierarchy.IndexOf(root) == i) continue;
                if (root.hierarchy.parent == visualTree) { visualTree.m_children.Remove(root); visualTree.m_children.Insert(Math.Min(i, visualTree.m_children.Count), root); }
                else visualTree.hierarchy.Insert(Math.Min(i, visualTree.hierarchy.childCount), root);
            }
        }

        // The topmost shown, pickable element under the point (panel coordinates).
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);
        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            var s = e.style;
            if (s.display == DisplayStyle.None || s.visibility == Visibility.Hidden) return null;
            for (int i = e.m_children.Count - 1; i >= 0; i--)
            {
                var hit = Pick(e.m_children[i], point);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && e.worldBound.Contains(point) ? e : null;
        }

        static void Update()
        {
            VisualElementScheduler.RunDue();
            foreach (var p in s_panels.ToArray()) Walk(p.visualTree);
        }

        // The first layout of an element on a panel counts as a change, as the engine's first layout pass does.
        static void Walk(VisualElement e)
        {
            var now = e.layout;
            if (!e.m_laidOut || now != e.m_lastLayout)
            {
                var old = e.m_laidOut ? e.m_lastLayout : new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
                e.m_laidOut = true;
                e.m_lastLayout = now;
                e.m_dirtyRepaint = true;
                if (e.HasCallbacks(typeof(GeometryChangedEvent))) e.SendEvent(new GeometryChangedEvent { oldRect = old, newRect = now });
            }
            e.Repaint();
            foreach (var c in e.m_children.ToArray()) if (c.m_panel == e.m_panel) Walk(c);
        }
    }
}
