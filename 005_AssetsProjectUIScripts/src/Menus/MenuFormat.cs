using System;
using System.Globalization;
using UnityEngine;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Saving;

namespace Assets.Project.UI.Scripts.Menus
{
    /// <summary>
    /// Helpers compartilhados de formatação: tempo de jogo e instante de um save.
    /// </summary>
    public static class MenuFormat
    {
        /// <summary>Cultura única de todas as datas da UI. Não usar
        /// <see cref="CultureInfo.CurrentCulture"/>: depende do sistema operacional.</summary>
        private static CultureInfo PtBr => Loc.Culture;

        /// <summary>Instante relativo e humano; o valor é guardado sempre em UTC no save.</summary>
        public static string RelativeTime(DateTime utc)
        {
            // An unset save time is the default DateTime.
            if (utc == default) return "unknown date";
            var age = DateTime.UtcNow - utc;

            // A time in the future gives a negative age and also lands here.
            if (age.TotalMinutes < 1) return "just now";
            // Values truncate: 90 s gives "1 minute ago" and 119 min gives "1 hour ago".
            if (age.TotalMinutes < 60) return Plural((int)age.TotalMinutes, "minute", "minutes");
            if (age.TotalHours < 24) return Plural((int)age.TotalHours, "hour", "hours");
            // 24 to 48 hours of age, not the previous calendar day.
            if (age.TotalDays < 2) return "yesterday";
            if (age.TotalDays < 7) return Plural((int)age.TotalDays, "day", "days");

            // Passou da semana: data pura, sem ficar dizendo "3 semanas atrás" pra sempre.
            return utc.ToLocalTime().ToString("d MMM yyyy", PtBr);
        }

        /// <summary>Quantidade com a unidade no singular ou no plural, seguida de "ago".</summary>
        private static string Plural(int value, string one, string many)
            => $"{value} {(value == 1 ? one : many)} ago";

        /// <summary>Tempo jogado, para as células de slot.</summary>
        public static string PlayTime(double seconds) => GameSession.FormatPlayTime(seconds);
    }
}
