/*
 * Drives a third-person hero's body every frame through a CharacterController. Move, jump, roll
 * and crouch input from GameAssetsInputs becomes camera-relative velocity, gravity and a ground
 * test, and the result goes to the controller and the Animator. Update checks its gates in a fixed
 * order: cutscene or UI hold, then climbing, gestures and seating, then the water ledge, and only
 * then crouch, roll, jump and gravity, the ground check, and one of roll, dizzy or free movement.
 * Start fetches sibling state components (water, dizzy, idle, seat, posture, carry, gestures) and
 * adds any that are missing, and null-checked properties poll them to decide incapacitation.
 * Combat code drives lunges, launches, plunges and knockback through public methods that write the
 * same velocity fields Move reads.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Animation;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Cinematics;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Stats;
using UnityEngine;
using Assets.Project.Core.Settings.InputSystem;
using UnityEngine.InputSystem;
using Assets.Project.Enemies.Scripts;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Interaction;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;
using Unity.Cinemachine;

namespace Assets.Project.Player.Scripts.Movement
{
    /// <summary>
    /// The RequireComponent attributes make Unity attach a CharacterController and a PlayerInput
    /// alongside this one, so the GetComponent&lt;CharacterController&gt; in Start finds a
    /// controller.
    /// </summary>
    [RequireComponent(typeof(CharacterController))] [RequireComponent(typeof(PlayerInput))] public class ThirdPersonController : MonoBehaviour, IStealthTarget, IKnockbackReceiver
    {
        /// <summary>
        /// Either carry component counts here: it disables sprint, crouch and roll, and scales
        /// walking speed by 0.72 in Move.
        /// </summary>
        public bool IsCarryingCargo => (_cargoCarry != null && _cargoCarry.IsCarrying) || (_crystalCarry != null && _crystalCarry.IsCarrying);
        /// <summary>
        /// Only the cargo carry counts as heavy: it alone blocks jumping and water-ledge actions,
        /// while a carried crystal still allows them.
        /// </summary>
        bool IsCarryingHeavyCargo => _cargoCarry != null && _cargoCarry.IsCarrying;
        /// <summary>
        /// _rollTimer is -1 while not rolling and counts up from 0 during a roll, so a roll begun
        /// this frame already reads as rolling.
        /// </summary>
        public bool IsRolling => _rollTimer >= 0f;
        public bool IsInvulnerable
        {
            get
            {
                if (InCutscene) return true;   // scripted scenes: nothing touches the hero
                if (!IsRolling) return false;
                // Protection opens at RollInvulnerability.x of the roll and lasts the combat dodge
                // window (0.15 s without a CombatController); RollInvulnerability.y is not read
                // here. With the defaults it opens at 0.05 × 0.5 = 0.025 s and closes at 0.175 s.
                float start = RollInvulnerability.x * Mathf.Max(0.01f, RollDuration);
                float window = _combat != null ? _combat.DodgeTimingWindow : 0.15f;
                return _rollTimer >= start && _rollTimer <= start + window;
            }
        }
        public bool TryClaimPerfectDodge()
        {
            // Succeeds at most once per roll: TryRoll clears _perfectDodgeClaimed, so only the
            // first caller inside the window gets true.
            if (InCutscene || !IsInvulnerable || _perfectDodgeClaimed) return false;

            _perfectDodgeClaimed = true;
            return true;
        }
        public bool IsCrouching => _crouching;
        public bool IsSwimming => _water != null && _water.IsSwimming;
        public bool IsInWater => _water != null && _water.IsInWater;
        /// <summary>
        /// A short drop off a step stays non-airborne until _fallTimeoutDelta runs out, so the
        /// dizzy check in UpdateDizzy is not broken by stairs.
        /// </summary>
        public bool IsAirborne => !IsSwimming && (_verticalVelocity > 0f || (!Grounded && _fallTimeoutDelta < 0f));
        public bool IsDizzy => _dizzy != null && _dizzy.HoldsBody;
        public bool IsDizzyDown => _dizzy != null && _dizzy.LocksInput;
        public bool IsStaggered => _posture != null && _posture.LocksInput;
        public bool IsDrinking => _drink != null && _drink.LocksInput;
        public bool InCombat => _combatPresence.InCombat;

        public bool IsAtWaterLedge => _waterLedge != null && _waterLedge.IsActive;
        /// <summary>
        /// The water ledge is kept out of OtherIncapacitation so Update can ask the ledge to act
        /// (actionAllowed) without the ledge's own activity blocking it.
        /// </summary>
        public bool IsIncapacitated => OtherIncapacitation || IsAtWaterLedge;
        bool OtherIncapacitation =>
            IsDizzyDown || IsStaggered || IsClimbing || IsDrinking || InCutscene || IsSeated
            || (_petting != null && _petting.IsActive)
            || (_bedRest != null && _bedRest.IsActive)
            || (_leverGesture != null && _leverGesture.IsActive)
            || (_doorGesture != null && _doorGesture.IsActive)
            || (_pickupGesture != null && _pickupGesture.IsActive)
            || (_containerGesture != null && _containerGesture.IsActive);
        public bool IsSeated => _seat != null && _seat.IsSeated;
        public void CancelSeat() => _seat?.Cancel();
        public bool InCutscene => Cutscene.IsPlaying;
        public bool IsClimbing => _ladder != null && _ladder.IsClimbing;
        /// <summary>
        /// With the default CrouchVisibility of 0.5, a crouched hero reports half the visibility of
        /// a standing one.
        /// </summary>
        public float VisibilityMultiplier => _crouching ? CrouchVisibility : 1f;

        public bool Downed
        {
            get => _downed;
            // Setting true cancels every pose-owning state, stands up when headroom allows and
            // wipes held input; setting false only clears the flag and restores nothing.
            set
            {
                _downed = value;
                if (!value) return;

                CancelRoll();
                CancelDizzy();
                CancelIdle();
                CancelSeat();
                CancelDrink();
                _posture?.Cancel();
                if (_crouching) TrySetCrouch(false);
                ClearInput();
            }
        }

        // Player
        [Header("Player")]
        [Tooltip("Move speed of the character in m/s")]
        public float MoveSpeed = 4f;

        [Tooltip("Sprint speed of the character in m/s")]
        public float SprintSpeed = 7f;

        [Tooltip("How fast the character turns to face movement direction")]
        [Range(0.0f, 0.3f)]
        public float RotationSmoothTime = 0.12f;

        /// <summary>
        /// GroundAcceleration and GroundDeceleration are Lerp rates per second in Move, not m/s²:
        /// at 60 fps a rate of 10 closes about a sixth of the gap to the target velocity each
        /// frame.
        /// </summary>
        [Header("Momentum Settings")]
        [Tooltip("Aceleração ao começar a andar no chão")]
        public float GroundAcceleration = 10f;

        [Tooltip("Desaceleração (atrito) ao soltar o input no chão. Valores menores = mais gelo/deslize")]
        public float GroundDeceleration = 5f;

        /// <summary>
        /// Scales GroundAcceleration while airborne with input; with no input the air rate is half
        /// of GroundDeceleration instead.
        /// </summary>
        [Tooltip("Quanto controle você tem sobre a direção enquanto está no ar (0 = nenhum, 1 = total)")]
        [Range(0f, 1f)]
        public float AirControl = 0.3f;

        [Tooltip("Acceleration and deceleration (Deprecated - used for animation blend only now)")]
        public float SpeedChangeRate = 10.0f;

        /// <summary>
        /// JumpAndGravity turns this into a launch speed of sqrt(2 × 0.75 × 15) ≈ 4.74 m/s with the
        /// default Gravity.
        /// </summary>
        [Space(10)] [Tooltip("Altura do pulo (m). O herói tem 0,8 m e o degrau do voxel 0,5 m: precisa passar dele com folga.")]
        public float JumpHeight = 0.75f;

        [Tooltip("The character uses its own gravity value. The engine default is -9.81f")]
        public float Gravity = -15f;

        /// <summary>
        /// Landed ignores falls below this height, and only falls at or above it set LastFallHeight
        /// and trigger the dizzy fall reaction.
        /// </summary>
        [Header("Queda")]
        [Tooltip("Queda (altura equivalente à velocidade do pouso, m) a partir da qual o herói cai de bunda e levanta sacudindo a poeira.")]
        public float HardFallHeight = 3.2f;

        [Tooltip("Queda a partir da qual tira vida.")]
        public float FallDamageHeight = 4f;

        /// <summary>
        /// Damage is MaxHealth × FallDamagePerMeter × (fallen − FallDamageHeight + 1): a 5 m fall
        /// costs 0.07 × 2 = 14% of max health, and exactly 4 m already costs 7%.
        /// </summary>
        [Tooltip("Dano por metro além de FallDamageHeight (em % da vida máxima).")]
        public float FallDamagePerMeter = 0.07f;

        /// <summary>
        /// Counts down only while grounded and is refilled whenever airborne, so after landing a
        /// new jump must wait this long.
        /// </summary>
        [Space(10)] [Tooltip("Time required to pass before being able to jump again. Set to 0f to instantly jump again")]
        public float JumpTimeout = 0.50f;

        /// <summary>
        /// Copied into the jump buffer at the start of every JumpAndGravity call, so edits in the
        /// inspector take effect at once.
        /// </summary>
        [Tooltip("Segundos que o aperto de pulo espera o quadro de acerto do golpe ou o chão.")]
        [Min(0f)]
        public float JumpBufferTime = 0.65f;

        readonly JumpRequestBuffer _jumpRequest = new JumpRequestBuffer();

        /// <summary>
        /// Time off the ground before the FreeFall animator flag and IsAirborne switch on.
        /// </summary>
        [Tooltip("Time required to pass before entering the fall state. Useful for walking down stairs")]
        public float FallTimeout = 0.15f;

        /// <summary>
        /// Applied only while falling (vertical speed ≤ 0) and before _airHangUntil: with −15
        /// gravity the hang pulls at −0.9 m/s².
        /// </summary>
        [Tooltip("Fração da gravidade enquanto o herói flutua no combo aéreo, depois do topo do gancho que lança.")]
        [Range(0f, 1f)]
        public float AirHangGravityScale = 0.06f;

        [Header("Crouch")]
        [Tooltip("Velocidade andando agachado (m/s).")]
        public float CrouchSpeed = 1.4f;

        [Tooltip("Altura da cápsula agachado (a de pé é a do CharacterController).")]
        public float CrouchHeight = 0.55f;

        [Tooltip("Quanto do alcance de visão dos inimigos sobra com o herói agachado (0,5 = notado só na metade da distância).")]
        [Range(0.1f, 1f)]
        public float CrouchVisibility = 0.5f;

        /// <summary>
        /// Length of a roll in seconds; RollTick and IsInvulnerable both floor it at 0.01 to avoid
        /// dividing by zero.
        /// </summary>
        [Header("Rolamento")]
        public float RollDuration = 0.5f;
        [Tooltip("Velocidade no começo e no fim do rolamento (m/s).")]
        public float RollSpeedStart = 6.5f, RollSpeedEnd = 1.6f;   // m/s: junta arranca, vai morrendo
        /// <summary>
        /// Multiplied by the equip-load RollStaminaCost factor captured when the roll starts.
        /// </summary>
        public float RollStaminaCost = 15f;   // the stamina the player has to spend on a roll
        [Tooltip("X: início da proteção em fração do rolamento. A duração usa a janela do aparo perfeito (0,15 s). Y é legado.")]
        public Vector2 RollInvulnerability = new Vector2(0.05f, 0.65f);
        /// <summary>
        /// Measured from _lastRollEnd, the moment the previous roll finished or was cancelled, not
        /// from its start.
        /// </summary>
        [Tooltip("Tempo mínimo entre dois rolamentos (s).")]
        public float RollCooldown = 0.12f;

        /// <summary>
        /// Written every frame by GroundedCheck; AirLaunch also forces it false so the next
        /// JumpAndGravity takes the airborne branch.
        /// </summary>
        [Header("Player Grounded")]
        [Tooltip("If the character is grounded or not. Not part of the CharacterController built in grounded check")]
        public bool Grounded = true;
        [Tooltip("Centro da esfera de chão: fica −offset acima dos pés. A esfera alcança (raio + offset) abaixo dos pés: 0,14 m.")]
        public float GroundedOffset = -0.04f;
        [Tooltip("Raio da esfera de chão. Menor que o raio do CharacterController: maior, ela encosta na parede e a parede vira chão (pulo repetido parede acima).")]
        public float GroundedRadius = 0.18f;
        [Tooltip("What layers the character uses as ground")]
        public LayerMask GroundLayers;

        /// <summary>
        /// Copied into _combatPresence.Grace on every Move before its Tick, so it replaces the 3
        /// passed to the CombatPresence constructor.
        /// </summary>
        [SerializeField]
        [Tooltip("Segundos que o herói continua \"em combate\" depois que o último inimigo para de lutar contra ele. Correr só gasta stamina em combate (Elden Ring).")]
        [Min(0f)]
        float combatGrace = 3f;

        /// <summary>
        /// Degrees per second for MoveTowardsAngle in TrackAttackTarget: 720 turns the body at most
        /// 12° per frame at 60 fps.
        /// </summary>
        [Header("Golpe")]
        [Tooltip("Quanto o herói gira atrás do alvo enquanto prepara o golpe (graus/s). Depois do quadro de acerto ele não gira mais.")]
        public float AttackTrackingSpeed = 720f;

        /// <summary>
        /// Only Move ticks this presence, so InCombat reflects the state as of the last frame that
        /// ran Move.
        /// </summary>
        readonly CombatPresence _combatPresence = new CombatPresence(3f);

        float _terminalVelocity = 53.0f;
        /// <summary>
        /// Per-second Lerp rate that shrinks _externalForce toward zero in Move, RollTick and
        /// DizzyMove: at 60 fps about 13% of a knockback is lost each frame.
        /// </summary>
        public float ExternalDamp = 8f;
        float _rollTimer = -1f;
        /// <summary>
        /// Starts at −10 so the first roll is never held back by RollCooldown.
        /// </summary>
        float _lastRollEnd = -10f;
        /// <summary>
        /// The load effects are captured when the roll starts, so load changes mid-roll do not
        /// alter its speed.
        /// </summary>
        LoadEffects _rollLoad = EquipLoad.EffectsOf(LoadTier.Controlado);
        /// <summary>
        /// Starts at −10 so the first overload warning shows at once; later ones wait 2 s.
        /// </summary>
        float _overloadWarnedAt = -10f;
        /// <summary>
        /// −1 means no attack glide is in progress; AttackMotionStep returns zero until a Begin
        /// method sets it to 0.
        /// </summary>
        float _lungeTimer = -1f;

        /// <summary>
        /// Magnitude of the last applied horizontal velocity, read by the idle eligibility check
        /// and by FootstepVolume.
        /// </summary>
        float _speed;
        float _targetRotation;
        PlayerBlockPusher _pusher;
        float _rotationVelocity;
        float _verticalVelocity;
        /// <summary>
        /// Persistent momentum that Move eases toward the target velocity each frame, rather than
        /// snapping to it.
        /// </summary>
        Vector3 _horizontalVelocity;
        /// <summary>
        /// Knockback velocity, added on top of _horizontalVelocity and decayed by ExternalDamp.
        /// </summary>
        Vector3 _externalForce;
        float _jumpTimeoutDelta;
        float _fallTimeoutDelta;

        bool _crouching;
        /// <summary>
        /// Standing capsule height and centre, captured in Start before any crouch, so TrySetCrouch
        /// can restore them exactly.
        /// </summary>
        float _standHeight;
        Vector3 _standCenter;
        Vector3 _rollDirection;

        Transform _attackTarget;
        Vector3 _lungeDirection;
        float _lungeDistance;
        /// <summary>
        /// Horizontal distance from the target at which the glide stops, floored at 0.
        /// </summary>
        float _lungeStop;
        float _lungeDuration;
        bool _attackTracking;

        Animator _animator;

        CharacterController _controller;
        Assets.Project.Player.Scripts.Combat.CombatController _combat;
        Assets.Project.Player.Scripts.Combat.RangedAimController _rangedAim;
        PlayerWater _water;
        PlayerWaterLedge _waterLedge;
        PlayerDizzy _dizzy;
        PlayerIdle _idle;
        PlayerPosture _posture;
        Assets.Project.Player.Scripts.Stats.PlayerDrink _drink;
        Assets.Project.Player.Scripts.Interaction.PlayerPetting _petting;
        Assets.Project.Player.Scripts.Interaction.PlayerBedRest _bedRest;
        Assets.Project.Player.Scripts.Interaction.PlayerLeverGesture _leverGesture;
        Assets.Project.Player.Scripts.Interaction.PlayerDoorGesture _doorGesture;
        Assets.Project.Player.Scripts.Interaction.PlayerPickupGesture _pickupGesture;
        Assets.Project.Player.Scripts.Interaction.PlayerContainerGesture _containerGesture;
        PlayerCargoCarry _cargoCarry;
        PlayerCrystalCarry _crystalCarry;
        PlayerLadder _ladder;
        PlayerSeat _seat;
        PlayerCutscene _cutscene;
        [Header("Player Stats")]
        [Tooltip("Reference to the PlayerStats script for stamina management")]
        [SerializeField]
        Assets.Project.Player.Scripts.Stats.PlayerStats playerStats;
        GameAssetsInputs _input;
        GameObject _mainCamera;
        bool _hasAnimator;
        bool _perfectDodgeClaimed;
        bool _downed;
        /// <summary>
        /// Takeoff and peak heights of the current airborne stretch, reset to the current y every
        /// grounded frame by TrackAirborne.
        /// </summary>
        float _takeoffY;
        float _airPeakY;
        /// <summary>
        /// When set, Landed measures the fall from _takeoffY instead of _airPeakY.
        /// </summary>
        bool _combatAirborne;   // fell in combat (lunge / yanked off a guard): landing counts as a "great fall"
        /// <summary>
        /// Set only for falls of at least HardFallHeight, so it keeps the last hard fall rather
        /// than the last landing.
        /// </summary>
        public float LastFallHeight { get; private set; }

        // The height a fall counts as: the smaller of the height implied by the landing speed
        // and the drop from startY down to landY, in metres.
        internal static float FallHeight(float fallSpeed, float gravity, float startY, float landY)
            => Mathf.Min(fallSpeed * fallSpeed / (2f * Mathf.Abs(gravity)), Mathf.Max(0f, startY - landY));

        #region Airborne watch

        /// <summary>
        /// Called after Landed inside GroundedCheck, so a landing is measured before these values
        /// are reset to the ground height.
        /// </summary>
        void TrackAirborne()
        {
            float y = transform.position.y;
            if (Grounded) { _takeoffY = _airPeakY = y; _combatAirborne = false; return; }
            _airPeakY = Mathf.Max(_airPeakY, y);
        }

        /// <summary>
        /// True while a launch's rise plus hang time has not run out; Plunge and EndAttackMotion
        /// end it early by zeroing _airHangUntil.
        /// </summary>
        public bool IsAirHanging => Time.time < _airHangUntil;
        float _airHangUntil;

        #endregion

        void Awake()
        {
            // Finds the camera by the MainCamera tag; without one every camera-relative step falls
            // back to zero input or needs a camera to exist.
            if (_mainCamera == null)
                _mainCamera = GameObject.FindGameObjectWithTag("MainCamera");
        }

        void Start()
        {
            // The animator is optional: _hasAnimator guards every animator call in this class.
            _hasAnimator = TryGetComponent(out _animator);
            _controller = GetComponent<CharacterController>();
            _combat = GetComponent<Assets.Project.Player.Scripts.Combat.CombatController>();
            _rangedAim = GetComponent<Assets.Project.Player.Scripts.Combat.RangedAimController>();
            _input = GetComponent<GameAssetsInputs>();
            _water = GetComponent<PlayerWater>();
            if (_water == null) _water = gameObject.AddComponent<PlayerWater>();
            // The water component is given the ground layers before its first Tick.
            _water.Configure(GroundLayers);
            _waterLedge = GetComponent<PlayerWaterLedge>();
            if (_waterLedge == null) _waterLedge = gameObject.AddComponent<PlayerWaterLedge>();

            // new controller components the team hasn't added to the player prefab: added once
            _dizzy = GetComponent<PlayerDizzy>();
            // Each missing sibling is added here, so the later null checks on these fields only
            // matter if a component is removed at runtime.
            if (_dizzy == null) _dizzy = gameObject.AddComponent<PlayerDizzy>();
            _idle = GetComponent<PlayerIdle>();
            if (_idle == null) _idle = gameObject.AddComponent<PlayerIdle>();
            _ladder = GetComponent<PlayerLadder>();
            if (_ladder == null) _ladder = gameObject.AddComponent<PlayerLadder>();
            _seat = GetComponent<PlayerSeat>();
            if (_seat == null) _seat = gameObject.AddComponent<PlayerSeat>();
            _drink = GetComponent<Assets.Project.Player.Scripts.Stats.PlayerDrink>();
            if (_drink == null) _drink = gameObject.AddComponent<Assets.Project.Player.Scripts.Stats.PlayerDrink>();
            _petting = GetComponent<Assets.Project.Player.Scripts.Interaction.PlayerPetting>();
            if (_petting == null) _petting = gameObject.AddComponent<Assets.Project.Player.Scripts.Interaction.PlayerPetting>();
            _bedRest = GetComponent<Assets.Project.Player.Scripts.Interaction.PlayerBedRest>();
            if (_bedRest == null) _bedRest = gameObject.AddComponent<Assets.Project.Player.Scripts.Interaction.PlayerBedRest>();
            _leverGesture = GetComponent<Assets.Project.Player.Scripts.Interaction.PlayerLeverGesture>();
            if (_leverGesture == null) _leverGesture = gameObject.AddComponent<Assets.Project.Player.Scripts.Interaction.PlayerLeverGesture>();
            _doorGesture = GetComponent<Assets.Project.Player.Scripts.Interaction.PlayerDoorGesture>();
            if (_doorGesture == null) _doorGesture = gameObject.AddComponent<Assets.Project.Player.Scripts.Interaction.PlayerDoorGesture>();
            _pickupGesture = GetComponent<Assets.Project.Player.Scripts.Interaction.PlayerPickupGesture>();
            if (_pickupGesture == null) _pickupGesture = gameObject.AddComponent<Assets.Project.Player.Scripts.Interaction.PlayerPickupGesture>();
            _containerGesture = GetComponent<Assets.Project.Player.Scripts.Interaction.PlayerContainerGesture>();
            if (_containerGesture == null) _containerGesture = gameObject.AddComponent<Assets.Project.Player.Scripts.Interaction.PlayerContainerGesture>();
            _cargoCarry = GetComponent<PlayerCargoCarry>();
            if (_cargoCarry == null) _cargoCarry = gameObject.AddComponent<PlayerCargoCarry>();
            _crystalCarry = GetComponent<PlayerCrystalCarry>();
            if (_crystalCarry == null) _crystalCarry = gameObject.AddComponent<PlayerCrystalCarry>();
            if (GetComponent<Assets.Project.Player.Scripts.Combat.PlayerWeaponSwap>() == null)
                gameObject.AddComponent<Assets.Project.Player.Scripts.Combat.PlayerWeaponSwap>();
            _pusher = GetComponent<PlayerBlockPusher>();
            if (_pusher == null) _pusher = gameObject.AddComponent<PlayerBlockPusher>();
            _cutscene = GetComponent<PlayerCutscene>();
            if (_cutscene == null) _cutscene = gameObject.AddComponent<PlayerCutscene>();

            _posture = GetComponent<Assets.Project.Player.Scripts.Combat.PlayerPosture>();
            if (_posture == null) _posture = gameObject.AddComponent<Assets.Project.Player.Scripts.Combat.PlayerPosture>();

            // Read before anything can crouch, so these are the standing dimensions.
            _standHeight = _controller.height;
            _standCenter = _controller.center;

            // A lock-on system set in the inspector is kept; otherwise one on this object is used,
            // and null leaves lock-on out of every check.
            if (lockOnSystem == null)
            {
                lockOnSystem = GetComponent<LockOnSystem>();
            }

            // Search order is this object, then the object tagged Player; if both fail, every
            // stamina, health and load check below is skipped by its null guard.
            if (playerStats == null)
            {
                playerStats = GetComponent<Assets.Project.Player.Scripts.Stats.PlayerStats>();
                if (playerStats == null)
                {
                    var player = GameObject.FindGameObjectWithTag("Player");
                    if (player != null)
                    {
                        playerStats = player.GetComponent<Assets.Project.Player.Scripts.Stats.PlayerStats>();
                    }
                }
                if (playerStats == null)
                {
                    Debug.LogWarning("ThirdPersonController: PlayerStats not assigned and could not be found. Stamina checks will be skipped.");
                }
            }

            // Timers start full, so the hero cannot jump during the first JumpTimeout seconds on
            // the ground.
            _jumpTimeoutDelta = JumpTimeout;
            _fallTimeoutDelta = FallTimeout;
            _takeoffY = _airPeakY = transform.position.y;
        }

        [Header("Lock On")]
        [SerializeField] LockOnSystem lockOnSystem;

        void Update()
        {
            // Cutscene: ignore player input and walk in a scripted intent instead.
            if (InCutscene && _cutscene != null && _input != null)
            {
                _input.look = Vector2.zero;
                ClearActionInput();
                _input.move = _cutscene.ScriptedMove(_mainCamera != null ? _mainCamera.transform.eulerAngles.y : 0f, out bool sprint);
                _input.sprint = sprint;
                // A scripted ride owns the body, so Update returns before any gravity or ground
                // work.
                if (_cutscene.IsRiding) return;   // a scripted ride owns the body; Update stops here
            }
            else if (GameUi.MovementHeld)
            {
                ClearInput();
                CancelRoll();
                _horizontalVelocity = Vector3.zero;
                _speed = 0f;
                _lungeTimer = -1f;
            }

            // Climbing returns before gravity, leaving the ladder component in charge of the body;
            // the jump buffer and crouch press are dropped so they don't fire on release.
            if (IsClimbing) { _jumpRequest.Clear(); if (_input != null) _input.crouch = false; return; }
            // Each active gesture freezes horizontal motion and skips gravity and the ground check
            // for the frame.
            if (_petting != null && _petting.IsActive) { _speed = 0f; _horizontalVelocity = Vector3.zero; return; }
            if (_bedRest != null && _bedRest.IsActive) { _speed = 0f; _horizontalVelocity = Vector3.zero; return; }
            if (_leverGesture != null && _leverGesture.IsActive) { _speed = 0f; _horizontalVelocity = Vector3.zero; return; }   // pulling the lever
            if (_doorGesture != null && _doorGesture.IsActive) { _speed = 0f; _horizontalVelocity = Vector3.zero; return; }   // pulling the gate
            if (_pickupGesture != null && _pickupGesture.IsActive) { _speed = 0f; _horizontalVelocity = Vector3.zero; return; }
            if (_containerGesture != null && _containerGesture.IsActive) { _speed = 0f; _horizontalVelocity = Vector3.zero; return; }   // opening the chest/wardrobe
            if (IsSeated)
            {
                // seat on pressing nothing, rise with anything until the stand-up clip takes it
                bool rise = _input != null && !_downed && (_input.move != Vector2.zero
                    || _input.jump || _input.roll || _input.crouch);
                ClearActionInput();
                _speed = 0f;
                _horizontalVelocity = Vector3.zero;
                // Same small downward speed as standing on the ground, so rising from the seat
                // does not start with a fall.
                _verticalVelocity = -2f;
                _seat.Tick(rise, Time.deltaTime);
                return;
            }

            // Collapsed actors only wait for the state timer; the cinematic owns their pose and the menu
            // pauses time. Keyboard state must not keep accumulating behind that blocker.
            if (_downed) ClearInput();
            else if (OtherIncapacitation) ClearActionInput(keepSprint: InCutscene || (!IsDizzyDown && !IsStaggered));

            // A grounded, still hero sits for a while. Only an action breaks the seat; the held input bits
            // are cleared here so they don't carry over into the next frame.
            bool wantsUp = false;
            // The press that breaks an idle sit is consumed here and passed to UpdateIdle at the
            // end of the frame instead of also moving the hero.
            if (IsSittingIdle && !_downed && _input != null)
            {
                wantsUp = _input.move != Vector2.zero || _input.jump || _input.roll || _input.crouch;
                ClearActionInput();
            }

            // Runs before the ledge and movement steps so the swim flags they read are already
            // current for this frame.
            UpdateWater();

            Vector3 intent = _input != null && _input.move != Vector2.zero && _mainCamera != null
                ? CameraRelative(_input.move) : Vector3.zero;

            // The ledge gets the jump press only if stats allow jumping; the press itself is still
            // consumed later by JumpAndGravity.
            bool jump = _input != null && _input.jump && (playerStats == null || playerStats.CanJump());
            // Read before the ledge Tick, so stamina is charged only on the frame a jump turns the
            // ledge into an exit.
            bool waterExit = _waterLedge != null && _waterLedge.IsExiting;
            if (_waterLedge != null)
            {
                bool actionAllowed = !UiOpen && !_downed && !OtherIncapacitation && !IsRolling
                                     && !IsCarryingHeavyCargo;
                // True means the ledge owns the body this frame: all motion is zeroed and the rest
                // of Update is skipped.
                if (_waterLedge.Tick(intent, jump, actionAllowed, Time.deltaTime))
                {
                    if (jump && !waterExit && _waterLedge.IsExiting)
                        playerStats?.SpendStamina(playerStats.JumpStaminaCost);
                    ClearActionInput();
                    _jumpRequest.Clear();
                    _speed = 0f;
                    _horizontalVelocity = Vector3.zero;
                    _verticalVelocity = 0f;
                    return;
                }
            }

            // Crouch and roll run first so JumpAndGravity sees their state; GroundedCheck comes
            // after it, so a jump's positive vertical speed ungrounds the hero on the same frame.
            HandleCrouchInput();
            HandleRollInput();
            JumpAndGravity();
            GroundedCheck();

            // The world keeps turning under the player after a spin; a roll still wins on the moment it starts
            float dizzyYaw = UpdateDizzy();
            if (IsRolling) RollTick();
            else if (IsDizzy) DizzyMove(dizzyYaw);
            else if (IsStaggered) DizzyMove(0f);
            else if (IsSittingIdle) DizzyMove(0f);
            else Move();

            // Runs last so idle sees this frame's _speed and Grounded.
            UpdateIdle(wantsUp);
        }

        #region Idle (sitting while still)

        /// <summary>
        /// LocksInput covers the sit-down and stand-up phases as well as the seated pose.
        /// </summary>
        public bool IsSittingIdle => _idle != null && (_idle.IsSitting || _idle.LocksInput);

        void UpdateIdle(bool wantsUp)
        {
            if (_idle == null || _input == null) return;
            // A hero becomes eligible only when there is no stick input and speed is under 0.05
            // m/s, or while already sitting, and only with no combat, aiming, water, crouch or
            // death state.
            bool eligible = (IsSittingIdle || (_input.move == Vector2.zero && _speed < 0.05f))
                && !_downed && !InCutscene && Grounded
                && !IsRolling && !IsDizzy && !IsStaggered && !IsInWater && !_crouching && !Attacking
                && (_drink == null || !_drink.IsActive)
                && (lockOnSystem == null || !lockOnSystem.IsLocked)
                && (_rangedAim == null || !_rangedAim.IsAiming)
                && (_combat == null || (!_combat.IsBlocking && !_combat.IsInBattle))   // out of battle too, and not in an attack — even though it locks the move
                && (playerStats == null || !playerStats.IsDead);
            _idle.Tick(eligible, wantsUp, UiOpen, Time.deltaTime);
        }

        public void CancelIdle() { if (_idle != null) _idle.Cancel(); }
        #endregion
        /// <summary>Hero is about to attach to a ladder or wall. Everything that changes his pose must let go.</summary>
        public void PrepareForClimb()
        {
            // The cancels run before the velocities are zeroed, so no cancelled state gets a later
            // frame to push the body.
            CancelIdle();
            CancelDizzy();
            CancelRoll();
            if (_crouching) TrySetCrouch(false);

            _horizontalVelocity = Vector3.zero;
            _externalForce = Vector3.zero;
            // Same value JumpAndGravity uses on the ground, so the climb does not begin carrying a
            // fall speed.
            _verticalVelocity = -2f;
            _speed = 0f;
            _lungeTimer = -1f;
            ClearActionInput();
        }

        bool UiOpen => GameUi.IsWindowOpen;

        void ClearInput()
        {
            ClearActionInput();
            if (_input == null) return;

            _input.move = Vector2.zero;
            _input.look = Vector2.zero;
        }

        /// <summary>
        /// The jump buffer is cleared even without an input component, so a buffered press cannot
        /// fire later.
        /// </summary>
        void ClearActionInput(bool keepSprint = false)
        {
            _jumpRequest.Clear();
            if (_input == null) return;

            _input.jump = false;
            _input.roll = false;
            _input.crouch = false;
            if (!keepSprint) _input.sprint = false;
        }

        bool Attacking => _combat != null && _combat.IsAttacking;

        void Landed(float fallSpeed)
        {
            // Falls into water, during cutscenes or while downed never count; fallSpeed is the
            // downward speed from the frame before landing.
            if (fallSpeed <= 0f || IsInWater || InCutscene || _downed) return;

            // Example with Gravity −15: landing at 10 m/s implies 100 / 30 ≈ 3.33 m; if the drop
            // from the peak was 5 m the smaller, 3.33, is used, which is a hard fall without
            // damage.
            float fallen = FallHeight(fallSpeed, Gravity,
                                      _combatAirborne ? _takeoffY : _airPeakY, transform.position.y);
            if (fallen < HardFallHeight) return;

            LastFallHeight = fallen;

            if (fallen >= FallDamageHeight && playerStats != null)
                playerStats.TakeDamage(playerStats.MaxHealth * FallDamagePerMeter * (fallen - FallDamageHeight + 1));

            // A fall that kills skips the dizzy reaction.
            if (playerStats != null && playerStats.IsDead) return;

            _dizzy?.FallFromHeight();
        }

        void GroundedCheck()
        {
            // The previous state and the fall speed are read before the probe so Landed gets the
            // speed from before any reset.
            bool wasGrounded = Grounded;
            float fallSpeed = -_verticalVelocity;

            Vector3 spherePosition = new Vector3(transform.position.x, transform.position.y - GroundedOffset, transform.position.z);
            // A positive vertical speed always means not grounded, so the first frame of a jump
            // cannot re-ground; swimming is never grounded either.
            Grounded = _verticalVelocity <= 0f && !IsSwimming
                       && (Physics.CheckSphere(spherePosition, GroundedRadius, GroundLayers, QueryTriggerInteraction.Ignore)
                           // Support that belongs to the player cannot validate the same player. Another
                           // volume overlapping this one is different: then the floor is genuinely present.
                           || StandsOnPlayerSolid(spherePosition));
            // The animator Grounded flag is updated every frame from the probe result.
            if (_hasAnimator) _animator.SetBool(CharacterAnimator.Grounded, Grounded);

            if (!wasGrounded && Grounded) Landed(fallSpeed);
            TrackAirborne();
        }
        /// <summary>
        /// Shared buffer: only the first 8 overlaps from each probe are examined.
        /// </summary>
        readonly Collider[] _groundProbe = new Collider[8];

        bool StandsOnPlayerSolid(Vector3 spherePosition)
        {
            // Probes only layers outside GroundLayers, since CheckSphere already covered those.
            int hits = Physics.OverlapSphereNonAlloc(
                spherePosition, GroundedRadius, _groundProbe, ~GroundLayers.value,
                QueryTriggerInteraction.Ignore);
            // A hit counts when its includeLayers lets the hero's layer collide with it and it is
            // not part of the hero's own hierarchy.
            for (int i = 0; i < hits; i++)
                if (CountsAsGroundFor(_groundProbe[i], gameObject.layer)
                    && !_groundProbe[i].transform.IsChildOf(transform))
                    return true;
            return false;
        }

        /// <summary>
        /// includeLayers is a bitmask of extra layers the collider interacts with: for a hero on
        /// layer 8 the test checks bit 256.
        /// </summary>
        internal static bool CountsAsGroundFor(Collider collider, int heroLayer)
        {
            return collider != null && collider.enabled && !collider.isTrigger
                && (collider.includeLayers.value & (1 << heroLayer)) != 0;
        }

        void Move()
        {
            bool rangedAiming = _rangedAim != null && _rangedAim.IsAiming;
            bool drinking = IsDrinking;
            // Sprint needs the button, free hands, no aiming, attack, drink or water, and stats
            // that allow it.
            bool sprinting = !IsCarryingCargo && !rangedAiming && !Attacking && !drinking && !IsInWater
                             && _input.sprint && (playerStats == null || playerStats.CanSprint());
            // Sprinting with movement stands the hero up out of a crouch.
            if (_crouching && sprinting && _input.move != Vector2.zero) TrySetCrouch(false);
            // Speed is built in order: base, load factor (skipped when crouching), frost, a water
            // limit that replaces everything so far, then drink, carry, attack and cutscene
            // factors. A walking carrier moves at 4 × 0.72 = 2.88 m/s before other factors.
            float targetSpeed = _crouching ? CrouchSpeed : (sprinting ? SprintSpeed : MoveSpeed);
            if (playerStats != null && !_crouching)
            {
                var load = playerStats.Load;
                targetSpeed *= sprinting ? load.SprintSpeed : load.MoveSpeed;   // overload slows the hero: crouching slips through it
            }
            if (playerStats != null && playerStats.Frost != null)
                targetSpeed *= playerStats.Frost.SpeedFactor;
            if (IsInWater) targetSpeed = _water.LimitSpeed(MoveSpeed);
            if (drinking) targetSpeed *= _drink.MoveSpeedFactor;
            if (IsCarryingCargo) targetSpeed *= 0.72f;
            if (Attacking) targetSpeed *= _combat.RangedMovementFactor;
            if (InCutscene && _cutscene != null && _cutscene.SpeedLimit > 0f)
                targetSpeed = Mathf.Min(targetSpeed, _cutscene.SpeedLimit);
            // No stick input always means a target of zero, whatever the factors above.
            if (_input.move == Vector2.zero) targetSpeed = 0f;

            // Combat gate (Elden Ring): sprinting only costs stamina while an enemy is engaged, or
            // within combatGrace seconds of the last time one was. Stamina exhaustion is independent.
            _combatPresence.Grace = combatGrace;
            // Stamina drains per second only while an enemy is engaged or within the grace time,
            // and only when actually sprinting with input outside a crouch.
            bool inCombatNow = _combatPresence.Tick(EnemyCombatDirector.IsEngaged(transform, Time.time), Time.time)
                               && sprinting && !_crouching && _input.move != Vector2.zero;
            if (inCombatNow && playerStats != null)
                playerStats.SpendStamina(playerStats.SprintStaminaCost * Time.deltaTime);
            bool lockedOn = lockOnSystem != null
                            && lockOnSystem.IsLocked
                            && lockOnSystem.CurrentTarget != null;
            bool attacking = Attacking;
            Vector3 guardFacing = Vector3.zero;
            // Guard facing is asked for only when not attacking.
            bool guarding = !attacking && _combat != null && _combat.TryGetGuardFacing(out guardFacing);

            Vector3 inputDirection = new Vector3(_input.move.x, 0.0f, _input.move.y);
            Vector3 motionDirection = Vector3.zero;

            // Strafing mode: motion follows the camera while the body faces the target or aim; a
            // melee attack stops the turn unless a ranged weapon is held, and a raised guard turns
            // below instead.
            if (lockedOn || rangedAiming)
            {
                motionDirection = CameraRelative(_input.move) * targetSpeed;
                Vector3 lookDir = rangedAiming
                    ? _rangedAim.Direction
                    : (lockOnSystem.CurrentTarget.position - transform.position);
                lookDir.y = 0f;
                bool rangedForm = _rangedAim != null && _rangedAim.HasRangedWeapon;
                if (lookDir.sqrMagnitude > 0.01f && (!attacking || rangedForm) && !guarding)
                {
                    _targetRotation = Mathf.Atan2(lookDir.x, lookDir.z) * Mathf.Rad2Deg;
                    SmoothTurnTo(_targetRotation);
                }
            }
            else
            {
                // Free mode: the body turns toward the input direction, or holds the pusher's yaw
                // while pushing a block.
                inputDirection = inputDirection.normalized;
                if (_input.move != Vector2.zero)
                {
                    _targetRotation = Mathf.Atan2(inputDirection.x, inputDirection.z) * Mathf.Rad2Deg + _mainCamera.transform.eulerAngles.y;
                    if (!attacking && !guarding)
                        SmoothTurnTo(_pusher != null && _pusher.IsPushing ? _pusher.FacingYaw : _targetRotation);

                    // Motion follows _targetRotation rather than the current facing, so the hero
                    // moves the new way at once while the body is still turning.
                    Vector3 targetDirection =
                        Quaternion.Euler(0.0f, _targetRotation, 0.0f) * Vector3.forward;
                    motionDirection = targetDirection.normalized * targetSpeed;
                }
                else
                {
                    motionDirection = Vector3.zero;
                }
            }

            // A raised guard cannot turn to face its own movement (that flicks it down), but a deliberate
            // retarget, or the soft align toward a target in range, still turns it so the weapon faces along.
            if (guarding) SmoothTurnTo(Mathf.Atan2(guardFacing.x, guardFacing.z) * Mathf.Rad2Deg);

            // Motion lunge: yaw tracks the target while the arm winds up (no zero-window homing), then
            // the body glides toward it on the animator's time.
            Vector3 motionStep = Vector3.zero;
            // During an attack stick motion is scaled down, yaw tracks the target, and the lunge
            // step is added directly to the move, outside the velocity Lerp.
            if (attacking)
            {
                motionDirection *= _combat.AttackMoveFraction;
                TrackAttackTarget(Time.deltaTime);
                motionStep = AttackMotionStep(Time.deltaTime);
            }
            if (IsSwimming)
            {
                // In water, speed changes at 45% of GroundAcceleration with input and half of
                // GroundDeceleration without, so swimming builds and sheds speed slowly.
                _horizontalVelocity = Vector3.Lerp(_horizontalVelocity, motionDirection,
                    Time.deltaTime * (_input.move != Vector2.zero ? GroundAcceleration * 0.45f : GroundDeceleration * 0.5f));
            }
            else if (Grounded)
            {
                float accel = _input.move != Vector2.zero ? GroundAcceleration : GroundDeceleration;
                // Attacks always use the acceleration rate, so an attack with no input still
                // reaches its reduced velocity quickly.
                if (attacking) accel = GroundAcceleration;   // full authority while attacking

                _horizontalVelocity = Vector3.Lerp(_horizontalVelocity, motionDirection, Time.deltaTime * accel);
            }
            else
            {
                // In the air, input steers at GroundAcceleration × AirControl (3 per second by
                // default) and momentum drains at half of GroundDeceleration.
                float accel = _input.move != Vector2.zero ? GroundAcceleration * AirControl : GroundDeceleration * 0.5f;
                _horizontalVelocity = Vector3.Lerp(_horizontalVelocity, motionDirection, Time.deltaTime * accel);
            }

            _externalForce = Vector3.Lerp(_externalForce, Vector3.zero, Time.deltaTime * ExternalDamp);

            Vector3 totalVelocity = _horizontalVelocity + _externalForce;
            // Horizontal velocity, knockback, lunge step and vertical speed go through one
            // controller Move, so collisions resolve them together.
            _controller.Move(totalVelocity * Time.deltaTime + motionStep + new Vector3(0.0f, _verticalVelocity, 0.0f) * Time.deltaTime);

            // Includes knockback, so idle eligibility and footstep volume see a pushed hero as
            // moving.
            _speed = totalVelocity.magnitude;
            UpdateAnimator(totalVelocity, lockedOn || rangedAiming);
        }

        void SmoothTurnTo(float yaw)
        {
            // _rotationVelocity is shared damping state; every code path that snaps the rotation
            // resets it to 0 so the next smooth turn does not inherit an old spin.
            float angle = Mathf.SmoothDampAngle(
                transform.eulerAngles.y,
                yaw,
                ref _rotationVelocity,
                RotationSmoothTime);
            transform.rotation = Quaternion.Euler(0.0f, angle, 0.0f);
        }

        void UpdateAnimator(Vector3 velocity, bool lockOnActive)
        {
            if (!_hasAnimator) return;

            // Digital input always reports full motion speed; analog input reports the stick
            // magnitude.
            float amount = _input.analogMovement ? _input.move.magnitude : 1f;
            CharacterAnimator.SetLocalVelocity(_animator, transform, velocity, .08f, Time.deltaTime);
            _animator.SetFloat(CharacterAnimator.MotionSpeed, amount);
            // Guard is 1 while strafing and damped over 0.15 s, so the animator's guard layer
            // blends rather than snaps.
            _animator.SetFloat(CharacterAnimator.Guard, lockOnActive ? 1f : 0f, 0.15f, Time.deltaTime);
            _animator.SetFloat(CharacterAnimator.LowHealth, playerStats != null ? InjuryWeight(playerStats.CurrentHealth, playerStats.MaxHealth) : 0f, 0.25f, Time.deltaTime);
            _animator.SetBool(CharacterAnimator.Crouch, _crouching);
            _animator.SetBool(CharacterAnimator.Wade, _water != null && _water.IsWading);
            _animator.SetBool(CharacterAnimator.Swim, IsSwimming);
        }

        /// <summary>Low-health weight for the animator: 0 above 30% health, rising to 1 at 15%.
        /// 0 at 0 health (the death clip is its own state).</summary>
        public static float InjuryWeight(float health, float maxHealth)
        {
            if (health <= 0f || maxHealth <= 0f) return 0f;
            // At 20% health InverseLerp(0.30, 0.15, 0.2) gives about 0.67; anything at or above
            // 30% gives 0 and anything at or below 15% gives 1.
            return Mathf.InverseLerp(0.30f, 0.15f, health / maxHealth);
        }

        #region Water

        void UpdateWater()
        {
            if (_water == null) return;
            bool wasSwimming = _water.IsSwimming;
            Vector3 inputDirection = _input != null && _input.move != Vector2.zero && _mainCamera != null
                ? CameraRelative(_input.move) : Vector3.zero;
            // The water component gets the full current velocity plus the camera-relative intent,
            // before movement runs this frame.
            _water.Tick(_horizontalVelocity + Vector3.up * _verticalVelocity, inputDirection, Time.deltaTime);
            if (_water.IsInWater && _crouching) TrySetCrouch(false);
            // On the frame swimming starts, attacks and drinks end, and a roll is cut short with
            // animator layer 1 cross-faded to its Empty state.
            if (_water.IsSwimming && !wasSwimming)
            {
                _combat?.CancelAttack(true);
                _drink?.CancelAndRelease();
                if (IsRolling)
                {
                    EndRoll();
                    if (_hasAnimator) _animator.CrossFadeInFixedTime("Empty", 0.1f, 1);
                }
            }
        }

        /// <summary>
        /// Reached through JumpAndGravity while swimming, replacing gravity entirely.
        /// </summary>
        void SwimFloat()
        {
            float delta = _water.FloatY - transform.position.y;
            // Target vertical speed is six times the gap to the float height, clamped to −3..2.5
            // m/s: 0.2 m below gives 1.2 m/s upward, eased in at rate 5 per second.
            _verticalVelocity = Mathf.Lerp(_verticalVelocity,
                Mathf.Clamp(delta * 6f, -3f, 2.5f), Time.deltaTime * 5f);
            // Both timeouts stay full while floating, so leaving the water neither shows free fall
            // nor allows an instant jump.
            _fallTimeoutDelta = FallTimeout;
            _jumpTimeoutDelta = JumpTimeout;
            _input.jump = false;
            if (_hasAnimator)
            {
                _animator.SetBool(CharacterAnimator.Jump, false);
                _animator.SetBool(CharacterAnimator.FreeFall, false);
            }
        }
        #endregion
        /// <summary>
        /// Callers must ensure a main camera exists; camera pitch is removed by flattening both
        /// axes.
        /// </summary>
        Vector3 CameraRelative(Vector2 move)
        {
            Vector3 forward = _mainCamera.transform.forward;
            Vector3 right = _mainCamera.transform.right;
            forward.y = 0f;
            right.y = 0f;
            forward.Normalize();
            right.Normalize();
            // The clamp keeps diagonals at the same top speed as straight input while keeping
            // partial analog input below 1.
            return Vector3.ClampMagnitude(forward * move.y + right * move.x, 1f);
        }

        float UpdateDizzy()
        {
            if (_dizzy == null || _input == null) return 0f;
            // Dizziness can build only on the ground, outside combat, aiming, water, crouch,
            // attacks and drinking, and never while downed or dead.
            bool eligible = !_downed && !UiOpen && !IsAirborne && !IsRolling && !IsInWater
                && !_crouching && !Attacking
                && (_drink == null || !_drink.IsActive)
                && (lockOnSystem == null || !lockOnSystem.IsLocked)
                && (_rangedAim == null || !_rangedAim.IsAiming)
                && (_combat == null || (!_combat.IsBlocking && !_combat.IsInBattle))
                && (playerStats == null || !playerStats.IsDead);
            // The returned yaw is the world spin for this frame, used by DizzyMove.
            return _dizzy.Tick(_input.move, eligible, Time.deltaTime);
        }

        /// <summary>
        /// Ignores stick input: momentum only bleeds off, so it also serves stagger and idle
        /// sitting with a yaw of 0.
        /// </summary>
        void DizzyMove(float yaw)
        {
            if (yaw != 0f)
            {
                // the world's spin is ground motion: it turns the body directly — no power to turn back
                transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y + yaw, 0f);
                _targetRotation = transform.eulerAngles.y;
                _rotationVelocity = 0f;
            }
            // Momentum drains faster on the ground (1.5 × GroundDeceleration) than in the air (0.5
            // ×).
            float decel = Grounded ? GroundDeceleration * 1.5f : GroundDeceleration * 0.5f;
            _horizontalVelocity = Vector3.Lerp(_horizontalVelocity, Vector3.zero, Time.deltaTime * decel);
            _externalForce = Vector3.Lerp(_externalForce, Vector3.zero, Time.deltaTime * ExternalDamp);
            Vector3 totalVelocity = _horizontalVelocity + _externalForce;
            _controller.Move(totalVelocity * Time.deltaTime + new Vector3(0f, _verticalVelocity, 0f) * Time.deltaTime);
            _speed = totalVelocity.magnitude;
            UpdateAnimator(totalVelocity, false);
        }

        public void CancelDizzy() { if (_dizzy != null) _dizzy.Cancel(); }
        public void CancelDrink() { if (_drink != null) _drink.Cancel(); }
        #region Crouch
        void HandleCrouchInput()
        {
            if (!_input.crouch) return;
            // The press is consumed even when crouching is refused, so it never fires on a later
            // frame.
            _input.crouch = false;

            if (UiOpen || IsRolling || !Grounded || IsInWater) return;

            TrySetCrouch(!_crouching);
        }

        /// <summary>
        /// Returns true when the state already matches; the cinematic flag lets a cutscene crouch
        /// even though InCutscene counts as incapacitation.
        /// </summary>
        public bool TrySetCrouch(bool crouch, bool cinematic = false)
        {
            if (crouch)
            {
                // Carrying cargo prohibits crouching.
                if (IsCarryingCargo) return false;
                if (_downed || (IsIncapacitated && (!cinematic || !InCutscene))) return false;
            }

            if (crouch == _crouching) return true;

            // Standing up fails, leaving the hero crouched, when something blocks the standing
            // capsule.
            if (!crouch && !HasHeadroom()) return false;

            _crouching = crouch;
            float newHeight = crouch ? Mathf.Min(CrouchHeight, _standHeight) : _standHeight;
            _controller.height = newHeight;
            // The centre drops by half the height loss so the feet stay put: standing 1.8 m with
            // centre 0.9 and crouching to 0.55 gives 0.9 − 0.625 = 0.275, half the new height.
            _controller.center = crouch
                ? new Vector3(_standCenter.x, _standCenter.y - (_standHeight - newHeight) * 0.5f, _standCenter.z)
                : _standCenter;

            if (_hasAnimator)
                _animator.SetBool(CharacterAnimator.Crouch, _crouching);

            return true;
        }

        bool HasHeadroom()
        {
            // The test capsule spans from just above the feet to the standing top at 90% of the
            // controller radius, ignoring the player's own layer and triggers.
            float r = _controller.radius * 0.9f;
            Vector3 bottom = transform.position + Vector3.up * (r + 0.05f);
            Vector3 top = transform.position + Vector3.up * (_standHeight - r);
            int playerLayer = 1 << gameObject.layer;
            return !Physics.CheckCapsule(bottom, top, r, ~playerLayer, QueryTriggerInteraction.Ignore);
        }
        #endregion
        #region Roll
        void HandleRollInput()
        {
            // The press is consumed before TryRoll, so a refused roll is not retried next frame.
            if (!_input.roll) return;
            _input.roll = false;
            TryRoll();
        }

        /// <summary>Rola se puder (chão, sem travar, sem estar cheio, stamina/cooldown OK). Retorna se rolou.</summary>
        public bool TryRoll()
        {
            // A combat dash in progress rules out a roll.
            if (_combat != null && _combat.IsInvulnerable) return false;   // dash already in progress
            if (IsCarryingCargo || _downed || IsIncapacitated || IsSwimming || UiOpen || IsRolling || !Grounded) return false;
            if (Time.time - _lastRollEnd < RollCooldown) return false;
            if (playerStats != null)
            {
                // Any stamina above zero is enough, provided stamina is not flagged as exhausted.
                if (playerStats.CurrentStamina <= 0f || playerStats.IsStaminaExhausted) return false;
            }

            // Without stats the roll uses the Controlado load effects, the same value the field
            // starts with.
            _rollLoad = playerStats != null ? playerStats.Load : EquipLoad.EffectsOf(LoadTier.Controlado);
            if (!_rollLoad.CanRoll)   // overload forbids rolling: warn, do nothing
            {
                if (Time.time - _overloadWarnedAt > 2f)
                {
                    _overloadWarnedAt = Time.time;
                    FloatingText.ShowText("Overburdened", transform.position + Vector3.up * 1.6f, FloatingTextStyle.Warning);
                }
                return false;
            }

            // Rolling from a crouch needs headroom to stand first; otherwise the roll is refused.
            if (_crouching && !TrySetCrouch(false)) return false;

            // sem input, rola pra frente
            Vector3 dir = _input.move != Vector2.zero ? CameraRelative(_input.move) : transform.forward;
            dir.y = 0f;
            // A forward vector with no flat component falls back to transform.forward before
            // normalising.
            if (dir.sqrMagnitude < 0.0001f) dir = transform.forward;
            _rollDirection = dir.normalized;

            playerStats?.SpendStamina(RollStaminaCost * _rollLoad.RollStaminaCost);
            _combat?.CancelAttack(false);   // drops the damage window so it can't hit while rolling
            // The body snaps to the roll direction and the turn damping is reset, so Move does not
            // turn it back when the roll ends.
            transform.rotation = Quaternion.LookRotation(_rollDirection);
            _targetRotation = transform.eulerAngles.y;
            _rotationVelocity = 0f;
            _rollTimer = 0f;
            // A new roll opens a new perfect-dodge claim.
            _perfectDodgeClaimed = false;

            if (_hasAnimator)
                _animator.CrossFadeInFixedTime("Roll", 0.05f, 1);

            Sfx.Play("core:roll", transform.position);
            return true;
        }

        public void CancelRoll()
        {
            if (!IsRolling) return;
            EndRoll();
        }

        void RollTick()
        {
            _rollTimer += Time.deltaTime;
            // Normalised roll progress, clamped to 0..1.
            float t = Mathf.Clamp01(_rollTimer / Mathf.Max(0.01f, RollDuration));

            // catapult: junta arranca rápida e desacelera até o fim
            float speed = Mathf.Lerp(RollSpeedStart, RollSpeedEnd, t * t) * _rollLoad.RollSpeed;
            // Momentum from before the roll is overwritten, while vertical speed keeps applying
            // gravity below.
            _horizontalVelocity = _rollDirection * speed;
            _externalForce = Vector3.Lerp(_externalForce, Vector3.zero, Time.deltaTime * ExternalDamp);
            _controller.Move((_horizontalVelocity + _externalForce) * Time.deltaTime
                             + Vector3.up * (_verticalVelocity * Time.deltaTime));

            _speed = _horizontalVelocity.magnitude;
            if (_hasAnimator)
                CharacterAnimator.SetLocalVelocity(_animator, transform, _horizontalVelocity, .05f, Time.deltaTime);

            if (t >= 1f) EndRoll();
        }

        /// <summary>
        /// Also reached from CancelRoll and from entering swimming; each path stamps _lastRollEnd
        /// for the cooldown.
        /// </summary>
        void EndRoll()
        {
            _rollTimer = -1f;
            _lastRollEnd = Time.time;
            // entra na corrida transicionando: o update decide a velocidade alvo
            _horizontalVelocity = _rollDirection * Mathf.Min(RollSpeedEnd, MoveSpeed);
        }
        #endregion
        void JumpAndGravity()
        {
            // The press is consumed into the buffer, tagged with whether an attack was running,
            // and dropped whenever a jump is currently impossible.
            _jumpRequest.BufferTime = JumpBufferTime;
            bool jumpPressed = _input.jump;
            _input.jump = false;
            if (jumpPressed) _jumpRequest.Press(Time.time, Attacking);
            if (_downed || IsIncapacitated || UiOpen || IsRolling
                || (playerStats != null && !playerStats.CanJump()))
                _jumpRequest.Clear();

            // Swimming clears the buffer and floats instead of applying gravity.
            if (IsSwimming)
            {
                _jumpRequest.Clear();
                SwimFloat();
                return;
            }
            if (Grounded)
            {
                _fallTimeoutDelta = FallTimeout;

                if (_hasAnimator)
                {
                    _animator.SetBool(CharacterAnimator.Jump, false);
                    _animator.SetBool(CharacterAnimator.FreeFall, false);
                }

                // A small constant downward speed replaces built-up gravity on the ground, so
                // standing does not accumulate fall speed.
                if (_verticalVelocity < 0.0f) _verticalVelocity = -2f;
                // During an attack a jump is allowed only once the combat controller reports a
                // jump cancel.
                bool canJump = !IsCarryingHeavyCargo && !_downed && !IsIncapacitated && !UiOpen && !IsRolling
                               && _jumpTimeoutDelta <= 0f
                               && (playerStats == null || playerStats.CanJump())
                               && (!Attacking || _combat.CanJumpCancel);
                // A buffered press jumps as soon as it is allowed; a fresh press outside an attack jumps at once.
                if (_jumpRequest.TryConsume(Time.time, canJump)
                    || (jumpPressed && !Attacking && canJump))
                {
                    // A crouched hero without headroom cannot jump; the return also skips this
                    // frame's gravity step.
                    if (_crouching && !TrySetCrouch(false)) return;
                    if (Attacking) _combat.FinishAttackForJump();
                    _jumpTimeoutDelta = JumpTimeout;

                    if (playerStats != null) playerStats.SpendStamina(playerStats.JumpStaminaCost);

                    // Solves v = √(2gh) for the configured height.
                    _verticalVelocity = Mathf.Sqrt(JumpHeight * -2f * Gravity);

                    // leaving the water
                    _water?.JumpedOut();

                    if (_hasAnimator) _animator.SetBool(CharacterAnimator.Jump, true);
                }
                // The jump cooldown runs only on the ground; with 0.5 s the next jump waits half a
                // second after landing.
                if (_jumpTimeoutDelta >= 0.0f) _jumpTimeoutDelta -= Time.deltaTime;
            }
            else
            {
                _jumpTimeoutDelta = JumpTimeout;
                // FreeFall turns on only after FallTimeout of continuous air time.
                if (_fallTimeoutDelta >= 0.0f) _fallTimeoutDelta -= Time.deltaTime;
                else if (_hasAnimator) _animator.SetBool(CharacterAnimator.FreeFall, true);
                _input.jump = false;
            }

            if (_verticalVelocity < _terminalVelocity)
            {
                // Hang gravity applies only after the apex, so the rise of a launch keeps full
                // gravity.
                bool hanging = _verticalVelocity <= 0f && Time.time < _airHangUntil;
                _verticalVelocity += Gravity * (hanging ? AirHangGravityScale : 1f) * Time.deltaTime;
            }
        }

        void OnDrawGizmosSelected()
        {
            Color transparentGreen = new Color(0f, 1f, 0f, 0.35f);
            Color transparentRed = new Color(1f, 0f, 0f, 0.35f);

            if (Grounded) Gizmos.color = transparentGreen;
            else Gizmos.color = transparentRed;

            // Draws the same sphere GroundedCheck probes, green when grounded and red when not.
            Gizmos.DrawSphere(
                new Vector3(transform.position.x, transform.position.y - GroundedOffset, transform.position.z),
                GroundedRadius);
        }
        /// <summary>
        /// Reused list so footstep events do not allocate.
        /// </summary>
        readonly List<AnimatorClipInfo> _footstepClips = new List<AnimatorClipInfo>(16);

        /// <summary>Disparado por animation event nas clips de locomoção: toca o passo na superfície embaixo do herói.</summary>
        public event System.Action Stepped;

        /// <summary>
        /// Animation event: blended locomotion clips each fire their own events, so only the
        /// heaviest-weighted clip is let through.
        /// </summary>
        void OnFootstep(AnimationEvent animationEvent)
        {
            if (_animator == null) return;
            _animator.GetCurrentAnimatorClipInfo(0, _footstepClips);
            AnimationClip active = null;
            float heaviest = 0f;
            foreach (AnimatorClipInfo info in _footstepClips)
            {
                if (info.weight <= heaviest) continue;
                active = info.clip;
                heaviest = info.weight;
            }
            // Only the heaviest blended clip plays its footstep events.
            if (animationEvent.animatorClipInfo.clip != active) return;

            // When the water component plays its own step, the ground step and the Stepped event
            // are skipped.
            if (_water != null && _water.Step()) return;
            Footsteps.Step(transform.position, GroundLayers, FootstepVolume());
            Stepped?.Invoke();
        }

        void OnLand(AnimationEvent animationEvent)
        {
            // Light landings blended under half weight and landings in water make no sound.
            if (animationEvent.animatorClipInfo.weight > 0.5f && !IsInWater)
                Footsteps.Land(transform.position, GroundLayers);
        }

        float FootstepVolume()
        {
            if (_crouching) return 0.55f;
            // Volume scales with speed: 2 m/s at MoveSpeed 4 gives 0.85, 5.5 m/s between 4 and 7
            // gives 1.1, and a crouch is always 0.55.
            if (_speed <= MoveSpeed) return Mathf.Lerp(0.7f, 1f, _speed / Mathf.Max(0.1f, MoveSpeed));
            return Mathf.Lerp(1f, 1.2f, Mathf.InverseLerp(MoveSpeed, SprintSpeed, _speed));
        }

        public void ApplyKnockback(Vector3 force)
        {
            // Combat invulnerability blocks knockback; the roll window does not.
            if (_combat != null && _combat.IsInvulnerable) return;
            force.y = 0f;
            // Replaces any current knockback rather than adding to it, and only the horizontal
            // part is kept.
            _externalForce = force;
        }

        public void Plunge(float downwardSpeed)
        {
            // Any pull cancels the air hang, even when it is then ignored because the hero is
            // grounded.
            _airHangUntil = 0f;   // a pull is always down
            if (Grounded || downwardSpeed <= 0f) return;
            _combatAirborne = true;
            // Only speeds up a fall: an existing faster downward speed is kept.
            _verticalVelocity = Mathf.Min(_verticalVelocity, -downwardSpeed);
        }

        public void AirLaunch(float height, float hang)
        {
            // Downed, in water, or climbing: no launch.
            if (height <= 0f || _downed || IsSwimming || IsClimbing) return;
            // Hang ends at rise time plus hang: a launch speed of 6 m/s under −15 gravity peaks
            // after 0.4 s, so hang 0.3 holds until 0.7 s from now.
            float speed = AttackData.LaunchSpeed(height, Gravity);
            _verticalVelocity = Mathf.Max(_verticalVelocity, speed);   // never a second jump on top
            _airHangUntil = Time.time + speed / Mathf.Max(0.01f, Mathf.Abs(Gravity)) + Mathf.Max(0f, hang);
            if (Grounded) _water?.JumpedOut();   // the ground-reset step does this on jump frames
            _combatAirborne = true;
            // Forcing Grounded false makes the next JumpAndGravity take the airborne branch and
            // keep the launch speed.
            Grounded = false;
            _jumpTimeoutDelta = JumpTimeout;
        }
        /// <summary>
        /// Null whenever no lock is held, so callers need not check the lock-on system themselves.
        /// </summary>
        public Transform LockedTarget => lockOnSystem != null && lockOnSystem.IsLocked ? lockOnSystem.CurrentTarget : null;
        #region Attack lunge
        /// <summary>Direção do corte calculada na hora: input da câmera se houver, senão pra onde o herói olha. Usado pelo combo comprometido.</summary>
        public Vector3 AttackAimDirection
        {
            get
            {
                // Uses the camera-relative stick when there is one; otherwise the current facing.
                if (_input != null && _input.move != Vector2.zero && _mainCamera != null)
                {
                    Vector3 input = CameraRelative(_input.move);
                    if (input.sqrMagnitude > 0.0001f) return input.normalized;
                }
                return transform.forward;
            }
        }

        /// <summary>Body glide for the attack window. With a target the step ends when the hero stands within
        /// stopDistance of it; without one the hero advances stepDistance along where it faces.</summary>
        public void BeginAttackMotion(Transform target, float maxDistance, float stepDistance, float stopDistance, float duration)
        {
            // Tracking is on only with a target; EndAttackTracking turns it off while the glide
            // continues.
            _attackTarget = target;
            _attackTracking = target != null;
            _lungeStop = Mathf.Max(0f, stopDistance);
            _lungeDuration = Mathf.Max(0.01f, duration);
            _lungeTimer = 0f;

            Vector3 toTarget = target != null ? target.position - transform.position : AttackAimDirection;
            toTarget.y = 0f;
            // The body snaps to face the target or aim direction so the glide starts along it.
            if (toTarget.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(toTarget.normalized);
                _targetRotation = transform.eulerAngles.y;   // so Move doesn't spin back
                _rotationVelocity = 0f;
            }
            _lungeDirection = transform.forward;
            // With a target at 3 m, stop 1 and max 1.5 the glide is 1.5 m; at 1.8 m it is 0.8 m;
            // already inside the stop distance it is 0.
            _lungeDistance = target != null
                ? Mathf.Clamp(HorizontalDistanceTo(target) - _lungeStop, 0f, Mathf.Max(0f, maxDistance))
                : Mathf.Max(0f, stepDistance);
        }

        /// <summary>Body slide backwards for a hit reaction or a miss: straight back, no turning.</summary>
        public void BeginAttackRetreat(float distance, float duration)
        {
            _attackTarget = null;
            _attackTracking = false;
            _lungeStop = 0f;
            _lungeDuration = Mathf.Max(0.01f, duration);
            _lungeTimer = 0f;
            // The direction is fixed at call time, and with no target the step never turns.
            _lungeDirection = -transform.forward;
            _lungeDistance = Mathf.Max(0f, distance);
        }

        /// <summary>Stops turning toward the target for the rest of the attack.</summary>
        public void EndAttackTracking() => _attackTracking = false;

        public void EndAttackMotion()
        {
            _attackTarget = null;
            _attackTracking = false;
            _lungeTimer = -1f;
            // Ending the motion also ends any air hang, so the hero falls at normal gravity.
            _airHangUntil = 0f;
        }

        void TrackAttackTarget(float dt)
        {
            // Only turns while tracking is on and a target remains.
            if (!_attackTracking || _attackTarget == null) return;
            Vector3 to = _attackTarget.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude < 0.0001f) return;
            float target = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float yaw = Mathf.MoveTowardsAngle(transform.eulerAngles.y, target, AttackTrackingSpeed * dt);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Resetting _rotationVelocity keeps SmoothTurnTo from swinging back with stale
            // momentum.
            _targetRotation = yaw;   // Move must not pull the yaw back off the target
            _rotationVelocity = 0f;
        }

        Vector3 AttackMotionStep(float dt)
        {
            // Called only from Move during an attack, so the glide advances only on frames that
            // run Move.
            if (_lungeTimer < 0f) return Vector3.zero;

            // Each frame moves by the eased progress made this frame, so the steps add up to
            // _lungeDistance: over a 0.2 s glide of 2 m, the first 0.1 s covers 1.5 m.
            float u0 = Mathf.Clamp01(_lungeTimer / _lungeDuration);
            _lungeTimer += dt;
            float u1 = Mathf.Clamp01(_lungeTimer / _lungeDuration);
            if (u1 >= 1f) _lungeTimer = -1f;

            // The glide distance is fixed at the start; with a target the direction follows it live
            // and the step never crosses the stop distance.
            float distance = _lungeDistance * (EaseOut(u1) - EaseOut(u0));
            Vector3 dir = _lungeDirection;
            if (_attackTarget != null)
            {
                Vector3 to = _attackTarget.position - transform.position;
                to.y = 0f;
                float len = to.magnitude;
                if (len > 0.001f) dir = to / len;
                distance = Mathf.Min(distance, Mathf.Max(0f, len - _lungeStop));
            }

            return dir * distance;
        }

        /// <summary>
        /// Quadratic ease-out: fast at the start, zero slope at the end.
        /// </summary>
        static float EaseOut(float u) { float i = 1f - u; return 1f - i * i; }

        /// <summary>
        /// Flat distance ignoring height, so a target on a ledge does not lengthen the glide.
        /// </summary>
        float HorizontalDistanceTo(Transform target)
        {
            Vector3 d = target.position - transform.position;
            d.y = 0f;
            return d.magnitude;
        }
        #endregion
    }
}
