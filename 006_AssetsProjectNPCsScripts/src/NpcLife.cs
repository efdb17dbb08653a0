/*
 * Runs an NPC's ambient life in Unity: it idles at a home spot, wanders to random points within a
 * radius and back, turns toward and greets a nearby player, and walks scripted routes given
 * through WalkRoute. Each frame Update picks one mode in priority order: route, then attention
 * (engaged, greeting, close player or post-greeting hold), then a wander target, then idle timing.
 * It eases the resulting speed into the Animator. Routes can ramp speed by acceleration, replan
 * around obstacles through NpcPaths, and hop onto single steps along a parabolic arc. LateUpdate
 * bends the limbs for that arc and then turns the head. Relocate may be called before Start, and
 * its spot is kept as home.
 */
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    [DisallowMultipleComponent]
    public sealed class NpcLife : MonoBehaviour
    {
        /// <summary>
        /// Seconds one step hop lasts; TickStepJump divides the elapsed time by it to get arc
        /// progress from 0 to 1.
        /// </summary>
        public const float StepJumpDuration = 0.72f;

        /// <summary>
        /// -1 means no hop is in progress; otherwise it holds the seconds into the current hop,
        /// capped at StepJumpDuration. IsStepJumping reads only its sign.
        /// </summary>
        private float stepJumpTime = -1;
        /// <summary>
        /// Set per route by WalkRoute; only when true does FollowRoute attempt hops and refuse to
        /// climb risers on obstacle-avoiding routes.
        /// </summary>
        private bool routeJumpSteps;

        public bool IsStepJumping => stepJumpTime >= 0;

        /// <summary>
        /// Counts hops that reached their landing; a hop cut short by CancelStepJump is not
        /// counted.
        /// </summary>
        public int CompletedStepJumps { get; private set; }

        /// <summary>One step arc: a straight line from <paramref name="from"/> to <paramref name="to"/> plus a
        /// parabolic lift that is 0 at both ends and peaks at <paramref name="progress"/> 0.5.</summary>
        public static Vector3 StepJumpPosition(Vector3 from, Vector3 to, float progress)
        {
            // Clamping keeps the position at an endpoint for progress outside 0..1. The lift
            // 2.32·x·(1−x) is 0 at both ends and 2.32·0.25 = 0.58 above the line at x = 0.5.
            float x = Mathf.Clamp01(progress);
            return Vector3.Lerp(from, to, x) + Vector3.up * (2.32f * x * (1 - x));
        }

        /// <summary>Starts a one-tile step arc toward <paramref name="destination"/> when the ground ahead rises by
        /// a step's height, the landing is level with it and the body's whole arc is clear.</summary>
        private bool TryStartStepJump(Vector3 destination)
        {
            // Normalizing a near-zero flat vector gives zero, so a destination straight above,
            // below or on the spot offers no hop direction.
            Vector3 direction = Flat(destination - transform.position).normalized;
            if (direction.sqrMagnitude < 0.5f)
                return false;
            float midpointHeight;
            // The top of the step should lie 0.65 ahead; without walkable ground there, no hop
            // starts.
            if (!NpcPaths.TryWalkingGround(transform.position + direction * 0.65f, out midpointHeight))
                return false;
            float rise = midpointHeight - transform.position.y;
            // A rise under 0.28 is walked normally and one over 0.56 is not a step. From y = 0
            // with ground at 0.4 ahead, the rise is 0.4 and qualifies.
            if (rise < 0.28f || rise > 0.56f)
                return false;
            // The landing is one tile ahead. Its ground must sit within 0.06 of the midpoint
            // height, so the hop ends on a level tread.
            Vector3 landing = transform.position + direction * 0.98f;
            landing.y = midpointHeight;
            if (!NpcPaths.TryWalkingGround(landing, out landing.y) || Mathf.Abs(landing.y - midpointHeight) > 0.06f)
                return false;
            // The arc is swept as 24 capsule segments, each from the previous sample to the next,
            // raised 0.02. The capsule's lowest point is 0.04 above the arc (0.02 + 0.21 − 0.19).
            // Ground is added to the mask, so terrain cutting across the arc also blocks the hop.
            Vector3 arcLow = transform.position + Vector3.up * 0.02f;
            int mask = NpcPaths.ObstacleMask | LayerMask.GetMask("Ground");
            const int Steps = 24;
            for (int step = 1; step <= Steps; step++)
            {
                Vector3 arcPosition = StepJumpPosition(transform.position, landing, step / (float)Steps) + Vector3.up * 0.02f;
                Vector3 span = arcPosition - arcLow;
                if (Physics.CapsuleCast(arcLow + Vector3.up * 0.21f, arcLow + Vector3.up * 0.59f, 0.19f, span.normalized, span.magnitude, mask, QueryTriggerInteraction.Ignore))
                    return false; //a pole, crate or wall across the arc vetoes the hop entirely
                arcLow = arcPosition;
            }
            // Hop state is written only after every check has passed. Setting the timer to 0 makes
            // IsStepJumping true, so FollowRoute hands the following frames to TickStepJump.
            jumpFrom = transform.position;
            jumpTo = landing;
            stepJumpTime = 0;
            Face(landing);
            return true;
        }

        private float TickStepJump()
        {
            // The timer is capped at the duration, so the last frame evaluates progress exactly 1.
            stepJumpTime = Mathf.Min(StepJumpDuration, stepJumpTime + Time.deltaTime);
            transform.position = StepJumpPosition(jumpFrom, jumpTo, stepJumpTime / StepJumpDuration);
            if (stepJumpTime >= StepJumpDuration)
            {
                // Snaps to the landing point and clears the timer, which ends the hop.
                transform.position = jumpTo;
                stepJumpTime = -1;
                CompletedStepJumps++;
                Footsteps.Land(transform.position, LayerMask.GetMask("Ground"), 0.65f);
                // The hop has reached or passed the current route point when the point lies at or
                // behind the landing along the hop direction (dot ≤ 0.05) and within 1 unit. Only
                // then does the route advance. With the point 0.5 ahead the dot is 0.5, so the NPC
                // keeps walking to it.
                Vector3 motion = Flat(jumpTo - jumpFrom).normalized;
                if (Vector3.Dot(Flat(route[routeIndex] - jumpTo), motion) <= 0.05f && Flat(route[routeIndex] - jumpTo).magnitude < 1)
                    return AdvanceRoute();
            }
            // Returns 0 while airborne and after a landing short of the point; Update takes that
            // as the moved speed.
            return 0;
        }

        private void CancelStepJump()
        {
            // An interrupted hop snaps to the nearer end in time: before 0.36 s back to jumpFrom,
            // otherwise to jumpTo, so the NPC is never left mid-air.
            if (IsStepJumping)
                transform.position = stepJumpTime < StepJumpDuration / 2f ? jumpFrom : jumpTo;
            stepJumpTime = -1;
            // Restores the rotations recorded before this frame's bend, then empties the list so
            // nothing is restored twice.
            foreach ((Transform bone, Quaternion rest) in jumpPose)
                if (bone != null)
                    bone.localRotation = rest;
            jumpPose.Clear();
        }

        /// <summary>
        /// Bones bent by the hop, each paired with its rotation from before this frame's bend.
        /// SampleStepJumpPose fills it and CancelStepJump consumes it.
        /// </summary>
        private readonly System.Collections.Generic.List<(Transform bone, Quaternion rest)> jumpPose = new();

        /// <summary>Records the current rotation of the bones the jump bends, so a cancelled jump can restore them,
        /// then bends them for the current progress of the step jump.</summary>
        private void SampleStepJumpPose()
        {
            // Cleared each frame so the list only ever holds this frame's pre-bend rotations; it
            // stays empty when no hop is running.
            jumpPose.Clear();
            if (!IsStepJumping)
                return;
            // Recorded before bending, because SampleJumpPose multiplies onto the rotation the
            // bone already has.
            foreach (Transform bone in GetComponentsInChildren<Transform>())
                if (bone.name == "left_leg" || bone.name == "right_leg" || bone.name == "torso"
                    || bone.name == "left_arm" || bone.name == "right_arm")
                    jumpPose.Add((bone, bone.localRotation));
            SampleJumpPose(transform, stepJumpTime / StepJumpDuration);
        }

        /// <summary>Bends the actor's legs, torso and arms about their local X axis, following a sine of the jump
        /// progress.</summary>
        public static void SampleJumpPose(Transform actor, float progress)
        {
            // sin(progress·π) is 0 at take-off and landing and 1 at the midpoint. At progress 0.25
            // it is about 0.707, so the left leg turns about −26.9°.
            float bend = Mathf.Sin(Mathf.Clamp01(progress) * Mathf.PI);
            foreach (Transform bone in actor.GetComponentsInChildren<Transform>())
            {
                // Bones are matched by exact name; any other bone gets 0 and is left untouched.
                float degrees = bone.name == "left_leg" ? -38f : bone.name == "right_leg" ? -26f
                    : bone.name == "torso" ? 12f
                    : bone.name == "left_arm" ? -26f : bone.name == "right_arm" ? -18f : 0f;
                if (degrees != 0)
                    bone.localRotation *= Quaternion.Euler(degrees * bend, 0, 0);
            }
        }

        /// <summary>
        /// Radius and height of the sphere PathClear sweeps; GreetSeconds is both the hold after a
        /// greeting and the multiplier for the default route speed.
        /// </summary>
        private const float BodyRadius = 0.2f;
        private const float BodyHeight = 0.4f;
        private const float GreetSeconds = 1.6f;

        /// <summary>
        /// May be null. Then Start finds no parameters, and the has flags stay false.
        /// </summary>
        [SerializeField] private Animator animator;

        [Tooltip("Osso da cabeça: acompanha o jogador próximo (opcional).")]
        [SerializeField] private Transform head;

        /// <summary>
        /// Left empty, Start fills it with Default, Obstacle and Barrier.
        /// </summary>
        [Tooltip("O que barra o caminho. Vazio = Default, Obstacle e Barrier.")]
        [SerializeField] private LayerMask obstacleMask;

        [Tooltip("Chão em que o NPC pisa. Vazio = Ground.")]
        [SerializeField] private LayerMask groundMask;

        [Header("Passeio")]
        [Tooltip("Distância máxima do lugar de origem; 0 = não sai do lugar.")]
        [SerializeField, Min(0)] private float wanderRadius = 1.8f;

        [SerializeField, Min(0.1f)] private float walkSpeed = 0.5f;

        [Tooltip("Segundos parado entre um passeio e outro (mín., máx.).")]
        [SerializeField] private Vector2 idleSeconds = new(5, 10);

        [Tooltip("Chance de tocar a distração (Fidget) em cada pausa.")]
        [SerializeField, Range(0, 1)] private float fidgetChance = 0.5f;

        /// <summary>
        /// Degrees per second passed to RotateTowards in Turn.
        /// </summary>
        [SerializeField, Min(30)] private float turnSpeed = 300f;

        [Header("Jogador")]
        [Tooltip("Ao entrar neste raio o NPC nota o jogador, vira e acena.")]
        [SerializeField, Min(0.5f)] private float noticeRadius = 4.5f;

        [Tooltip("Dentro deste raio o NPC para e fica de frente para o jogador.")]
        [SerializeField, Min(0.5f)] private float attendRadius = 2.8f;

        [SerializeField, Min(0)] private float greetCooldown = 40f;

        [SerializeField, Range(0, 90)] private float headYawLimit = 28f;

        /// <summary>
        /// These hashes are compared with the Animator's parameters in Start to set hasSpeed,
        /// hasGreet and hasFidget.
        /// </summary>
        public static readonly int SpeedParam = Animator.StringToHash("Speed");
        public static readonly int GreetParam = Animator.StringToHash("Greet");
        public static readonly int FidgetParam = Animator.StringToHash("Fidget");

        public Animator Animator => animator;
        public bool OnRoute => route != null;

        /// <summary>The route's ground speed when a route is in force; 0 with no route.</summary>
        public float RouteMovementSpeed => route != null ? routeAcceleration > 0 ? routePhysicalSpeed : routeSpeed : 0;

        /// <summary>Walks a chain of points, then calls back at the last.</summary>
        public void WalkRoute(Vector3[] points, System.Action arrived = null, float speed = 0,
                              bool avoidObstacles = false, float acceleration = 0, bool jumpSteps = false)
        {
            // A null or empty route reports arrival at once and leaves the current state as it is.
            if (points == null || points.Length == 0)
            {
                arrived?.Invoke();
                return;
            }

            // Any hop in progress is settled before the route fields are replaced.
            CancelStepJump();
            routeJumpSteps = jumpSteps;
            route = points;
            routeIndex = 0;
            routeArrived = arrived;
            // The default is walkSpeed·GreetSeconds; with walkSpeed 0.5 that is 0.8.
            routeSpeed = speed > 0 ? speed : walkSpeed * GreetSeconds;
            routeAcceleration = Mathf.Max(0, acceleration);
            // Accelerating routes start from rest; others move at full speed from the first frame.
            routePhysicalSpeed = routeAcceleration > 0 ? 0 : routeSpeed;
            routeAvoidsObstacles = avoidObstacles;
            // Clears any replan wait left from a previous route.
            routeRetryAt = 0;
            target = null;
            engaged = false; //the long walk does not stand still for each greeting
        }



        /// <summary>Sets the NPC to the given spot and heading without a walk, and makes that spot its new
        /// home.</summary>
        public void Relocate(Vector3 position, float yaw)
        {
            CancelStepJump();
            route = null;
            routeArrived = null;
            target = null;
            transform.SetPositionAndRotation(position, Quaternion.Euler(0, yaw, 0));
            home = position;
            homeYaw = yaw;
            homeSet = true; //Start has not run yet and must keep this spot
            StopMotion();
            // Before Start has run, Start itself calls BeginIdle, so idle timing is only restarted
            // here once started.
            if (started)
                BeginIdle();
        }

        private float FollowRoute()
        {
            // During a hop the whole frame goes to TickStepJump; Update keeps calling this even
            // while engaged.
            if (IsStepJumping)
                return TickStepJump();
            if (routeAvoidsObstacles && Time.time < routeRetryAt)
                return 0; //waiting before the next replan
            Vector3 point = route[routeIndex];
            Vector3 toTarget = Flat(point - transform.position);
            float speed = routeSpeed;
            if (routeAcceleration > 0)
            {
                // Remaining sums the flat distance to the current point and every later leg.
                // sqrt(2·a·remaining) is the speed from which constant braking at a stops at the
                // route's end. With a = 2 and remaining 0.25 the cap is 1. While the NPC is turned
                // more than 20° from the point the target speed is 0, so it slows to turn.
                bool faced = Face(point);
                float remaining = toTarget.magnitude;
                for (int later = routeIndex; later < route.Length - 1; later++)
                    remaining += Flat(route[later + 1] - route[later]).magnitude;
                float admissible = faced ? Mathf.Min(routeSpeed, Mathf.Sqrt(2 * routeAcceleration * remaining)) : 0;
                routePhysicalSpeed = Mathf.MoveTowards(routePhysicalSpeed, admissible,
                    routeAcceleration * Time.deltaTime);
                speed = routePhysicalSpeed;
            }
            // A hop is tried each frame; when one starts, its first tick runs in this same frame.
            if (routeJumpSteps && TryStartStepJump(point))
                return TickStepJump();
            float step = speed * Time.deltaTime;
            if (routeAvoidsObstacles)
            {
                // The step is clamped so it never overshoots the point. It needs walkable ground
                // and a clear line through NpcPaths; otherwise the NPC stops and replans.
                Vector3 candidate = transform.position + Vector3.ClampMagnitude(toTarget, step);
                if (!NpcPaths.TryWalkingGround(candidate, out candidate.y)
                    || !NpcPaths.WalkingClear(transform.position, candidate))
                {
                    ReplanRoute();
                    return 0;
                }
                // On hopping routes a rise over 0.28 in one step is a riser that TryStartStepJump
                // declined this frame, so it is replanned rather than walked up.
                if (routeJumpSteps && candidate.y - transform.position.y > 0.28f)
                {
                    ReplanRoute();
                    return 0;
                }
                Face(point);
                transform.position = candidate;
                return toTarget.magnitude <= step ? AdvanceRoute() : speed;
            }
            // Without avoidance the NPC snaps onto the point horizontally and keeps its height.
            if (toTarget.magnitude <= step)
            {
                transform.position = new Vector3(point.x, transform.position.y, point.z);
                return AdvanceRoute();
            }
            // Here Face does not gate movement: the NPC walks while turning. Where no ground is
            // found, Ground leaves the height unchanged.
            Face(transform.position + toTarget);
            Vector3 forward = transform.position + toTarget.normalized * step;
            if (Ground(forward, out float y))
                forward.y = y;
            transform.position = forward;
            return speed;
        }

        /// <summary>Moves to the next leg of the route, or finishes it; returns 0 when the route ends.</summary>
        private float AdvanceRoute()
        {
            // Further points remain, so routeSpeed is reported as moved.
            if (++routeIndex < route.Length)
                return routeSpeed;
            // The callback is read before the fields are cleared and invoked last, so it can start
            // a new route through WalkRoute without that route being wiped.
            System.Action arrived = routeArrived;
            home = transform.position;
            homeYaw = transform.eulerAngles.y; //the walk-in ends where it stands
            route = null;
            routeArrived = null;
            StopMotion();
            BeginIdle();
            arrived?.Invoke();
            return 0;
        }

        private void ReplanRoute()
        {
            StopMotion();
            // FollowRoute makes no move for 0.75 s. If TryOutdoor finds no path to the final
            // point, the old route stays and is retried after the wait.
            routeRetryAt = Time.time + 0.75f;
            replannedRoute.Clear();
            if (!NpcPaths.TryOutdoor(transform.position, route[route.Length - 1], replannedRoute))
                return;
            // Copied to an array because replannedRoute is reused by the next replan.
            route = replannedRoute.ToArray();
            routeIndex = 0;
        }

        private readonly System.Collections.Generic.List<Vector3> replannedRoute = new System.Collections.Generic.List<Vector3>();

        public void StopMotion()
        {
            // Also resets animator.speed, which Update drives from the walk cycle's playback rate.
            speed = 0;
            if (hasSpeed && animator != null)
            {
                animator.SetFloat(SpeedParam, 0);
                animator.speed = 1;
            }
        }

        private void OnDisable()
        {
            CancelStepJump();
            StopMotion();
        }

        /// <summary>Turns the head toward a point after a delay; cleared once the NPC is no longer engaged.</summary>
        public void LookToward(Vector3 point, float delay = 0)
        {
            // Update clears lookPoint whenever the NPC is not engaged, so the gaze only holds
            // during an interaction.
            lookPoint = point;
            lookFrom = Time.time + delay;
        }

        private bool LookingAway => lookPoint.HasValue && Time.time >= lookFrom;

        /// <summary>An interaction window is open with this player: stand still and keep the gaze.</summary>
        public void Engage()
        {
            // Any pending greeting is dropped and the cooldown restarts, so closing the window
            // does not trigger an immediate greeting.
            engaged = true;
            greetPending = false;
            target = null;
            nextGreet = Time.time + greetCooldown;
        }

        private void Reset()
        {
            animator = GetComponentInChildren<Animator>();
        }

        private void OnEnable()
        {
            // Before Start has run there is nothing to reset; Start calls BeginIdle itself.
            if (!started)
                return;
            target = null;
            speed = 0;
            noticed = greetPending = false;
            BeginIdle();
        }

        private void Start()
        {
            NpcWalkRig.Ensure(gameObject);
            // Relocate sets homeSet, and its spot takes precedence over where the NPC stands now.
            if (!homeSet)
            {
                home = transform.position;
                homeYaw = transform.eulerAngles.y;
            }
            if (obstacleMask.value == 0)
                obstacleMask = LayerMask.GetMask("Default", "Obstacle", "Barrier");
            if (groundMask.value == 0)
                groundMask = LayerMask.GetMask("Ground");
            if (animator != null)
                foreach (AnimatorControllerParameter parameter in animator.parameters)
                {
                    if (parameter.nameHash == SpeedParam) hasSpeed = true;
                    else if (parameter.nameHash == GreetParam) hasGreet = true;
                    else if (parameter.nameHash == FidgetParam) hasFidget = true;
                }
            started = true;
            BeginIdle();
        }

        private Vector3 home;
        private float homeYaw;
        private Transform player;

        private Vector3? target;
        private UnityEngine.Vector3 jumpFrom;
        private UnityEngine.Vector3 jumpTo;
        private float stateUntil;
        private float holdUntil;
        private float nextGreet;
        private bool noticed;
        private bool greetPending;
        private bool engaged;
        private float speed;
        private float headYaw;
        private Vector3? lookPoint;
        private float lookFrom;
        private float fidgetAt = -1;
        private bool hasSpeed, hasGreet, hasFidget;
        private Vector3[] route;
        private int routeIndex;
        private System.Action routeArrived;
        private float routeSpeed;
        private float routeAcceleration;
        private float routePhysicalSpeed;
        private bool routeAvoidsObstacles;
        private float routeRetryAt;
        private bool started;
        private bool homeSet;

        private void Update()
        {
            // The player is looked up by tag until one is found.
            if (player == null)
            {
                GameObject tagged = GameObject.FindGameObjectWithTag("Player");
                if (tagged != null)
                    player = tagged.transform;
            }
            // With no player the distance is MaxValue, so no radius test passes.
            float distance = player != null ? Flat(player.position - transform.position).magnitude : float.MaxValue;
            // Engagement ends as soon as no UI window is open.
            if (engaged && !GameUi.IsWindowOpen)
                engaged = false;
            if (!engaged)
                lookPoint = null;
            // With noticeRadius 4.5, the player is noticed under 4.5 and lost only at 5.5 or more.
            bool near = distance < (noticed ? noticeRadius + 1 : noticeRadius); //hysteresis against flicker
            // A greeting is queued only on the frame the player is first noticed, and only if the
            // cooldown has passed.
            if (near && !noticed && hasGreet && !engaged && Time.time >= nextGreet)
                greetPending = true;
            noticed = near;
            if (!noticed)
                greetPending = false;

            float moved = 0;
            // Routes take priority. While engaged the route pauses, except that a hop in progress
            // finishes.
            if (route != null && (!engaged || IsStepJumping))
            {
                moved = FollowRoute();
                greetPending = false; //no greeting interrupts a walk between places
            }
            else if (engaged || greetPending || distance < attendRadius || Time.time < holdUntil)
            {
                target = null;
                fidgetAt = -1;
                // With no player the turn counts as done. A requested look point wins over the
                // player.
                bool turned = LookingAway ? Face(lookPoint.Value) : player == null || Face(player.position);
                // The greeting fires only once the NPC is turned to within 20°, then holds it in
                // place for GreetSeconds.
                if (greetPending && turned)
                {
                    greetPending = false;
                    nextGreet = Time.time + greetCooldown;
                    holdUntil = Time.time + GreetSeconds;
                    animator.SetTrigger(GreetParam);
                }
                // Keeps the idle timer at least 1.5 s ahead, so the NPC does not set off the
                // moment attention ends.
                stateUntil = Mathf.Max(stateUntil, Time.time + 1.5f);
            }
            else if (target.HasValue)
                moved = Walk(target.Value);
            else
            {
                // Within 0.1 units of home the NPC turns back to its home heading.
                if (Flat(transform.position - home).sqrMagnitude < 0.01f)
                    Turn(homeYaw); //back at the post
                if (fidgetAt > 0 && Time.time >= fidgetAt)
                {
                    fidgetAt = -1;
                    animator.SetTrigger(FidgetParam);
                }
                // When idling ends the NPC picks a next stop; if none is reachable, a fresh idle
                // period begins.
                if (Time.time >= stateUntil)
                    target = NextStop();
                if (!target.HasValue && Time.time >= stateUntil)
                    BeginIdle();
            }

            // Accelerating routes and blocked avoidance routes use the raw moved value (already
            // ramped, or an instant stop). Other modes ease at walkSpeed·4 per second: with
            // walkSpeed 0.5, from 0 to 0.5 in 0.25 s.
            speed = routeAcceleration > 0 && route != null
                || routeAvoidsObstacles && moved == 0
                ? moved : Mathf.MoveTowards(speed, moved, walkSpeed * 4 * Time.deltaTime);
            if (hasSpeed)
            {
                animator.SetFloat(SpeedParam, speed);
                animator.speed = NpcWalkCycle.PlaybackRate(speed);
            }
        }

        private void LateUpdate()
        {
            // Bends the limbs for a hop before the head turn is applied.
            SampleStepJumpPose();
            if (head == null)
                return;
            float wanted = 0;
            if (LookingAway || player != null && noticed)
            {
                // Converts the target into local space. atan2(x, z) is its yaw from the body's
                // forward, clamped to ±headYawLimit.
                Vector3 aim = transform.InverseTransformDirection((LookingAway ? lookPoint.Value : player.position)
                    - transform.position);
                wanted = Mathf.Clamp(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, -headYawLimit, headYawLimit);
            }
            // Eases the head at 120° per second, including back to 0 once nothing is watched.
            headYaw = Mathf.MoveTowards(headYaw, wanted, 120 * Time.deltaTime);
            // The Animator may have rotated the bone already: turn from its current pose.
            head.localRotation *= Quaternion.Euler(0, headYaw, 0);
        }

        private void BeginIdle()
        {
            float rest = Random.Range(idleSeconds.x, Mathf.Max(idleSeconds.x, idleSeconds.y));
            stateUntil = Time.time + rest;
            // A fidget, if rolled, fires 25% to 60% into the rest. With a rest of 8 s that is
            // between 2 and 4.8 s.
            fidgetAt = hasFidget && Random.value < fidgetChance ? Time.time + rest * Random.Range(0.25f, 0.6f) : -1;
        }

        /// <summary>Where to go next: home if away, else a spot on the wander circle (or null if none is reachable).</summary>
        private Vector3? NextStop()
        {
            // Away from home, home comes first, so every wander is a round trip out from home.
            if (Flat(transform.position - home).sqrMagnitude > 0.01f)
                return home;
            if (wanderRadius < 0.5f)
                return null;
            // Up to six random tries. A normalized direction is scaled to between 0.6 and
            // wanderRadius; each candidate needs a clear sweep and ground under it.
            for (int tries = 0; tries < 6; tries++)
            {
                Vector2 pick = Random.insideUnitCircle.normalized * Random.Range(0.6f, wanderRadius);
                Vector3 candidate = home + new Vector3(pick.x, 0, pick.y);
                if (PathClear(transform.position, candidate) && Ground(candidate, out candidate.y))
                    return candidate;
            }
            return null;
        }

        /// <summary>Walks one step toward the target; returns the speed applied (0 when blocked or arrived).</summary>
        private float Walk(Vector3 point)
        {
            Vector3 toTarget = Flat(point - transform.position);
            float step = walkSpeed * Time.deltaTime;
            if (toTarget.magnitude <= step)
            {
                transform.position = new Vector3(point.x, transform.position.y, point.z);
                Arrive();
                return 0;
            }
            Vector3 direction = toTarget.normalized;
            // The NPC turns on the spot until it is within 20° of the target; only then does it
            // move.
            if (!Face(transform.position + direction))
                return 0; //turning on the spot first
            Vector3 next = transform.position + direction * step;
            // The path is probed 0.15 beyond the step. A blockage or missing ground is treated as
            // arrival, which starts a new idle period.
            if (!PathClear(transform.position, transform.position + direction * (step + 0.15f)) || !Ground(next, out next.y))
            {
                Arrive();
                return 0;
            }
            transform.position = next;
            return walkSpeed;
        }

        private void Arrive()
        {
            target = null;
            BeginIdle();
        }

        /// <summary>Turns toward a point along the ground; reports when the turn is essentially done.</summary>
        private bool Face(Vector3 point)
        {
            Vector3 toward = Flat(point - transform.position);
            // When already on the point there is nothing to turn toward, so it reports facing.
            if (toward.sqrMagnitude < 0.0001f)
                return true;
            float yaw = Quaternion.LookRotation(toward).eulerAngles.y;
            return Turn(yaw);
        }

        private bool Turn(float yaw)
        {
            Quaternion goal = Quaternion.Euler(0, yaw, 0);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, goal, turnSpeed * Time.deltaTime);
            return Quaternion.Angle(transform.rotation, goal) <= 20; //close enough to start/stop walking cleanly
        }

        private bool PathClear(Vector3 from, Vector3 to)
        {
            Vector3 direction = Flat(to - from);
            if (direction.sqrMagnitude < 0.0001f)
                return true;
            // The sphere is centred 0.4 above the feet with radius 0.2, so obstacles lower than
            // 0.2 do not block.
            return !Physics.SphereCast(from + Vector3.up * BodyHeight, BodyRadius, direction.normalized,
                out _, direction.magnitude, obstacleMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Finds the ground height under a point.</summary>
        private bool Ground(Vector3 point, out float y)
        {
            // The ray starts 1.5 above the point and reaches 3 units, so it finds ground from 1.5
            // above to 1.5 below.
            if (Physics.Raycast(point + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 3, groundMask,
                QueryTriggerInteraction.Ignore))
            {
                y = hit.point.y;
                return true;
            }
            y = point.y; //no ground info: keep the current height rather than letting the NPC fall
            return false;
        }

        /// <summary>
        /// Drops the height so distances and directions are measured on the ground plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

        private void OnDrawGizmosSelected()
        {
            // In play mode the circles follow home; in the editor they follow the current
            // position.
            Vector3 anchor = Application.isPlaying ? home : transform.position;
            Gizmos.color = new Color(0.4f, 0.9f, 0.5f, 0.8f);
            DrawCircle(anchor, wanderRadius);
            Gizmos.color = new Color(1, 0.85f, 0.3f, 0.6f);
            DrawCircle(anchor, noticeRadius);
        }

        private static void DrawCircle(Vector3 center, float radius)
        {
            // Draws 32 segments, raised 0.05 so they are not hidden in the ground.
            Vector3 previous = center + new Vector3(radius, 0.05f, 0);
            for (int i = 1; i <= 32; i++)
            {
                float angle = i * Mathf.PI * 2 / 32;
                Vector3 next = center + new Vector3(Mathf.Cos(angle) * radius, 0.05f, Mathf.Sin(angle) * radius);
                Gizmos.DrawLine(previous, next);
                previous = next;
            }
        }
    }
}
