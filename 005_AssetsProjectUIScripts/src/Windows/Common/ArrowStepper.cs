/*
 * Makes left and right navigation input change the value of a dropdown, toggle or slider instead
 * of moving focus away from it. Each Bind overload registers a trickle-down NavigationMoveEvent
 * callback on its control. Step turns the event into -1, +1 or 0, and up/down moves give 0 and
 * pass through untouched. A handled move only applies while the control is enabled in the
 * hierarchy, and Consume then stops the event so default navigation does not also run.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Windows.Common
{
    public static class ArrowStepper
    {
        public static void Bind(DropdownField field)
        {
            if (field == null) return;
            field.RegisterCallback<NavigationMoveEvent>(e =>
            {
                var step = Step(e);
                if (step == 0 || !field.enabledInHierarchy || field.choices == null || field.choices.Count == 0) return;
                // The index is clamped and does not wrap: Left at index 0 stays 0, and Right on
                // the last choice stays there.
                field.index = Mathf.Clamp(field.index + step, 0, field.choices.Count - 1);
                Consume(e);
            }, TrickleDown.TrickleDown);
        }

        public static void Bind(Toggle toggle)
        {
            if (toggle == null) return;
            toggle.RegisterCallback<NavigationMoveEvent>(e =>
            {
                var step = Step(e);
                if (step == 0 || !toggle.enabledInHierarchy) return;
                // Left always sets false and Right always sets true, whatever the current value.
                toggle.value = step > 0;
                Consume(e);
            }, TrickleDown.TrickleDown);
        }

        public static void Bind(Slider slider, float fraction = 0.05f)
        {
            if (slider == null) return;
            slider.RegisterCallback<NavigationMoveEvent>(e =>
            {
                var step = Step(e);
                if (step == 0 || !slider.enabledInHierarchy) return;
                var range = slider.highValue - slider.lowValue;
                // The value is snapped to a grid of range*fraction measured from lowValue. For
                // example, with low 0, high 10 and fraction 0.05 the step is 0.5. Right from 3.2
                // gives (3.7-0)/0.5 = 7.4, which rounds to 7, so the result is 3.5.
                var ticks = Mathf.Round((slider.value + step * range * fraction - slider.lowValue) / (range * fraction));
                // Clamping between the min and max of the two ends keeps this working when
                // lowValue is greater than highValue.
                slider.value = Mathf.Clamp(slider.lowValue + ticks * range * fraction,
                    Mathf.Min(slider.lowValue, slider.highValue), Mathf.Max(slider.lowValue, slider.highValue));
                Consume(e);
            }, TrickleDown.TrickleDown);
        }

        private static int Step(NavigationMoveEvent e)
        {
            if (e.direction == NavigationMoveEvent.Direction.Left) return -1;
            if (e.direction == NavigationMoveEvent.Direction.Right) return 1;
            return 0;
        }

        private static void Consume(NavigationMoveEvent e)
        {
            e.StopPropagation();
            e.PreventDefault();
        }
    }
}
