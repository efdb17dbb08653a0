using Assets.Project.Core.Scripts.Weather;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>Na rua com o tempo virando: cada NPC tem seu jeito.
    ///
    /// - Alguns NPCs têm jeito fixo na tabela (DefaultFor).
    /// - Quem mora no trabalho ou tem posto coberto fica lá (Indoor).
    /// - Os demais sorteiam determinístico pelo nome: guarda-chuva ou abrigo.
    ///
    /// A cor do guarda-chuva vem de uma tabela fixa por nome ou, sem ela, da paleta
    /// sorteada pelo NOME: estável, sem uma linha de dado para errar.</summary>
    public static class NpcRainHabits
    {
        /// <summary>
        /// Main and stripe colours in pairs. The length must stay even, because UmbrellaColors
        /// reads index i and i + 1.
        /// </summary>
        static readonly Color[] UmbrellaPalette =
        {
            new Color(0.86f, 0.27f, 0.27f), new Color(1.00f, 0.95f, 0.92f), // vermelho / creme
            new Color(0.25f, 0.62f, 0.72f), new Color(0.96f, 0.93f, 0.82f), // azul / creme
            new Color(0.42f, 0.66f, 0.32f), new Color(1.00f, 0.97f, 0.86f), // verde / creme
            new Color(0.93f, 0.50f, 0.66f), new Color(1.00f, 0.95f, 0.97f), // rosa / creme
            new Color(0.38f, 0.56f, 0.90f), new Color(0.98f, 0.98f, 1.00f)  // azul escuro
        };

        /// <summary>O jeito fixo de cada NPC conhecido; Auto para os demais.</summary>
        public static NpcRainHabit DefaultFor(string npc)
        {
            // Matches the exact object name, case and accents included.
            switch (npc)
            {
                case "Elias": return NpcRainHabit.Umbrella;
                case "Tulipa": return NpcRainHabit.Shelter;
                case "Bento": return NpcRainHabit.Hardy;
                case "Milo": return NpcRainHabit.Umbrella;
                case "Lia": return NpcRainHabit.Umbrella;
                case "Pipo": return NpcRainHabit.Umbrella;
                case "Soneca": return NpcRainHabit.Shelter;
                case "Marola": return NpcRainHabit.Hardy;
                case "Nhoca": return NpcRainHabit.Shelter;
                case "Bras": return NpcRainHabit.Indoor;
                case "Ambrósio": return NpcRainHabit.Ward;
                case "Quirino": return NpcRainHabit.Hardy;
                default: return NpcRainHabit.Auto;
            }
        }

        /// <summary>O jeito efetivo do NPC: o escolhido, se houver; quem mora no trabalho ou
        /// tem posto coberto fica lá (Indoor); Auto consulta a tabela fixa e cai no sorteio
        /// pelo nome só quando não tem tabela.</summary>
        public static NpcRainHabit Resolve(string npc, NpcRainHabit chosen, bool livesAtWork, bool coveredPost)
        {
            // An explicit choice overrides even livesAtWork and a covered post.
            if (chosen != NpcRainHabit.Auto)
                return chosen;

            if (livesAtWork || coveredPost)
                return NpcRainHabit.Indoor;

            NpcRainHabit fixedHabit = DefaultFor(npc);
            if (fixedHabit != NpcRainHabit.Auto)
                return fixedHabit;

            // Unlisted names get an umbrella when their hash falls below 0.55 and shelter
            // otherwise, so the same name always gives the same habit.
            return Unit(npc, 1) < 0.55f ? NpcRainHabit.Umbrella : NpcRainHabit.Shelter;
        }

        /// <summary>
        /// Only Shelter and Hardy ever want shelter. The &gt;= tests rely on WeatherKind being
        /// declared in order of severity.
        /// </summary>
        public static bool WantsShelter(NpcRainHabit habit, WeatherKind kind)
        {
            switch (habit)
            {
                case NpcRainHabit.Shelter: return kind >= WeatherKind.RainHeavy;
                case NpcRainHabit.Hardy: return kind >= WeatherKind.Storm;
                default: return false;
            }
        }

        /// <summary>Na chuva, quem não tem guarda-chuva, proteção nem posto coberto apressa
        /// o passo.</summary>
        public static bool Hurries(NpcRainHabit habit, WeatherKind kind)
        {
            // Shelter, Hardy and an unresolved Auto all hurry in rain.
            if (kind < WeatherKind.Rain)
                return false;

            return habit != NpcRainHabit.Umbrella && habit != NpcRainHabit.Ward
                && habit != NpcRainHabit.Indoor;
        }

        // Ritmo POR NPC, determinístico pelo nome: nem todos decidem no mesmo segundo.
        public static float DelayIn(string npc) { return Mathf.Lerp(2f, 14f, Unit(npc, 2)); }
        /// <summary>
        /// Salts 2 and 3 keep the two delays independent. Unit 0.5 gives 8 s to go in and 19 s to
        /// come out.
        /// </summary>
        public static float DelayOut(string npc) { return Mathf.Lerp(8f, 30f, Unit(npc, 3)); }

        /// <summary>A cor do guarda-chuva: tabela fixa por nome, senão um par da paleta
        /// sorteado pelo nome.</summary>
        public static void UmbrellaColors(string npc, out Color main, out Color stripe)
        {
            switch (npc)
            {
                case "Milo": main = new Color(1.00f, 0.82f, 0.22f); stripe = new Color(1.00f, 0.96f, 0.82f); return; // amarelo
                case "Elias": main = new Color(0.20f, 0.45f, 0.36f); stripe = new Color(0.93f, 0.80f, 0.42f); return; // verde-floresta / dourado
                case "Lia": main = new Color(0.66f, 0.52f, 0.86f); stripe = new Color(0.98f, 0.95f, 1.00f); return; // lilás
                case "Pipo": main = new Color(0.95f, 0.55f, 0.24f); stripe = new Color(1.00f, 0.93f, 0.76f); return; // laranja
            }

            // Unit is below 1, so with 10 colours i is 0, 2, 4, 6 or 8; for example, 0.45 gives
            // floor(2.25) * 2 = 4.
            int i = Mathf.FloorToInt(Unit(npc, 4) * UmbrellaPalette.Length / 2f) * 2;
            i = Mathf.Clamp(i, 0, UmbrellaPalette.Length - 2);
            main = UmbrellaPalette[i];
            stripe = UmbrellaPalette[i + 1];
        }

        /// <summary>
        /// The FNV-1a offset and prime, seeded with the salt, then extra mixing; a null name hashes
        /// only the salt. The top 24 bits times 2^-24 give [0, 1), never 1. Each use has its own
        /// salt (1 habit, 2 and 3 delays, 4 colour) so the results are not correlated.
        /// </summary>
        internal static float Unit(string npc, int salt)
        {
            unchecked
            {
                uint h = (uint)((int)2166136261u ^ salt * 16777619);
                if (npc != null)
                    foreach (char c in npc)
                    {
                        h ^= c;
                        h *= 16777619;
                    }
                h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12;
                return (h >> 8) * (1f / (1 << 24));
            }
        }
    }

    /// <summary>O ABRIGO com memória: a vontade de se abrigar (ou de sair) só vale depois de
    /// durar o atraso de entrada (ou de saída). "Instant" pula os atrasos por inteiro.</summary>
    public struct RainShelter
    {
        public bool Active;
        public float Timer;

        /// <summary>
        /// Timer counts how long the wish has differed from Active, and any call where they match
        /// resets it, so the wish must hold without a break. With delayIn 5 and dt 0.5, that means
        /// ten calls in a row.
        /// </summary>
        public bool Step(bool wants, float dt, float delayIn, float delayOut, bool instant = false)
        {
            if (instant)
            {
                Active = wants;
                Timer = 0f;
                return Active;
            }

            if (wants == Active)
            {
                Timer = 0f;
                return Active;
            }

            Timer += dt;
            if (Timer >= (wants ? delayIn : delayOut))
            {
                Active = wants;
                Timer = 0f;
            }

            return Active;
        }
    }
}
