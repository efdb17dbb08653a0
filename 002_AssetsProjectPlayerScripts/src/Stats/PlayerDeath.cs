/*
 * Runs the player's death sequence and the respawn that follows it. While enabled, it listens to
 * PlayerStats.Died and GameLoadedEvent. A death downs the player by switching off combat, lock-on,
 * interaction, movement and the current input actions. A coroutine then briefly slows time, times
 * rumbles and shakes to the fall, and shows the death screen. Choosing to respawn raises a static
 * pending flag and travels to the respawn scene. The next GameLoadedEvent finds the hero still
 * dead with the flag set, revives him and plays the get-up before control returns. One coroutine
 * slot is shared, so each new phase replaces the previous one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Animation;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Haptics;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Scenes;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Interaction;
using Assets.Project.Player.Scripts.Movement;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Assets.Project.Player.Scripts.Stats
{
    /// <summary>
    /// The player falls: impact, body, then the screen. Continue travels home (or to the respawn
    /// point when no home is owned) and the hero gets up there; the other choice returns to the menu.
    /// The body stands up again only when the respawn was asked for — a load without one shows
    /// the screen again.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(PlayerStats))]
    public class PlayerDeath : MonoBehaviour, ITargetable
    {
        /// <summary>
        /// These are seconds of scaled time after the impact ends, at which the sit and body-hit
        /// rumbles fire. With the default screenDelay of 1.9, the waits are 0.5, 0.42 and 0.98, so
        /// the screen appears 1.9 s after the impact.
        /// </summary>
        const float SitAt = 0.5f;
        const float BodyAt = 0.92f;

        /// <summary>
        /// Static, so every instance shares it, including the one that handles GameLoadedEvent
        /// after the travel.
        /// </summary>
        static bool _respawnPending;

        static readonly int RangedAim = Animator.StringToHash("RangedAim");

        /// <summary>
        /// Clears the flag at subsystem registration, so a value left from an earlier editor play
        /// session without a domain reload is not carried into the next one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _respawnPending = false;

        /// <summary>
        /// An interface reference to a destroyed Unity object does not compare equal to null
        /// directly. The cast lets Unity's overloaded equality report it as missing.
        /// </summary>
        static bool IsMissing(IDeathScreen screen) => screen == null
            || (screen is UnityEngine.Object unityObject && unityObject == null);

        [Header("Renascer")]
        [Tooltip("Cena onde o herói renasce (a do jogo novo).")]
        [SerializeField] string respawnScene = "World";
        [Tooltip("Ponto da cena onde ele renasce (o do jogo novo: a casa).")]
        [SerializeField] string respawnSpawnId = "start";
        [SerializeField] string respawnCaption = "Heading home";

        [Header("Queda (s)")]
        [Tooltip("O golpe fatal quase para o mundo: escala do tempo e quanto dura (tempo real).")]
        [SerializeField, Range(0.02f, 1f)] float impactTimeScale = 0.12f;
        [SerializeField, Min(0f)] float impactHold = 0.22f;
        [Tooltip("Do fim do impacto até a tela de morte aparecer (a queda leva 1,6 s).")]
        [SerializeField, Min(0f)] float screenDelay = 1.9f;
        [Tooltip("Duração do levantar ao renascer (clipe get_up).")]
        [SerializeField, Min(0f)] float getUpSeconds = 1.7f;

        PlayerStats _stats;
        ThirdPersonController _movement;
        CombatController _combat;
        LockOnSystem _lockOn;
        PlayerInteractionManager _interaction;
        Animator _animator;
        PlayerInput _playerInput;
        readonly List<InputAction> _disabledActions = new List<InputAction>();
        IDeathScreen _screen;
        System.IDisposable _loadedSubscription;
        Coroutine _routine;
        bool _impactSlowdown;
        bool _downed;

        /// <summary>Creates the death screen when none is set.</summary>
        public static Func<IDeathScreen> ScreenFactory;

        /// <summary>He is down (fall / body / screen): he cannot be targeted.</summary>
        public bool IsDowned => _downed;

        /// <summary>
        /// With no PlayerStats the player counts as alive, so only the downed flag decides.
        /// </summary>
        public bool IsTargetable => !_downed && (_stats == null || !_stats.IsDead);

        void Awake()
        {
            _stats = GetComponent<PlayerStats>();
            _movement = GetComponent<ThirdPersonController>();
            _combat = GetComponent<CombatController>();
            _lockOn = GetComponent<LockOnSystem>();
            _interaction = GetComponent<PlayerInteractionManager>();
            _animator = GetComponent<Animator>();
            _playerInput = GetComponent<PlayerInput>();
        }

        void OnEnable()
        {
            _stats.Died += OnDied;
            _loadedSubscription = EventBus.Subscribe<GameLoadedEvent>(OnGameLoaded);
        }

        void OnDisable()
        {
            _stats.Died -= OnDied;
            _loadedSubscription?.Dispose();
            _loadedSubscription = null;
        }

        /// <summary>
        /// The death coroutine stops with the object. A destroy during the impact hold would
        /// otherwise leave the time scale at impactTimeScale and the recorded actions disabled.
        /// </summary>
        void OnDestroy()
        {
            RestoreInput();
            if (_impactSlowdown)
            {
                Time.timeScale = 1f;
            }
        }

        /// <summary>
        /// Repeated Died events are ignored while the player is down. Downing comes before the fall
        /// animation, so combat and input are cut in the same frame the death starts.
        /// </summary>
        void OnDied()
        {
            if (_downed)
            {
                return;
            }
            EventBus.Publish(new PlayerDiedEvent(transform.position, LocationName()));
            BeginDowned();
            Rumble.Play(Rumble.Death);
            CameraShake.Add(0.7f);
            PlayAction("Death", 0.08f, 0f);
            Restart(DeathRoutine());
        }

        IEnumerator DeathRoutine()
        {
            _impactSlowdown = true;
            // The hold uses real time because the scale is lowered. At 0.12, a scaled 0.22 s wait
            // would last about 1.83 s of real time.
            Time.timeScale = impactTimeScale;
            yield return new WaitForSecondsRealtime(impactHold);
            Time.timeScale = 1f;
            _impactSlowdown = false;

            Sfx.Play2D("core:player_death", 1f);
            yield return new WaitForSeconds(SitAt);
            Rumble.Play(Rumble.BodyFall.Scaled(0.6f));
            yield return new WaitForSeconds(BodyAt - SitAt);
            Rumble.Play(Rumble.BodyFall);
            CameraShake.Add(0.18f);
            // Max keeps the wait non-negative when screenDelay is below BodyAt, so the screen then
            // follows the body hit at once.
            yield return new WaitForSeconds(Mathf.Max(0f, screenDelay - BodyAt));
            ShowScreen();
        }

        void ShowScreen()
        {
            // The screen is created lazily through ScreenFactory. If none can be made, the hero
            // respawns directly instead of staying down with no way out.
            if (IsMissing(_screen))
            {
                _screen = ScreenFactory?.Invoke();
            }
            if (IsMissing(_screen))
            {
                Debug.LogWarning("[PlayerDeath] Tela de morte não encontrada (rode 'Bread And Blades > Interface > Gerar tela de morte'). Renascendo direto.");
                RespawnAtHome();
                return;
            }
            _screen.Show(LocationName(), RespawnAtHome, ReturnToMainMenu);
        }

        /// <summary>Travels home when one is owned, otherwise to the respawn point.</summary>
        bool RespawnAtHome()
        {
            // Refuses a second request while one is pending or any load is running. The flag is
            // raised before travelling and dropped again if SceneTravel.Go reports failure, so the
            // choice can be tried again.
            if (_respawnPending || SceneLoader.IsLoading)
            {
                return false;
            }

            _respawnPending = true;
            if (SceneTravel.Go(respawnScene, PlayerHome.Owned ? "player_home" : respawnSpawnId,
                    respawnCaption))
            {
                return true;
            }

            _respawnPending = false;
            return false;
        }

        /// <summary>
        /// Saves and returns to the menu; without a save system it just loads the menu.
        /// </summary>
        bool ReturnToMainMenu()
        {
            // Returns false while a load is already underway. With a save system present, it
            // reports true once that system's call is made.
            if (SceneLoader.IsLoading)
            {
                return false;
            }

            if (SaveLoadSystem.Instance != null)
            {
                SaveLoadSystem.Instance.SaveAndReturnToMainMenu();
                return true;
            }

            return SceneLoader.Load("MainMenu", "Returning to menu");
        }

        void OnGameLoaded(GameLoadedEvent loaded)
        {
            // A living hero after a load means any pending respawn is stale, so the flag is
            // cleared.
            if (!_stats.IsDead)
            {
                _respawnPending = false;
                return;
            }

            BeginDowned();                  // the body lies on the floor until he gets up
            // Normalized time 1 jumps to the last frame of Death, so the body is already lying
            // down instead of replaying the fall.
            PlayAction("Death", 0f, 1f);
            // Revives before publishing the respawn event, and the get-up routine replaces
            // whatever routine was running. Without a pending request, the death screen is shown
            // again once loading ends.
            if (_respawnPending)
            {
                _respawnPending = false;
                _stats.Revive();
                EventBus.Publish(new PlayerRespawnedEvent(transform.position));
                Restart(GetUpRoutine());
                return;
            }
            Restart(ShowScreenWhenReady());
        }

        IEnumerator GetUpRoutine()
        {
            // Waits until loading finishes before starting the 0.35 s scaled delay, so the get-up
            // does not play during the load.
            while (SceneLoader.IsLoading)
            {
                yield return null;
            }

            yield return new WaitForSeconds(0.35f);
            Sfx.Play2D("core:player_revive", 1f);
            Rumble.Play(Rumble.Revive);
            PlayAction("GetUp", 0.1f, 0f);
            yield return new WaitForSeconds(getUpSeconds);
            EndDowned();
        }

        IEnumerator ShowScreenWhenReady()
        {
            while (SceneLoader.IsLoading)
            {
                yield return null;
            }

            // Real-time wait, unaffected by the time scale.
            yield return new WaitForSecondsRealtime(0.4f);
            ShowScreen();
        }

        /// <summary>Puts him on the floor: no targeting, movement, interaction or input of any kind.</summary>
        void BeginDowned()
        {
            // A second call, such as OnGameLoaded after OnDied on the same instance, changes
            // nothing.
            if (_downed)
            {
                return;
            }
            _downed = true;
            if (GameUi.IsWindowOpen)
            {
                GameUi.CloseAll();
            }
            if (_combat != null)
            {
                _combat.BreakGuard();
                _combat.CancelAttack(false);
                _combat.enabled = false;
            }
            if (_lockOn != null)
            {
                _lockOn.enabled = false;
            }
            if (_interaction != null)
            {
                _interaction.enabled = false;
            }
            if (_movement != null)
            {
                _movement.Downed = true;
            }
            if (_animator != null)
            {
                _animator.SetBool(CharacterAnimator.IsBlocking, false);
                // RangedAim is only set when the controller declares it as a bool, so controllers
                // without that parameter are left untouched.
                foreach (AnimatorControllerParameter parameter in _animator.parameters)
                {
                    if (parameter.nameHash == RangedAim
                        && parameter.type == AnimatorControllerParameterType.Bool)
                    {
                        _animator.SetBool(RangedAim, false);
                    }
                }
                // Layer index 2 exists only when the animator has three or more layers.
                if (_animator.layerCount > 2)
                {
                    // Clear whatever the third layer is playing.
                    _animator.CrossFadeInFixedTime("Empty", 0.1f, 2, 0f);
                }
            }
            DisableInput();
        }

        /// <summary>The body gets up and control comes back.</summary>
        void EndDowned()
        {
            // Re-enables the same components BeginDowned switched off, then returns the recorded
            // input actions. The animator parameters it cleared are not set back.
            if (!_downed)
            {
                return;
            }
            _downed = false;
            if (_movement != null)
            {
                _movement.Downed = false;
            }
            if (_combat != null)
            {
                _combat.enabled = true;
            }
            if (_lockOn != null)
            {
                _lockOn.enabled = true;
            }
            if (_interaction != null)
            {
                _interaction.enabled = true;
            }
            RestoreInput();
        }

        void DisableInput()
        {
            // Anything still recorded is re-enabled first, so the list holds only this call's
            // actions. Only actions enabled right now are disabled and recorded, so actions that
            // were already off stay off after RestoreInput.
            RestoreInput();
            InputActionMap map = _playerInput != null ? _playerInput.currentActionMap : null;
            if (map == null)
            {
                return;
            }
            foreach (InputAction action in map.actions)
            {
                if (action.enabled)
                {
                    action.Disable();
                    _disabledActions.Add(action);
                }
            }
        }

        void RestoreInput()
        {
            foreach (InputAction action in _disabledActions)
            {
                action?.Enable();
            }
            _disabledActions.Clear();
        }

        void PlayAction(string state, float fade, float normalizedTime)
        {
            if (_animator == null)
            {
                return;
            }
            // A zero fade snaps to the state on layer 1 at normalizedTime. A positive fade
            // crossfades on layer 1 from the state's start and does not use normalizedTime.
            if (fade <= 0f)
            {
                _animator.Play(state, 1, normalizedTime);
                return;
            }
            _animator.CrossFadeInFixedTime(state, fade, 1, 0f);
        }

        /// <summary>
        /// Stopping the current routine first means only one death, get-up or screen routine drives
        /// the player at a time.
        /// </summary>
        void Restart(IEnumerator routine)
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
            }
            _routine = StartCoroutine(routine);
        }

        string LocationName()
        {
            // Falls back to the Unity scene name when no GameplayScene is current.
            return GameplayScene.Current != null ? GameplayScene.Current.LocationName : gameObject.scene.name;
        }
    }
}
