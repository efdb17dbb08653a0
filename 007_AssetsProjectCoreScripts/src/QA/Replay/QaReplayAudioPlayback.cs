/*
 * Replays recorded audio, and captures live audio so it can be recorded. QaReplayAudioPlayback
 * seeks a frame for the replay time and merges its stored sources with recent audio events. It
 * then drives one child AudioSource per recorded source id and reuses each one across calls until
 * Dispose. QaReplayAudioState works the other way: it gives live AudioSources stable ids and packs
 * their settings into ReplayAudioSource snapshots. It reports only sources whose rounded signature
 * changed or that vanished since the previous Changes call. Both sides share the order of the
 * curve types and a generation counter, which marks a restart so that playback re-syncs the
 * position and the curves.
 */
namespace Assets.Project.Core.Scripts.QA.Replay
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.Audio;

    public sealed class QaReplayAudioPlayback : IDisposable
    {
        /// <summary>
        /// Child voices keyed by recorded source id. An entry is kept after its source goes silent,
        /// so the AudioSource is stopped and reused rather than created again.
        /// </summary>
        private readonly Dictionary<int, Voice> voices = new Dictionary<int, Voice>();
        private readonly QaReplayReader recording;
        private readonly Func<string, UnityEngine.Object> resolve;
        private readonly GameObject owner;

        /// <summary>
        /// Clip keys for which resolve gave no AudioClip, collected for reporting. The set holds
        /// each key once.
        /// </summary>
        public readonly HashSet<string> Missing = new HashSet<string>();
        /// <summary>
        /// True once any voice has been created, even if every voice is now stopped.
        /// </summary>
        public bool Available => voices.Count > 0;

        public QaReplayAudioPlayback(QaReplayReader recording, GameObject owner, Func<string, UnityEngine.Object> resolve)
        {
            this.recording = recording;
            this.owner = owner;
            this.resolve = resolve;
        }

        /// <summary>
        /// Call this each frame with the replay time. The speed scales pitch only, and playing
        /// chooses between Play and Pause, so a paused replay keeps its sources in position but
        /// silent.
        /// </summary>
        public void Update(double time, bool playing, float speed)
        {
            var view = recording.Seek(time);
            // Seek takes the raw replay time, but audio is matched on the time shifted by the
            // recording's audio offset. The event window and the elapsed-sample math below use the
            // shifted value.
            time -= recording.AudioOffset;
            // Starts from the frame's stored sources, each using its own snapshot time as its
            // start. A frame with no audio gives an empty map.
            var active = (view.frame.audio ?? Array.Empty<ReplayAudioSource>()).ToDictionary(s => s.id, s => (source: s, start: s.time));

            // Overlays audio events from the last 30 seconds up to now, and a newer event for an
            // id replaces the frame entry or an older event. Events later than the current time
            // are ignored, so scrubbing back does not replay starts that happen later.
            foreach (var e in recording.AudioEvents)
                if (e.time <= time && e.time > time - 30 && (!active.TryGetValue(e.source.id, out var old) || e.time > old.start))
                    active[e.source.id] = (e.source, e.time);

            // A voice with no entry on this call is stopped but kept for reuse.
            foreach (var voice in voices)
                if (!active.ContainsKey(voice.Key))
                    voice.Value.source.Stop();

            AudioListener.volume = view.frame.listenerVolume;
            AudioListener.pause = view.frame.listenerPaused;

            foreach (var row in active)
            {
                var src = row.Value.source;
                if (!voices.TryGetValue(row.Key, out var voice))
                {
                    var child = new GameObject("Replay sound " + row.Key);
                    child.transform.SetParent(owner.transform, false);
                    voice = new Voice {source = child.AddComponent<AudioSource>()};
                    voices[row.Key] = voice;
                }

                var source = voice.source;
                // The clip is resolved only when its key changes, so a missing clip is looked up
                // and recorded once, not on every call.
                if (voice.clip != src.clip)
                {
                    source.Stop();
                    source.clip = resolve(src.clip) as AudioClip;
                    voice.clip = src.clip;
                    if (source.clip == null) Missing.Add(src.clip);
                }

                // An unresolved clip leaves the voice silent, but its key is still remembered.
                if (source.clip == null) continue;
                source.transform.SetPositionAndRotation(ReplayValue.V3(src.position), ReplayValue.Q(src.rotation));
                source.volume = src.volume;
                // Replay speed scales pitch so the audio keeps pace, clamped to the AudioSource
                // range of -3 to 3. For example, pitch 2 at speed 2 plays at 3.
                source.pitch = Mathf.Clamp(src.pitch * speed, -3, 3);
                source.loop = src.loop;
                source.mute = src.mute;
                source.spatialBlend = src.spatial;
                source.panStereo = src.pan;
                source.minDistance = src.minDistance;
                source.maxDistance = src.maxDistance;
                source.dopplerLevel = src.doppler;
                source.spread = src.spread;
                source.reverbZoneMix = src.reverb;
                source.priority = src.priority;
                source.rolloffMode = (AudioRolloffMode) src.rolloff;
                source.bypassEffects = src.bypassEffects;
                source.bypassListenerEffects = src.bypassListener;
                source.bypassReverbZones = src.bypassReverb;
                source.ignoreListenerPause = src.ignorePause;
                source.playOnAwake = false;
                source.outputAudioMixerGroup = resolve(src.mixer) as AudioMixerGroup;
                // Custom curves are re-applied only when the recorded generation changes. Index i
                // of src.curves uses the same curve order that QaReplayAudioState records in, and
                // a null or empty entry leaves that curve unchanged.
                if (voice.generation != src.generation)
                {
                    var curveTypes = new[]
                    {
                        AudioSourceCurveType.CustomRolloff,
                        AudioSourceCurveType.SpatialBlend,
                        AudioSourceCurveType.ReverbZoneMix,
                        AudioSourceCurveType.Spread,
                    };
                    for (var i = 0; i < Math.Min(src.curves?.Length ?? 0, curveTypes.Length); i++)
                        if (src.curves[i]?.Length > 0)
                            source.SetCustomCurve(curveTypes[i], QaReplayEffects.Curve(src.curves[i]));
                }
                // Extrapolates the play position from the snapshot as recorded sample plus elapsed
                // seconds times clip frequency times recorded pitch. For example, 1000 + 0.5 s ×
                // 44100 Hz × 1 gives 23050. Looping clips wrap with modulo.
                var sample = src.timeSamples + (time - row.Value.start) * source.clip.frequency * src.pitch;
                if (src.loop && source.clip.samples > 0)
                    sample %= source.clip.samples;
                // A source that was not playing, or whose position falls outside the clip, is
                // stopped. Its generation is still stored so that a later restart is detected.
                if (!src.playing || sample < 0 || sample >= source.clip.samples)
                {
                    source.Stop();
                    voice.generation = src.generation;
                    continue;
                }
                var target = Mathf.Clamp((int) sample, 0, Math.Max(0, source.clip.samples - 1));
                // Seeks only on a new generation or when the drift exceeds frequency/25 samples,
                // which is 1764 samples (40 ms) at 44100 Hz. This keeps small drift from resetting
                // the position every frame.
                if (voice.generation != src.generation || Math.Abs(source.timeSamples - target) > source.clip.frequency / 25)
                    source.timeSamples = target;
                if (playing)
                {
                    if (!source.isPlaying) source.Play();
                }
                else if (source.isPlaying) source.Pause();
                voice.generation = src.generation;
            }
        }

        /// <summary>
        /// Stops and destroys each child that Update created, skipping voices whose AudioSource is
        /// already gone.
        /// </summary>
        public void Dispose()
        {
            foreach (var voice in voices.Values)
                if (voice.source != null)
                {
                    voice.source.Stop();
                    UnityEngine.Object.Destroy(voice.source.gameObject);
                }
            voices.Clear();
        }

        private sealed class Voice
        {
            public AudioSource source;
            public string clip;
            /// <summary>
            /// Starts at -1, which is below any recorded generation, so the first Update for a
            /// voice always applies curves and seeks.
            /// </summary>
            public int generation = -1;
        }
    }

    /// <summary>
    /// Recording side: keeps an id and a generation per source for the life of the instance, and
    /// the last emitted signature per id between Changes calls.
    /// </summary>
    public sealed class QaReplayAudioState
    {
        /// <summary>
        /// Curves are stored by index, so this order must match the array in
        /// QaReplayAudioPlayback.Update.
        /// </summary>
        private static readonly AudioSourceCurveType[] CurveTypes =
        {
            AudioSourceCurveType.CustomRolloff,
            AudioSourceCurveType.SpatialBlend,
            AudioSourceCurveType.ReverbZoneMix,
            AudioSourceCurveType.Spread,
        };
        private readonly QaReplayAssets assets;
        /// <summary>
        /// Ids start at 1 and are never reused while this object lives.
        /// </summary>
        private readonly Dictionary<AudioSource, int> ids = new Dictionary<AudioSource, int>();
        private readonly Dictionary<AudioSource, int> generations = new Dictionary<AudioSource, int>();
        private readonly Dictionary<int, string> emitted = new Dictionary<int, string>();
        private int next;

        public QaReplayAudioState(QaReplayAssets assets) => this.assets = assets;

        /// <summary>
        /// Returns null when the source or clip is missing or the clip has no catalog key, and the
        /// last case also adds the clip name to assets.Missing. Passing started bumps the
        /// generation and forces playing to true, even before isPlaying reports it.
        /// </summary>
        public ReplayAudioSource Snapshot(AudioSource source, double time, bool started = false)
        {
            if (source == null || source.clip == null) return null;
            if (!ids.TryGetValue(source, out var id)) ids[source] = id = ++next;
            generations.TryGetValue(source, out var generation);
            if (started) generations[source] = ++generation;
            var clip = assets.Asset(source.clip);
            if (clip == null) { assets.Missing.Add("Audio clip: " + source.clip.name); return null; }
            // Curves are kept only for custom rolloff. Each curve flattens to four floats per key
            // (time, value, in tangent, out tangent), so 3 keys give 12 floats.
            var curves = source.rolloffMode == AudioRolloffMode.Custom
                ? CurveTypes.Select(t =>
                {
                    var curve = source.GetCustomCurve(t);
                    return curve == null ? null : curve.keys.SelectMany(k => new[] {k.time, k.value, k.inTangent, k.outTangent}).ToArray();
                }).ToArray()
                : null;
            return new ReplayAudioSource
            {
                time = time,
                id = id,
                generation = generation,
                clip = clip,
                mixer = assets.Asset(source.outputAudioMixerGroup),
                timeSamples = source.timeSamples,
                playing = started || source.isPlaying,
                loop = source.loop,
                mute = source.mute,
                volume = source.volume,
                pitch = source.pitch,
                spatial = source.spatialBlend,
                pan = source.panStereo,
                minDistance = source.minDistance,
                maxDistance = source.maxDistance,
                doppler = source.dopplerLevel,
                spread = source.spread,
                reverb = source.reverbZoneMix,
                priority = source.priority,
                rolloff = (int) source.rolloffMode,
                position = ReplayValue.Pack(source.transform.position),
                rotation = ReplayValue.Pack(source.transform.rotation),
                bypassEffects = source.bypassEffects,
                bypassListener = source.bypassListenerEffects,
                bypassReverb = source.bypassReverbZones,
                ignorePause = source.ignoreListenerPause,
                curves = curves,
            };
        }

        /// <summary>
        /// Forgets the emitted signatures, so the next Changes call reports every audible source
        /// again. Ids and generations are kept.
        /// </summary>
        public void Reset() => emitted.Clear();

        /// <summary>
        /// Sources with a spatial blend below 0.5 always count as audible. Others must lie within
        /// 1.1 × maxDistance of the listener, compared on squared distance; for example,
        /// maxDistance 20 gives 22, which allows up to 484.
        /// </summary>
        public static bool Audible(AudioSource source, Vector3 listener)
        {
            if (source.spatialBlend < .5f) return true;
            float max = source.maxDistance * 1.1f;
            return (source.transform.position - listener).sqrMagnitude <= max * max;
        }

        /// <summary>
        /// Adds to changed the snapshots whose signature differs from the last one emitted, and
        /// adds to removed the ids emitted before but not found on this call. With no listener in
        /// the scene, the distance filter is skipped.
        /// </summary>
        public void Changes(double time, List<ReplayAudioSource> changed, List<int> removed)
        {
            var listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
            var listenerPosition = listener != null ? listener.transform.position : Vector3.zero;
            var seen = new HashSet<int>();

            foreach (var source in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (!source.isActiveAndEnabled || source.clip == null || (listener != null && !Audible(source, listenerPosition))) continue;
                var current = Snapshot(source, time);
                if (current == null) continue;
                seen.Add(current.id);
                var signature = Signature(current);
                if (!emitted.TryGetValue(current.id, out var old) || old != signature)
                {
                    emitted[current.id] = signature;
                    changed.Add(current);
                }
            }

            // The keys are copied before removal so the dictionary is not changed while it is
            // being enumerated.
            foreach (var id in emitted.Keys.Where(id => !seen.Contains(id)).ToArray())
            {
                emitted.Remove(id);
                removed.Add(id);
            }
        }

        /// <summary>
        /// Time and timeSamples are left out, so steady playback does not count as a change;
        /// playback extrapolates the position instead. Volume, pitch, spatial blend and pan are
        /// rounded to two decimals, and each packed position component is scaled by 20 and rounded.
        /// </summary>
        private static string Signature(ReplayAudioSource s) => string.Join("|", s.generation, s.clip, s.mixer,
            s.playing, s.loop, s.mute, Math.Round(s.volume, 2), Math.Round(s.pitch, 2), Math.Round(s.spatial, 2), Math.Round(s.pan, 2),
            s.minDistance, s.maxDistance, s.rolloff, s.priority, s.bypassEffects, s.bypassListener, s.bypassReverb, s.ignorePause,
            Math.Round(s.position[0] * 20), Math.Round(s.position[1] * 20), Math.Round(s.position[2] * 20),
            s.spread, s.reverb, s.doppler);
    }
}
