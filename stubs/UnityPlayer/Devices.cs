// The start's hands: device controls pressed through the Input System stand-in, UI elements clicked
// and read through the UI Toolkit stand-in.
using System.Collections.Generic;

namespace UnityPlayer
{
    public static class Devices
    {
        public static bool Press(string control) => false;
        public static bool Release(string control) => false;
        public static bool Stick(string control, float x, float y) => false;
        public static bool Click(string element) => false;
        public static IEnumerable<string> VisibleText() => new string[0];
    }
}
