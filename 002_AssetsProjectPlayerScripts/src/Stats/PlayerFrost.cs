/*
 * Takes frost buildup through IFrostReceiver, keeps it in a FrostMeter and turns the meter's
 * results into player feedback. AddFrost and Warm feed the meter. When Add reports a freeze,
 * OnFrozen plays text, sound, rumble and camera shake, deals a burst of damage, schedules the
 * first shiver and starts the particles. Update ticks the meter and plays shivers while frozen.
 * Thaw runs when the meter clears, and _wasFrozen makes sure Thawed fires once per freeze. While
 * enabled, the component is the static Active instance, registers the frost-cure item effect and
 * clears itself when the player dies.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Core.Scripts.Haptics;
using Assets.Project.Items.Scripts;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Stats
{
    /// <summary>
    /// Congelamento: acumula sobre uma barra, e com o gelo cheio o jogador congela —
    /// vulnerável, mais lento e cansado — até o frio passar (ou um
    /// <see cref="ItemData"/> de cura, <see cref="CureEffect"/>).
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerStats))]
    public class PlayerFrost : MonoBehaviour, IFrostReceiver
    {
        /// <summary>
        /// TryCure and CanCure are registered with ItemUse under this key while the component is
        /// enabled.
        /// </summary>
        public const string CureEffect = "core:cure_frost";

        /// <summary>Prefab de partículas do congelamento.</summary>
        public const string FxResource = "Fx/FrostFx";

        /// <summary>
        /// IsWarm stays true this long after the last Warm call; for example, a Warm at t = 10
        /// keeps it true until t = 10.6.
        /// </summary>
        private const float WarmMemory = 0.6f;

        /// <summary>
        /// Holds the buildup and the frozen state; SpeedFactor, StaminaRegenFactor and
        /// DamageTakenFactor are read straight from it.
        /// </summary>
        [SerializeField] private FrostMeter meter = new FrostMeter();

        /// <summary>
        /// Minimum and maximum for the random draw; the first shiver after a freeze uses half of a
        /// drawn interval, 1.25–2.25 s with these defaults.
        /// </summary>
        [Tooltip("Segundos entre um tremor e outro, congelado (sorteio entre os dois).")]
        [SerializeField] private Vector2 shiverInterval = new Vector2(2.5f, 4.5f);

        private PlayerStats _stats;
        private PlayerDeath _death;
        private ParticleSystem _fx;
        private bool _fxLoaded;
        private bool _wasFrozen;
        private float _nextShiver;
        /// <summary>
        /// Negative infinity keeps IsWarm false until the first Warm call.
        /// </summary>
        private float _lastWarm = float.NegativeInfinity;

        /// <summary>O componente ativo na cena.</summary>
        public static PlayerFrost Active { get; private set; }

        public FrostMeter Meter => meter;
        public bool IsFrozen => meter.IsFrozen;
        public bool IsWarm => Time.time - _lastWarm <= WarmMemory;
        public float SpeedFactor => meter.Speed;
        public float StaminaRegenFactor => meter.StaminaRegen;
        public float DamageTakenFactor => meter.DamageTaken;

        public event System.Action Frozen;
        public event System.Action Thawed;

        /// <summary>
        /// Clears Active at subsystem registration, so an instance from an earlier play session is
        /// not kept when statics are not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Active = null;

        private void Awake()
        {
            _stats = GetComponent<PlayerStats>();
        }

        private void OnEnable()
        {
            Active = this;
            ItemUse.RegisterEffect(CureEffect, TryCure, CanCure);
            if (_stats != null)
            {
                _stats.Died += OnDied;
            }
        }

        private void OnDisable()
        {
            if (Active == this)
            {
                Active = null;
            }

            // Unregistering passes TryCure, the same handler that OnEnable registered.
            ItemUse.UnregisterEffect(CureEffect, TryCure);
            if (_stats != null)
            {
                _stats.Died -= OnDied;
            }

        }

        /// <summary>
        /// Dead, downed or missing stats all count as down. PlayerDeath is optional and is looked
        /// up lazily, so GetComponent runs again on each read while it is absent.
        /// </summary>
        private bool Down
        {
            get
            {
                if (_death == null)
                {
                    _death = GetComponent<PlayerDeath>();
                }

                return _stats == null || _stats.IsDead || (_death != null && _death.IsDowned);
            }
        }

        /// <summary>Acumula gelo (IFrostReceiver).</summary>
        public void AddFrost(float buildup)
        {
            // Zero or negative buildup is ignored.
            if (buildup <= 0f || Down)
            {
                return;
            }

            // OnFrozen runs whenever Add returns true.
            if (meter.Add(buildup, Time.time))
            {
                OnFrozen();
            }
        }

        /// <summary>Chamas por perto aquecem: reduz o gelo devagar.</summary>
        public void Warm(float perSecond, float dt)
        {
            if (Down)
            {
                return;
            }

            // The time is stamped before warming, so IsWarm reports nearby heat even when the
            // meter has nothing left to melt.
            _lastWarm = Time.time;
            if (meter.Warm(perSecond, dt))
            {
                Thaw();
            }
        }

        private void OnFrozen()
        {
            _wasFrozen = true;
            Vector3 at = transform.position + Vector3.up * 1.4f;
            FloatingText.ShowText("Frozen!", at, FloatingTextStyle.Frost);
            Sfx.Play("core:frost_inflicted", at, 1f, 1f);
            Rumble.Play(Rumble.Hurt);
            CameraShake.Add(0.18f);

            // Congelar também corta: o frio entra nos ossos.
            float burst = Mathf.Min(meter.BurstDamage(_stats.MaxHealth), Mathf.Max(0f, _stats.CurrentHealth - 1f));
            // The burst is capped at current health minus one, so it never kills. With 30 health
            // and a burst of 50, the player takes 29. With 1 health the cap is 0, which falls
            // under this 0.5 floor, so no damage and no number are shown.
            if (burst >= 0.5f)
            {
                _stats.TakeDamage(burst);
                FloatingText.ShowText("-" + Mathf.RoundToInt(burst), transform.position + Vector3.up * 1.2f,
                    FloatingTextStyle.Frost);
            }

            _nextShiver = Time.time + Random.Range(shiverInterval.x, shiverInterval.y) * 0.5f;
            SetFx(true);
            Frozen?.Invoke();
        }

        private void Update()
        {
            if (Down)
            {
                return;
            }

            if (meter.Tick(Time.deltaTime, Time.time))
            {
                Thaw();
            }

            // The else branch catches a meter that is no longer frozen while the frozen feedback
            // is still running.
            if (meter.IsFrozen && Time.time >= _nextShiver)
            {
                _nextShiver = Time.time + Random.Range(shiverInterval.x, shiverInterval.y);
                Sfx.Play("core:frost_shiver", transform.position + Vector3.up * 0.9f, 1f, 1f);
            }
            else if (!meter.IsFrozen && _wasFrozen)
            {
                // Gelo zerado por cura ou aquecimento, sem passar pelo Thaw acima.
                Thaw();
            }
        }

        private void Thaw()
        {
            // Keeps Thawed and the particle stop from firing more than once per freeze.
            if (!_wasFrozen)
            {
                return;
            }

            _wasFrozen = false;
            SetFx(false);
            Thawed?.Invoke();
        }

        /// <summary>Mesma condição de <see cref="TryCure"/>, sem consumir (<see cref="ItemUse"/>).</summary>
        public bool CanCure(ItemData item)
        {
            if (Down)
            {
                return false;
            }

            // Any buildup makes the item usable, even below a full freeze. A refusal also shows
            // "No frost" as a side effect.
            if (meter.IsFrozen || meter.Buildup > 0f)
            {
                return true;
            }

            FloatingText.ShowText("No frost", transform.position + Vector3.up * 1.6f, FloatingTextStyle.Passive);
            return false;
        }

        /// <summary>Efeito de item "core:cure_frost": zera o congelamento.</summary>
        public bool TryCure(ItemData item)
        {
            Vector3 at = transform.position + Vector3.up * 1.6f;
            if (Down)
            {
                return false;
            }

            // Cure returning false means there was nothing to clear.
            if (!meter.Cure())
            {
                FloatingText.ShowText("No frost", at, FloatingTextStyle.Passive);
                return false;
            }

            FloatingText.ShowText("Warmed up", at, FloatingTextStyle.Grant);
            Sfx.Play("core:frost_cure", at, 1f, 1f);
            Thaw();
            return true;
        }

        private void OnDied()
        {
            Clear();
        }

        /// <summary>Zera tudo (teleporte, desmonte de cena) sem o som de degelo.</summary>
        public void Clear()
        {
            // Unlike TryCure, plays no cure sound or text; OnDied routes here.
            meter.Cure();
            Thaw();
        }

        private void SetFx(bool on)
        {
            if (!_fxLoaded)
            {
                // The flag is set before the load, so a missing prefab is tried only once and the
                // particles are then skipped.
                _fxLoaded = true;
                GameObject prefab = Resources.Load<GameObject>(FxResource);
                if (prefab != null)
                {
                    GameObject instance = Instantiate(prefab, transform);
                    instance.transform.localPosition = Vector3.zero;
                    _fx = instance.GetComponentInChildren<ParticleSystem>();
                }
            }

            if (_fx == null)
            {
                return;
            }

            if (on)
            {
                _fx.Play(true);
            }
            else
            {
                // StopEmitting lets the particles already spawned finish instead of vanishing.
                _fx.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }
    }
}
