/*
 * Turns an existing button into an X-style close button. It clears the text, adds the mm-close
 * class and two non-pickable bar children told apart by variant classes. It returns the same
 * button for chaining, or null when given null.
 */
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Common
{
    public static class CloseGlyph
    {
        public static Button Apply(Button button)
        {
            if (button == null) return null;
            button.text = string.Empty;
            button.AddToClassList("mm-close");
            button.Add(Bar("mm-close__x--a"));
            button.Add(Bar("mm-close__x--b"));
            return button;
        }

        private static VisualElement Bar(string variant)
        {
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("mm-close__x");
            bar.AddToClassList(variant);
            return bar;
        }
    }
}
