// Stand-in for the Unity engine: the legacy Input class, as far as the game reads it: the pointer's position,
// taken from the Input System's mouse (zero when there is none).
namespace UnityEngine
{
    public static class Input
    {
        public static Vector3 mousePosition
        {
            get
            {
                var mouse = InputSystem.Mouse.current;
                return mouse != null ? (Vector3)mouse.position.ReadValue() : Vector3.zero;
            }
        }
    }
}
