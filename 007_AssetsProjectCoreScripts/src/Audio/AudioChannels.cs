using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// Volume do jogo por canal de som: música e efeitos.
    /// Mudou, avisa os tocadores.
    /// </summary>
    public static class AudioChannels
    {
        public static float Sfx { get; private set; } = 1f;
        public static float Music { get; private set; } = 1f;

        /// <summary>Dispara ao mudarem os volumes.</summary>
        public static event System.Action Changed;

        /// <summary>
        /// Only the event is cleared between play sessions, so old subscribers are never invoked.
        /// Sfx and Music keep their last values.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Changed = null;

        /// <summary>Canal de um som: música ou efeito.</summary>
        public static float Of(SoundDefinition definition)
            => definition != null && definition.Music ? Music : Sfx;

        public static void Set(float sfx, float music)
        {
            sfx = Mathf.Clamp01(sfx);
            music = Mathf.Clamp01(music);
            // Both values are clamped to 0..1 first. Changed fires only when one of them really
            // moves, so re-sending the same slider values refreshes nobody.
            if (Mathf.Approximately(sfx, Sfx) && Mathf.Approximately(music, Music)) return;

            Sfx = sfx;
            Music = music;
            Changed?.Invoke();
        }
    }
}
