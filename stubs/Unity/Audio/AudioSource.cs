// Stand-in for the Unity engine: AudioSource. Plain: it keeps every setting the game makes and plays
// no sound; a clip "plays" on the frame loop's clock for its length (looping ones until stopped),
// so isPlaying, time and timeSamples read back as the game expects.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public class AudioSource : Behaviour
    {
        static readonly List<AudioSource> s_playing = new List<AudioSource>();
        static bool s_hooked;

        readonly Dictionary<AudioSourceCurveType, AnimationCurve> m_curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        AudioClip m_clip;
        bool m_playing, m_paused;

        public AudioClip clip { get => m_clip; set { if (m_clip == value) return; Stop(); m_clip = value; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float time { get; set; }
        public int timeSamples
        {
            get => m_clip != null ? (int)(time * m_clip.frequency) : 0;
            set => time = m_clip != null && m_clip.frequency > 0 ? value / (float)m_clip.frequency : 0f;
        }
        public bool isPlaying => m_playing && !m_paused;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_curves.TryGetValue(type, out var c) ? c : null;

        public void Play()
        {
            if (m_clip == null) return;
            if (isPlaying) time = 0f;   // a new start restarts the clip; a stopped one starts where time was set
            m_playing = true; m_paused = false;
            if (!s_hooked) { s_hooked = true; EngineLoop.AfterLateUpdate += Tick; }
            if (!s_playing.Contains(this)) s_playing.Add(this);
        }
        public void Stop() { m_playing = m_paused = false; time = 0f; s_playing.Remove(this); }
        public void Pause() { if (m_playing) m_paused = true; }
        public void UnPause() { m_paused = false; }

        static void Tick()
        {
            foreach (var s in s_playing.ToArray())
            {
                if (!IsAlive(s) || s.m_clip == null) { s_playing.Remove(s); continue; }
                if (s.m_paused || !s.isActiveAndEnabled || (AudioListener.pause && !s.ignoreListenerPause)) continue;
                // Play time moves by each frame's unscaled time times the pitch's magnitude, so a
                // clip ends at the first frame past its length. A negative pitch also moves
                // forward here, where Unity plays the clip backwards.
                s.time += Time.unscaledDeltaTime * Mathf.Abs(s.pitch);
                if (s.time < s.m_clip.length) continue;
                if (s.loop && s.m_clip.length > 0f) s.time %= s.m_clip.length;
                else s.Stop();
            }
        }

        internal override void OnBecameLive() { if (playOnAwake && m_clip != null && !m_playing) Play(); }
        internal override void OnBecameDead() { if (m_playing) Stop(); }
    }
}
