using System.Collections.Generic;
using Assets.Project.Core.Scripts.QA.Replay;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// Camadas de laço cruzando o volume uma sobre a outra (dia ⇄ noite, e a música de cada
    /// faixa), sem recomeçar o som de uma camada que volta a ser pedida.
    /// </summary>
    public sealed class LoopLayers
    {
        /// <summary>
        /// Weight is the fade position, from 0 to 1. Gain, master, the definition volume and the
        /// channel volume multiply it.
        /// </summary>
        private sealed class Layer
        {
            public AudioSource Source;
            public SoundDefinition Sound;
            public float Gain;
            public bool Day;
            public bool Night;
            public bool Leaving;
            public float Weight;
        }

        private readonly Transform _parent;
        private readonly List<Layer> _layers = new List<Layer>();

        public LoopLayers(Transform parent)
        {
            _parent = parent;
        }

        /// <summary>Funde todas as camadas para o silêncio; a que chega a zero é destruída no Tick.</summary>
        public void LeaveAll()
        {
            // Layers are only flagged here. Tick removes them once their fade reaches zero, so
            // nothing is cut.
            foreach (Layer layer in _layers)
                layer.Leaving = true;
        }

        public void Add(string soundId, float gain = 1f, bool day = true, bool night = true, bool randomStart = true)
        {
            // Unknown or empty ids add nothing, and only a non-empty one warns.
            if (!SoundBank.TryGet(soundId, out SoundDefinition definition))
            {
                if (!string.IsNullOrEmpty(soundId)) SoundClips.WarnUnknown(soundId);
                return;
            }

            // A mesma camada pedida de novo: volta a entrar, nada de recomeçar do zero
            foreach (Layer existing in _layers)
            {
                // Layers match by definition reference. Re-adding a leaving layer reverses its
                // fade from the current weight and keeps the playback position.
                if (existing.Sound != definition) continue;
                existing.Leaving = false;
                existing.Day = day;
                existing.Night = night;
                existing.Gain = gain;
                return;
            }

            AudioClip[] clips = SoundClips.Of(definition);
            // A definition with no clips adds no layer.
            if (clips.Length == 0) return;

            GameObject go = new GameObject("Loop_" + definition.Clip);
            go.transform.SetParent(_parent, false);

            AudioSource source = go.AddComponent<AudioSource>();
            Sfx.Configure(source, definition, force2D: true);
            // This is set after Configure, which copies the definition's Loop flag, so a layer
            // always loops.
            source.loop = true;
            // The layer starts silent; Tick raises the volume.
            source.volume = 0f;
            source.clip = clips[0];
            // Cada laço começa num ponto sorteado, para não soarem em fase
            if (randomStart) source.timeSamples = Random.Range(0, Mathf.Max(1, clips[0].samples - 1));
            source.Play();
            QaReplayAudioEvents.Played(source);

            _layers.Add(new Layer { Source = source, Sound = definition, Gain = gain, Day = day, Night = night });
        }

        /// <summary>
        /// Um frame: o peso de cada camada move linear até o seu destino, e a que saiu e chegou
        /// a zero é destruída.
        /// </summary>
        public void Tick(float fadeSeconds, float night = 0f, float master = 1f)
        {
            // With a 2 s fade and a 0.016 s frame, the weight moves 0.008 per frame. A fade of
            // zero or less jumps in one frame.
            float step = fadeSeconds > 0f ? Time.unscaledDeltaTime / fadeSeconds : 1f;

            // The loop runs backwards so RemoveAt doesn't skip the next layer.
            for (int i = _layers.Count - 1; i >= 0; i--)
            {
                Layer layer = _layers[i];

                // A day layer follows 1 - night and a night layer follows night. At night 0.25
                // they sit at 0.75 and 0.25.
                float targetWeight = layer.Leaving ? 0f
                    : layer.Day && layer.Night ? 1f
                    : layer.Day ? 1f - night
                    : night;

                layer.Weight = Mathf.MoveTowards(layer.Weight, targetWeight, step);

                if (layer.Leaving && layer.Weight <= 0f)
                {
                    Object.Destroy(layer.Source.gameObject);
                    _layers.RemoveAt(i);
                    continue;
                }

                // Volume is recomputed every frame, so channel changes apply without subscribing
                // to Changed.
                layer.Source.volume = layer.Weight * layer.Gain * Mathf.Clamp01(master) * layer.Sound.Volume * AudioChannels.Of(layer.Sound);
            }
        }
    }
}
