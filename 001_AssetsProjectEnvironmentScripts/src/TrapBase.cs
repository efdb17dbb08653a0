/*
 * Runs the shared per-frame loop for traps and ties each trap's on/off state to a world storage
 * key. Update either calls TickDisabled, or asks NextPhase for the phase, switches through
 * ChangePhase when the phase differs, and then calls Tick; subclasses supply these hooks. OnEnable
 * subscribes to storage changes and game loads, and those events plus Start call Refresh, which
 * flips Disabled, forces Idle, stops the loop sound and notifies the subclass. The hero transform
 * is cached statically for all traps, and looped sound plays on one child AudioSource created on
 * demand.
 */
using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Base comum das armadilhas: ritmo, aviso, dano, e desligamento por chave
    /// da storage do mundo.
    /// </summary>
    public abstract class TrapBase : MonoBehaviour
    {
        [Header("Ritmo")]
        [SerializeField]
        protected TrapCycle cycle = new TrapCycle(3f, 0.5f, 1f);

        [Header("Damage")]
        [SerializeField, Min(0f)]
        protected float damage = 15f;

        [SerializeField, Min(0f)]
        protected float knockback = 4f;

        [Tooltip("Fração do dano que os inimigos levam (atrair um inimigo para a armadilha vale).")]
        [SerializeField, Range(0f, 2f)]
        protected float enemyDamageScale = 1f;

        [SerializeField, Min(0f)]
        protected float burnSeconds;

        [SerializeField, Min(0f)]
        protected float bleedSeconds;

        [Header("Liga/desliga")]
        [Tooltip("Chave da storage do mundo que desliga a armadilha para sempre (ex. a prova cumprida). Vazio = nunca desliga.")]
        [SerializeField]
        protected string disabledKey = "";

        [Tooltip("Mais longe que isto do herói (m), sem som e sem procurar alvos.")]
        [SerializeField, Min(1f)]
        protected float activeRadius = 28f;

        [Tooltip("Inverte a chave: a armadilha só funciona enquanto ela vale 1 (as lâminas da corrida da Presa, soltas pela mesma corrente).")]
        [SerializeField]
        protected bool onlyWhileKey;

        /// <summary>
        /// Every trap shares this reference. It is looked up again by tag whenever the cached
        /// reference is null or destroyed.
        /// </summary>
        private static Transform _hero;

        private IDisposable _changed;
        private IDisposable _loaded;
        private AudioSource _loop;
        private string _loopId;

        /// <summary>Segundos de queimadura e sangramento aplicados junto com o dano.</summary>
        public void ConfigureEffects(float burn, float bleed)
        {
            burnSeconds = burn;
            bleedSeconds = bleed;
        }

        protected TrapPhase Phase { get; private set; }

        public bool Disabled { get; private set; }

        public TrapCycle Cycle => cycle;

        public float Damage => damage;

        public string DisabledKey => disabledKey;

        /// <summary>
        /// Cena monta armadilha sob medida em runtime: ritmo, dano, empurrão e chave.
        /// </summary>
        public void ConfigureTrap(TrapCycle trapCycle, float hurt, float push, string offKey,
                                  float enemyScale = -1f)
        {
            cycle = trapCycle;
            damage = hurt;
            knockback = push;
            disabledKey = offKey ?? "";

            // A negative enemy scale leaves the current value unchanged, so callers can omit it; a
            // null key becomes empty.
            if (enemyScale >= 0f)
                enemyDamageScale = enemyScale;
        }

        public float EnemyDamageScale => enemyDamageScale;

        /// <summary>Scene sets a freshly spawned trap to only fire while <paramref name="key"/> reads 1.</summary>
        public void OnlyWhile(string key)
        {
            disabledKey = key ?? "";
            // An empty key also turns off the inverted mode.
            onlyWhileKey = !string.IsNullOrEmpty(disabledKey);
        }

        public bool OnlyWhileKey => onlyWhileKey;

        /// <summary>Herói (tag Player), buscado uma vez e guardado.</summary>
        protected static Transform Hero
        {
            get
            {
                if (_hero == null)
                {
                    GameObject go = GameObject.FindGameObjectWithTag("Player");
                    _hero = go != null ? go.transform : null;
                }

                return _hero;
            }
        }

        protected bool HeroNear
        {
            get
            {
                Transform hero = Hero;
                // The check compares squared distances; with radius 28, the hero counts as near up
                // to a squared distance of 784.
                return hero != null
                       && (hero.position - transform.position).sqrMagnitude <= activeRadius * activeRadius;
            }
        }

        protected virtual void OnEnable()
        {
            // Subscribed even with no key yet: ConfigureTrap/OnlyWhile may set one after enable.
            _changed = EventBus.Subscribe<StorageChangedEvent>(e =>
            {
                // The null check covers events that arrive after the trap object has been
                // destroyed. The key is compared in its normalized form, and such a change counts
                // as live.
                if (this != null && e.Scope == StorageScope.World && e.Key == NormalizedKey)
                    Refresh(true);
            });

            // Depois de carregar um jogo a storage muda: confere de novo.
            _loaded = EventBus.Subscribe<GameLoadedEvent>(_ =>
            {
                // A load is not live, so any resulting disable snaps to rest and plays no phase
                // sound.
                if (this != null)
                    Refresh(false);
            });
        }

        private string NormalizedKey =>
            StorageKeys.Normalize(new[] { disabledKey }) is string[] keys && keys.Length > 0 ? keys[0] : "";

        private void Refresh(bool live)
        {
            // With a normal key, the trap is disabled while the key reads 1; with onlyWhileKey, it
            // is disabled unless the key reads 1. An empty key never reads as 1, so it never
            // disables a normal trap and always disables an inverted one.
            bool saysOn = !string.IsNullOrEmpty(disabledKey) && Storage.World.Get(disabledKey, 0) == 1;
            bool disabledNow = onlyWhileKey ? !saysOn : saysOn; // onlyWhile inverte a chave

            // Returning early when nothing changed means OnDisabledChanged only fires on real
            // transitions. Since Disabled starts false, a normal trap whose key is unset gets no
            // call at Start.
            if (disabledNow == Disabled)
                return;

            Disabled = disabledNow;

            if (disabledNow)
            {
                // Moving the phase to Idle means the next enable enters its phase again through
                // ChangePhase. near is passed as true only for live changes.
                if (Phase != TrapPhase.Idle)
                    ChangePhase(TrapPhase.Idle, HeroNear && live);

                SetLoop(null, false);
            }

            OnDisabledChanged(disabledNow, live);
        }

        protected virtual void OnDisable()
        {
            // Subscriptions are made on each enable, so they are released here and created again
            // in OnEnable.
            _changed?.Dispose();
            _loaded?.Dispose();
            _changed = _loaded = null;
            SetLoop(null, false);
        }

        protected virtual void Start()
        {
            Refresh(false);
        }

        protected virtual void Update()
        {
            if (Disabled)
            {
                TickDisabled();
                return;
            }

            bool near = HeroNear;
            TrapPhase phase = NextPhase(near);

            if (phase != Phase)
                ChangePhase(phase, near);

            // Tick receives the phase after any change made in this frame.
            Tick(Phase, near);
        }

        private void ChangePhase(TrapPhase to, bool near)
        {
            TrapPhase from = Phase;
            // Phase is set before the hook so that overrides already read the new value.
            Phase = to;
            OnPhaseChanged(from, to, near);
        }

        /// <summary>Próxima fase — por padrão a do ciclo; o pêndulo força Active.</summary>
        protected virtual TrapPhase NextPhase(bool near) => cycle.PhaseAt(Time.timeAsDouble);

        /// <summary>
        /// Chamado quando a fase muda.
        /// </summary>
        protected abstract void OnPhaseChanged(TrapPhase from, TrapPhase to, bool near);

        protected abstract void Tick(TrapPhase phase, bool near);

        protected virtual void TickDisabled()
        {
        }

        protected virtual void OnDisabledChanged(bool disabled, bool live)
        {
        }

        /// <summary>Som de armadilha (<c>id</c> na SoundBank), só com o herói perto.</summary>
        protected void Play(string soundId, Vector3 position, bool near)
        {
            if (!near)
                return;

            Sfx.Play(soundId, position);
        }

        /// <summary>Som contínuo em loop; sem id ou desligado, para.</summary>
        protected void SetLoop(string soundId, bool on)
        {
            // This stops the sound but keeps the source and its id, so a later call with the same
            // id only resumes it.
            if (!on || string.IsNullOrEmpty(soundId))
            {
                if (_loop != null && _loop.isPlaying)
                    _loop.Stop();

                return;
            }

            if (_loop != null && _loopId == soundId)
            {
                if (!_loop.isPlaying)
                    _loop.Play();

                return;
            }

            // An unknown id, or a definition with no clips, returns without touching the current
            // source.
            if (!SoundBank.TryGet(soundId, out SoundDefinition definition))
                return;

            AudioClip[] clips = SoundClips.Of(definition);
            if (clips.Length == 0)
                return;

            if (_loop == null)
            {
                GameObject holder = new GameObject("TrapLoop");
                holder.transform.SetParent(transform, false);
                _loop = holder.AddComponent<AudioSource>();
            }

            _loopId = soundId;
            Sfx.Configure(_loop, definition, false);
            _loop.loop = true;
            _loop.clip = clips[0];
            _loop.volume = definition.Volume * AudioChannels.Of(definition);
            // A random start offset keeps several traps with the same loop from playing in step.
            // The Max keeps the range non-empty, so a one-sample clip starts at 0.
            _loop.timeSamples = UnityEngine.Random.Range(0, Mathf.Max(1, clips[0].samples - 1));
            _loop.Play();
        }
    }
}
