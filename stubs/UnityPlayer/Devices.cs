// The start's hands: device controls pressed through the Input System stand-in, UI elements clicked
// and read through the UI Toolkit stand-in.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    public static class Devices
    {
        /// A press on a device; the keys and buttons that navigate UI Toolkit also send its navigation event,
        /// as the Input System's UI input does.
        public static bool Press(string control)
        {
            if (!InputStandIn.Press(control)) return false;
            var nav = control.ToLowerInvariant() switch
            {
                "<keyboard>/enter" or "<keyboard>/numpadenter" or "<gamepad>/buttonsouth" => "submit",
                "<keyboard>/escape" or "<gamepad>/buttoneast" => "cancel",
                "<keyboard>/uparrow" or "<gamepad>/dpad/up" => "up",
                "<keyboard>/downarrow" or "<gamepad>/dpad/down" => "down",
                "<keyboard>/leftarrow" or "<gamepad>/dpad/left" => "left",
                "<keyboard>/rightarrow" or "<gamepad>/dpad/right" => "right",
                "<keyboard>/tab" => "next",
                _ => null,
            };
            if (nav != null) UiStandIn.Key(nav);
            return true;
        }
        public static bool Release(string control) => InputStandIn.Release(control);
        public static bool Stick(string control, float x, float y) => InputStandIn.SetStick(control, x, y);
        public static bool Click(string element) => UiStandIn.Click(element);
        public static IEnumerable<string> VisibleText() => UiStandIn.VisibleText();
    }
}
