// Stand-in for the Unity engine: the legacy uGUI Canvas and Image. Plain: they keep the values the
// game sets and hand them back; nothing is drawn.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public float fillAmount { get; set; } = 1f;
    }
}
