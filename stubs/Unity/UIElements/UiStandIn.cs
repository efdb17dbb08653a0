// Stand-in for the Unity engine: the hands and eyes of the start (stubs/UnityPlayer) on UI Toolkit: click an element
// by name, press a key on the focused element, read the visible text. Visible: display not None and visibility not
// Hidden on the element and every ancestor, in a live UIDocument on a panel; the highest sortingOrder comes first.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public static class UiStandIn
    {
        static IEnumerable<UIDocument> Documents() => UIDocument.s_live
            .Where(d => d != null && d.isActiveAndEnabled && d.m_root?.panel != null && d.m_root.IsShown())
            .Select((d, i) => (d, i))
            .OrderByDescending(x => x.d.panelSettings.sortingOrder).ThenByDescending(x => x.d.sortingOrder).ThenByDescending(x => x.i)
            .Select(x => x.d).ToList();

        static IEnumerable<VisualElement> Shown(VisualElement e)
        {
            if (!e.IsShown()) yield break;
            yield return e;
            foreach (var c in e.hierarchy.Children())
                foreach (var d in Shown(c)) yield return d;
        }

        // Presses the visible element of that name: pointer down (which focuses it), pointer up, the button's
        // clicked, then ClickEvent (a toggle flips). False when no visible, enabled element has that name.
        public static bool Click(string elementName)
        {
            var e = Documents().SelectMany(d => Shown(d.m_root)).FirstOrDefault(x => x.name == elementName);
            if (e == null) return false;
            if (!e.enabledInHierarchy) { Debug.LogWarning($"click {elementName}: the element is disabled"); return false; }
            var box = e.worldBound;
            var at = new Vector3(box.x + box.width / 2f, box.y + box.height / 2f, 0f);
            var local = new Vector3(box.width / 2f, box.height / 2f, 0f);
            var down = new PointerDownEvent { position = at, localPosition = local, pressedButtons = 1 };
            e.SendEvent(down);
            if (!down.isDefaultPrevented && e.canGrabFocus) e.Focus();
            var up = new PointerUpEvent { position = at, localPosition = local };
            e.SendEvent(up);
            if (e is Button b && e.enabledInHierarchy) b.clickable?.Invoke(up);
            e.SendEvent(new ClickEvent { position = at, localPosition = local });
            return true;
        }

        // A key on the focused element (or the top panel's root when nothing has focus): the KeyDownEvent of a
        // keyboard key, then its navigation event; `submit`, `cancel` and the directions send the navigation
        // event alone. An unprevented move takes the focus to the next or previous focusable element.
        public static bool Key(string keyName)
        {
            var doc = Documents().FirstOrDefault();
            if (doc == null) return false;
            var focus = Documents().Select(d => d.m_root.panel.focusController.focusedElement as VisualElement)
                .FirstOrDefault(f => f != null && f.IsShown());
            var panel = (focus ?? doc.m_root).panel;
            var target = focus ?? panel.visualTree;
            string k = keyName.ToLowerInvariant();
            KeyCode code = k switch
            {
                "enter" or "return" => KeyCode.Return, "escape" or "esc" => KeyCode.Escape, "tab" => KeyCode.Tab,
                "uparrow" => KeyCode.UpArrow, "downarrow" => KeyCode.DownArrow, "leftarrow" => KeyCode.LeftArrow, "rightarrow" => KeyCode.RightArrow,
                _ => Enum.TryParse<KeyCode>(keyName, true, out var c) ? c : KeyCode.None,
            };
            if (code != KeyCode.None && k is not ("submit" or "cancel" or "up" or "down" or "left" or "right" or "next" or "previous"))
                target.SendEvent(new KeyDownEvent { keyCode = code, character = code is >= KeyCode.A and <= KeyCode.Z ? (char)code : '\0' });
            EventBase nav = k switch
            {
                "submit" or "enter" or "return" => new NavigationSubmitEvent(),
                "cancel" or "escape" or "esc" => new NavigationCancelEvent(),
                "up" or "uparrow" => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Up),
                "down" or "downarrow" => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Down),
                "left" or "leftarrow" => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Left),
                "right" or "rightarrow" => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Right),
                "next" or "tab" => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Next),
                "previous" => NavigationMoveEvent.GetPooled(NavigationMoveEvent.Direction.Previous),
                _ => null,
            };
            if (nav == null) return code != KeyCode.None;
            target.SendEvent(nav);
            if (nav is NavigationMoveEvent move && !move.isDefaultPrevented && !move.isPropagationStopped) MoveFocus(doc, focus, move.direction);
            return true;
        }

        static void MoveFocus(UIDocument doc, VisualElement focus, NavigationMoveEvent.Direction direction)
        {
            var root = focus != null ? focus.panel.visualTree : doc.m_root;
            var all = Shown(root).Where(x => x.canGrabFocus && x.tabIndex >= 0).ToList();
            if (all.Count == 0) return;
            int i = focus == null ? -1 : all.IndexOf(focus);
            bool back = direction is NavigationMoveEvent.Direction.Up or NavigationMoveEvent.Direction.Left or NavigationMoveEvent.Direction.Previous;
            int next = i < 0 ? (back ? all.Count - 1 : 0) : (i + (back ? -1 : 1) + all.Count) % all.Count;
            all[next].Focus();
        }

        // One line per visible element with text (a header line per document): its type, name and text.
        public static IEnumerable<string> VisibleText()
        {
            foreach (var doc in Documents())
            {
                yield return $"# {doc.gameObject.name} (sortingOrder {doc.sortingOrder})";
                foreach (var e in Shown(doc.m_root))
                {
                    if (e.hierarchy.parent is Scroller) continue;
                    string shown = e switch
                    {
                        Toggle t => $"[{(t.value ? "x" : " ")}] {t.label}{t.text}",
                        TextField f => $"\"{f.value}\" {f.label}",
                        DropdownField d => $"{d.text} ({d.index + 1}/{d.choices.Count}) {d.label}",
                        Slider s => $"{s.value} {s.label}",
                        SliderInt s => $"{s.value} {s.label}",
                        TextElement t when !string.IsNullOrEmpty(t.text) && !(t.hierarchy.parent is BaseField<string> || t.hierarchy.parent is BaseField<bool> || t.hierarchy.parent is BaseField<float> || t.hierarchy.parent is BaseField<int>) => t.text,
                        _ => null,
                    };
                    if (shown == null) continue;
                    string state = e.enabledInHierarchy ? "" : " (disabled)";
                    string focus = e.panel.focusController.focusedElement == e ? " (focused)" : "";
                    yield return $"{e.GetType().Name} {e.name ?? "-"}{state}{focus}: {shown.Trim()}";
                }
            }
        }
    }
}
