using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Stats;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// A lever you must race: pull it and it stays down for `seconds`, then goes back up
    /// on its own. State and crank are `WorldLever`'s: this only decides when the lever
    /// comes back up. Once the hold key reads 1 in the world store, the lever locks down
    /// for good.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(WorldLever))]
    public class TimedLever : MonoBehaviour
    {
        [SerializeField, Min(1f)] float seconds = 12f;
        [Tooltip("Chave que segura a grade aberta para sempre (vazio = nunca).")]
        [SerializeField] string holdKey = "";
        [Tooltip("Aviso ao puxar ({0} = segundos). Vazio = sem aviso.")]
        [SerializeField] string message = "";
        [Tooltip("Aviso ao puxar com o herói sobrecarregado (sem correr nem rolar, a corrida não dá). Vazio = nenhum.")]
        [SerializeField] string overloadedWarning = "";
        [Tooltip("Mostra os segundos que faltam acima do herói enquanto corre (a corrida da Presa).")]
        [SerializeField] bool countdown;

        WorldLever _lever;
        /// <summary>
        /// Negative infinity means the clock is stopped; Running tests for it.
        /// </summary>
        float _until = float.NegativeInfinity;
        float _nextTick;
        int _shown = -1;
        System.IDisposable _loaded;
        System.IDisposable _changed;

        /// Seconds left on the clock; 0 while it is not running.
        public float Remaining =>
            Running ? Mathf.Max(0f, _until - Time.time) : 0f;

        public float Seconds => seconds;
        public bool Running => !float.IsNegativeInfinity(_until);

        /// <summary>
        /// Held needs a non-empty key whose world value is exactly 1. Any other value leaves the
        /// lever free.
        /// </summary>
        bool Held => !string.IsNullOrEmpty(holdKey)
                     && Storage.World.Get(holdKey, 0) == 1;

        /// Per-instance duration, hold key and pull notice.
        public void Configure(float duration, string heldBy, string notice)
        {
            seconds = Mathf.Max(1f, duration);
            holdKey = heldBy ?? "";
            message = notice ?? "";
        }

        /// How a race lever is read when the corridor builds it: a countdown the late
        /// player can read, and, where the load can kill the run, a warning to carry an
        /// empty key instead.
        public void ConfigureRace(bool showCountdown, string overloaded)
        {
            countdown = showCountdown;
            overloadedWarning = overloaded ?? "";
        }

        /// Whether the seconds left are shown over the hero while the clock runs.
        public bool Countdown => countdown;

        void Awake()
        {
            _lever = GetComponent<WorldLever>();
        }

        void OnEnable()
        {
            if (_lever != null)
                _lever.Pulled += OnPulled;
            // Both subscriptions are disposed in OnDisable.
            _loaded = EventBus.Subscribe<GameLoadedEvent>(_ =>
            {
                // The handler may outlive a destroyed lever.
                if (this != null)
                    Restore();
            });
            _changed = EventBus.Subscribe<StorageChangedEvent>(OnStorageChanged);
        }

        void OnDisable()
        {
            if (_lever != null)
                _lever.Pulled -= OnPulled;
            _loaded?.Dispose();
            _changed?.Dispose();
            _loaded = _changed = null;
        }

        /// <summary>
        /// Start restores once; the GameLoadedEvent handler restores again after every load.
        /// </summary>
        void Start() => Restore();

        /// Resume from the save. The clock never runs on load. Held means the lever is
        /// down and locked, set instantly; otherwise it is unlocked and up.
        void Restore()
        {
            // A lever with no storage key is left as it is.
            if (_lever == null || string.IsNullOrEmpty(_lever.StorageKey))
                return;
            // A race saved mid-run is not resumed; the lever comes back up.
            _until = float.NegativeInfinity;
            if (Held)
            {
                Hold(instant: true);
                return;
            }
            _lever.SetLocked(false);
            // Unheld, the store says up.
            if (Storage.World.Get(_lever.StorageKey, 0) != 0)
                Storage.World.Set(_lever.StorageKey, 0);
            // Set instantly, so a load shows no crank motion.
            _lever.SetDown(down: false, instant: true);
        }

        /// The hold key was set in the world store: the lever locks down.
        void OnStorageChanged(StorageChangedEvent e)
        {
            if (this == null || e.Scope != StorageScope.World || string.IsNullOrEmpty(holdKey) || !StorageKeys.Contains(StorageKeys.Normalize(new[] { holdKey }), e.Key))
                return;
            if (Held)
                Hold(instant: false);
        }

        /// Down and locked for good, crank and clock both.
        void Hold(bool instant)
        {
            _until = float.NegativeInfinity;
            // The store is written only when it differs.
            if (!string.IsNullOrEmpty(_lever.StorageKey) && Storage.World.Get(_lever.StorageKey, 0) != 1)
                Storage.World.Set(_lever.StorageKey, 1);
            // A lever already down is not cranked a second time.
            _lever.SetDown(down: true, instant: instant || _lever.IsDown);
            _lever.SetLocked(true);
        }

        void OnPulled(WorldLever lever)
        {
            if (Held)
                return;
            // A pull while the clock runs restarts it at the full time.
            _until = Time.time + seconds;
            _nextTick = Time.time + 1f;
            // Cleared so the first count of a new run is shown.
            _shown = -1;
            // The message is a format string with {0} as the rounded seconds. Other braces must be
            // escaped, or string.Format throws.
            if (!string.IsNullOrEmpty(message))
                EventBus.Publish(new NoticeEvent(string.Format(message, Mathf.RoundToInt(seconds)),
                    transform.position + Vector3.up * 1.6f, false));
            // A hero over the cap can neither run nor roll, and the gate will not wait: the
            // player should know the run is off before they have watched it fall.
            if (!string.IsNullOrEmpty(overloadedWarning) && EquipLoad.Hero() == LoadTier.Overloaded)
                EventBus.Publish(new NoticeEvent(overloadedWarning,
                    transform.position + Vector3.up * 2.1f, false));
        }

        void Update()
        {
            if (!Running)
                return;
            // The hold key was set while the clock ran: lock rather than go back up.
            if (Held)
            {
                Hold(instant: false);
                return;
            }
            float left = _until - Time.time;
            if (left <= 0f)
            {
                _until = float.NegativeInfinity;
                // The store is set to up before the lever rises, so a save taken at this moment
                // sees it up.
                if (!string.IsNullOrEmpty(_lever.StorageKey)) Storage.World.Set(_lever.StorageKey, 0);
                _lever.SetDown(down: false, instant: false);
                return;
            }
            if (Time.time >= _nextTick)
            {
                // Ticks every second, then every half second in the last 3 s. With 12 s, ticks
                // fall at roughly 11, 10 … 3, 2.5, 2 … 0.5. The whole-second count only changes
                // every other half-second tick, so each number shows once.
                _nextTick = Time.time + (left <= 3f ? 0.5f : 1f);
                Sfx.Play("core:timed_lever_tick", transform.position + Vector3.up * 1.2f, 1f, 1f);
                if (countdown && Mathf.CeilToInt(left) != _shown)
                {
                    // The count, over the hero, a second at a time.
                    var hero = GameObject.FindGameObjectWithTag("Player");
                    _shown = Mathf.CeilToInt(left);
                    if (hero != null)
                        EventBus.Publish(new NoticeEvent(_shown.ToString(),
                            hero.transform.position + Vector3.up * 2.2f, false));
                }
            }
        }
    }
}
