namespace Assets.Project.Core.Scripts.WorldTime
{
    /// <summary>O calendário puro do mundo: fase do dia e quanto de noite. Nada de tempo real (quem avança é o <see cref="WorldClock"/>) — dá para testar as fronteiras no editor.</summary>
    public static class DayCycle
    {
        public const float HoursPerDay = 24f;
        public const float DawnStart = 5f;
        public const float DayStart = 7f;
        public const float DuskStart = 18f;
        public const float NightStart = 20f;

        // Onde o sol e a lua cruzam o horizonte.
        public const float Sunrise = 6f;
        public const float Sunset = 19f;

        public static float Wrap(float hour)
        {
            hour %= HoursPerDay;
            if (hour < 0f) hour += HoursPerDay;
            // Examples: -1 wraps to 23 and 25 to 1.
            return hour >= HoursPerDay ? 0f : hour; // (-1e-7) % 24 somado a 24 dá 24f exato: clampa
        }

        /// <summary>Do crepúsculo até o amanhecer.</summary>
        public static bool IsAfterDark(float hour)
        {
            hour = Wrap(hour);
            // After dark starts at dusk (18:00), two hours before the Night phase begins.
            return hour >= DuskStart || hour < DawnStart;
        }

        public static DayPhase PhaseAt(float hour)
        {
            hour = Wrap(hour);
            if (hour < DawnStart) return DayPhase.Night;
            if (hour < DayStart) return DayPhase.Dawn;
            if (hour < DuskStart) return DayPhase.Day;
            if (hour < NightStart) return DayPhase.Dusk;
            return DayPhase.Night;
        }

        public static float NightFactor(float hour)
        {
            hour = Wrap(hour);
            if (hour >= DayStart && hour < DuskStart) return 0f;
            if (hour >= NightStart || hour < DawnStart) return 1f;
            // Smooth fade between the phase edges. At 6:00, halfway through dawn, this gives 1 -
            // SmoothStep(0.5) = 0.5.
            if (hour < DayStart) return 1f - UnityEngine.Mathf.SmoothStep(0f, 1f, (hour - DawnStart) / (DayStart - DawnStart));
            return UnityEngine.Mathf.SmoothStep(0f, 1f, (hour - DuskStart) / (NightStart - DuskStart));
        }

        /// <summary>Caminho do sol durante o dia (0 = nascente, 0,5 = pino, 1 = poente) — mesmo que o da lua pela noite, por <see cref="MoonProgress"/>.</summary>
        public static float SunProgress(float hour) => (Wrap(hour) - Sunrise) / (Sunset - Sunrise);

        /// <summary>Caminho da lua pela noite (0 = nascente, 0,5 = pino, 1 = poente) — mesmo que o do sol pelo dia, por <see cref="SunProgress"/>.</summary>
        public static float MoonProgress(float hour)
        {
            // The night is 11 hours. t counts hours since sunset, so 0:30 gives t = 5.5 and
            // progress 0.5. During the day the value runs from 1 up to just under 2.
            const float nightLength = HoursPerDay - (Sunset - Sunrise);
            float t = Wrap(hour - Sunset);
            return t <= nightLength ? t / nightLength : 1f + (t - nightLength) / (HoursPerDay - nightLength);
        }

        /// <summary>Hora depois de avançar; <paramref name="daysPassed"/> diz quantos dias virou.</summary>
        public static float Advance(float hour, float hours, out int daysPassed)
        {
            float total = hour + hours;
            // Negative totals give negative days. Example: 23 + 3 gives hour 2 with one day
            // passed.
            daysPassed = UnityEngine.Mathf.FloorToInt(total / HoursPerDay);
            return Wrap(total);
        }

        // Minuto truncado, com uma folga para o erro de ponto flutuante (19,1 h dá 19:06).
        public static string Format(float hour)
        {
            int totalMinutes = UnityEngine.Mathf.FloorToInt(Wrap(hour) * 60f + 0.0001f);
            return $"{totalMinutes / 60:00}:{totalMinutes % 60:00}";
        }

        /// <summary>
        /// Any other value shows as Night.
        /// </summary>
        public static string DisplayName(DayPhase phase) => phase switch
        {
            DayPhase.Dawn => "Dawn",
            DayPhase.Day => "Day",
            DayPhase.Dusk => "Dusk",
            _ => "Night"
        };
    }
}
