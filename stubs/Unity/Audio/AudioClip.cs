// Stand-in for the Unity engine: AudioClip, an audio asset. Plain: it holds its format and no samples.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples { get; internal set; }
        public int frequency { get; internal set; } = 44100;
        public int channels { get; internal set; } = 1;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
    }
}
