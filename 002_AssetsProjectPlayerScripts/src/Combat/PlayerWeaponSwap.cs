using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Assets.Project.Player.Scripts.Combat
{
    // Troca de mãos pelo teclado, em tempo real.
    //
    // O botão é de entrada antecipada: apertar num instante em que a troca está
    // indisponível (rolando, bebendo, já trocando, fora do ataque) guarda o pedido na janela
    // de buffer e resolve assim que a troca virar possível. O Remap vem do InputSystem_Actions.
    //
    // Ataque acabando vira troca-ataque com acréscimo de vigor; estados que cancelam o golpe
    // ficam de fora e trocam na hora. A arbitragem fica no WeaponSwapRules, sem Unity.
    [DisallowMultipleComponent]
    public class PlayerWeaponSwap : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on a plain swap; TickSwap can end it sooner when the clip leaves layer 1.
        /// </summary>
        public const float Length = 0.5f;

        // Clipes de choque sobem no layer 1; uma troca em cima deles terminaria sem começar.
        private static readonly int HurtHash = Animator.StringToHash("Hurt");
        private static readonly int CriticalHurtHash = Animator.StringToHash("CriticalHurt");
        private static readonly int PostureBreakHash = Animator.StringToHash("PostureBreak");
        private static readonly int PostureStunnedHash = Animator.StringToHash("PostureStunned");
        private static readonly int SwapHash = Animator.StringToHash("WeaponSwap");

        #region Fields

        [Tooltip("Aperto feito rolando, bebendo ou antes do impacto do golpe fica guardado este tempo (s).")]
        [SerializeField, Min(0f)] private float bufferTime = 0.6f;

        [Tooltip("Vigor a mais que a troca ofensiva gasta além do custo do golpe de entrada da arma nova.")]
        [SerializeField, Min(0f)] private float transitionSurcharge = 4f;

        /// <summary>
        /// BeginPlainSwap receives this as an absolute end time: now + 0.28 s.
        /// </summary>
        public const float StrikeLockTime = 0.28f;

        private ThirdPersonController _movement;
        private CombatController _combat;
        private PlayerStats _stats;
        private Animator _animator;

        /// Tempo limite do buffer; negativo quando não há troca pendente.
        private float _pressedUntil = -1f;
        private bool _swapping;
        private float _swapTime;
        private bool _playSwapState;
        /// <summary>
        /// Frame the swap began; TickSwap waits two frames past it before trusting the animator.
        /// </summary>
        private int _swapFrame;

        #endregion

        #region Properties

        /// weaponSwaps em metrics e telemetria conta estas trocas, nunca o tempo parado no menu.
        public int SwapCount { get; private set; }

        /// O que a troca virou da última vez — o gameplay log registra sem arbitrar de novo.
        public bool LastWasTransition { get; private set; }

        /// Já pode trocar agora — o HUD cruza a luz do slot oposto com ela.
        public bool TransitionReady { get; private set; }

        public bool IsSwapping => _swapping;

        /// Vigor que a troca ofensiva gasta além do golpe de entrada — o HUD cruza com o atual.
        public float TransitionSurcharge => transitionSurcharge;

        /// O tamanho do buffer, para o HUD ligar o fogo preso só pelo tempo que a troca fica de pé.
        public float BufferTime => bufferTime;

        #endregion

        #region Unity

        private void Awake()
        {
            _movement = GetComponent<ThirdPersonController>();
            _combat = GetComponent<CombatController>();
            _stats = GetComponent<PlayerStats>();
            _animator = GetComponentInChildren<Animator>();
        }

        private void OnDisable()
        {
            // Disabling drops any buffered press and any swap in progress, so nothing resolves on
            // re-enable.
            _pressedUntil = -1f;
            _swapping = false;
            _playSwapState = false;
        }

        #endregion

        #region Input

        public void OnSwapWeapon(InputValue value)
        {
            // Only the press edge counts; the release is ignored.
            if (value.isPressed) Press();
        }

        /// Entrada antecipada: o aperto resolve já se a troca pode, ou guarda no buffer. Se nada
        /// segurou, a Update segue acompanhando até o reserva aparecer ou estourar o tempo.
        public void Press()
        {
            WeaponSwapState state = ReadState();
            // With no reserve, nothing is buffered. The refusal is only shown when the player
            // isn't staggered or blocked, so flinches and menus stay silent.
            if (!state.HasReserve)
            {
                if (!state.Staggered && !state.Unavailable) Refuse("Nothing in reserve");
                return;
            }
            // Every press restarts the window; a second press does not stack a second swap.
            _pressedUntil = Time.time + bufferTime;
            TryResolve(state);
        }

        #endregion

        #region Core

        private void Update()
        {
            // Troca-ataque: o HUD troca de mão cheio e o animador segue até o frame
            // em que os pesos reais viram.
            if (_playSwapState)
            {
                _playSwapState = false;
                CrossFade("WeaponSwap", 0.08f);
            }

            // Ticked before reading state, so a swap that finishes this frame no longer counts as
            // Busy below.
            if (_swapping) TickSwap(Time.deltaTime);

            WeaponSwapState state = ReadState();
            // A mesma conta da troca em si, prevista antes do aperto: a HUD mostra
            // a mão trocada antes da entrada, com a luz só do que dá para pagar.
            TransitionReady = state.HasReserve && WeaponSwapRules.TransitionReady(state);
            if (_pressedUntil < 0f) return;

            // Strictly after the deadline: a press still resolves on the frame that lands exactly
            // on it.
            if (Time.time > _pressedUntil)
            {
                _pressedUntil = -1f;
                return;
            }

            TryResolve(state);
        }

        private void TryResolve(in WeaponSwapState state)
        {
            // Every outcome except Wait consumes the buffered press.
            switch (WeaponSwapRules.Decide(state))
            {
                case WeaponSwapAction.Swap:
                    _pressedUntil = -1f;
                    PlainSwap();
                    break;
                case WeaponSwapAction.Transition:
                    _pressedUntil = -1f;
                    TransitionSwap();
                    break;
                // A refusal from the rules is silent; only Press shows the "Nothing in reserve"
                // message.
                case WeaponSwapAction.Refuse:
                    _pressedUntil = -1f;
                    break;
            }
            // Wait: o aperto espera o buffer expirar.
        }

        internal WeaponSwapState ReadState()
        {
            EquipmentContainer equipment = InventoryManager.Instance?.Equipment;
            bool dead = _stats != null && _stats.IsDead;
            // Death counts as staggered, so a dead player never swaps.
            bool staggered = dead
                             || (_movement != null && (_movement.Downed || _movement.IsStaggered
                                                       || _movement.IsDizzyDown || _movement.IsClimbing))
                             || Flinching();
            // Só pausado, cutscene e nado quebram o botão; o resto responde a entrada antecipada.
            bool unavailable = GameUi.IsWindowOpen || Cutscene.IsPlaying
                               || (_movement != null && _movement.IsSwimming);
            // Busy fecha as duas janelas de troca — rola, bebe, troca em curso e
            // ataque em prep — mas a pendente o botão aceita: o combo segura à
            // vista e só troca no impacto.
            bool busy = _swapping || _playSwapState || (_combat != null && _combat.HasPendingTransition)
                        || (_movement != null && (_movement.IsRolling || _movement.IsDrinking));
            // Without CombatController the window is Closed and stamina counts as affordable.
            return new WeaponSwapState
            {
                HasReserve = equipment != null && equipment.HasReserveWeapons,
                Staggered = staggered,
                Unavailable = unavailable,
                Busy = busy,
                Window = _combat != null ? _combat.SwapWindow : WeaponSwapWindow.Closed,
                HasStamina = _combat == null || _combat.CanAffordAttack,
                Airborne = _movement != null && _movement.IsAirborne
            };
        }

        private bool Flinching()
        {
            // Hit reactions are read on layer 1, so a single-layer animator never flinches here.
            if (_animator == null || !_animator.isActiveAndEnabled || _animator.layerCount <= 1) return false;
            int hash = _animator.GetCurrentAnimatorStateInfo(1).shortNameHash;
            return hash == HurtHash || hash == CriticalHurtHash
                   || hash == PostureBreakHash || hash == PostureStunnedHash;
        }

        private void PlainSwap()
        {
            // If the sets fail to swap, nothing else happens: no lock, no sound, no count.
            if (!SwapHands()) return;
            LastWasTransition = false;
            _combat?.BeginPlainSwap(Time.time + StrikeLockTime);
            _swapping = true;
            _swapTime = 0f;
            _swapFrame = Time.frameCount;
            _playSwapState = true;
            Sfx.Play("core:weapon_swap", transform.position + Vector3.up);
        }

        /// Ofensiva, com ataque saindo: a troca encadeia na janela do golpe. Recuada ou sem arma em
        /// uma das mãos cai pra troca comum, que faz a guarda e o prep da arma nova.
        private void TransitionSwap()
        {
            if (!SwapHands()) return;
            LastWasTransition = true;
            // A successful transition attack owns the animation. No plain-swap timer or swap sound
            // is started, and the hands are already swapped.
            if (_combat != null && _combat.BeginTransitionAttack(transitionSurcharge)) return;

            // Fallback to a plain swap. The hands were already swapped above, so SwapHands is not
            // called again.
            LastWasTransition = false;
            _combat?.BeginPlainSwap(Time.time + StrikeLockTime);
            _swapping = true;
            _swapTime = 0f;
            _swapFrame = Time.frameCount;
            _playSwapState = true;
            Sfx.Play("core:weapon_swap", transform.position + Vector3.up);
        }

        /// Troca de verdade: o equipamento vira os conjuntos de armas e a contagem sobe.
        private bool SwapHands()
        {
            EquipmentContainer equipment = InventoryManager.Instance?.Equipment;
            if (equipment == null) return false;
            // Idle is cancelled even when the sets then fail to swap.
            _movement?.CancelIdle();     // trocar afina a intenção — mão nova começa pela entrada
            if (!equipment.SwapWeaponSets()) return false;
            // Counted only when the sets actually swapped.
            SwapCount++;
            return true;
        }

        /// <summary>
        /// Quadro de simulação da troca. Sem o estado do clipe o timer de meio
        /// segundo vale sozinho; com ele, a troca acaba assim que o layer de ação
        /// sai do clipe.
        /// </summary>
        public void TickSwap(float deltaTime)
        {
            if (!_swapping) return;
            // The animator check waits until the crossfade has had a frame. Swapped on frame 100,
            // cross-faded in the Update of frame 101, checked from frame 102 on.
            if (!_playSwapState && Time.frameCount > _swapFrame + 1
                && HasSwapState && !ActionIsSwap())
            {
                _swapping = false;
                return;
            }
            _swapTime += deltaTime;
            // The 0.5 s timer always ends the swap, whether or not a clip exists.
            if (_swapTime >= Length) _swapping = false;
        }

        private bool HasSwapState => _animator != null && _animator.isActiveAndEnabled
               && _animator.runtimeAnimatorController != null
               && _animator.HasState(1, SwapHash);

        private bool ActionIsSwap()
        {
            // Only reached after HasSwapState, so _animator is non-null here.
            if (_animator.GetCurrentAnimatorStateInfo(1).shortNameHash == SwapHash)
                return true;
            // CrossFadeInFixedTime anunciado neste quadro só policia o quadro seguinte.
            return _animator.IsInTransition(1)
                   && _animator.GetNextAnimatorStateInfo(1).shortNameHash == SwapHash;
        }

        private void CrossFade(string state, float duration)
        {
            if (!HasSwapState) return;
            // No crossfade over a running attack, so the attack clip is not cut on layer 1.
            if (_combat != null && _combat.IsAttacking) return;
            _animator.CrossFadeInFixedTime(state, duration, 1, 0f);
        }

        private void Refuse(string message)
        {
            Sfx.Play("core:ui_error", transform.position + Vector3.up);
            FloatingText.ShowText(message, transform.position + Vector3.up * 2.1f, FloatingTextStyle.Notice);
        }
        #endregion
    }
}
