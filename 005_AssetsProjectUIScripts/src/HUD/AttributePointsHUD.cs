using Assets.Project.Core.Scripts.Settings;
using System;
using Assets.Project.UI.Scripts.Windows.Common;
using Assets.Project.Player.Scripts.Stats;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.HUD
{
    /// <summary>
    /// The system's presence in the world: a +N seal on the level medal, going only while the player
    /// has points to spend, and a toast that explains the situation each time the count rises. Where all the
    /// other HUD pieces show what is happening, this one announces what is available, and does so quietly
    /// enough that a player who ignores it forever sees nothing.
    /// </summary>
    public sealed class AttributePointsHUD
    {
        private const string BadgeVisibleClass = "hud-points-badge--visible";
        private const string BadgePulseClass = "hud-points-badge--pulse";
        private const string ToastVisibleClass = "hud-points-toast--visible";

        /// <summary>
        /// The pulse class is toggled at this interval, so one full pulse lasts 1.4 seconds.
        /// </summary>
        private const long PulseMs = 700L;
        private const long ToastMs = 6000L;

        private readonly VisualElement _badge;
        private readonly Label _badgeLabel;
        private readonly VisualElement _toast;
        private readonly Label _toastTitle;
        private readonly VisualElement _toastHint;

        private IVisualElementScheduledItem _pulse;
        private IVisualElementScheduledItem _toastHide;
        /// <summary>
        /// -1 matches no point count, so the first tick always updates the badge.
        /// </summary>
        private int _shown = -1;

        public AttributePointsHUD(VisualElement root, VisualElement medal)
        {
            this._badge = new VisualElement { name = "AttributePointsBadge", pickingMode = PickingMode.Ignore };
            this._badge.AddToClassList("hud-points-badge");
            this._badgeLabel = new Label { pickingMode = PickingMode.Ignore };
            this._badgeLabel.AddToClassList("hud-points-badge__label");
            this._badge.Add(this._badgeLabel);
            (medal ?? root).Add(this._badge);

            this._toast = new VisualElement { name = "AttributePointsToast", pickingMode = PickingMode.Ignore };
            this._toast.AddToClassList("hud-points-toast");
            VisualElement box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.AddToClassList("hud-points-toast__box");
            this._toastTitle = new Label { pickingMode = PickingMode.Ignore };
            this._toastTitle.AddToClassList("hud-points-toast__title");
            box.Add(this._toastTitle);
            this._toastHint = new VisualElement { pickingMode = PickingMode.Ignore };
            this._toastHint.AddToClassList("hud-points-toast__hint");
            box.Add(this._toastHint);
            this._toast.Add(box);
            root.Add(this._toast);
        }

        /// <summary>The number of points last shown; -1 until the first tick.</summary>
        public int Shown => this._shown;

        public bool BadgeVisible => this._badge.ClassListContains(BadgeVisibleClass);

        public bool ToastVisible => this._toast.ClassListContains(ToastVisibleClass);

        /// <summary>The toast's root, for resolution checks.</summary>
        public VisualElement Toast => this._toast;

        public void Tick(PlayerStats stats)
        {
            // No stats counts as zero points, which hides badge and toast.
            int points = stats != null ? stats.UnspentPoints : 0;
            // Unchanged counts return early, so the toast timer is not restarted every frame.
            if (points == this._shown)
            {
                return;
            }
            // Compared against at least zero: a first tick with 3 points counts as a rise and
            // shows the toast, while a drop from 3 to 2 does not.
            bool rose = points > Math.Max(0, this._shown);
            this._shown = points;

            bool visible = points > 0;
            this._badgeLabel.text = visible ? "+" + points : "";
            this._badge.EnableInClassList(BadgeVisibleClass, visible);
            if (visible)
            {
                if (this._pulse == null)
                {
                    // The repeating item is created once and then only paused and resumed.
                    this._pulse = this._badge.schedule.Execute(() => this._badge.ToggleInClassList(BadgePulseClass)).Every(PulseMs);
                }
                else
                {
                    this._pulse.Resume();
                }
            }
            else
            {
                this._pulse?.Pause();
                // Removed so a paused pulse cannot leave the badge stuck in its pulsed state.
                this._badge.RemoveFromClassList(BadgePulseClass);
            }

            if (visible && rose)
            {
                this.ShowToast(points);
            }
            else if (!visible)
            {
                // Reaching zero hides the toast at once instead of waiting out its timer.
                this.HideToast();
            }
        }

        private void ShowToast(int points)
        {
            this._toastTitle.text = points == 1 ? "1 ATTRIBUTE POINT" : string.Format("{0} ATTRIBUTE POINTS", points);
            // What the rest of that sentence says depends on the device in use at this moment: quoting a
            // specific key would leave a player of the other device with instructions for buttons they do
            // not have.
            this.BuildHint();
            // Restarted on every rise: the medal's number is what reports the count, this only explains it.
            this._toast.AddToClassList(ToastVisibleClass);
            // Pausing the earlier timer keeps it from hiding the newer toast before its full six
            // seconds.
            this._toastHide?.Pause();
            this._toastHide = this._toast.schedule.Execute(this.HideToast).StartingIn(ToastMs);
        }

        private void HideToast()
        {
            // Also cancels a pending hide, so a toast hidden early does not get a stale timer.
            this._toastHide?.Pause();
            this._toast.RemoveFromClassList(ToastVisibleClass);
        }

        private void BuildHint()
        {
            // Cleared first, since the hint is rebuilt on every rise and would otherwise stack.
            this._toastHint.Clear();
            this._toastHint.Add(Text("Open the inventory"));
            // The glyph this game shows for the action that opens the inventory.
            this._toastHint.Add(BindingPresentation.ActionGlyph("Open Inventory"));
            if (InputDeviceTracker.UsingGamepad)
            {
                this._toastHint.Add(Text("and press"));
                // The button's look follows the family of the gamepad used last.
                this._toastHint.Add(new GamepadGlyph(GamepadButtonHint.South, GamepadFamilies.Of(InputDeviceTracker.LastGamepad)));
                this._toastHint.Add(Text("to spend them"));
            }
            else
            {
                this._toastHint.Add(Text("and click ATTRIBUTES to spend them"));
            }
        }

        private static Label Text(string text)
        {
            Label label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("hud-points-toast__text");
            return label;
        }
    }
}
