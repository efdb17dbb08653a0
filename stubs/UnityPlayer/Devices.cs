// The start's hands: device controls pressed through the Input System stand-in, UI elements clicked
// and read through the UI Toolkit stand-in.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityPlayer
{
    public static class Devices
    {
        public static bool Press(string control) => InputStandIn.Press(control);
        public static bool Release(string control) => InputStandIn.Release(control);
        public static bool Stick(string control, float x, float y) => InputStandIn.SetStick(control, x, y);
        public static bool Click(string element) => false;
        public static IEnumerable<string> VisibleText() => new string[0];
    }
}
