using UnityEngine;
using UnityEngine.SceneManagement;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.WorldTime;

namespace Assets.Project.Core.Scripts.Weather
{
    /// <summary>
    /// O clima do mundo em um GameObject: amostra a previsão no relógio do mundo, integra o molhado
    /// do solo e avisa quando o tipo de tempo muda.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-190)]
    public sealed class WorldWeather : MonoBehaviour
    {
        /// <summary>
        /// A gap over 0.3 h (18 min) between refreshes counts as a jump. Ordinary frame steps are
        /// far smaller.
        /// </summary>
        const double JumpHours = 0.3;

        int _seed;
        WeatherOverride _override;
        WeatherSaveSection _saveSection;

        /// <summary>A única instância rodando.</summary>
        public static WorldWeather Current { get; private set; }

        /// <summary>Chuva AGORA (0 fora do mundo do clima). Para quem precisa reagir na hora.</summary>
        public static float RainNow => Current != null ? Current.Rain : 0f;
        public static WeatherKind KindNow => Current != null ? Current.Kind : WeatherKind.Clear;

        public static float HeardRain { get; set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Current = null; HeardRain = 0f; }

        /// <summary>Semente do mundo. Nova sempre que o jogo começa do zero.</summary>
        public int Seed => _seed;
        public WeatherOverride Override => _override;

        public float Rain { get; private set; }
        public float Clouds { get; private set; }
        public float Storm { get; private set; }
        public float Rainbow { get; private set; }
        /// <summary>Quanto do solo está molhado, 0 a 1.</summary>
        public float Wetness { get; private set; }
        /// <summary>Horas sem chuva, até no máximo um dia.</summary>
        public float HoursSinceRain { get; private set; } = DayCycle.HoursPerDay;

        public WeatherKind Kind { get; private set; }
        public bool IsRaining => Kind >= WeatherKind.Drizzle;
        public double Now
            => WorldClock.Current != null
                ? WeatherForecast.AbsoluteHour(WorldClock.Current.Day, WorldClock.Current.Hour)
                : 0d;

        double _lastTime = double.NaN;
        int _lastRevision = -1;

        /// <summary>
        /// WorldClock adds this component in its own Awake. The seed made here is replaced by
        /// Restore when a save is loaded.
        /// </summary>
        void Awake()
        {
            // O primeiro vence: forçar o clima tem que mexer no mundo INTEIRO, nunca num dono único.
            if (Current != null && Current != this) { enabled = false; return; }
            Current = this;
            _seed = NewSeed();
            _saveSection = new WeatherSaveSection(this);
            SaveService.Register(_saveSection);
        }

        void OnDestroy()
        {
            if (_saveSection != null) { SaveService.Unregister(_saveSection); _saveSection = null; }
            if (Current == this) Current = null;
        }

        void Update() => Refresh(false);

        public void Refresh(bool resync)
        {
            var clock = WorldClock.Current;
            if (clock == null) return;

            double now = WeatherForecast.AbsoluteHour(clock.Day, clock.Hour);
            WeatherSample sample = WeatherForecast.Sample(_seed, now, _override);
            Rain = sample.Rain;
            Clouds = sample.Clouds;
            Storm = sample.Storm;
            Rainbow = sample.Rainbow;

            // Qualquer salto do relógio (descanso, pulo de cutscene, editor) refaz a poça pela
            // integral exata.
            bool jump = resync || double.IsNaN(_lastTime)
                          || clock.TimeRevision != _lastRevision
                          || now < _lastTime
                          || now - _lastTime > JumpHours;
            if (jump)
            {
                Wetness = WeatherForecast.Wetness(_seed, now, _override);
                HoursSinceRain = WeatherForecast.HoursSinceRain(_seed, now, _override);
            }
            else
            {
                float span = (float)(now - _lastTime);
                Wetness = WeatherForecast.StepWetness(Wetness, sample, clock.Hour, span);
                // Capped at 24 h, the same limit the full scan returns.
                HoursSinceRain = sample.Rain > WeatherForecast.RainThreshold
                    ? 0f
                    : Mathf.Min(DayCycle.HoursPerDay, HoursSinceRain + span);
            }
            // Stored in both paths, so the next frame measures its step from here.
            _lastTime = now;
            _lastRevision = clock.TimeRevision;

            // The previous Kind is passed in for hysteresis. The event's last argument is true
            // only when the change came with natural time passing.
            WeatherKind kind = WeatherForecast.Classify(sample, Kind);
            if (kind != Kind)
            {
                var previous = Kind;
                Kind = kind;
                EventBus.Publish(new WeatherChangedEvent(previous, kind, !jump));
            }
        }

        /// <summary>Clima na mão: céu limpo ou nublado enxuga; chuva cria um surto forçado que
        /// começa logo em seguida e dura `hours` horas.</summary>
        public void Force(WeatherKind kind, float hours = 2f)
        {
            double now = Now;
            if (kind <= WeatherKind.Cloudy)
            {
                // Cloudy calls Clear(0). ClearUntil then equals ClearFrom, so nothing is cleared;
                // only the forced spell is cut short.
                Clear(kind == WeatherKind.Cloudy ? 0f : 6f);
                return;
            }
            // Storm and every other kind fall through to 0.95.
            float peak = kind switch
            {
                WeatherKind.Rain => 0.7f,
                WeatherKind.Drizzle => 0.3f,
                _ => 0.95f,
            };
            _override.HasForced = true;
            _override.Forced = new RainSpell
            {
                Start = now + 0.15,
                Duration = Mathf.Max(0.5f, hours),
                Peak = peak,
                Storm = kind == WeatherKind.Storm,
                Rainbow = true,
                Seed = UnityEngine.Random.Range(1, int.MaxValue),
            };
            Refresh(resync: true);
        }

        /// <summary>Tempo firme de `hours` horas.</summary>
        public void Clear(float hours = 6f)
        {
            double now = Now;
            // A forced spell is only touched if its clouds begin before the clear period ends.
            if (_override.HasForced && _override.Forced.Start - WeatherForecast.CloudLead < now + hours)
            {
                // Só o pedaço que ainda NÃO aconteceu enxuga: o surto forçado termina logo,
                // com a parte passada preservada.
                RainSpell f = _override.Forced;
                // A spell still running or upcoming is cut to end 0.3 h after now. Example: a
                // spell begun 1 h ago becomes 1.3 h long. A start 0.3 h or more ahead gives zero
                // duration, and the spell is removed.
                if (f.End > now) f.Duration = Mathf.Max(0f, (float)(now - f.Start) + 0.3f);
                _override.Forced = f;
                if (f.Duration <= 0f) _override.HasForced = false;
            }
            // A new clear window replaces any earlier one.
            _override.ClearFrom = now;
            _override.ClearUntil = now + Mathf.Max(0f, hours);
            Refresh(resync: true);
        }

        /// <summary>Restaura o mundo do clima de um save: a semente e os sobrepostos voltam como
        /// foram gravados, e a poça é recomputada pela integral exata.</summary>
        internal void Restore(int seed, WeatherOverride change)
        {
            _seed = seed != 0 ? seed : NewSeed();
            _override = change;
            // Kind is reset to Clear so classification starts without hysteresis. A change event
            // then fires for any weather that is not clear, marked as not natural.
            Kind = WeatherKind.Clear;
            _lastTime = double.NaN;
            Refresh(resync: true);
        }

        internal void ResetToDefault() => Restore(NewSeed(), default);

        /// <summary>
        /// Never returns 0, which Restore and the save section read as "no seed".
        /// </summary>
        static int NewSeed() => new System.Random().Next(1, int.MaxValue);
    }
}
