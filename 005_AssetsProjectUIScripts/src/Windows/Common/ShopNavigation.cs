namespace Assets.Project.UI.Scripts.Windows.Common;

using System;
using UnityEngine.UIElements;

/// <summary>Stepping between on-screen shop rows for either input.</summary>
public static class ShopNavigation
{
    /// <summary>Whether the button is on screen: it and every ancestor shown, so a collapsed tab or page is skipped.</summary>
    public static bool Available(Button button)
    {
        if (button == null || !button.enabledInHierarchy)
        {
            return false;
        }

        // Walks up to the root, reading each element's inline display style.
        for (VisualElement node = button; node != null; node = node.parent)
        {
            if (node.style.display == DisplayStyle.None)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The next (+1) or previous (-1) on-screen button, clamped; null with nothing to land on.</summary>
    public static Button Step(System.Collections.Generic.IReadOnlyList<Button> buttons, Button current, int direction)
    {
        System.Collections.Generic.List<Button> visible = new();

        for (int i = 0; i < buttons.Count; i++)
        {
            if (Available(buttons[i]))
            {
                visible.Add(buttons[i]);
            }
        }

        if (visible.Count == 0)
        {
            return null;
        }

        // When current is null, hidden or not in the list, a forward step lands on the first
        // visible button and a backward step on the last.
        int index = visible.IndexOf(current);

        if (index < 0)
        {
            return direction >= 0 ? visible[0] : visible[visible.Count - 1];
        }

        // Clamped, not wrapped: with 3 visible and current at index 2, +1 returns index 2 again.
        int to = Math.Max(0, Math.Min(visible.Count - 1, index + direction));

        return visible[to];
    }

    /// <summary>Hides the horizontal scrollbar and keeps the view and its scrollbars unfocusable, so the cursor does not tab into them.</summary>
    public static void ConfigureScroll(ScrollView scroll)
    {
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

        scroll.focusable = false;
        // A tab index of -1 takes the view out of the tab order.
        scroll.tabIndex = -1;

        // Each scroller's slider and arrow buttons take focus separately, so each is switched off.
        foreach (Scroller bar in new[] { scroll.verticalScroller, scroll.horizontalScroller })
        {
            bar.focusable = false;
            bar.tabIndex = -1;

            bar.slider.focusable = false;
            bar.slider.tabIndex = -1;

            bar.lowButton.focusable = false;
            bar.lowButton.tabIndex = -1;

            bar.highButton.focusable = false;
            bar.highButton.tabIndex = -1;
        }
    }

    public static void Reveal(Button button)
    {
        // Does nothing without a button or an enclosing ScrollView.
        if (button == null)
        {
            return;
        }

        ScrollView scroll = button.GetFirstAncestorOfType<ScrollView>();

        if (scroll == null)
        {
            return;
        }

        scroll.ScrollTo(button);
    }
}
