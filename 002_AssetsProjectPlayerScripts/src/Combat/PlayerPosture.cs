using Assets.Project.Core.Scripts.Animation;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Core.Scripts.Haptics;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Combat
{
    /// <summary>
    /// The player's posture — visible defence against heavy hits (Souls poise,
    /// DKC guard), shown as a tri-segment bar over the head
    /// (<see cref="PlayerPostureHud"/>).
    ///
    /// Enemy heavies add it. When it tops up, the player is *posture-broken*:
    /// guard down, controls locked, the bar bursts and a few seconds of
    /// recovery start. If an enemy's critical finisher lands in that window the
    /// clip plays and the critical does its hefty health hit; otherwise
    /// the stars fade and the guard comes back after the stun window.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-10)]
    public class PlayerPosture : MonoBehaviour, IPostureTarget, ICriticalTarget
    {
        /// <summary>
        /// Shown code never reads this constant; the critical phase length comes from
        /// criticalRecoverTime.
        /// </summary>
        public const float CriticalHurtLength = 1.1f;
        public enum Phase { None, Stunned, Critical }

        #region Fields

        [Header("Barra")]
        [Tooltip("Postura máxima = vida máxima × isto (cresce com o nível, como a vida).")]
        [SerializeField, Min(0.05f)] private float postureFromHealth = 0.8f;
        [Tooltip("Postura máxima mínima (vida muito baixa ainda aguenta alguns golpes).")]
        [SerializeField, Min(1f)] private float minPosture = 40f;
        [Tooltip("Segundos sem apanhar até a barra começar a voltar.")]
        [SerializeField, Min(0f)] private float recoveryDelay = 1.2f;
        [Tooltip("Fração da barra que volta por segundo depois da espera.")]
        [SerializeField, Range(0.01f, 2f)] private float recoveryPerSecond = 0.35f;

        [Header("Postura quebrada")]
        [Tooltip("Segundos atordoado se nenhum inimigo vier com o crítico.")]
        [SerializeField, Min(0.1f)] private float breakStun = 1.8f;
        [Tooltip("Começado o crítico de um inimigo, o atordoamento espera ele chegar até este tempo (s).")]
        [SerializeField, Min(0.1f)] private float criticalHoldTime = 1.6f;
        [Tooltip("Segundos sem comandos depois de levar o crítico (o clipe critical_hurt).")]
        [SerializeField, Min(0.1f)] private float criticalRecoverTime = 1.0f;
        [Tooltip("Empurrão (m/s) para trás quando a postura quebra.")]
        [SerializeField, Min(0f)] private float breakPushback = 3f;
        [Tooltip("Congelamento (s, tempo real) da animação no tranco da quebra.")]
        [SerializeField, Min(0f)] private float breakHitStop = 0.1f;

        [Header("Estrelinhas")]
        [SerializeField] private float starsHeight = 0.17f;   // metres above the crown
        [SerializeField, Min(0.1f)] private float starsScale = 1.2f;
        [SerializeField, Min(1f)] private int starsCount = 3;

        private readonly Posture _posture = new Posture();
        private Phase _phase;
        private float _phaseUntil;
        private bool _criticalReserved;

        private PlayerStats _stats;
        private PlayerDamageable _damageable;
        private CombatController _combat;
        private ThirdPersonController _movement;
        private Animator _animator;
        private Transform _head;
        private Transform _starsAnchor;

        #endregion

        #region Properties

        public Phase CurrentPhase => _phase;

        /// <summary>Input and the AI should stand down while this holds.</summary>
        public bool LocksInput => _phase != Phase.None;

        /// <summary>IPostureTarget: bar full, controls locked. Hypers land as hits.</summary>
        public bool IsPostureBroken => _phase != Phase.None;

        /// <summary>IPostureTarget: the bar's fill while paused — a breaking hit adds on top of the old fill.</summary>
        public float PostureFraction => IsPostureBroken ? 1f : _posture.Fraction;

        public float MaxPosture => _posture.Max;
        public bool IsStaggered => _phase == Phase.Stunned;
        /// <summary>The only window the Rempart counter (or a critical) opens.</summary>
        public bool IsOpenToCritical => _phase == Phase.Stunned && !_criticalReserved && Alive;
        Transform ICriticalTarget.transform => transform;
        private bool Alive => _stats == null || !_stats.IsDead;

        #endregion

        #region Unity

        private void Awake()
        {
            _stats = GetComponent<PlayerStats>();
            _damageable = GetComponent<PlayerDamageable>();
            _combat = GetComponent<CombatController>();
            _movement = GetComponent<ThirdPersonController>();
            // Sizes the bar before the first hit can arrive, in case one lands before the first
            // Tick.
            SyncSettings();
        }

        private void Update()
        {
            Tick(Time.time, Time.deltaTime);
        }

        private void LateUpdate()
        {
            if (_starsAnchor != null) PlaceStarsAnchor();
        }

        private void OnDisable()
        {
            if (_phase != Phase.None) Cancel();
        }

        #endregion

        #region Core

        /// <summary>One frame of the posture system — recovery and break timers.</summary>
        public void Tick(float now, float deltaTime)
        {
            // Re-synced every frame so the bar follows MaxHealth as it grows with level. With
            // MaxHealth 200 the max is 200 × 0.8 = 160 and recovery runs at 160 × 0.35 = 56 per
            // second. At 30 health, 24 is below the floor, so the max is 40.
            SyncSettings();
            _posture.Tick(now, deltaTime);
            // Both Stunned and Critical end here, once the clock reaches _phaseUntil.
            if (_phase != Phase.None && now >= _phaseUntil) EndBreak();
        }

        private void SyncSettings()
        {
            // Without PlayerStats the bar is sized as if health were 100.
            float hp = _stats != null ? _stats.MaxHealth : 100f;
            _posture.Max = Mathf.Max(minPosture, hp * postureFromHealth);
            _posture.RecoveryDelay = recoveryDelay;
            _posture.RecoveryRate = _posture.Max * recoveryPerSecond;
        }

        /// <summary>Health-neutral posture blow from an enemy. True on the break.</summary>
        public bool TakePostureDamage(float amount, Vector3 sourcePosition) =>
            TakePostureDamage(amount, sourcePosition, Time.time);

        /// <summary>The clock-given overload — recorded runs play enemies back with their own recorded clock.</summary>
        public bool TakePostureDamage(float amount, Vector3 sourcePosition, float now)
        {
            // Hits taken while already broken, dead or disabled are dropped, not queued, so a
            // break can't stack or restart its own timer.
            if (!isActiveAndEnabled || !Alive || _phase != Phase.None) return false;

            // Synced before adding, so the break threshold matches the current max health.
            SyncSettings();
            if (!_posture.Add(amount, now)) return false;

            Break(sourcePosition, now);
            return true;
        }

        private void Break(Vector3 sourcePosition, float now)
        {
            _phase = Phase.Stunned;
            // This is the stun length when no critical comes; BeginCritical can only push it
            // later.
            _phaseUntil = now + breakStun;
            _criticalReserved = false;

            // The panel drops and the swing is cut.
            _combat?.BreakGuard();
            _combat?.CancelAttack(false);
            _movement?.CancelRoll();
            _movement?.CancelDizzy();

            if (_movement != null && breakPushback > 0f)
            {
                Vector3 away = transform.position - sourcePosition;
                // The push is kept horizontal. When the source sits on the player (under 1 cm
                // apart), there is no usable direction, so no push is applied.
                away.y = 0f;
                if (away.sqrMagnitude > 0.0001f)
                    _movement.ApplyKnockback(away.normalized * breakPushback);
            }

            PlayAction("PostureBreak");
            _combat?.StartHitStop(breakHitStop);

            // Edit-mode tests stop here: the state changes above still apply, but no text, sound,
            // rumble or stars.
            if (!Application.isPlaying) return; // unit tests: logic only

            Vector3 headPos = transform.position + Vector3.up * 1.4f;
            FloatingText.ShowText("Posture broken!", headPos + Vector3.up * 0.35f, FloatingTextStyle.PostureBreak);
            Sfx.Play("core:guard_break", headPos, 1f, 1f);
            Rumble.Play(Rumble.GuardBreak);
            CameraShake.Add(0.4f);
            // The stars last breakStun + criticalHoldTime (see ShowStars), which covers a stun
            // that BeginCritical extends.
            ShowStars(breakStun);
        }

        #endregion

        #region Critical reaction

        /// <summary>An enemy's critical strike just started — expect it.</summary>
        public void BeginCritical() => BeginCritical(Time.time);

        /// <summary>Clock-given overload, same reason as TakePostureDamage(amount, source, now).</summary>
        public void BeginCritical(float now)
        {
            // Only a plain stun can be reserved. In Critical or None this does nothing, and a
            // second reservation is harmless.
            if (_phase != Phase.Stunned) return;   // a counter already took the window
            _criticalReserved = true;
            // Max never shortens the stun. Broken at 10 s, the stun ends at 11.8. A critical begun
            // at 10.5 moves the end to 12.1. One begun at 10.1 would give 11.7, so 11.8 stays.
            _phaseUntil = Mathf.Max(_phaseUntil, now + criticalHoldTime);
        }

        /// <summary>The critical strike landed. Stagger off: the big health hit. Staggered: the critical takes over.</summary>
        public void ReceiveCritical(float damage, Vector3 sourcePosition, float knockbackForce)
        {
            // Outside the stun window the critical is an ordinary attack through PlayerDamageable.
            if (_phase != Phase.Stunned)
            {
                _damageable?.ReceiveAttack(damage, sourcePosition, knockbackForce, false);
                return;
            }

            _phase = Phase.Critical;
            _phaseUntil = Time.time + criticalRecoverTime;
            _criticalReserved = false;
            // The stars go before the damage, so a killing critical doesn't leave them orbiting.
            ClearStars();
            _damageable?.TakeCriticalHit(damage, sourcePosition, knockbackForce);
            // No hurt clip on a critical that killed.
            if (Alive) PlayAction("CriticalHurt");
        }

        #endregion

        #region Internal

        /// <summary>Scene load / load-game reset.</summary>
        public void Cancel()
        {
            // Also runs from OnDisable and EndBreak, so every path out of a break clears the
            // reservation and the stars.
            _phase = Phase.None;
            _criticalReserved = false;
            _posture.Recover();
            ClearStars();
        }

        private void EndBreak()
        {
            // The phase is read before Cancel resets it to None.
            Phase ended = _phase;
            Cancel();
            // Only a timed-out stun returns the action layer to Empty; a Critical ending leaves
            // its clip alone.
            if (ended == Phase.Stunned && Alive)   // a stun that timed out, not a critical that killed
                PlayAction("Empty", 0.2f, true);
        }

        /// <param name="onlyFromPosture">Don't interrupt anything other than the posture clips (timeout recovery).</param>
        private void PlayAction(string state, float transition = 0.04f, bool onlyFromPosture = false)
        {
            Animator anim = ResolveAnimator();
            // Posture clips live on layer 1, so an animator with a single layer gets nothing.
            if (anim == null || !anim.isInitialized || anim.layerCount <= 1) return;
            // On timeout, leave only if still in a posture clip, so a clip that has since replaced
            // it is not cut.
            if (onlyFromPosture && !CharacterAnimator.IsIn(anim, 1, "PostureBreak")
                                && !CharacterAnimator.IsIn(anim, 1, "PostureStunned"))
                return;
            anim.CrossFadeInFixedTime(state, transition, 1, 0f);
        }

        private Animator ResolveAnimator()
        {
            // Cached after the first hit; the search repeats while it is still null.
            if (_animator == null) _animator = GetComponentInChildren<Animator>();
            return _animator;
        }

        // Follows the head while it bobs and sways — same contract as
        // PlayerCombatFeedback's star burst, but looping until cleared.
        private void ShowStars(float seconds)
        {
            if (!Application.isPlaying) return;
            // Only one star anchor exists at a time; a new break replaces the old one.
            ClearStars();
            if (ResolveHead() == null) return;
            GameObject go = new GameObject("PostureStars");
            _starsAnchor = go.transform;
            // Parented to the player so it goes with it; LateUpdate moves it onto the head every
            // frame.
            _starsAnchor.SetParent(transform, false);
            PlaceStarsAnchor();
            PetFx.Orbit(PetFxKind.Stars, _starsAnchor, Vector3.zero, starsCount, seconds + criticalHoldTime, starsScale * transform.lossyScale.y);
        }

        private void PlaceStarsAnchor()
        {
            if (_head == null) return;
            // Height is scaled with the player, so a 2× player gets 0.34 m instead of 0.17 m.
            _starsAnchor.position = _head.position + Vector3.up * (starsHeight * transform.lossyScale.y);
        }

        private void ClearStars()
        {
            if (_starsAnchor == null) return;
            // Destroy is deferred and only works in play mode; edit-mode tests need
            // DestroyImmediate.
            if (Application.isPlaying) Destroy(_starsAnchor.gameObject);
            else DestroyImmediate(_starsAnchor.gameObject);
            _starsAnchor = null;
        }

        private Transform ResolveHead()
        {
            if (_head != null) return _head;
            // The head is looked up as a direct child of the first body_top found. If either is
            // missing, there are no stars.
            Transform torso = FindDeep(transform, "body_top");
            _head = torso != null ? torso.Find("head") : null;
            return _head;
        }

        /// <summary>
        /// Depth-first: the first match wins, and a child's subtree is searched before its later
        /// siblings.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            foreach (Transform child in root)
            {
                if (child.name == name) return child;
                Transform hit = FindDeep(child, name);
                if (hit != null) return hit;
            }
            return null;
        }

        #endregion
    }
}
