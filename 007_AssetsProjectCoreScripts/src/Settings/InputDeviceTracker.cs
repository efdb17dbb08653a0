using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace Assets.Project.Core.Scripts.Settings
{
    /// <summary>
    /// Tracks whether the player last used a gamepad or keyboard/mouse, from both raw
    /// input events and performed actions.
    /// </summary>
    public static class InputDeviceTracker
    {
        public static bool UsingGamepad { get; private set; }
        public static Gamepad LastGamepad { get; private set; }

        public static event Action<bool> Changed;

        /// <summary>
        /// SubsystemRegistration runs before any scene loads, even when domain reload is off.
        /// Resetting the state and listeners here, and removing each handler before adding it,
        /// keeps exactly one subscription per handler.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Initialize()
        {
            UsingGamepad = false;
            LastGamepad = null;
            Changed = null;
            InputSystem.onActionChange -= OnActionChange;
            InputSystem.onActionChange += OnActionChange;
            InputSystem.onEvent -= OnInputEvent;
            InputSystem.onEvent += OnInputEvent;
            InputSystem.onDeviceChange -= OnDeviceChange;
            InputSystem.onDeviceChange += OnDeviceChange;
        }

        private static void OnInputEvent(InputEventPtr evt, InputDevice device)
        {
            // Only state events carry control values; device configuration and other events are
            // skipped.
            if (!evt.IsA<StateEvent>() && !evt.IsA<DeltaStateEvent>()) { return; }
            if (!(device is Gamepad) && !(device is Keyboard) && !(device is Mouse)) { return; }
            // Controls whose change is below 0.35 in magnitude are not enumerated.
            foreach (InputControl control in evt.EnumerateChangedControls(device, 0.35f))
            {
                if (control.noisy || control.synthetic) { continue; }

                // Only buttons, gamepad sticks, and mouse delta or scroll count; mouse position
                // and other controls do not.
                bool actionableInput =
                    control is ButtonControl ||
                    device is Gamepad && control is StickControl ||
                    device is Mouse && (control == ((Mouse)device).delta || control == ((Mouse)device).scroll);
                if (!actionableInput) { continue; }

                Vector2Control vectorControl = control as Vector2Control;
                // Small mouse movements are ignored so a resting hand does not switch away from the gamepad.
                if (vectorControl != null && device is Mouse && vectorControl.ReadValueFromEvent(evt).sqrMagnitude < 9f) { continue; }

                // At most one report per event: the first qualifying control decides.
                Report(device is Gamepad, device as Gamepad);
                break;
            }
        }

        /// <summary>Forget the last gamepad when it is removed, disconnected or disabled.</summary>
        private static void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            // Only the remembered gamepad matters; other devices can come and go without a report.
            if (device != LastGamepad) { return; }
            if (change == InputDeviceChange.Disconnected || change == InputDeviceChange.Removed ||
                change == InputDeviceChange.Disabled)
            {
                LastGamepad = null;
                // Falls back to keyboard/mouse, firing Changed if the mode was gamepad.
                Report(false, null);
            }
        }

        private static void OnActionChange(object target, InputActionChange change)
        {
            if (change != InputActionChange.ActionPerformed || !(target is InputAction action)) { return; }
            InputDevice device = action.activeControl?.device;

            if (device is Gamepad gamepad)
            {
                // Small stick drift is not reliable evidence that a controller is in use.
                if (action.activeControl.EvaluateMagnitude() < 0.35f) { return; }

                Report(true, gamepad);
            }
            else if (device is Mouse mouse)
            {
                // Pointer position updates alone are not deliberate input.
                if (action.activeControl == mouse.position) { return; }
                // A resting hand on the mouse can send small deltas; require deliberate movement.
                if (action.activeControl == mouse.delta && mouse.delta.ReadValue().sqrMagnitude < 9f) { return; }

                Report(false, null);
            }
            else if (device is Keyboard || device is Pointer)
            {
                Report(false, null);
            }
        }

        public static void Report(bool gamepad, Gamepad device)
        {
            // Switching to a different gamepad fires Changed even while already in gamepad mode. A
            // gamepad report with a null device sets the mode but keeps LastGamepad.
            bool connectionChanged = gamepad && device != null && LastGamepad != device;
            if (gamepad && device != null) { LastGamepad = device; }
            if (UsingGamepad == gamepad && !connectionChanged) { return; }

            UsingGamepad = gamepad;
            Changed?.Invoke(gamepad);
        }
    }
}
