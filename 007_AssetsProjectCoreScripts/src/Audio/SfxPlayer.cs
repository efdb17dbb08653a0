using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.QA.Replay;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// Plays sounds by id. One instance, created on first use, so a scene needs no setup.
    ///
    /// Emitters are small pooled <see cref="AudioSource"/>s rather than one per sound; a scene
    /// that plays forty footsteps a second cannot afford a source per call.
    /// </summary>
    [DisallowMultipleComponent]
    public class SfxPlayer : MonoBehaviour
    {
        [Tooltip("Sons ao mesmo tempo.")]
        [SerializeField] int voices = 24;

        static SfxPlayer _instance;
        AudioSource[] _sources;
        float[] _startedAt;
        int _next;

        readonly Dictionary<string, float> _lastPlayed = new Dictionary<string, float>();
        readonly Dictionary<string, int> _lastVariant = new Dictionary<string, int>();
        readonly Dictionary<string, int> _suppressed = new Dictionary<string, int>();

        /// <summary>
        /// Muffles the given sounds while the scope is alive.
        /// Sounds already ringing are cut, since they belong to the level being left.
        /// </summary>
        public IDisposable Suppress(params string[] ids)
        {
            foreach (string id in ids)
            {
                // Counted before the lookup, even for unknown ids, so Dispose always has a count
                // to undo and nested scopes stack.
                _suppressed.TryGetValue(id, out int alreadyMuted);
                _suppressed[id] = alreadyMuted + 1;

                if (!SoundBank.TryGet(id, out SoundDefinition definition))
                    continue;

                // Matched by clip, so any voice playing one of this sound's variants is stopped.
                var heard = new HashSet<AudioClip>(SoundClips.Of(definition));
                foreach (AudioSource source in _sources)
                    if (source != null && heard.Contains(source.clip))
                        source.Stop();
            }
            return new Suppression(this, ids);
        }

        sealed class Suppression : IDisposable
        {
            SfxPlayer owner;
            readonly string[] ids;

            public Suppression(SfxPlayer player, string[] sounds)
            {
                owner = player;
                ids = sounds;
            }

            public void Dispose()
            {
                // Unity's null check is also true once the player is destroyed, and owner is
                // cleared below, so a second Dispose does nothing.
                if (owner == null)
                    return;
                foreach (string id in ids)
                    if (owner._suppressed.TryGetValue(id, out int count))
                    {
                        if (count <= 1) owner._suppressed.Remove(id);
                        else owner._suppressed[id] = count - 1;
                    }
                owner = null;
            }
        }

        public static SfxPlayer Instance
        {
            get
            {
                // Outside play mode no player is created, so callers can get null.
                if (_instance == null && Application.isPlaying)
                    _instance = new GameObject("SfxPlayer").AddComponent<SfxPlayer>();
                return _instance;
            }
        }

        void Awake()
        {
            if (_instance != null && _instance != this) { Destroy(this); return; }
            _instance = this;

            _sources = new AudioSource[Mathf.Max(4, voices)];
            _startedAt = new float[_sources.Length];
            for (int i = 0; i < _sources.Length; i++)
            {
                var go = new GameObject($"Voice_{i}");
                go.transform.SetParent(transform, false);
                _sources[i] = go.AddComponent<AudioSource>();
                _sources[i].playOnAwake = false;
            }
        }

        void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Plays <paramref name="id"/> at a world position.
        /// </summary>
        public void Play(string id, Vector3 position, float volume, float pitch, bool force2D = false)
        {
            // Checked before the lookup, so a muted id never warns as unknown.
            if (_suppressed.TryGetValue(id, out int muted) && muted > 0)
                return;

            if (!SoundBank.TryGet(id, out SoundDefinition def))
            {
                SoundClips.WarnUnknown(id);
                return;
            }

            // Unscaled time keeps cooldowns running while the game is paused at time scale zero.
            float now = Time.unscaledTime;
            if (_lastPlayed.TryGetValue(def.Id, out float last) && now - last < def.Cooldown)
                return;

            if (!_lastVariant.TryGetValue(def.Id, out int previous))
                previous = -1;
            AudioClip clip = SoundClips.Pick(def, ref previous);
            // With no clip, the cooldown and variant memory stay untouched.
            if (clip == null)
                return;

            _lastVariant[def.Id] = previous;
            _lastPlayed[def.Id] = now;

            AudioSource source = TakeVoice(position);
            Sfx.Configure(source, def, force2D);
            // Forced off so every pooled voice ends by itself and becomes free for TakeVoice.
            source.loop = false;

            float jitter = def.PitchJitter;
            // A jitter of 0.06 at pitch 1 gives a pitch between 0.94 and 1.06.
            source.pitch = pitch * (1f + UnityEngine.Random.Range(-jitter, jitter));
            // Clamped after multiplying: 0.8 × 1.5 × 1 would be 1.2 and is played at 1.
            source.volume = Mathf.Clamp01(def.Volume * volume * AudioChannels.Of(def));
            source.clip = clip;
            source.Play();

            QaReplayAudioEvents.Played(source);
        }

        /// <summary>
        /// A voice that is not making a sound, or failing that the one that has been going longest
        /// (it is the least likely to be the one still audible). Never returns null.
        /// </summary>
        AudioSource TakeVoice(Vector3 position)
        {
            int count = _sources.Length;
            int chosen = -1;
            for (int offset = 0; offset < count; offset++)
            {
                // Scanning from _next spreads reuse round-robin instead of always taking the first
                // free voice.
                int i = (_next + offset) % count;
                if (!_sources[i].isPlaying) { chosen = i; break; }
            }
            if (chosen < 0)
            {
                // All voices are busy, so the earliest start wins, with ties going to the lowest
                // index.
                chosen = 0;
                for (int i = 1; i < count; i++)
                    if (_startedAt[i] < _startedAt[chosen]) chosen = i;
            }
            _next = (chosen + 1) % count;
            _startedAt[chosen] = Time.unscaledTime;

            AudioSource source = _sources[chosen];
            source.Stop();
            source.transform.position = position;
            return source;
        }
    }
}
