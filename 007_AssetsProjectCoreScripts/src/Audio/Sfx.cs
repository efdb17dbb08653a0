using System.Collections.Generic;
using Assets.Project.Core.Scripts.QA.Replay;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// Sons de efeito pelo SoundBank: num ponto 3D, de tela (2D) ou que atravessam a troca de cena.
    /// </summary>
    public static class Sfx
    {
        private static AnimationCurve SpatialCurve(float spatial)
        {
            // Uma curva nova por AudioSource alocava a cada som: as curvas não mudam depois de montadas,
            // então ficam memoizadas por valor de spatial e servem a toda fonte com o mesmo valor.
            spatial = Mathf.Clamp01(spatial);

            // The key is the clamped value, so anything at or beyond the 0..1 ends shares one
            // curve.
            if (SpatialCurves.TryGetValue(spatial, out AnimationCurve shape))
                return shape;

            // Between 0 and 1, the blend starts at spatial at the listener and is fully 3D from
            // half the range on. Spatial 0.4 runs 0.4 → 1 → 1. At 0 or 1 the curve is flat.
            shape = spatial > 0f && spatial < 1f
                ? new AnimationCurve(new Keyframe(0f, spatial), new Keyframe(0.5f, 1f), new Keyframe(1f, 1f))
                : AnimationCurve.Constant(0f, 1f, spatial);

            // A full cache is emptied at once rather than evicting one entry.
            if (SpatialCurves.Count >= MaxSpatialCurves)
                SpatialCurves.Clear();

            SpatialCurves[spatial] = shape;
            return shape;
        }

        /// <summary>Limite generoso para não vazar se alguém aparecer com spatial variável por som</summary>
        private const int MaxSpatialCurves = 128;
        private static readonly Dictionary<float, AnimationCurve> SpatialCurves = new Dictionary<float, AnimationCurve>();

        /// <summary>Toca num ponto da cena, pelo SfxPlayer</summary>
        public static void Play(string id, Vector3 position, float volume = 1f, float pitch = 1f)
        {
            if (string.IsNullOrEmpty(id) || !Application.isPlaying) return;

            // With no SfxPlayer alive, the call does nothing.
            SfxPlayer.Instance?.Play(id, position, volume, pitch, false);
        }

        /// <summary>Som de tela (toque no menu): em 2D, e não de um ponto da cena</summary>
        public static void Play2D(string id, float volume = 1f)
        {
            if (string.IsNullOrEmpty(id) || !Application.isPlaying) return;

            SfxPlayer.Instance?.Play(id, Vector3.zero, volume, 1f, true);
        }

        /// <summary>
        /// Som sem cena: o GameObject nasce DontDestroyOnLoad na hora, então o clique que dispara na virada
        /// de cena não é cortado no meio.
        /// </summary>
        public static void PlayAcrossScenes(string id, float volume = 1f)
        {
            if (string.IsNullOrEmpty(id) || !Application.isPlaying) return;
            // An unknown id plays nothing here, without a warning.
            if (!SoundBank.TryGet(id, out SoundDefinition definition)) return;

            int index = -1;
            AudioClip clip = SoundClips.Pick(definition, ref index);
            if (clip == null) return;

            GameObject go = new GameObject("Sfx_" + definition.Id);
            // The object survives the scene load and removes itself 0.1 s after the clip ends.
            Object.DontDestroyOnLoad(go);

            AudioSource source = go.AddComponent<AudioSource>();
            Configure(source, definition, force2D: true);
            source.loop = false;
            // Volume is fixed at start, so later channel changes don't reach this sound.
            source.volume = Mathf.Clamp01(definition.Volume * volume * AudioChannels.Of(definition));
            source.clip = clip;
            source.Play();
            QaReplayAudioEvents.Played(source);

            Object.Destroy(go, clip.length + 0.1f);
        }

        /// <summary>
        /// Ajusta a fonte pelo SoundDefinition: spatialBlend, alcance e laço; force2D toca sem posição.
        /// </summary>
        public static void Configure(AudioSource source, SoundDefinition definition, bool force2D = false)
        {
            float spatial = force2D ? 0f : definition.Spatial;
            Configure(source, spatial, definition.MaxDistance);
            source.loop = definition.Loop;
        }

        /// <summary>Ajusta a fonte por um spatial 0..1 e um alcance.</summary>
        public static void Configure(AudioSource source, float spatial, float maxDistance)
        {
            source.playOnAwake = false;
            source.spatialBlend = Mathf.Clamp01(spatial);
            // Doppler is off, so fast movement never bends the pitch.
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;

            // minDistance acompanha o alcance
            source.maxDistance = Mathf.Max(1f, maxDistance);
            // minDistance is 12% of the range, at least 0.5. A range of 40 gives 4.8, and a range
            // of 0 becomes 1 with a minimum of 0.5.
            source.minDistance = Mathf.Max(0.5f, maxDistance * 0.12f);

            // This custom curve drives spatialBlend over distance in place of the flat value.
            source.SetCustomCurve(AudioSourceCurveType.SpatialBlend, SpatialCurve(spatial));
        }
    }
}
