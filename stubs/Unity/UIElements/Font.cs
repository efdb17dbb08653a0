// Stand-in for the Unity engine: Font, a font asset: plain (nothing is measured or drawn).
namespace UnityEngine
{
    public class Font : Object { }
}
