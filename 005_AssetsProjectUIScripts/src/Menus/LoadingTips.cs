/*
 * Stores the loading-screen tips and keeps in PlayerPrefs how many seconds the basic controls list
 * has been read; NeedsBasics stays true until that total reaches BasicsReadingSeconds.
 */
using UnityEngine;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>Dicas da tela de carregamento.</summary>
    public static class LoadingTips
    {
        /// <summary>Tempo de leitura acumulado da lista de controles básicos.</summary>
        public const string BasicsPreference = "bnb.loading.basics.seconds.v1";
        public const float BasicsReadingSeconds = 10f;

        public static bool NeedsBasics
            => PlayerPrefs.GetFloat(BasicsPreference, 0f) < BasicsReadingSeconds;

        public static void RecordBasicsExposure(float seconds)
        {
            if (seconds <= 0f || !NeedsBasics) return;
            // The total is capped at BasicsReadingSeconds: with 7 stored and 5 added, 10 is saved,
            // NeedsBasics turns false, and later calls return at the check above.
            PlayerPrefs.SetFloat(BasicsPreference, Mathf.Min(BasicsReadingSeconds, PlayerPrefs.GetFloat(BasicsPreference, 0f) + seconds));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// LoadingScreenUI picks an entry from this list with LoadingArt.PickIndex, so two loads in
        /// a row do not show the same tip when the list has more than one entry.
        /// </summary>
        public static readonly string[] Useful =
        {
            "Villagers follow daily routines. Where you find them depends on the time of day.",
            "Check the village notice board for requests from the villagers.",
            "Perfect dodges and perfect parries restore stamina.",
            "Leave some stamina for a dodge or a block instead of spending it all on attacks.",
            "Equip items from your backpack to change your weapons and armor.",
            "Lock on to an enemy to keep it in view while you move around it.",
        };
    }
}
