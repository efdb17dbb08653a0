using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// Resolves a definition's variants to their loaded clips, caching the result.
    ///
    /// Clips come from Resources/Sfx, where they land without an asset database. The lookup is
    /// per sound rather than per variant on purpose: handing them to the mixer as a proper array
    /// means a footstep picks whichever foot follows the last one, so you never hear one alone.
    /// </summary>
    public static class SoundClips
    {
        /// <summary>
        /// Clears statics at the start of each play session, so cached clips and warnings never
        /// outlive a session when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Cache.Clear();
            Warned.Clear();
        }

        /// <summary>
        /// Empty results are cached too, so a sound with no files is loaded and warned about only
        /// once.
        /// </summary>
        static readonly Dictionary<string, AudioClip[]> Cache = new Dictionary<string, AudioClip[]>();
        static readonly HashSet<string> Warned = new HashSet<string>();

        public static AudioClip[] Of(SoundDefinition definition)
        {
            if (Cache.TryGetValue(definition.Id, out AudioClip[] cached))
                return cached;

            var resolved = new List<AudioClip>(definition.Variants);
            for (int i = 0; i < definition.Variants; i++)
            {
                AudioClip clip = Resources.Load<AudioClip>("Sfx/" + definition.ClipName(i));
                // Missing files are dropped, so indices follow this array, not the file numbers.
                if (clip != null)
                    resolved.Add(clip);
            }

            cached = resolved.ToArray();
            Cache[definition.Id] = cached;

            if (cached.Length == 0 && Warned.Add(definition.Id))
                Debug.LogWarning($"[Sfx] Sem arquivo para '{definition.Id}' em Resources/Sfx/{definition.ClipName(0)}. " +
                                 "Rode 'Bread And Blades > Áudio > Gerar efeitos sonoros'.");
            return cached;
        }

        /// <summary>
        /// A random variant, never twice running. <paramref name="previous"/> is the caller's
        /// memory of the last pick, so each emitter remembers its own instead of sharing one.
        /// </summary>
        public static AudioClip Pick(SoundDefinition definition, ref int previous)
        {
            AudioClip[] clips = Of(definition);
            if (clips.Length == 0)
                return null;
            if (clips.Length == 1)
                return clips[0];

            // The maximum is exclusive, so this draws one of Length - 1 slots and the bump skips
            // previous: with three clips and previous 1, draws of 0 or 1 give 0 or 2.
            int next = Random.Range(0, clips.Length - 1);
            if (next >= previous && previous >= 0)
                next++;                          // skip the one just played
            previous = next;
            return clips[next];
        }

        internal static void WarnUnknown(string id)
        {
            if (Warned.Add(id))
                Debug.LogWarning($"[Sfx] Som desconhecido: '{id}'.");
        }
    }
}
