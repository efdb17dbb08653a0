/*
 * Runs a reusable yes/no modal over another screen: the first Show hides the screen returned by
 * previousScreen, remembers the focused element and moves focus to Cancel 30 ms later, and Hide
 * shows that screen again and returns focus to it 30 ms later. Buttons, submit and cancel act only
 * while AcceptsInput holds. While the dialog is open, a poll every 16 ms feeds the state of the
 * confirm and cancel keys and buttons into the input gate. Confirm closes the dialog before
 * calling the stored callback.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>
    /// Modal de sim/não reusável. Esconde a tela coberta enquanto está aberto e
    /// devolve o foco a ela ao fechar.
    /// </summary>
    public sealed class ConfirmDialog
    {
        private readonly VisualElement _root;
        private readonly Label _title;
        private readonly Label _message;
        private readonly Button _confirm;
        private readonly Button _cancel;
        /// <summary>
        /// Set by each Show and cleared by every Hide, so a callback runs at most once per Show.
        /// </summary>
        private System.Action _onConfirm;
        private readonly ConfirmationInputGate _inputGate = new ConfirmationInputGate();
        private readonly System.Func<VisualElement> _previousScreen;
        /// <summary>
        /// The screen hidden by the first Show; stays null when no previousScreen was given, and
        /// then Hide restores nothing.
        /// </summary>
        private VisualElement _covered;
        private Focusable _previousFocus;
        private IVisualElementScheduledItem _focus;
        public bool IsOpen { get; private set; }
        /// <summary><paramref name="previousScreen"/> devolve a tela que o modal cobre ao abrir.</summary>
        public ConfirmDialog(VisualElement root, System.Func<VisualElement> previousScreen = null)
        {
            _root = root;
            _previousScreen = previousScreen;
            _title = root.Q<Label>("ConfirmTitle");
            _message = root.Q<Label>("ConfirmMessage");
            _confirm = root.Q<Button>("ConfirmYes");
            _cancel = root.Q<Button>("ConfirmNo");
            _confirm.clicked += () => { if (AcceptsInput) Confirm(); };
            _cancel.clicked += CancelFromInput;
            _root.RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                // Accepted submits pass on to the focused button; any other submit is swallowed in
                // the trickle-down phase, before a button can react.
                if (AcceptsInput) return;
                evt.StopPropagation();
                evt.PreventDefault();
            }, TrickleDown.TrickleDown);
            // Cancel navigation is always consumed here, but it only closes the dialog when
            // CancelFromInput's check passes.
            _root.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                CancelFromInput();
                evt.StopPropagation();
                evt.PreventDefault();
            }, TrickleDown.TrickleDown);
            // Acompanha os botões de confirmar/cancelar para a trava de entrada.
            _releaseCheck = _root.schedule.Execute(ObserveRelease).Every(16);
            // Polling stays paused until Show, so the gate sees nothing while the dialog is
            // closed.
            _releaseCheck.Pause();
            UiFx.HideImmediate(_root);
        }

        /// <summary>Só aceita entrada com o modal aberto e quando a trava de entrada
        /// permite neste frame.</summary>
        private bool AcceptsInput => IsOpen && _inputGate.Allows(Time.frameCount);
        private readonly IVisualElementScheduledItem _releaseCheck;
        private void ObserveRelease()
        {
            var keyboard = Keyboard.current;
            // Keyboard.current can be null when no keyboard is connected, so that source then
            // counts as not pressed.
            bool pressed = keyboard != null && (keyboard.enterKey.isPressed || keyboard.numpadEnterKey.isPressed || keyboard.escapeKey.isPressed);
            foreach (var gamepad in Gamepad.all) pressed |= gamepad.buttonSouth.isPressed || gamepad.buttonEast.isPressed;
            pressed |= Mouse.current != null && Mouse.current.leftButton.isPressed;
            _inputGate.Observe(pressed, Time.frameCount);
        }
        public void CancelFromInput() { if (AcceptsInput) Hide(); }
        public void Show(string title, string message, string confirmText, bool danger,
                         System.Action onConfirm, bool messageIsLocalized = false)
        {
            _focus?.Pause();
            // A Show on an open dialog only replaces its text and callback; it keeps the screen
            // and focus captured by the first Show.
            if (!IsOpen)
            {
                _covered = _previousScreen?.Invoke();
                _previousFocus = _root.focusController?.focusedElement;
                UiFx.HideImmediate(_covered);
            }
            _title.text = title;
            _message.text = message;
            // Toggles the "no-loc" class according to messageIsLocalized.
            _message.EnableInClassList("no-loc", messageIsLocalized);
            _confirm.text = confirmText;
            _confirm.EnableInClassList("mm-button--danger", danger);
            _confirm.EnableInClassList("mm-button--primary", !danger);
            _onConfirm = onConfirm;
            IsOpen = true;
            _inputGate.Begin();
            _releaseCheck.Resume();
            UiFx.Show(_root);
            _focus = _root.schedule.Execute(() => { if (IsOpen) _cancel.Focus(); });
            _focus.ExecuteLater(30);
        }

        public void Hide()
        {
            // Hide on a closed dialog still hides the root and clears state, but shows no covered
            // screen.
            bool wasOpen = IsOpen;
            IsOpen = false;
            _onConfirm = null;
            _releaseCheck.Pause();
            _focus?.Pause();
            UiFx.HideImmediate(_root);
            if (wasOpen && _covered != null)
            {
                UiFx.Show(_covered);
                var target = _previousFocus;
                _focus = _covered.schedule.Execute(() =>
                {
                    // Focus returns only if the dialog has not reopened and the old element can
                    // still take focus.
                    if (!IsOpen && target != null && target.canGrabFocus) target.Focus();
                });
                _focus.ExecuteLater(30);
            }
            _covered = null;
        }

        private void Confirm()
        {
            // The callback is copied first because Hide clears _onConfirm; since it runs after
            // Hide, it can open the dialog again.
            var onConfirm = _onConfirm;
            Hide();
            onConfirm?.Invoke();
        }
    }
}
