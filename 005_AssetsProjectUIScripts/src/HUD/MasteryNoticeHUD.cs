using System;
using Assets.Project.Core.Scripts.Settings;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.UI.Scripts.Windows.Common;
using Assets.Project.UI.Scripts.Windows.Inventory;
using UnityEngine;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.HUD
{
    // The HUD leg of the mastery tutorial: whenever a weapon has things to
    // teach, say so — a toast each time the count of learnable techniques
    // goes up, put away once nothing is left to learn.
    public sealed class MasteryNoticeHUD
    {
        const string ToastVisibleClass = "hud-points-toast--visible";

        // Long enough to land and be read once.
        const long ToastMs = 6000;

        // The count is rechecked at most this often.
        const float CheckInterval = 0.5f;

        readonly VisualElement _toast;
        readonly Label _toastTitle;
        readonly VisualElement _toastHint;
        IVisualElementScheduledItem _toastHide;

        PlayerMastery _mastery;
        float _nextCheck;
        /// <summary>
        /// −1 means nothing has been shown yet, so the first count always counts as a change.
        /// </summary>
        int _shown = -1;

        public MasteryNoticeHUD(VisualElement root)
        {
            _toast = new VisualElement { name = "MasteryNoticeToast", pickingMode = PickingMode.Ignore };
            _toast.AddToClassList("hud-points-toast");

            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.AddToClassList("hud-points-toast__box");

            _toastTitle = new Label { pickingMode = PickingMode.Ignore };
            _toastTitle.AddToClassList("hud-points-toast__title");
            box.Add(_toastTitle);

            _toastHint = new VisualElement { pickingMode = PickingMode.Ignore };
            _toastHint.AddToClassList("hud-points-toast__hint");
            box.Add(_toastHint);

            _toast.Add(box);
            root.Add(_toast);
        }

        public int Shown => _shown;

        public bool ToastVisible => _toast.ClassListContains(ToastVisibleClass);

        public VisualElement Toast => _toast;

        // Called every frame; recounts the learnable techniques at most once
        // per check interval.
        public void Tick(CombatController combat)
        {
            // Uses unscaled time, so checks keep running while the game is paused.
            if (Time.unscaledTime < _nextCheck)
                return;
            // The next check is scheduled before the null test, so a missing controller is retried
            // only once per interval.
            _nextCheck = Time.unscaledTime + CheckInterval;

            if (combat == null)
                return;

            // Cached once found. While it is still null, it is looked up again on each check.
            if (_mastery == null)
                _mastery = combat.GetComponent<PlayerMastery>();

            Show(MasteryWindow.LearnableCount(_mastery, combat));
        }

        // A rise summons the toast; landing on zero puts it away.
        public void Show(int count)
        {
            if (count == _shown)
                return;

            // Measured from at least 0, so a first count of 0 isn't a rise. −1→2 and 2→3 toast;
            // 3→2 doesn't.
            var rose = count > Math.Max(0, _shown);
            _shown = count;

            // A drop that stays above zero leaves the toast as it is.
            if (count > 0 && rose)
            {
                ShowToast(count);
                return;
            }

            if (count <= 0)
                HideToast();
        }

        void ShowToast(int count)
        {
            _toastTitle.text = count == 1
                ? "NEW TECHNIQUE TO LEARN"
                : $"{count} TECHNIQUES TO LEARN";
            BuildHint();

            _toast.AddToClassList(ToastVisibleClass);
            // The earlier hide timer is stopped, so it can't cut the new toast short; each rise
            // gets the full 6 seconds.
            _toastHide?.Pause();
            _toastHide = _toast.schedule.Execute(HideToast).StartingIn(ToastMs);
        }

        void HideToast()
        {
            // Also cancels a pending timer when the count reaches zero before the toast times out.
            _toastHide?.Pause();
            _toast.RemoveFromClassList(ToastVisibleClass);
        }

        // Reads the bindings at show time, so the hint matches the device in
        // hand and any rebinding done before the toast appears.
        void BuildHint()
        {
            _toastHint.Clear();
            _toastHint.Add(Text("Open the inventory"));
            _toastHint.Add(BindingPresentation.ActionGlyph("Open Inventory"));

            if (InputDeviceTracker.UsingGamepad)
            {
                _toastHint.Add(Text("and press"));
                _toastHint.Add(new GamepadGlyph(
                    GamepadButtonHint.West,
                    GamepadFamilies.Of(InputDeviceTracker.LastGamepad)));
                _toastHint.Add(Text("for Weapon Mastery"));
            }
            else
            {
                _toastHint.Add(Text("and click MASTERY to learn it"));
            }
        }

        static Label Text(string text)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("hud-points-toast__text");
            return label;
        }
    }
}
