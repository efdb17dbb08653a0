using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Core.Scripts.Weather;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.Project.Core.Scripts.WorldTime
{
    /// <summary>
    /// Relogio de mundo do RPG: um ciclo dia claro -> pôr do sol -> noite -> novo dia.
    ///
    /// Toda referencia a HORA no jogo (loja, NPCs, eventos, saves) deve consultar este singleton,
    /// e nao o horario do computador. DayCycle e a logica pura; tudo e funcao de _hour.
    /// Cenas SEM o relogio funcionam como se fossem verao seco e calmo.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-200)] // relogio antes de quem le na Awake/Start
    public class WorldClock : MonoBehaviour
    {
        [Tooltip("Minutos reais que dura um dia inteiro do jogo (dia + noite).")]
        [SerializeField, Min(0.5f)] private float dayLengthMinutes = 18f;
        [Tooltip("Hora em que um jogo novo começa (8 = 08:00).")]
        [SerializeField, Range(0f, 23.99f)] private float startHour = 8f;
        [Tooltip("Congela o relógio (útil para cenas de teste e cutscenes).")]
        [SerializeField] private bool paused;

        private float _hour;
        private int _day = 1;
        private DayPhase _lastPhase;
        private ClockSaveSection _saveSection;

        public static WorldClock Current { get; private set; }

        /// <summary>Hora de 0 a 24.</summary>
        public float Hour => _hour;
        /// <summary>Dia do ciclo (comeca em 1).</summary>
        public int Day => _day;
        /// <summary>Incrementa a cada pulo do relogio: o clima usa isso para nao confundir
        /// um salto com passagem natural do tempo.</summary>
        public int TimeRevision { get; private set; }
        public DayPhase Phase => DayCycle.PhaseAt(_hour);
        /// <summary>0 no dia pleno, 1 na noite pré-madrugada. Para escurecimento/ambientação.</summary>
        public float NightFactor => DayCycle.NightFactor(_hour);
        public bool IsNight => Phase == DayPhase.Night;
        public float StartHour => startHour;
        public float DayLengthMinutes { get => dayLengthMinutes; set => dayLengthMinutes = Mathf.Max(0.5f, value); }
        public bool Paused { get => paused; set => paused = value; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Current = null;

        void Awake()
        {
            if (Current != null && Current != this)
            {
                Debug.LogWarning($"[WorldClock] Já existe um relógio na cena ({Current.name}); '{name}' foi desligado.", this);
                enabled = false;
                return;
            }
            Current = this;
            _hour = DayCycle.Wrap(startHour);
            _day = 1;
            _lastPhase = Phase;

            // O relogio e um estado do mundo que o save precisa conhecer para o jogo voltar exatamente
            // para o horario e o dia em que o jogador estava.
            _saveSection = new ClockSaveSection(this);
            SaveService.Register(_saveSection);

            // O clima segue o relogio: se o objeto ainda nao tem WorldWeather, ele e criado aqui.
            if (GetComponent<WorldWeather>() == null)
                gameObject.AddComponent<WorldWeather>();
        }

        void OnDestroy()
        {
            if (_saveSection != null) { SaveService.Unregister(_saveSection); _saveSection = null; }
            if (Current == this) Current = null;
        }

        void Update()
        {
            if (paused) return;
            // dayLengthMinutes e o tempo real PARA UM DIA INTEIRO; 24 horas / (min*60) = horas/segundo
            AdvanceHours(Time.deltaTime * DayCycle.HoursPerDay / (dayLengthMinutes * 60f));
        }

        /// <summary>Avanca o relogio (descanso na cama, pulos de cutscene). Aceita mais de 24h.</summary>
        public void AdvanceHours(float hours)
        {
            if (hours <= 0f) return;
            _hour = DayCycle.Advance(_hour, hours, out var daysPassed);
            _day += daysPassed;
            CheckPhase();
        }

        /// <summary>Pula para a próxima ocorrência daquela hora (nunca anda para trás no dia).</summary>
        public void SkipTo(float hour)
        {
            TimeRevision++;
            var until = DayCycle.Wrap(hour - _hour);
            AdvanceHours(until > 0f ? until : DayCycle.HoursPerDay);
        }

        /// <summary>Define dia e hora direto.</summary>
        public void SetTime(float hour, int day)
        {
            TimeRevision++;
            _hour = DayCycle.Wrap(hour);
            _day = Mathf.Max(1, day);
            CheckPhase();
        }

        void CheckPhase()
        {
            var phase = Phase;
            if (phase == _lastPhase) return;
            var previous = _lastPhase;
            _lastPhase = phase;
            EventBus.Publish(new DayPhaseChangedEvent(previous, phase, _day, _hour));
        }

        public override string ToString()
            => $"Day {_day}, {DayCycle.Format(_hour)} ({DayCycle.DisplayName(Phase)})";

#if UNITY_EDITOR
        [ContextMenu("Pular para 06:00 (amanhecer)")] void SkipToDawn() => SkipTo(6f);
        [ContextMenu("Pular para 12:00")] void SkipToNoon() => SkipTo(12f);
        [ContextMenu("Pular para 18:30 (pôr do sol)")] void SkipToSunset() => SkipTo(18.5f);
        [ContextMenu("Pular para 00:00")] void SkipToMidnight() => SkipTo(0f);
#endif
    }
}
