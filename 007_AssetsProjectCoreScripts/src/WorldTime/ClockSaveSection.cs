/*
 * Saves and restores the world clock's day and hour under the key "core:clock" as a small JSON
 * object. Restore passes the values to SetTime, and ResetToDefault sets the clock's start hour on
 * day 1.
 */
using Assets.Project.Core.Scripts.Saving;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Project.Core.Scripts.WorldTime
{
    /// <summary>Grava e restaura o dia e a hora do <see cref="WorldClock"/>; um valor ausente ou inválido volta ao padrão.</summary>
    internal sealed class ClockSaveSection : ISaveSection
    {
        private readonly WorldClock _clock;

        public ClockSaveSection(WorldClock clock)
        {
            _clock = clock;
        }

        public string Key => "core:clock";
        public int RestoreOrder => -50;

        public JToken Capture()
        {
            return JToken.FromObject(new Data { Day = _clock.Day, Hour = _clock.Hour });
        }

        public void Restore(JToken token)
        {
            // A null token, or an hour that is NaN or infinite, resets to the default. A missing
            // day stays 1 through the field initializer, and a missing hour reads as 0.
            Data data = token?.ToObject<Data>();
            if (data == null || float.IsNaN(data.Hour) || float.IsInfinity(data.Hour))
            {
                ResetToDefault();
                return;
            }
            _clock.SetTime(data.Hour, data.Day);
        }

        public void ResetToDefault()
        {
            _clock.SetTime(_clock.StartHour, 1);
        }

        internal sealed class Data
        {
            [JsonProperty("hour")] public float Hour;
            [JsonProperty("day")] public int Day = 1;
        }
    }
}
