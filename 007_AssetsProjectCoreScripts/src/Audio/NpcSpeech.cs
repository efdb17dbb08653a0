using UnityEngine;

namespace Assets.Project.Core.Scripts.Audio
{
    /// <summary>
    /// A voz de quem fala num diálogo, tocada em 2D.
    /// </summary>
    public static class NpcSpeech
    {
        public const float PhraseInterval = 1.45f;

        /// <summary>
        /// Qual clipe fala por quem: a voz própria do Rasga-Sombra, a do perfil do morador
        /// (NpcVoiceProfiles) ou a voz genérica.
        /// </summary>
        public static string SoundFor(string speaker)
            => speaker == "Rasga-Sombra"
                ? "core:twilight_thief_chat"
                : NpcVoiceProfiles.Find(speaker)?.SoundId ?? "core:npc_chat";

        public static void Play(string speaker)
        {
            // Blank or whitespace-only names play nothing.
            if (!Application.isPlaying || string.IsNullOrWhiteSpace(speaker)) return;

            // Um hash (FNV-1a) do nome: o mesmo nome soa sempre no mesmo tom.
            uint seed = 2166136261u;
            // This relies on uint multiplication wrapping modulo 2^32.
            foreach (char c in speaker) seed = (seed ^ c) * 16777619u;

            // Só a voz genérica varia o pitch por nome; as vozes próprias tocam como estão.
            string sound = SoundFor(speaker);
            // The remainder 0..20 gives 21 pitches in steps of 0.012: remainder 0 gives 0.96 and
            // remainder 20 gives 1.20.
            float pitch = sound == "core:npc_chat" ? 0.96f + (seed % 21u) * 0.012f : 1f;

            // 2D: a fala não sai de um ponto da cena.
            SfxPlayer.Instance?.Play(sound, Vector3.zero, 0.8f, pitch, true);
        }
    }
}
