/*
 * Tracks poison on the player with a PoisonMeter and turns its state into damage and feedback.
 * Buildup comes in through AddPoison or ReceivePoisonExposure. Update ticks the meter each frame,
 * applies its damage through Bite, and fires Recover once the meter is clean again. OnPoisoned and
 * Recover switch the status effect rig and raise the Poisoned and Recovered events, guarded by
 * _wasPoisoned. Coughs come from a PlayerPoisonReaction added on first use and are rate-limited by
 * _nextCough. While enabled, the component is the static Active instance, owns the cure item
 * effect and clears all poison when the player dies.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Core.Scripts.Haptics;
using Assets.Project.Enemies.Scripts;
using Assets.Project.Items.Scripts;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Stats
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerStats))]
    public class PlayerPoison : MonoBehaviour, IAilmentReceiver, IPoisonExposureReceiver
    {
        /// <summary>
        /// Item effect id; TryCure runs the cure and CanCure is its pre-check, registered in
        /// OnEnable and removed in OnDisable.
        /// </summary>
        public const string CureEffect = "core:cure_poison";

        /// <summary>
        /// Set on enable; cleared on disable only if it still points to this instance, so a
        /// different instance enabled later keeps its place.
        /// </summary>
        public static PlayerPoison Active { get; private set; }

        [SerializeField] private PoisonMeter meter = new PoisonMeter();
        [Tooltip("Segundos entre uma tosse e outra, envenenado (sorteio entre os dois).")]
        [SerializeField] private Vector2 coughInterval = new Vector2(3.5f, 6.5f);

        private PlayerStats _stats;
        private PlayerDeath _death;
        private StatusFxRig _fx;
        /// <summary>
        /// Latched by OnPoisoned so that Recover fires once per poisoning, not on every frame the
        /// meter is clean.
        /// </summary>
        private bool _wasPoisoned;
        /// <summary>
        /// Earliest Time.time for the next cough; exposure hits, bites and idle coughing all share
        /// this one timer.
        /// </summary>
        private float _nextCough;
        /// <summary>
        /// Exposure damage not yet shown. For example, 4 damage at t=0 shows -4 at once. Hits at
        /// 0.3 and 0.6 only accumulate to 8. A hit at 1.2 shows -12 and starts a new one-second
        /// window.
        /// </summary>
        private float _exposureText;
        private float _nextExposureText;
        private PlayerPoisonReaction _reaction;

        public PoisonMeter Meter => meter;
        public bool IsPoisoned => meter.IsPoisoned;

        public event System.Action Poisoned;
        public event System.Action Recovered;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration so the static does not carry an instance over from a
            // previous play session when the domain is not reloaded.
            Active = null;
        }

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

            ItemUse.UnregisterEffect(CureEffect, TryCure);
            if (_stats != null)
            {
                _stats.Died -= OnDied;
            }
        }

        /// <summary>
        /// PlayerDeath is fetched lazily. A missing PlayerStats counts as down, so the later _stats
        /// uses behind this check never see null.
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

        public void AddPoison(float buildup)
        {
            if (buildup <= 0f || Down)
            {
                return;
            }

            // OnPoisoned runs only when meter.Add returns true, not on every buildup.
            if (meter.Add(buildup, Time.time))
            {
                OnPoisoned();
            }
        }

        public void ReceivePoisonExposure(float buildup, float damage)
        {
            if (Down)
            {
                return;
            }

            AddPoison(buildup);
            if (damage <= 0f)
            {
                return;
            }

            // Unlike Bite, exposure damage is not capped and can kill.
            _stats.TakeDamage(damage);
            _exposureText += damage;
            if (Time.time >= _nextExposureText)
            {
                FloatingText.ShowText($"-{Mathf.RoundToInt(_exposureText)}",
                    transform.position + Vector3.up * 0.8f, FloatingTextStyle.Ailment);
                _exposureText = 0f;
                _nextExposureText = Time.time + 1f;
            }
            React();
        }

        private void React()
        {
            if (Down || Time.time < _nextCough)
            {
                return;
            }

            // The 2.2-second cooldown means bites and exposure hits that land closer together
            // share a single cough.
            _nextCough = Time.time + 2.2f;
            if (_reaction == null)
            {
                _reaction = gameObject.AddComponent<PlayerPoisonReaction>();
            }

            _reaction.Trigger();
            Sfx.Play("core:poison_cough", transform.position + Vector3.up * 0.65f, 1f, 1f);
        }

        private void OnPoisoned()
        {
            _wasPoisoned = true;
            Vector3 head = transform.position + Vector3.up * 1.4f;
            FloatingText.ShowText("Poisoned!", head, FloatingTextStyle.Ailment);
            Sfx.Play("core:poison_inflicted", head, 1f, 1f);
            Rumble.Play(Rumble.Hurt);
            // The first cough comes after half of a random interval; the default 3.5–6.5 range
            // gives 1.75–3.25 seconds.
            _nextCough = Time.time + Random.Range(coughInterval.x, coughInterval.y) * 0.5f;
            SetFx(true);
            Poisoned?.Invoke();
        }

        private void Update()
        {
            if (Down)
            {
                return;
            }

            // Max health is passed so the meter can size the tick's damage; zero means nothing to
            // apply this frame.
            float damage = meter.Tick(Time.deltaTime, Time.time, _stats.MaxHealth);
            if (damage > 0f)
            {
                Bite(damage);
            }

            if (meter.IsPoisoned)
            {
                if (Time.time >= _nextCough)
                {
                    React();
                }
            }
            else if (_wasPoisoned)
            {
                Recover();
            }
        }

        // Nunca tem força de matar pelo envenenamento: o teto deixa a vida em 1.
        private void Bite(float damage)
        {
            // With 10 health, 15 damage is cut to 9 and leaves 1 health. With 1.3 health, the
            // ceiling is 0.3, which falls under the 0.5 threshold, so nothing is applied.
            float ceiling = Mathf.Max(0f, _stats.CurrentHealth - 1f);
            damage = Mathf.Min(damage, ceiling);
            // Amounts below 0.5 would round to a shown "-0", so they are skipped entirely.
            if (damage < 0.5f)
            {
                return;
            }

            _stats.TakeDamage(damage);
            React();
            FloatingText.ShowText($"-{Mathf.RoundToInt(damage)}",
                transform.position + Vector3.up * 1.2f, FloatingTextStyle.Ailment);
        }

        private void Recover()
        {
            _wasPoisoned = false;
            SetFx(false);
            Recovered?.Invoke();
        }

        // Pré-checagem do Usar: nada de gastar o frasco à toa, nem de tocar som.
        public bool CanCure(ItemData item)
        {
            if (Down)
            {
                return false;
            }

            // Buildup alone counts, so the cure can be used before the meter tips into poisoned.
            if (meter.IsPoisoned || meter.Buildup > 0f)
            {
                return true;
            }

            FloatingText.ShowText("No poison",
                transform.position + Vector3.up * 1.6f, FloatingTextStyle.Info);
            return false;
        }

        // Retorna false (e avisa o motivo) quando não há o que curar: o item não é gasto.
        public bool TryCure(ItemData item)
        {
            Vector3 head = transform.position + Vector3.up * 1.6f;
            if (Down)
            {
                return false;
            }

            if (!meter.Cure())
            {
                FloatingText.ShowText("No poison", head, FloatingTextStyle.Info);
                return false;
            }

            FloatingText.ShowText("Poison cured", head, FloatingTextStyle.Heal);
            Sfx.Play("core:poison_cure", head, 1f, 1f);
            // A cure that only cleared buildup does not raise Recovered, because no poisoning had
            // started.
            if (_wasPoisoned)
            {
                Recover();
            }

            return true;
        }

        private void OnDied()
        {
            Clear();
        }

        /// <summary>
        /// Unlike the cure, this does not check Down, so it also works on death. It stops any
        /// running cough pose and drops the pending exposure number.
        /// </summary>
        public void Clear()
        {
            _reaction?.Clear();
            _exposureText = 0f;
            meter.Cure();
            if (_wasPoisoned)
            {
                Recover();
            }
        }

        private void SetFx(bool on)
        {
            // The rig is created lazily, only on the first turn-on; turning off before any rig
            // exists does nothing.
            if (_fx == null)
            {
                if (!on)
                {
                    return;
                }
                _fx = StatusFxRig.Create(transform, StatusFxKind.Poison);
            }

            if (on)
            {
                _fx.Play();
            }
            else
            {
                _fx.Stop(false);
            }
        }
    }
}
