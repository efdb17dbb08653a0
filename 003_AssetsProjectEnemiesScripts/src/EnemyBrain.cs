/*
 * Drives one enemy's behaviour as a frame-by-frame state machine: patrolling, chasing,
 * investigating, attacking, returning home and reacting to hits. Update refreshes posture, lets
 * field-boss pursuit, climbing and spawning take the frame first, then works out sight,
 * reachability, territory and engagement before dispatching to the handler for currentState. Those
 * handlers share currentState, _stateTimer and _engagedUntil, and each one moves to the next state
 * by assigning currentState or calling a Begin method. While the enemy fights, it reports to an
 * EnemyCombatDirector every frame, which hands back an attacker or waiting role. Hits from outside
 * (parry, posture break, poise loss, launch, critical) go through Interrupt or Flinch, which
 * cancel the current move and tell the director that any attack has ended.
 */
using System;
using System.Linq;
using UnityEngine;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Feedback;
using Assets.Project.Enemies.Scripts.Setup;

namespace Assets.Project.Enemies.Scripts
{
    /// <summary>
    /// Every combat interface below is served by the same state machine: parries, posture breaks,
    /// launches, interrupts and critical executions all end up setting currentState.
    /// </summary>
    public class EnemyBrain : MonoBehaviour, IParryable, ICriticalTarget, IPostureTarget, ILaunchReceiver,
        IInterruptTarget, ICriticalExecutionTarget
    {
        /// <summary>
        /// Update treats AttackWindup, AttackActive, AttackRecover, Staggered, Roaring and Flinched
        /// as committed: while in any of these, sight changes, territory checks and provocation
        /// cannot switch the state.
        /// </summary>
        public enum State { Patrol, Chase, Investigate, AttackWindup, AttackActive, AttackRecover, ReturnHome, Staggered, Roaring, Flinched, Guard, Rush, Prayer }

        /// <summary>
        /// Lazily cached EnemyEvasion; _evasionChecked stays true after the first lookup, so a
        /// missing component is searched for only once and null is then returned from the cache.
        /// </summary>
        private EnemyEvasion _evasion;
        private bool _evasionChecked;
        [Header("Chefe de campo")]
        [Tooltip("Raio de perseguição em combate, separado da patrulha. 0 mantém a regra normal/da arena."), Min(0f)]
        public float fieldBossPursuitRadius;
        /// <summary>
        /// Set on the first engaged frame of a field boss and cleared by BeginFieldEvade; while it
        /// is true, leaving the territory triggers an evade instead of a normal return.
        /// </summary>
        private bool _fieldPursuitActive;
        /// <summary>
        /// True from BeginFieldEvade until the boss is back near home; while set, the boss ignores
        /// damage, parries, poise, posture, launches and alerts.
        /// </summary>
        private bool _fieldEvading;
        /// <summary>
        /// Seconds spent on the current forced return; at 20 the boss is teleported home.
        /// </summary>
        private float _fieldReturnTime;
        /// <summary>
        /// Seconds the pursuing boss has stayed within 0.2 m of _fieldProgressPosition while the
        /// target was far away or on another level; more than 6 starts an evade.
        /// </summary>
        private float _fieldNoProgress;
        /// <summary>
        /// Reference point for _fieldNoProgress; it is moved only when the boss makes progress or
        /// the stall conditions stop holding, so slow creeping under 0.2 m still counts as a stall.
        /// </summary>
        private Vector3 _fieldProgressPosition;
        [Header("AI Settings")]
        public State currentState = State.Patrol;
        /// <summary>
        /// The current combat target. It starts as the object tagged Player, but SetCombatTarget
        /// can replace it with a faction or encounter opponent, and all distance and sight checks
        /// use it.
        /// </summary>
        public Transform player;

        [Header("Território")]
        [Tooltip("Objeto que marca o centro da área — normalmente o EnemySpawner. Vazio = a posição onde o inimigo nasceu.")]
        public Transform homeAnchor;
        [Tooltip("Raio da área que o inimigo não abandona. 0 = sem limite (comportamento antigo).")]
        public float leashRadius;
        [Tooltip("O equilíbrio volta inteiro ao começar um ataque novo (as emendas de combo não contam). Padrão desligado: só a espera enche.")]
        public bool poiseRefillOnAttack;

        private EnemyController _controller;
        private EnemyVision _vision;
        private EnemyNavigation _navigation;
        private EnemyCombatMovement _combatMove;
        private EnemyAttack _attack;
        private EnemyHealth _health;
        private BossFury _fury;
        private EnemyIdentity _identity;

        /// <summary>
        /// Seconds spent in the current stagger; it is compared against _staggerDuration, and the
        /// critical methods lengthen or cut the stagger by moving the duration relative to this
        /// timer.
        /// </summary>
        private float _staggerTimer;
        private float _staggerDuration;
        /// <summary>
        /// Set by BeginCritical when a critical is about to run; together with _criticalTaken it
        /// closes IsOpenToCritical, so the same stagger cannot be claimed twice.
        /// </summary>
        private bool _criticalReserved;
        private bool _criticalTaken;
        /// <summary>
        /// Marks a stagger caused by a launch; IsStaggered excludes it, so an airborne enemy is not
        /// open to a critical.
        /// </summary>
        private bool _juggled;
        private bool _juggleLanded;
        private float _juggleAirTime;
        /// <summary>
        /// Upper bound on time counted as airborne; after 4 s the juggle is treated as landed even
        /// if the controller still reports IsAirborne.
        /// </summary>
        private const float MaxJuggleAirTime = 4f;
        internal const float JuggleQuickRecover = 0.15f;
        /// <summary>
        /// Cached critical interface of the current target, kept valid by PlayerCritical through
        /// _playerCriticalOf.
        /// </summary>
        private ICriticalTarget _playerCritical;
        private Transform _playerCriticalOf;
        /// <summary>
        /// Seconds in Chase without direct sight; when it reaches loseTargetDelay the enemy
        /// switches to Investigate at the last seen position.
        /// </summary>
        private float _lostTargetTimer;
        /// <summary>
        /// Shared by windup, active, recover, roar and flinch; every transition between them resets
        /// it to 0, so each handler measures time from its own start.
        /// </summary>
        private float _stateTimer;
        /// <summary>
        /// Absolute Time.time until which the enemy counts as engaged; writing 0 ends engagement at
        /// once.
        /// </summary>
        private float _engagedUntil;
        /// <summary>
        /// Seconds spent walking toward the investigate point; compared with
        /// investigateTravelTimeout.
        /// </summary>
        private float _investigateTravel;
        /// <summary>
        /// Seconds the target has been in direct sight but unreachable by navigation.
        /// </summary>
        private float _unreachableTime;
        /// <summary>
        /// Looked up from the target on demand in ReportToDirector and set to null whenever the
        /// target changes.
        /// </summary>
        private EnemyCombatDirector _director;
        private EnemyCombatDirector.Role _role;
        /// <summary>
        /// True while circling a ring slot or approaching directly; while it is set, Update skips
        /// the navigation stuck check, because that movement does not follow a path.
        /// </summary>
        private bool _inRing;
        private Camera _viewCamera;
        private Vector3 _investigatePosition;
        private float _searchTimer;
        private bool _patrolResting;
        private float _patrolRestTimer;
        private bool _arrivedAtInvestigatePoint;
        private bool _looksAround;
        private float _lookGlanceTimer;
        private float _lookYawTarget;
        private Vector3 _homePosition;
        /// <summary>
        /// Ally that provoked this enemy; while non-null, TickProvoked takes over the frame for up
        /// to _provokeTimer seconds.
        /// </summary>
        private Transform _provokedBy;
        private float _provokeTimer;
        /// <summary>
        /// Set only for attacks against a provoking ally; AttackTarget returns it while
        /// _attackingAlly is true, and such attacks are never reported to the director.
        /// </summary>
        private Transform _attackTarget;
        private bool _attackingAlly;
        /// <summary>
        /// Vertical gap below which two points count as the same floor; used for ring eligibility,
        /// direct approach and fallback direct moves.
        /// </summary>
        private const float SameLevelHeight = 1.5f;

        /// <summary>
        /// Written only by SetEncounterTarget and never set back to false in this class, so after
        /// the first accepted encounter target, SetFactionTarget always returns false.
        /// </summary>
        public bool EncounterOwnsTarget { get; private set; }

        /// <summary>
        /// Same as SetCombatTarget, but on success it also locks out later faction retargeting.
        /// </summary>
        public bool SetEncounterTarget(Transform target)
        {
            var accepted = SetCombatTarget(target);
            if (accepted) EncounterOwnsTarget = true;
            return accepted;
        }

        /// <summary>
        /// Faction retargeting is ignored once an encounter has claimed the target.
        /// </summary>
        internal bool SetFactionTarget(Transform target) => !EncounterOwnsTarget && SetCombatTarget(target);

        private bool SetCombatTarget(Transform target)
        {
            // A null target is refused; the current target is accepted without any reset, so
            // repeated calls do not interrupt an ongoing chase.
            if (target == null || target == player) return target != null;
            // Never preempt a committed action or a stagger. AttackDirector decides the
            // next round; a faction merely provides the opponent it should evaluate.
            if (currentState == State.AttackWindup || currentState == State.AttackActive ||
                currentState == State.AttackRecover || currentState == State.Staggered ||
                currentState == State.Flinched || currentState == State.Roaring) return false;

            // Leaves the old director before clearing the reference, so the previous fight
            // releases this enemy's slot; ReportToDirector then finds the new target's director.
            LeaveCombat();
            _director = null;
            player = target;
            _attackingAlly = false;
            _attackTarget = null;
            // Clearing the cache owner makes PlayerCritical look up the new target's critical
            // interface on the next read.
            _playerCriticalOf = null;
            _playerCritical = null;
            _vision?.Remember(target.position);
            // Engagement memory and a remembered position let the enemy pursue the new target
            // right away, even before it sees it.
            _engagedUntil = Time.time + engagedMemory;
            currentState = State.Chase;
            return true;
        }

        private EnemyEvasion Evasion
        {
            get
            {
                // A component looked up as null is also cached, so adding EnemyEvasion later has
                // no effect.
                if (!_evasionChecked)
                {
                    _evasion = GetComponent<EnemyEvasion>();
                    _evasionChecked = true;
                }
                return _evasion;
            }
        }
        /// <summary>
        /// While the evasion component reports it is hidden, AcceptFieldBossDamage refuses all
        /// damage.
        /// </summary>
        internal bool EvasionHidden => Evasion != null && Evasion.Hidden;

        // Sorts and menaces instead of closing when evasion owns the movement.
        private bool EvasionSteers(float distanceToPlayer, bool canSeePlayer, bool sameLevel)
        {
            // When evasion takes over the steering, the ring flag and path are cleared so
            // navigation does not fight the evasion movement this frame.
            if (Evasion == null || !Evasion.Steer(player, distanceToPlayer, canSeePlayer, sameLevel)) return false;
            _inRing = false;
            _navigation.ClearPath();
            return true;
        }

        // A committed windup unravels when the hero stops offering the exchange.
        private bool EvasionBreaksWindup(float distanceToPlayer, bool canSeePlayer)
        {
            // Ally attacks are never broken, and neither is a windup past 65% of its length; with
            // WindupTime 1.0 s, evasion can break it only during the first 0.65 s.
            if (_attackingAlly || Evasion == null || _stateTimer > _attack.WindupTime * 0.65f || !Evasion.WantsToBreak(distanceToPlayer, canSeePlayer)) return false;
            _attack.CancelMove();
            // The Empty action takes the windup animation down, and the director is told the
            // attack ended so the attacker role can move on.
            _controller?.PlayAction("Empty", 0.1f);
            currentState = State.Chase;
            _director?.NotifyAttackFinished(this, Time.time);
            return true;
        }

        /// <summary>
        /// Applies only to a boss with territory and a positive pursuit radius, and not when its
        /// health belongs to a training setup or gives no rewards.
        /// </summary>
        public bool FieldPursuitEnabled => IsBoss && HasTerritory && fieldBossPursuitRadius > 0f && (_health == null ||
            !_health.NoRewards && _health.TrainingOwner == null);

        public bool IsFieldBossEvading => _fieldEvading;

        /// <summary>
        /// Example: leash 10, pursuit 25 gives 25 while engaged or pursuing and 10 otherwise;
        /// ClampToTerritory, the engage checks and the evade limit all use this value.
        /// </summary>
        public float CombatTerritoryRadius => FieldPursuitEnabled && (IsEngaged || _fieldPursuitActive) ?
            Mathf.Max(leashRadius, fieldBossPursuitRadius) : leashRadius;

        /// <summary>
        /// Damage gate for field bosses. It refuses damage while hidden or evading, and a hit from
        /// a target beyond max(leash, pursuit) + leashMargin starts an evade instead of landing;
        /// with 10, 25 and 2, a target 28 m from home triggers it.
        /// </summary>
        internal bool AcceptFieldBossDamage()
        {
            if (EvasionHidden) return false;
            // May be called before Start has run, so components are cached here if needed.
            if (_navigation == null) CacheComponents();
            if (!FieldPursuitEnabled) return true;
            if (_fieldEvading) return false;
            if (player != null && DistanceFromHome(player.position) > Mathf.Max(leashRadius, fieldBossPursuitRadius) + leashMargin)
            {
                BeginFieldEvade();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when field pursuit owns this frame: either the boss is evading home, or it
        /// has just started evading. Update then skips all other logic.
        /// </summary>
        private bool TickFieldPursuit()
        {
            if (!FieldPursuitEnabled) return false;
            if (_fieldEvading)
            {
                // Accumulates only while evading; each new evade starts it again from 0 in
                // BeginFieldEvade.
                _fieldReturnTime += Time.deltaTime;
                // A blocked retreat still ends: after a while the boss is placed back home.
                if (_fieldReturnTime >= 20f)
                {
                    // The CharacterController is switched off around the teleport and then
                    // restored to its previous enabled state, so the direct transform write is not
                    // undone by it.
                    var character = GetComponent<CharacterController>();
                    bool enabled = character != null && character.enabled; if (character != null) character.enabled = false;
                    transform.position = HomePosition;
                    if (character != null) character.enabled = enabled;
                    _navigation.ClearPath();
                }
                // The arrival radius has a 1 m floor. Leash 10 with fraction 0.6 ends the return
                // at 6 m; a tiny leash still ends at 1 m.
                if (DistanceFromHome(transform.position) <= Mathf.Max(1f, leashRadius * leashReturnFraction))
                {
                    _fieldEvading = false; _fieldNoProgress = 0f;
                    BeginPatrol();
                }
                else ReturnHomeTick();
                return true;
            }

            // Pursuit starts on the first engaged frame, and the stall reference is taken from the
            // current position.
            if (!_fieldPursuitActive && IsEngaged)
            {
                _fieldPursuitActive = true;
                _fieldProgressPosition = transform.position;
                _fieldNoProgress = 0f;
            }
            if (!_fieldPursuitActive) return false;

            // A stall only counts while not mid-attack, while the target is on another level or
            // farther than max(8, waitDistance + 3), and while the boss has moved less than 0.2 m
            // from the reference.
            bool committed = currentState == State.AttackWindup || currentState == State.AttackActive || currentState == State.AttackRecover;
            if (!committed && (!SameLevel(player.position) || FlatDistance(transform.position, player.position) > Mathf.Max(8f, _combatMove.waitDistance + 3f)) &&
                FlatDistance(transform.position, _fieldProgressPosition) < 0.2f) _fieldNoProgress += Time.deltaTime;
            else { _fieldProgressPosition = transform.position; _fieldNoProgress = 0f; }
            // The boss evades when the target is not targetable, when the target or the boss is
            // beyond the widened radius plus margin, when it has been unreachable for over 3 s, or
            // when it has stalled for over 6 s.
            float limit = CombatTerritoryRadius + leashMargin;
            if (!_vision.IsTargetable(player) || DistanceFromHome(player.position) > limit
                || DistanceFromHome(transform.position) > limit || _unreachableTime > 3f || _fieldNoProgress > 6f)
            {
                BeginFieldEvade();
                return true;
            }
            // While pursuit holds, engagement is kept alive every frame, so the boss does not lose
            // interest while the target is merely out of its sight cone.
            _engagedUntil = Time.time + engagedMemory;
            return false;
        }

        /// <summary>
        /// A single full reset for a retreating field boss: it clears timers, reaction flags,
        /// posture, poise, launch resistance, the current move, any ally attack, director
        /// membership, fury and health, then enters ReturnHome. The guard keeps repeated calls from
        /// resetting again.
        /// </summary>
        private void BeginFieldEvade()
        {
            if (_fieldEvading) return;
            _fieldEvading = true; _fieldPursuitActive = false; _fieldReturnTime = 0f;
            _engagedUntil = 0f; _lostTargetTimer = _unreachableTime = _stateTimer = 0f; _provokedBy = null;
            _juggled = _juggleLanded = false; _criticalReserved = _criticalTaken = false;
            _posture.Recover(); _poise.Refill(); _launchResistance.Clear();
            _attack?.CancelMove(); EndAllyAttack(); LeaveCombat();
            _controller?.StopMovement(true); _controller?.PlayAction("Empty", 0.1f);
            _navigation?.ClearPath(); _fury?.ResetEncounter(); _health?.RestoreForReturn();
            currentState = State.ReturnHome;
        }

        // ----- Direção de combate (revezamento, recuo, agro) -----

        /// <summary>Já enxergou o jogador (ou levou um golpe) há pouco: fica na briga — enxerga em volta toda, mais longe.</summary>
        public bool IsEngaged => Time.time < _engagedUntil;

        /// <summary>Até onde ainda enxerga o jogador já na briga: o alcance da visão, folgado.</summary>
        public float EngagedRange =>
            Mathf.Max((_vision != null ? _vision.detectionRange : 10f) * engagedRangeMultiplier, engagedMinRange);

        /// <summary>
        /// Requires the BossFury component to be present and enabled; enemies without fury are
        /// never treated as bosses.
        /// </summary>
        public bool IsBoss => _fury != null && _fury.enabled;

        /// <summary>Papel na batalha do alvo atual, conforme a central.</summary>
        public EnemyCombatDirector.Role CombatRole => _role;

        /// <summary>
        /// True only while the cached director still lists this enemy.
        /// </summary>
        public bool InCombat => _director != null && _director.Contains(this);

        /// <summary>
        /// Sent to the director in every report; this class only passes it along.
        /// </summary>
        public bool IndependentAttacks { get; set; }

        /// <summary>
        /// During an ally attack with a live ally transform, every attack call aims at the ally;
        /// otherwise at the combat target.
        /// </summary>
        private Transform AttackTarget => _attackingAlly && _attackTarget != null ? _attackTarget : player;

        // ----- Território (âncora + raio) -----

        /// <summary>Centro da área: a âncora se existir, senão a posição onde o inimigo nasceu.</summary>
        public Vector3 HomePosition => homeAnchor != null ? homeAnchor.position : _homePosition;

        /// <summary>
        /// A positive leashRadius is what turns on territory clamping, returns home and limited
        /// patrol.
        /// </summary>
        public bool HasTerritory => leashRadius > 0f;

        /// <summary>Define a área depois de criado.</summary>
        public void SetTerritory(Transform anchor, float radius)
        {
            // With a null anchor, the current position becomes the new home, not the spawn point.
            homeAnchor = anchor;
            leashRadius = radius;
            if (anchor == null) _homePosition = transform.position;
        }

        private void Awake()
        {
            // Spawn position captured here, before any movement, as the fallback home.
            _homePosition = transform.position;
        }

        /// <summary>
        /// CacheComponents runs here because neighbouring components may not be ready during Awake.
        /// </summary>
        void Start()
        {
            CacheComponents();
            // Makes sure every brain has an EnemyFactionCombat beside it, adding one at runtime if
            // none exists.
            if (GetComponent<EnemyFactionCombat>() == null) gameObject.AddComponent<EnemyFactionCombat>();

            if (player == null)
                player = GameObject.FindGameObjectWithTag("Player")?.transform;

            // The first frame starts with a patrol pause and a random look-around instead of
            // walking at once.
            if (_navigation != null) BeginPatrolRest();
        }

        // Awake dos componentes vizinhos pode não ter rodado ainda quando o Awake do IA roda.
        // Chamado no Start para garantir que GetComponent retorne algo não-null.
        private void CacheComponents()
        {
            _controller = GetComponent<EnemyController>();
            _vision = GetComponent<EnemyVision>();
            _navigation = GetComponent<EnemyNavigation>();
            _combatMove = GetComponent<EnemyCombatMovement>();
            _attack = GetComponent<EnemyAttack>();
            _health = GetComponent<EnemyHealth>();
            _fury = GetComponent<BossFury>();
            _identity = GetComponent<EnemyIdentity>();
            if (player == null)
                player = GameObject.FindGameObjectWithTag("Player")?.transform;
        }

        /// <summary>
        /// Releases the director slot, so a disabled enemy does not keep holding a ring position or
        /// the attacker role.
        /// </summary>
        private void OnDisable()
        {
            LeaveCombat();
        }

        /// <summary>
        /// Order matters. A playing critical reaction overrides everything, posture recovers before
        /// any target checks, field pursuit, climbing and spawning can each take the whole frame,
        /// and state changes happen before the state's own handler runs.
        /// </summary>
        void Update()
        {
            // During a system-driven reaction the character is not using its combat body.
            // Stop AI translation before it can overwrite the critical-reaction controller.
            if (TryGetComponent<EnemyCriticalReaction>(out var criticalReaction) && criticalReaction.IsPlaying)
            {
                _controller?.StopMovement(true);
                return;
            }

            // Sempre: a postura recupera mesmo fora de combate.
            SyncPosture();
            // Runs before the target and component guard, so posture keeps recovering even with no
            // target.
            _posture.Tick(Time.time, Time.deltaTime);

            // Without a target or any of the core components, no AI state runs; only posture
            // recovery continues.
            if (player == null || _vision == null || _navigation == null || _combatMove == null || _attack == null)
                return;

            // Chefe de campo: perseguição e volta pra casa têm regras próprias.
            if (TickFieldPursuit())
                return;

            // Ladder climb owns movement + animation until the climb completes.
            if (_navigation.IsClimbing)
                return;

            // While spawning the enemy stays still: no turning, walking or attacking.
            if (_controller != null && _controller.IsSpawning)
            {
                _controller.StopMovement(true);
                return;
            }

            // Committed states keep their current action; the perception code below can update
            // timers but does not change the state.
            bool committed = currentState == State.AttackWindup || currentState == State.AttackActive
                           || currentState == State.AttackRecover || currentState == State.Staggered
                           || currentState == State.Roaring || currentState == State.Flinched;
            // Anchored, translation-free tactical poses leave the ground where they are.
            bool anchoredLook = (currentState == State.Patrol && _patrolResting)
                             || (currentState == State.Investigate && _arrivedAtInvestigatePoint);
            // Committed and stationary look-around poses reset the stuck detector; ring movement
            // is not a path, so it skips the check entirely.
            if (committed || anchoredLook)
                _navigation.ResetStuck();
            else if (!_inRing)
                _navigation.TickStuckCheck();

            // A full 3D distance; floor checks elsewhere use SameLevelHeight separately.
            float distanceToPlayer = Vector3.Distance(transform.position, player.position);
            bool canSeePlayer = _vision.IsTargetable(player);
            if (!canSeePlayer) _engagedUntil = 0f; // disfarçado: perde o rastro
            bool engaged = IsEngaged;
            bool directSight = _vision.CanSee(player, engaged, EngagedRange);
            // The unreachable timer grows only while the target is seen and cannot be reached,
            // drops to 0 once it is reachable again, and holds its value while the target is
            // unseen but still unreachable.
            if (directSight && _navigation.IsUnreachable(player.position))
                _unreachableTime += Time.deltaTime;
            else if (!_navigation.IsUnreachable(player.position)) _unreachableTime = 0f;
            // Example: after more than 1 s unreachable and with the target over 1.6 m away, sight
            // is ignored. A target standing right beside the enemy still counts.
            if (_unreachableTime > 1f && distanceToPlayer > 1.6f)
            {
                // No route reaches the target: sight no longer counts as contact.
                directSight = false;
                // Outside field pursuit the engagement ends as well.
                if (!FieldPursuitEnabled) { _engagedUntil = 0f; engaged = false; }
            }

            // Provocation can take the frame only outside committed states; TickProvoked returns
            // false once it gives up, and the normal logic then continues.
            if (!committed && _provokedBy != null && TickProvoked())
                return;

            // Território: fora da área de casa ele não persegue, e a distância conta a partir da âncora, não de onde está.
            bool playerInTerritory = true;
            // The target is only seen inside the territory radius plus margin; an enemy outside
            // that radius turns back unless it is committed or already returning.
            if (HasTerritory)
            {
                float engageRadius = CombatTerritoryRadius + leashMargin;
                if (directSight && DistanceFromHome(player.position) > engageRadius)
                    directSight = false;
                if (!committed && currentState != State.ReturnHome && DistanceFromHome(transform.position) > engageRadius)
                    BeginReturnHome();
            }
            playerInTerritory = !HasTerritory || DistanceFromHome(player.position) <= CombatTerritoryRadius + leashMargin;
            // Chefe já na briga não desiste por visada fraca enquanto o herói estiver na área (ou perto o bastante).
            bool poking = engaged && IsBoss && canSeePlayer && currentState != State.ReturnHome
                          && (HasTerritory ? playerInTerritory : distanceToPlayer <= EngagedRange * 1.5f);
            if (directSight || poking)
                _engagedUntil = Time.time + engagedMemory;
            // Poking without direct sight stores the target position, so a later Investigate heads
            // to the real spot.
            if (poking && !directSight)
                _vision.Remember(player.position);

            if (!committed && currentState != State.ReturnHome)
            {
                // Poking alone does not wake a patrolling boss; it only keeps a boss already in
                // another state in Chase.
                if (directSight || (poking && currentState != State.Patrol))
                {
                    // The alert sound plays only on entering Chase, and PlayAlertSound further
                    // limits it to once every 8 s.
                    if (currentState != State.Chase) PlayAlertSound();
                    currentState = State.Chase;
                    _lostTargetTimer = 0f;
                }
                else if (currentState == State.Chase)
                {
                    _lostTargetTimer += Time.deltaTime;
                    if (_lostTargetTimer >= loseTargetDelay)
                        BeginInvestigate(_vision.LastSeenPosition);
                }
            }

            // Chase and every committed state keep reporting to the director each frame; any other
            // state leaves the fight and gives up its slot.
            if (currentState == State.Chase || currentState == State.AttackWindup || currentState == State.AttackActive
                || currentState == State.AttackRecover || currentState == State.Staggered
                || currentState == State.Roaring || currentState == State.Flinched)
                ReportToDirector(directSight);
            else
                LeaveCombat();

            // Chefe que pega muito dano uiva: pausa e fica mais forte.
            if (_fury != null && _fury.enabled && _fury.WantsToRoar
                && !committed && currentState != State.ReturnHome
                && (_health == null || _health.CurrentHealth > 0f))
                BeginRoar();

            // States without a case here get no per-state tick this frame.
            switch (currentState)
            {
                case State.Patrol:         PatrolTick();         break;
                case State.Chase:          ChaseTick(distanceToPlayer, directSight); break;
                case State.Investigate:    InvestigateTick();    break;
                case State.ReturnHome:     ReturnHomeTick();     break;
                case State.AttackWindup:   AttackWindupTick(distanceToPlayer, directSight); break;
                case State.AttackActive:   AttackActiveTick();   break;
                case State.AttackRecover:  AttackRecoverTick(directSight); break;
                case State.Staggered:      StaggeredTick(directSight); break;
                case State.Roaring:        RoarTick(directSight); break;
                case State.Flinched:       FlinchedTick(directSight); break;
            }
        }

        // ----- Patrol -----

        private void PatrolTick()
        {
            // While resting, the patrol pause and look-around own the frame; walking resumes only
            // after PatrolRestTick has a path.
            if (_patrolResting)
            {
                PatrolRestTick();
                return;
            }

            // Having no path means the enemy arrived or never had a route, and both lead into a
            // new rest.
            if (!_navigation.HasPath)
            {
                BeginPatrolRest();
                return;
            }
            _navigation.TickMove(false);
        }

        // Parado, mas não dormindo: olha em volta de vez em quando antes de pegar o próximo ponto.
        private void PatrolRestTick()
        {
            // StopMovement(false) holds the enemy in place during the pause while TickLookAround
            // turns it.
            _controller?.StopMovement(false);
            TickLookAround(patrolTurnSpeed);
            if (_patrolRestTimer > 0f)
            {
                _patrolRestTimer -= Time.deltaTime;
                return;
            }

            // After the pause, a new random target is requested; the resting flag clears on a
            // later frame once the request has produced a path, so a failed request is simply
            // tried again the next frame.
            if (!_navigation.HasPath)
            {
                SetPatrolTarget();
            }
            else
            {
                _patrolResting = false;
            }
        }

        /// <summary>
        /// Used both when a search ends and when the enemy arrives home, so every return to patrol
        /// starts with a pause.
        /// </summary>
        private void BeginPatrol()
        {
            currentState = State.Patrol;
            _navigation.ClearPath();
            BeginPatrolRest();
        }

        /// <summary>
        /// With the defaults, the pause lasts between 2.5 and 6 s, and 75% of pauses include
        /// looking around.
        /// </summary>
        private void BeginPatrolRest()
        {
            _patrolResting = true;
            _patrolRestTimer = UnityEngine.Random.Range(patrolPauseMin, patrolPauseMax);
            _navigation.ClearPath();
            _controller?.StopMovement(false);
            BeginLookAround(UnityEngine.Random.value < patrolLookAroundChance);
        }

        /// <summary>
        /// Without territory a radius of 0 is passed, so SetRandomPatrolTarget handles the no-limit
        /// case.
        /// </summary>
        private void SetPatrolTarget()
        {
            _navigation.SetRandomPatrolTarget(HomePosition, HasTerritory ? leashRadius : 0f);
        }

        // ----- Misc: olhar em volta -----

        private void BeginLookAround(bool enabled)
        {
            // The glance target starts at the current yaw, so no turn happens until the first
            // glance timer runs out.
            _looksAround = enabled;
            _lookYawTarget = transform.eulerAngles.y;
            // The first glance comes after half of a normal interval; with 0.8 to 2.2 s it arrives
            // after 0.4 to 1.1 s.
            _lookGlanceTimer = UnityEngine.Random.Range(patrolGlanceIntervalMin, patrolGlanceIntervalMax) * 0.5f;
        }

        private void TickLookAround(float turnSpeed)
        {
            // Disabled look-around leaves the facing unchanged.
            if (!_looksAround) return;
            _lookGlanceTimer -= Time.deltaTime;
            if (_lookGlanceTimer <= 0f)
            {
                // Uma olhada nova: gira um ângulo aleatório pra um dos lados.
                float angle = UnityEngine.Random.Range(patrolGlanceAngleMin, patrolGlanceAngleMax);
                if (UnityEngine.Random.value < 0.5f) angle = -angle;
                // Repeat keeps the target yaw in 0 to 360; for example 350 + 45 becomes 35, and
                // MoveTowardsAngle then turns the short way.
                _lookYawTarget = Mathf.Repeat(_lookYawTarget + angle, 360f);
                _lookGlanceTimer = UnityEngine.Random.Range(patrolGlanceIntervalMin, patrolGlanceIntervalMax);
            }
            // The turn speed is in degrees per second: patrolTurnSpeed while resting on patrol,
            // lookAroundTurnSpeed at an investigate point.
            float yaw = Mathf.MoveTowardsAngle(transform.eulerAngles.y, _lookYawTarget, turnSpeed * Time.deltaTime);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        private void BeginReturnHome()
        {
            // A field boss in active pursuit never takes the normal return; it evades, with its
            // full reset, instead.
            if (FieldPursuitEnabled && _fieldPursuitActive) { BeginFieldEvade(); return; }
            currentState = State.ReturnHome;
            _engagedUntil = 0f;  // já desistiu: a memória da briga não segura ele no caminho de volta
            // The ring flag and timers are cleared so that, on arriving home, patrol does not
            // inherit leftover combat state.
            _inRing = false;
            _lostTargetTimer = 0f;
            _searchTimer = 0f;
            _navigation.ClearPath();
        }

        // Anda de volta pra âncora; chegando perto, já está em casa.
        private void ReturnHomeTick()
        {
            // Arrival uses leash times the return fraction with no minimum; leash 10 with fraction
            // 0.6 stops the return 6 m from the anchor.
            Vector3 home = HomePosition;
            float dist = DistanceFromHome(transform.position);
            if (dist <= leashRadius * leashReturnFraction)
            {
                BeginPatrol();
                return;
            }
            // Each frame the destination is set again, since an anchor assigned through
            // SetTerritory may move.
            _navigation.SetDestination(home);
            // When pathing makes no progress within 3 m, the enemy walks straight at the anchor
            // instead.
            if (!_navigation.TickMove(true) && dist < 3f)
                _navigation.TryDirectMove(home);
        }

        private float DistanceFromHome(Vector3 worldPosition)
        {
            // Height is ignored, so the territory is a vertical cylinder around the anchor.
            Vector3 offset = worldPosition - HomePosition;
            offset.y = 0f;
            return offset.magnitude;
        }

        // Corta qualquer posição para ficar dentro do território — perseguição e investigação usam isso.
        private Vector3 ClampToTerritory(Vector3 worldPosition)
        {
            // Example: home at origin, limit 10, input (20, 5, 0) gives an offset of 20 and a
            // result of (10, 5, 0). Direction is kept and height is taken from the input. The
            // margin is not added here.
            if (!HasTerritory) return worldPosition;
            Vector3 home = HomePosition;
            Vector3 offset = worldPosition - home;
            offset.y = 0f;
            float dist = offset.magnitude;
            float limit = CombatTerritoryRadius;
            if (dist <= limit) return worldPosition;
            Vector3 clamped = home + offset * (limit / dist);
            clamped.y = worldPosition.y;
            return clamped;
        }

        // ----- Chase: combate com revezamento -----

        /// Quem é o atacante da central parte pro golpe ou se aproxima; os outros giram no seu ponto do anel
        /// em volta do jogador, na distância de pressão ou de espera.
        private void ChaseTick(float distanceToPlayer, bool canSeePlayer)
        {
            // Chaser near the hero while he is stunned: run in to execute the crit instead
            // of just walking up.
            if (TryChaseCritical(distanceToPlayer, canSeePlayer)) return;

            // Computed once here and passed on to evasion; it is the same test as SameLevel.
            bool sameFloor = Mathf.Abs(player.position.y - transform.position.y) < SameLevelHeight;
            // Sorting and hovering bend the pursuit; committed swings (below this call) never bend.
            if (EvasionSteers(distanceToPlayer, canSeePlayer, sameFloor))
                return;

            // Atacante: golpeia se puder; senão se aproxima.
            if (_role == EnemyCombatDirector.Role.Attacker)
            {
                if (_attack.CanStartAttack(player, canSeePlayer))
                {
                    BeginAttack(false);
                    return;
                }
                // Perto e à vista, no mesmo andar: aproxima-se direto, sem caminho.
                if (canSeePlayer && sameFloor && distanceToPlayer <= _combatMove.waitDistance + SameLevelHeight)
                {
                    _inRing = true;
                    _navigation.ClearPath();
                    _combatMove.TickApproach(player, stopDistance);
                    return;
                }
                _inRing = false;
                PathTowards(ClampToTerritory(player.position), distanceToPlayer);
                return;
            }
            // Waiting roles circle at waitDistance and pressure roles at pressureDistance;
            // pressure: !waiter is passed to TickRing.
            bool waiter = _role == EnemyCombatDirector.Role.Waiting;
            float distance = waiter ? _combatMove.waitDistance : _combatMove.pressureDistance;

            // Anda até o ponto do anel reservado pela central e gira ali.
            Vector3 slot = ClampToTerritory(_director != null ? _director.SlotFor(this) : player.position);
            float toSlot = FlatDistance(transform.position, slot);
            // Hysteresis: entering the ring needs ring distance + 2.5 m and the slot within 3 m,
            // while staying in it allows + 4 m and 4.5 m. With pressureDistance 3, it enters at
            // 5.5 m and leaves past 7 m.
            bool ringReady = canSeePlayer && sameFloor
                             && distanceToPlayer <= (_inRing ? distance + 4f : distance + 2.5f)
                             && toSlot <= (_inRing ? 4.5f : 3f);
            if (ringReady)
            {
                // Ring motion is reset only when the enemy enters the ring, not on every frame it
                // stays there.
                if (!_inRing) _combatMove.ResetMotion();
                _inRing = true;
                _navigation.ClearPath();
                _combatMove.TickRing(player, slot, distance, pressure: !waiter);
                return;
            }

            _inRing = false;
            // Out of sight, the enemy heads for the target's clamped position instead of its slot.
            PathTowards(canSeePlayer ? slot : ClampToTerritory(player.position), distanceToPlayer);
        }

        private void PathTowards(Vector3 destination, float distanceToPlayer)
        {
            // The direct-move fallback runs only close to the target, on the same level, and where
            // the destination is reachable, so it never pushes through walls to other floors.
            _navigation.SetDestination(destination);
            if (!_navigation.TickMove(true) && distanceToPlayer < 3f && SameLevel(destination) && !_navigation.IsUnreachable(destination))
                _navigation.TryDirectMove(destination);
        }

        // Mira, linha do anel e alcance do golpe só consideram o mesmo andar.
        private bool SameLevel(Vector3 point)
        {
            return Mathf.Abs(point.y - transform.position.y) < SameLevelHeight;
        }

        private void ReportToDirector(bool canSeePlayer)
        {
            // Looked up by target after each retarget; if no director exists for this target, the
            // enemy fights without roles and keeps the role it last had.
            if (_director == null) _director = EnemyCombatDirector.For(player);
            if (_director == null) return;
            var report = new EnemyCombatDirector.Report
            {
                position = transform.position,
                pressureDistance = _combatMove.pressureDistance,
                waitDistance = _combatMove.waitDistance,
                attackReady = canSeePlayer && !_attack.IsOnCooldown
                              && currentState != State.Staggered && currentState != State.Flinched,
                onScreen = IsOnScreen(),
                independentAttacks = IndependentAttacks
            };
            // The role is replaced every frame from the director's answer, and ChaseTick reads it
            // straight away.
            _role = _director.Submit(this, player.position, report, Time.time);
        }

        private void LeaveCombat()
        {
            // Leaving goes through Contains first, so calling it repeatedly is harmless; the role
            // falls back to Waiting.
            if (_director != null && _director.Contains(this)) _director.Leave(this);
            _role = EnemyCombatDirector.Role.Waiting;
            _inRing = false;
        }

        // Se o inimigo está dentro da tela; sem câmera, conta como dentro.
        private bool IsOnScreen()
        {
            // The camera is looked up again whenever the cached one is missing or inactive.
            if (_viewCamera == null || !_viewCamera.isActiveAndEnabled) _viewCamera = Camera.main;
            if (_viewCamera == null) return true;
            // The point is sampled 0.4 m above the pivot; z > 0 rejects points behind the camera,
            // and a 3% margin counts points at the screen edge as off screen.
            Vector3 vp = _viewCamera.WorldToViewportPoint(transform.position + Vector3.up * 0.4f);
            return vp.z > 0f && vp.x > 0.03f && vp.x < 0.97f && vp.y > 0.03f && vp.y < 0.97f;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            // Horizontal distance only, used for ring slots and the field-boss stall check.
            a.y = 0f; b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // ----- Investigate: vai até a última posição conhecida do jogador e "procura" -----

        private void BeginInvestigate(Vector3 worldPosition)
        {
            // The investigate point is clamped into the territory, so a search never leads past
            // the home radius.
            currentState = State.Investigate;
            _investigatePosition = ClampToTerritory(worldPosition);
            _arrivedAtInvestigatePoint = false;
            _searchTimer = 0f;
            _investigateTravel = 0f;
            _lostTargetTimer = 0f;
            _inRing = false;
            _navigation.ClearPath();
        }

        private void InvestigateTick()
        {
            // Full 3D distance, compared with investigateArriveDistance (1 m by default).
            float distance = Vector3.Distance(transform.position, _investigatePosition);

            // "Search" desloca de verdade: ele vai até o ponto, só depois fica olhando em volta e só então desiste.
            // O tempo de procura só começa em _arrivedAtInvestigatePoint.
            if (_arrivedAtInvestigatePoint)
                _searchTimer += Time.deltaTime;
            else if ((_investigateTravel += Time.deltaTime) >= investigateTravelTimeout)
                _searchTimer = searchDuration; // caminho longo/ilhado: larga a busca em vez de insistir pra sempre

            // Travel continues until the enemy is within arrival distance; once it has arrived,
            // the flag keeps it searching even if it drifts away.
            if (distance > investigateArriveDistance && !_arrivedAtInvestigatePoint)
            {
                _navigation.SetDestination(_investigatePosition);
                // An unreachable point ends the search at once and sends the enemy back to patrol.
                if (_navigation.IsUnreachable(_investigatePosition))
                {
                    // Ilhado: desiste da busca e volta a patrulhar.
                    BeginPatrol();
                    return;
                }
                if (!_navigation.TickMove(true) && distance < 3f)
                    _navigation.TryDirectMove(_investigatePosition);
            }
            else
            {
                // On the first arrival frame, look-around is forced on whatever the patrol chance,
                // and the search timer starts counting from the next frame.
                if (!_arrivedAtInvestigatePoint)
                {
                    _arrivedAtInvestigatePoint = true;
                    BeginLookAround(true);
                }
                _navigation.ClearPath();
                _controller?.StopMovement(false);
                TickLookAround(lookAroundTurnSpeed);
            }

            // Reached either after searching for searchDuration or right away once the travel
            // timeout has set the timer to full.
            if (_searchTimer >= searchDuration)
                BeginPatrol();
        }

        /// <summary>Chamado quando outro inimigo alerta sobre o jogador.</summary>
        public void OnAlerted(Vector3 sourcePosition)
        {
            // Proteção contra chamadas que chegam antes do Start (ordem de inicialização do Unity).
            if (_navigation == null) CacheComponents();
            // An evading field boss ignores alerts entirely, so it is not pulled back into the
            // fight.
            if (IsFieldBossEvading) return;

            bool canSeePlayer = player != null && _vision != null && _vision.IsTargetable(player);
            // Seeing the target when alerted renews engagement even if the state is committed and
            // the function returns below.
            if (canSeePlayer) _engagedUntil = Time.time + engagedMemory;

            // Não abandona golpe/recuo, nem o estado atordoado/uivando.
            if (currentState == State.AttackWindup || currentState == State.AttackActive
                || currentState == State.AttackRecover || currentState == State.Staggered
                || currentState == State.Roaring || currentState == State.Flinched)
                return;

            _lostTargetTimer = 0f;

            // Already chasing: only the lost-target timer is reset, and the chase keeps its
            // current goal.
            if (currentState == State.Chase)
                return;

            // Vendo o jogador, investiga a posição dele; senão, a origem do alerta.
            Vector3 target = canSeePlayer ? player.position : sourcePosition;
            if (canSeePlayer) _vision.Remember(target);
            BeginInvestigate(target);
        }

        // ----- Attack -----

        private void BeginAttack(bool critical = false)
        {
            // The attack always starts from windup with _stateTimer at 0, whether it is a regular,
            // critical or ally attack.
            currentState = State.AttackWindup;
            _stateTimer = 0f;
            // Sai do anel ao comprometer o ataque.
            _inRing = false;
            _navigation.ClearPath();
            _controller?.StopMovement(false);
            _attack.BeginAttack(AttackTarget, critical);
            // Refills poise only on fresh attacks; combo follow-ups go from AttackActive straight
            // back to windup without this call.
            if (poiseRefillOnAttack) _poise.Refill();
            // Ally attacks are not reported, so they do not use up the director's turn order.
            if (!_attackingAlly)
                _director?.NotifyAttackStarted(this, Time.time);
            Sfx.Play(EnemyIdentity.SoundsOf(_identity).attack, transform.position + Vector3.up * 0.5f);
        }

        /// An ally provoked this enemy: for a short while it turns toward that ally and,
        /// when a swing is available, attacks it outside the pack's ordinary turn order.
        public void ProvokeByAlly(Transform ally)
        {
            // Refused without a target, without an attack component, when disabled, dead or
            // spawning.
            if (ally == null || !enabled || player == null || _attack == null) return;
            if (_health != null && _health.CurrentHealth <= 0f) return;
            if (_controller != null && _controller.IsSpawning) return;
            // A committed exchange or any interruption owns the next decision.
            if (currentState == State.AttackWindup || currentState == State.AttackActive ||
                currentState == State.AttackRecover || currentState == State.Staggered ||
                currentState == State.ReturnHome || currentState == State.Roaring ||
                currentState == State.Flinched) return;
            // Only one provocation at a time; a second ally cannot replace the first.
            if (_provokedBy != null) return;
            // Idle mobs join faster; established fighters usually keep their own plan.
            float chance = _role == EnemyCombatDirector.Role.Attacker ? 0.35f : 0.7f;
            if (UnityEngine.Random.value > chance) return;
            _provokedBy = ally;
            // The enemy has 0.9 s to face the ally and start a swing; after that the provocation
            // lapses.
            _provokeTimer = 0.9f;
        }

        private bool TickProvoked()
        {
            // Returning false hands the frame back to Update; returning true keeps the normal
            // logic suspended for this frame.
            _provokeTimer -= Time.deltaTime;
            var target = _provokedBy;
            if (target == null || !target.gameObject.activeInHierarchy || _provokeTimer <= 0f)
            {
                _provokedBy = null;
                return false;
            }
            Vector3 flat = target.position - transform.position; flat.y = 0f;
            // An ally farther than attackRange + 0.8 m ends the provocation; the enemy does not
            // walk over to it.
            if (flat.magnitude > _attack.attackRange + 0.8f)
            {
                _provokedBy = null;
                return false;
            }
            _controller?.StopMovement(false);
            _attack.FaceTarget(target, 540f);
            // The swing starts once the enemy faces within 40° of the ally, turning at 540°/s; a
            // zero-length offset counts as already facing it.
            if ((flat.sqrMagnitude > 0.0001f ? Vector3.Angle(transform.forward, flat) : 0f) < 40f && _attack.CanStartAttack(target, canSee: true))
            {
                // The provocation is cleared before BeginAttack, and the ally becomes the
                // AttackTarget for every later attack call.
                _provokedBy = null;
                _attackTarget = target;
                _attackingAlly = true;
                BeginAttack();
            }
            return true;
        }

        /// <summary>
        /// Called on every path out of an ally attack, so AttackTarget falls back to the combat
        /// target.
        /// </summary>
        private void EndAllyAttack()
        {
            _attackingAlly = false;
            _attackTarget = null;
        }

        // Pelo menos AlertSoundInterval entre alertas consecutivos deste inimigo.
        private float _nextAlertSound;
        private const float AlertSoundInterval = 8f;
        /// <summary>
        /// Example: an alert at 10 s blocks further alert sounds until 18 s, even across several
        /// Chase entries.
        /// </summary>
        private void PlayAlertSound()
        {
            if (Time.time < _nextAlertSound) return;
            _nextAlertSound = Time.time + AlertSoundInterval;
            Sfx.Play(EnemyIdentity.SoundsOf(_identity).alert, transform.position + Vector3.up * 0.5f);
        }

        private void AttackWindupTick(float distanceToPlayer, bool canSeePlayer)
        {
            // Investida curta do melee pra fechar a distância na hora do golpe.
            Transform attackTarget = AttackTarget;
            // Each frame either lunges or stands still, so no movement from another state carries
            // into the windup.
            if (_attack.TryGetLunge(_stateTimer, attackTarget, out Vector3 lungeDir))
                _controller?.Dash(lungeDir);
            else
                _controller?.StopMovement(false);

            if (_attack.ShouldTrackTarget(_stateTimer))
                _attack.FaceTarget(attackTarget, _attack.AttackTurnSpeed);

            if (_attackingAlly)
            {
                // Against an ally, cancellation is judged by distance to the ally, and an existing
                // ally counts as visible.
                distanceToPlayer = attackTarget != null ? Vector3.Distance(transform.position, attackTarget.position) : float.MaxValue;
                canSeePlayer = attackTarget != null;
            }

            // The attack decides whether the windup is still worth finishing.
            if (_attack.ShouldCancelWindup(distanceToPlayer, canSeePlayer, _stateTimer))
            {
                _attack.CancelMove();
                currentState = State.Chase;
                if (_attackingAlly) EndAllyAttack();
                else _director?.NotifyAttackFinished(this, Time.time);
                return;
            }
            // Evasion may also cancel windups already committed.
            if (EvasionBreaksWindup(distanceToPlayer, canSeePlayer)) return;

            _stateTimer += Time.deltaTime;
            // On the switch to active, the timer restarts at 0 and ResetHit lets the new swing
            // connect again.
            if (_stateTimer >= _attack.WindupTime)
            {
                _stateTimer = 0f;
                _attack.ResetHit();
                currentState = State.AttackActive;
            }
        }

        private void AttackActiveTick()
        {
            _controller?.StopMovement(false);
            // UpdateActive advances _stateTimer through ref and may itself change the state, for
            // example through a reaction during the swing.
            bool done = _attack.UpdateActive(AttackTarget, ref _stateTimer);
            if (currentState != State.AttackActive)
                return; // UpdateActive pode ter trocado o estado

            if (done)
            {
                _stateTimer = 0f;
                // Ally attacks never chain; for the combat target a successful follow-up goes back
                // to windup instead of recover, and _stateTimer is already 0 for it.
                if (!_attackingAlly && _attack.TryFollowUp(AttackTarget))
                {
                    currentState = State.AttackWindup; // emenda o próximo golpe do combo, sem cooldown
                    Sfx.Play(EnemyIdentity.SoundsOf(_identity).attack, transform.position + Vector3.up * 0.5f);
                }
                else
                    currentState = State.AttackRecover;
            }
        }

        // ----- Misc: uivo de fúria (chefe) -----

        private const float RoarPeak = 0.45f;   // tempo (s) quando a fúria libera
        /// <summary>
        /// Makes sure Unleash runs at most once per roar; BeginRoar clears it.
        /// </summary>
        private bool _roarUnleashed;

        private void BeginRoar()
        {
            // Roaring is a committed state, so perception and provocation cannot end it early.
            currentState = State.Roaring;
            _stateTimer = 0f;
            _roarUnleashed = false;
            _inRing = false;
            _navigation.ClearPath();
            _controller?.StopMovement(true);
            _controller?.PlayAction("Roar", 0.12f);
            _attack.DelayNextAttack(_fury.RoarTime + 0.3f); // não emenda um golpe assim que termina o uivo
        }

        private void RoarTick(bool canSeePlayer)
        {
            _controller?.StopMovement(false);
            // The roaring boss keeps turning toward the target at 120°/s.
            _attack.FaceTarget(player, 120f);
            _stateTimer += Time.deltaTime;

            // Fury is released 0.45 s in; a roar whose RoarTime is shorter than that ends without
            // calling Unleash.
            if (!_roarUnleashed && _stateTimer >= RoarPeak)
            {
                _roarUnleashed = true;
                _fury.Unleash();
            }

            if (_stateTimer < _fury.RoarTime)
                return;

            // The roar animation is replaced with Empty before the boss returns to Chase or
            // Investigate.
            _controller?.PlayAction("Empty", 0.2f);
            _stateTimer = 0f;
            if (canSeePlayer)
                currentState = State.Chase;
            else
                BeginInvestigate(_vision.LastSeenPosition);
        }

        private void AttackRecoverTick(bool canSeePlayer)
        {
            _controller?.StopMovement(false);
            // Recuperação do ataque atual.
            if (_attack.UpdateRecover(AttackTarget, ref _stateTimer))
            {
                _stateTimer = 0f;
                // After an ally attack the director is not told anything, since it was never told
                // the attack began.
                if (_attackingAlly)
                {
                    EndAllyAttack();
                    if (canSeePlayer) currentState = State.Chase;
                    else BeginInvestigate(_vision.LastSeenPosition);
                    return;
                }
                _director?.NotifyAttackFinished(this, Time.time);
                // The role is asked for right after reporting the end; without a director the
                // enemy treats itself as Attacker.
                _role = _director != null ? _director.RoleOf(this) : EnemyCombatDirector.Role.Attacker;
                if (canSeePlayer)
                    currentState = State.Chase;
                else
                    BeginInvestigate(_vision.LastSeenPosition);
            }
        }

        // ----- Staggered -----

        public bool IsStaggered => currentState == State.Staggered && !_juggled;

        /// What a critical executes on: an ordinary stagger, not yet reserved or taken.
        public bool IsOpenToCritical => IsStaggered
            && !_criticalReserved && !_criticalTaken && (_health == null || _health.CurrentHealth > 0f);

        // ----- Aparo (escudo aparando um golpe) -----

        /// <summary>Fração da postura preenchida (0–1) para a barra flutuante.</summary>
        public float PostureFraction => _posture.Fraction;

        /// <summary>
        /// Reads the posture meter directly; it is not recalculated from the inspector values
        /// first.
        /// </summary>
        public bool IsPostureBroken => _posture.IsBroken;

        /// <summary>Um golpe foi aparado: atordoa e empurra.</summary>
        public void OnParried(bool perfect, Vector3 parrierPosition)
        {
            // Refused when parrying is off, while a field boss evades, or when dead.
            if (!enabled || !canBeParried || IsFieldBossEvading) return;
            if (_health != null && _health.CurrentHealth <= 0f) return;
            // Perfect parry: 2.2 s stun with hit stop; partial: 1.1 s and no hit stop, using the
            // defaults.
            EnterStagger(perfect ? perfectParryStun : partialParryStun, parrierPosition, parryPushback,
                         perfect ? perfectParryHitStop : 0f);
        }

        // ----- Postura (golpes do herói quebram) -----

        /// <summary>
        /// Um golpe nosso entrou com dano de postura: enche a postura e, se ela quebrar,
        /// atordoa, empurra e mostra o aviso.
        /// </summary>
        public bool TakePostureDamage(float amount, Vector3 sourcePosition)
        {
            // Refused for non-positive amounts, while evading, dead or spawning, or when breaking
            // posture is turned off.
            if (!enabled || !canBreakPosture || amount <= 0f || IsFieldBossEvading) return false;
            if (_health != null && _health.CurrentHealth <= 0f) return false;
            if (_controller != null && _controller.IsSpawning) return false;
            // Posture does not build up during a stagger, so a broken posture cannot be broken
            // again mid-stun.
            if (currentState == State.Staggered) return false;
            SyncPosture();
            // Add returns true only on the hit that breaks posture; smaller hits just fill the
            // meter.
            if (!_posture.Add(amount, Time.time)) return false;
            EnterStagger(postureBreakStun, sourcePosition, postureBreakPushback, postureBreakHitStop);
            // The text and sound are skipped outside play mode.
            if (Application.isPlaying)
            {
                Vector3 textPosition = transform.position + Vector3.up * 1.75f;
                FloatingText.ShowText("Posture broken!", textPosition, FloatingTextStyle.PostureBreak);
                Sfx.Play("core:guard_break", transform.position + Vector3.up * 0.5f);
            }
            return true;
        }

        /// <summary>
        /// Run before each tick and hit, so changes to the inspector values apply at once.
        /// </summary>
        private void SyncPosture()
        {
            // Copia os parâmetros do inspetor para a postura.
            _posture.Max = canBreakPosture ? maxPosture : 0f;
            _posture.RecoveryDelay = postureRecoveryDelay;
            _posture.RecoveryRate = postureRecoveryRate;
        }

        private void EnterStagger(float duration, Vector3 fromPosition, float pushback, float hitStop)
        {
            // Interrupt does the state reset first; pushback, animation, sound and hit stop need
            // the controller and are skipped without it.
            Interrupt(duration, false);
            if (_controller != null)
            {
                Vector3 away = transform.position - fromPosition;
                away.y = 0f;
                // Pushback is flattened to the ground plane and skipped when the source is at the
                // enemy's own position.
                if (away.sqrMagnitude > 0.0001f && pushback > 0f)
                    _controller.ApplyKnockback(away.normalized * pushback);
                _controller.PlayAction("Stagger", 0.04f);
                Sfx.Play(EnemyIdentity.SoundsOf(_identity).stagger, transform.position + Vector3.up * 0.5f);
                if (hitStop > 0f) _controller.HitStop(hitStop);
            }
        }

        // ----- Equilíbrio (interrupção por impacto) -----

        private void Interrupt(float duration, bool juggled)
        {
            // Captured before the state is overwritten, so the director hears about an attack that
            // was cut short.
            bool wasAttacking = currentState == State.AttackWindup
                             || currentState == State.AttackActive
                             || currentState == State.AttackRecover;

            // The shared entry into Staggered for parries, posture breaks and launches. Critical
            // flags are cleared, so each stun opens a new critical window.
            currentState = State.Staggered;
            _juggled = juggled;
            _juggleLanded = false;
            _juggleAirTime = 0f;
            _staggerTimer = 0f;
            _staggerDuration = duration;
            _criticalReserved = false;
            _criticalTaken = false;
            _stateTimer = 0f;
            _inRing = false;
            _provokedBy = null;
            _navigation?.ClearPath();
            _attack?.ResetHit();
            _attack?.CancelMove();
            _controller?.StopMovement(true);
            // Only attacks against the combat target were reported to the director, so only those
            // are closed here.
            if (wasAttacking && !_attackingAlly)
                _director?.NotifyAttackFinished(this, Time.time);
            EndAllyAttack();
        }

        // ----- Interrupção por golpe crítico do jogador -----

        /// Atacando (windup/active) — janela de interrupção.
        public bool IsCounterable =>
            (currentState == State.AttackWindup || currentState == State.AttackActive)
            && (_health == null || _health.CurrentHealth > 0f);

        /// <summary>Com o equilíbrio zerado: visivelmente pausado (sem atacar).</summary>
        public bool IsFlinched => currentState == State.Flinched;

        /// <summary>Força de interrupção de um golpe do herói; zerando o equilíbrio, encolhe e perde o golpe.</summary>
        public bool TakePoiseDamage(float force, Vector3 sourcePosition)
        {
            // Gates: evading, disabled, non-positive force, dead, spawning, scripted motion,
            // climbing, or already stunned, roaring or flinched.
            if (IsFieldBossEvading) return false;
            if (!enabled || force <= 0f) return false;
            if (_health != null && _health.CurrentHealth <= 0f) return false;
            if (_controller != null && (_controller.IsSpawning || _controller.InScriptedMotion)) return false;
            if (_navigation != null && _navigation.IsClimbing) return false;
            if (currentState == State.Staggered || currentState == State.Roaring || currentState == State.Flinched) return false;
            SyncPoise();
            // Hyper armor from the attack applies only during windup or active; elsewhere a factor
            // of 1 is passed.
            float hyperArmor = IsCounterable && _attack != null ? _attack.CurrentHyperArmor : 1f;
            // Hit returns true when poise runs out; only then does the enemy flinch.
            if (!_poise.Hit(force, Time.time, hyperArmor)) return false;
            Flinch(sourcePosition);
            return true;
        }

        /// <summary>
        /// Copies the inspector values into the meter before each use.
        /// </summary>
        private void SyncPoise()
        {
            _poise.Max = maxPoise;
            _poise.ResetDelay = poiseResetDelay;
        }

        /// <summary>
        /// Reading this property also syncs the meter from the current inspector values.
        /// </summary>
        internal float PoiseRemaining
        {
            get
            {
                SyncPoise();
                return _poise.Remaining(Time.time);
            }
        }

        private void Flinch(Vector3 fromPosition)
        {
            // Checked before the state changes, as in Interrupt.
            bool wasAttacking = currentState == State.AttackWindup
                             || currentState == State.AttackActive
                             || currentState == State.AttackRecover;

            currentState = State.Flinched;
            _stateTimer = 0f;
            _inRing = false;
            _provokedBy = null;
            _navigation?.ClearPath();
            _attack?.ResetHit();
            _attack?.CancelMove();
            // The next attack is held off for the flinch plus 0.3 s, so the enemy does not swing
            // the moment it recovers.
            _attack?.DelayNextAttack(flinchTime + 0.3f);
            _controller?.StopMovement(true);
            if (wasAttacking && !_attackingAlly)
                _director?.NotifyAttackFinished(this, Time.time);
            EndAllyAttack();
            if (_controller != null)
            {
                // Uses the health component's hurt state name when one is set, otherwise "Hurt".
                string hurtState = _health != null && !string.IsNullOrEmpty(_health.hurtStateName) ? _health.hurtStateName : "Hurt";
                _controller.PlayAction(hurtState, 0.04f);
            }
        }

        private void FlinchedTick(bool canSeePlayer)
        {
            _controller?.StopMovement(false);
            _stateTimer += Time.deltaTime;
            // Defaults to a 0.5 s flinch, after which the enemy chases if it can see the target
            // and otherwise investigates.
            if (_stateTimer < flinchTime)
                return;

            _stateTimer = 0f;
            if (canSeePlayer)
                currentState = State.Chase;
            else
                BeginInvestigate(_vision.LastSeenPosition);
        }

        // ----- Lançado para o alto (gancho que lança / combo de cair) -----

        public bool CanBeLaunched =>
            enabled && canBeLaunched && currentState != State.Roaring && !IsFieldBossEvading
            && _controller != null && _controller.enabled && !_controller.InScriptedMotion
            && !_controller.IsSpawning // enquanto baixa do céu é intocável.
            && (_navigation == null || !_navigation.IsClimbing)
            && (_health == null || _health.CurrentHealth > 0f);

        /// <summary>
        /// A stagger caused by a launch; IsStaggered and IsJuggled never both hold.
        /// </summary>
        public bool IsJuggled => currentState == State.Staggered && _juggled;

        /// Lança o inimigo para o alto. Um lançamento novo pode sair encurtado ou ser resistido;
        /// volta true se ele saiu do chão.
        public bool Launch(float height, float hang, Vector3 sourcePosition)
        {
            // A non-positive height is rejected before anything is recorded.
            if (!CanBeLaunched || height <= 0f) return false;
            // Carona NOVA (não repique de um launch que ainda voa): ou entra encurtada, ou resiste.
            bool fresh = !IsJuggled;
            // Only a fresh launch is scaled and recorded; re-launching an enemy already in the air
            // counts nothing toward resistance.
            if (fresh)
            {
                float factor = LaunchFactor(Time.time);
                // A factor of 0 resists the launch: no stagger, and only a short delay to the next
                // attack.
                if (factor <= 0f) { ResistLaunch(); return false; }
                height *= factor;
                _launchResistance.Record(Time.time);
                // Atordoado no ar; volta de pé depois da queda.
                Interrupt(juggleLandRecover, true);
            }
            _juggleLanded = false;
            // Cada re-lançamento é uma nova subida: o relógio do atordoamento recomeça.
            _staggerTimer = 0f;
            _controller.Launch(height, hang);
            _controller.PlayAction("Stagger", 0.04f);
            if (fresh)
                Sfx.Play(EnemyIdentity.SoundsOf(_identity).stagger, transform.position + Vector3.up * 0.5f);
            return true;
        }

        /// Quanto do lançamento ainda vale, conforme os lançamentos recentes dentro da janela.
        internal float LaunchFactor(float now)
        {
            // The boss allowance depends on the fury component existing, even if it is disabled,
            // unlike IsBoss, which requires it to be enabled.
            _launchResistance.Allowed = _fury != null ? bossLaunchesBeforeResist : launchesBeforeResist;
            _launchResistance.Window = launchResistWindow;
            return _launchResistance.Factor(now);
        }

        // Resistiu ao lançamento: atrasa o próximo golpe e mostra o aviso.
        private void ResistLaunch()
        {
            // The short delay is the only effect of a resisted launch; the state stays as it was.
            _attack?.DelayNextAttack(resistedLaunchDelay);
            if (Application.isPlaying)
                FloatingText.ShowText("Steady!", transform.position + Vector3.up * 1.75f, FloatingTextStyle.Block);
        }

        /// Golpe que crava no chão quem está no ar.
        public void Spike(float speed)
        {
            // Has an effect only on a juggled enemy with a controller.
            if (IsJuggled && _controller != null)
                _controller.Spike(speed);
        }

        /// Volta false enquanto ainda está no ar; true depois de pousar, quando o atordoamento volta a contar.
        /// Ao pousar, fica tonto pela chance configurada; senão levanta logo.
        private bool TickJuggle()
        {
            // Air time counts from the launch; a juggle counts as landed once the controller is
            // grounded or 4 s have passed.
            _juggleAirTime += Time.deltaTime;
            if (_controller != null && _controller.IsAirborne && _juggleAirTime < MaxJuggleAirTime)
            {
                // Holding the stun timer at 0 keeps it from counting down in the air.
                _staggerTimer = 0f;
                return false;
            }
            // The landing roll runs once per juggle; a re-launch clears _juggleLanded, so it is
            // rolled again.
            if (!_juggleLanded)
            {
                _juggleLanded = true;
                if (UnityEngine.Random.value < juggleLandStunChance)
                    _controller?.PlayAction("Stagger", 0.06f);
                else
                {
                    // A failed roll cuts the stun; with the default 0.8 s recovery, the enemy is
                    // up 0.15 s after landing.
                    _staggerDuration = Mathf.Min(_staggerDuration, JuggleQuickRecover);
                }
            }
            return true;
        }

        /// Chamado uma vez no alvo quando o crítico do jogador começa. Só conta se o alvo ainda está atordoado.
        public void BeginCritical()
        {
            // Ignored unless the enemy is in an ordinary stagger; a juggled enemy cannot be
            // reserved.
            if (!IsStaggered) return;
            _criticalReserved = true;
            // Example: timer 0.5, duration 2 leaves 2; timer 1.5, duration 2 becomes 2.7, so the
            // enemy stays stunned until the critical lands.
            _staggerDuration = Mathf.Max(_staggerDuration, _staggerTimer + 1.2f); // margem curta pra ele não acordar no meio
        }

        /// Começa a reação de execução deste alvo.
        public void BeginExecution(CriticalReactionKind reaction, float releaseAfter, Vector3 attacker)
        {
            // Adds the reaction component on first use and reuses it for later executions.
            var existing = GetComponent<EnemyCriticalReaction>();
            if (existing == null) existing = gameObject.AddComponent<EnemyCriticalReaction>();
            existing.Begin(reaction, releaseAfter, attacker);
        }

        /// <summary>
        /// Does nothing if no reaction component was ever added.
        /// </summary>
        public void EndExecution()
        {
            GetComponent<EnemyCriticalReaction>()?.Release();
        }

        /// Terminada a reação ao crítico, encerra o atordoamento restante.
        internal void FinishCriticalReaction()
        {
            // Only a critical that landed shortens the stun: setting duration to the timer ends it
            // on the next StaggeredTick.
            if (currentState == State.Staggered && _criticalTaken)
                _staggerDuration = _staggerTimer;
        }

        /// Chamado no alvo quando o crítico conecta. Atualiza o timer de atordoamento e aplica o dano.
        public void ReceiveCritical(float damage, Vector3 sourcePosition, float knockbackForce)
        {
            // Without a health component, the call is ignored completely.
            if (_health == null) return;
            // In an ordinary stagger, the rest of the stun becomes criticalRecoverTime from now;
            // otherwise the damage still applies and the state is unchanged.
            if (IsStaggered)
            {
                _criticalTaken = true;
                _staggerDuration = _staggerTimer + criticalRecoverTime;
            }
            _health.TakeCriticalDamage(damage, sourcePosition, knockbackForce);
        }

        /// <summary>
        /// Staggered covers both ordinary stuns and juggles; a juggle first waits in TickJuggle
        /// until the enemy lands.
        /// </summary>
        private void StaggeredTick(bool canSeePlayer)
        {
            _controller?.StopMovement(false); // tonto: sem derrapar enquanto apanha ou levanta
            if (_juggled && !TickJuggle())
                return; // ainda no ar

            _staggerTimer += Time.deltaTime;

            // On exit: a 0.6 s attack delay, cleared flags, posture recovered if broken, poise
            // refilled, then Chase or Investigate depending on sight.
            if (_staggerTimer >= _staggerDuration)
            {
                // Saiu do atordoamento: volta à animação normal e a decidir sozinho.
                _controller?.PlayAction("Empty", 0.25f);
                _attack.DelayNextAttack(0.6f); // recupera antes de voltar a atacar — não emenda o stagger no golpe de retorno
                _juggled = false;
                _criticalReserved = false;
               _criticalTaken = false;
                if (_posture.IsBroken) _posture.Recover();
                _poise.Refill();
                if (canSeePlayer)
                    currentState = State.Chase;
                else
                    BeginInvestigate(_vision.LastSeenPosition);
            }
        }

        // ----- Golpe crítico quando o jogador está atordoado -----

        /// Cache do ICriticalTarget do player: revalida se o player mudou ou se o alvo foi destruído.
        private ICriticalTarget PlayerCritical
        {
            get
            {
                // Refreshed when the target changes or the cached object has been destroyed;
                // Unity's overloaded null check detects the destroyed object.
                if (_playerCriticalOf != player || (_playerCritical is UnityEngine.Object cached && cached == null))
                {
                    _playerCriticalOf = player;
                    _playerCritical = player != null ? player.GetComponentInParent<ICriticalTarget>() : null;
                }
                return _playerCritical;
            }
        }

        /// <summary>
        /// Runs before evasion and role logic, so any chaser near a stunned target, even a waiting
        /// one, tries to execute.
        /// </summary>
        private bool TryChaseCritical(float distanceToPlayer, bool canSeePlayer)
        {
            // Only while the hero is open to a critical and within chase range.
            var critical = PlayerCritical;
            // Requires sight, a critical interface on the target, an open critical window and a
            // distance within criticalChaseRange (6 m by default).
            if (critical == null || !canSeePlayer || !critical.IsOpenToCritical) return false;
            if (distanceToPlayer > criticalChaseRange) return false;
            if (_attack.CanStartCritical(player))
            {
                // The target's critical is reserved before the swing begins, so the target closes
                // its window for other attackers.
                critical.BeginCritical();
                BeginAttack(true);
                return true;
            }
            // Close but not swinging yet: approach directly.
            _inRing = true;
            _navigation.ClearPath();
            _combatMove.TickApproach(player, stopDistance);
            return true;
        }
        [Header("Parameters")]
        public float stopDistance = 0.5f;
        /// <summary>
        /// Seconds without direct sight in Chase before the enemy switches to Investigate.
        /// </summary>
        public float loseTargetDelay = 1.5f;

        [Header("Patrulha")]
        [Tooltip("Tempo mínimo parado ao chegar num ponto de patrulha.")]
        public float patrolPauseMin = 2.5f;
        [Tooltip("Tempo máximo parado ao chegar num ponto de patrulha.")]
        public float patrolPauseMax = 6f;
        [Tooltip("Chance de ficar olhando em volta durante a pausa, em vez de só parar."), Range(0f, 1f)]
        public float patrolLookAroundChance = 0.75f;
        [Tooltip("Velocidade de giro ao olhar em volta patrulhando (graus/seg). Baixo = calmo.")]
        public float patrolTurnSpeed = 70f;
        [Tooltip("Intervalo mínimo entre uma olhada e a próxima.")]
        public float patrolGlanceIntervalMin = 0.8f;
        [Tooltip("Intervalo máximo entre uma olhada e a próxima.")]
        public float patrolGlanceIntervalMax = 2.2f;
        [Tooltip("Giro mínimo de cada olhada (graus).")]
        public float patrolGlanceAngleMin = 45f;
        [Tooltip("Giro máximo de cada olhada (graus).")]
        public float patrolGlanceAngleMax = 130f;

        [Header("Search / Investigate")]
        [Tooltip("Quanto tempo o inimigo procura na última posição conhecida antes de voltar a patrulhar.")]
        public float searchDuration = 4f;
        [Tooltip("Distância para considerar que chegou ao ponto investigado.")]
        public float investigateArriveDistance = 1f;
        [Tooltip("Velocidade de giro ao 'olhar em volta' no ponto investigado (graus/seg).")]
        public float lookAroundTurnSpeed = 140f;
        [Tooltip("Tempo máximo (s) andando até o ponto investigado antes de desistir (a busca só conta depois de chegar).")]
        public float investigateTravelTimeout = 15f;

        [Header("Agro (já na briga)")]
        [Tooltip("Depois de ver o herói ou levar um golpe, por quanto tempo (s) continua na briga sem vê-lo: enxerga em volta toda (sem o cone) e mais longe.")]
        public float engagedMemory = 10f;
        [Tooltip("Na briga, até onde ainda enxerga o herói: o alcance da visão vezes isto...")]
        public float engagedRangeMultiplier = 2.2f;
        [Tooltip("...e no mínimo isto (m). Quem atira de longe (arco, cajado) é visto e perseguido.")]
        public float engagedMinRange = 22f;
        [Tooltip("Quanto ele tolera ficar fora da área antes de voltar, e o quanto aceita perseguir para fora dela.")]
        public float leashMargin = 2f;
        [Tooltip("Fração do raio que precisa alcançar para considerar que já voltou para casa."), Range(0.1f, 1f)]
        public float leashReturnFraction = 0.6f;

        [Header("Aparo (golpe aparado pelo herói)")]
        [Tooltip("Desligado = o escudo só bloqueia os golpes deste inimigo (ex.: chefes).")]
        public bool canBeParried = true;
        [Tooltip("Tempo atordoado (s) depois de um aparo perfeito — a janela do golpe crítico.")]
        public float perfectParryStun = 2.2f;
        [Tooltip("Tempo atordoado (s) depois de um aparo parcial.")]
        public float partialParryStun = 1.1f;
        [Tooltip("Depois de levar o golpe crítico, quanto tempo (s) ainda fica caído antes de voltar a lutar.")]
        public float criticalRecoverTime = 0.7f;
        [Tooltip("Empurrão (m/s) para trás ao ter o golpe aparado.")]
        public float parryPushback = 2.5f;
        [Tooltip("Congelamento (s, tempo real) da animação no aparo perfeito.")]
        public float perfectParryHitStop = 0.08f;

        [Header("Postura (golpes do herói quebram)")]
        [Tooltip("Desligado = os golpes do herói nunca quebram a postura (só o aparo atordoa).")]
        public bool canBreakPosture = true;
        [Tooltip("Dano de postura que quebra (o EnemyAssembler calcula pela definição).")]
        public float maxPosture = 30f;
        [Tooltip("Segundos sem levar golpe até a postura começar a voltar.")]
        public float postureRecoveryDelay = 1.5f;
        [Tooltip("Pontos de postura que voltam por segundo depois da espera.")]
        public float postureRecoveryRate = 4.5f;
        [Tooltip("Tempo atordoado (s) com a postura quebrada — a janela do golpe crítico.")]
        public float postureBreakStun = 2f;
        [Tooltip("Congelamento (s, tempo real) da animação no tranco da postura quebrada.")]
        public float postureBreakHitStop = 0.1f;
        [Tooltip("Empurrão (m/s) para trás com a postura quebrada.")]
        public float postureBreakPushback = 2f;

        [Header("Equilíbrio (golpes do herói interrompem)")]
        [Tooltip("Força de interrupção que o faz encolher e perder o golpe (o EnemyAssembler calcula pela definição). 0 = nunca encolhe.")]
        public float maxPoise = 12f;
        [Tooltip("Segundos sem apanhar até o equilíbrio voltar inteiro.")]
        public float poiseResetDelay = 2f;
        [Tooltip("Segundos encolhido (parado, sem atacar) depois de zerar o equilíbrio.")]
        public float flinchTime = 0.5f;

        [Header("Lançado para o alto (gancho que lança)")]
        [Tooltip("Desligado = não voa com os golpes que lançam.")]
        public bool canBeLaunched = true;
        [Tooltip("Segundos tonto no chão depois de cair de um lançamento, antes de voltar a lutar.")]
        public float juggleLandRecover = 0.8f;
        [Tooltip("Chance de continuar tonto ao cair de um lançamento (no ar sempre fica tonto). Os chefes: baixa (o EnemyAssembler põe); sem a tontura, levanta logo."), Range(0f, 1f)]
        public float juggleLandStunChance = 1f;
        [Tooltip("Lançamentos novos que voam dentro da janela; o seguinte é resistido (não sai do chão). Contra combos infinitos com a troca de armas.")]
        [Min(0)] public int launchesBeforeResist = 2;
        [Tooltip("O mesmo para os chefes (com fúria): resistem bem antes e, em vez de voar, só se interrompem um instante.")]
        [Min(0)] public int bossLaunchesBeforeResist = 1;
        [Tooltip("Segundos que cada lançamento continua contando para a resistência.")]
        [Min(0f)] public float launchResistWindow = 6f;
        [Tooltip("Lançamento resistido: o próximo golpe dele atrasa este tempo (s) — a interrupção curta.")]
        [Min(0f)] public float resistedLaunchDelay = 0.35f;

        [Header("Golpe crítico no herói (postura dele quebrada)")]
        [Tooltip("Até esta distância (m) do herói atordoado o inimigo larga o que está fazendo e vem executar o crítico.")]
        public float criticalChaseRange = 6f;

        /// <summary>
        /// Limits are copied in from the inspector fields by SyncPosture on each use; the meter
        /// keeps the running value.
        /// </summary>
        private readonly Posture _posture = new Posture();

        /// <summary>
        /// Synced by SyncPoise before each hit or read; Refill runs on stagger exit, field evade
        /// and optionally on attack start.
        /// </summary>
        private readonly PoiseMeter _poise = new PoiseMeter();

        /// <summary>
        /// Allowed and Window are set in LaunchFactor just before each Factor call; Record is
        /// called only for fresh launches.
        /// </summary>
        private readonly LaunchResistance _launchResistance = new LaunchResistance();

        /// <summary>
        /// Explicit interface member that returns this component's transform.
        /// </summary>
        Transform ICriticalTarget.transform => transform;
    }
}
