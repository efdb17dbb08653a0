using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Enemies.Scripts.Data;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts
{
    // Gives an enemy back its space when the player closes in.
    //
    //   Leap  escape move on a short cooldown. A hop away from the player, turned
    //         aside when the way straight back is blocked.
    //
    //   Veil  rationed. The bird unravels into feathers and re-forms some distance
    //         away. Repeated hits, being cornered, or the player closing in while the
    //         leap is cooling down set it off.
    //
    // Outside those moves the enemy backs off while the player is inside its
    // keep-away distance, unless its attack is ready.
    [DisallowMultipleComponent]
    public sealed class EnemyEvasion : MonoBehaviour
    {
        /// <summary>
        /// Only one move runs at a time. While it is not None, Steer reports the enemy as steered
        /// and Update ticks that move.
        /// </summary>
        private enum Act { None, Leap, Veil }

        public EnemyDefinition.EvasionSettings settings = new EnemyDefinition.EvasionSettings();

        private EnemyController _controller;
        private EnemyCombatMovement _move;
        private EnemyBrain _brain;
        private EnemyHealth _health;
        private EnemyAttack _attack;
        private BossFury _fury;
        private CharacterController _body;
        private Transform _player;
        private int _solid;
        private int _ground;

        private Act _act;
        private float _actTime;
        private float _nextLeap;
        private float _nextVeil;
        /// <summary>
        /// Seconds spent with every retreat direction blocked. Past 0.45 inside the panic distance,
        /// the enemy counts as cornered.
        /// </summary>
        private float _blocked;
        private Vector3 _leapDirection;
        private Vector3 _veilFrom;
        private Vector3 _veilTo;
        private float _leapLength;
        private bool _gathered;
        private ParticleSystem _shed;
        private ParticleSystem _streak;

        public bool Hidden { get; private set; }
        public bool Busy => _act != Act.None;

        // True while the enemy is backing away this frame.
        public bool Retreating { get; private set; }
		public static bool Trace;

        public int Veils { get; private set; }
        public int Leaps { get; private set; }

        public string LastMove { get; private set; } = "";

        private void Note(string text) { if (Trace) Debug.Log($"[Evasion] {Time.time:F2} {name}: {text}"); }

        private bool _hasArena;
        private Vector3 _arenaCenter;
        private Vector3 _blockedSide;
        private float _arenaRadius;
        private float _blockedBeyond;

        private const int RingCount = 4;
        private const int SamplesPerRing = 16;

        public void Configure(EnemyDefinition.EvasionSettings value)
        {
            // A null argument falls back to default settings.
            settings = value ?? new EnemyDefinition.EvasionSettings();
        }

		public void SetArena(Vector3 center, float radius, Vector3 blockedSide, float blockedBeyond)
		{
			// A radius of zero or less turns the arena off, and InArena then accepts every point.
			_hasArena = radius > 0f;
			_arenaCenter = center;
			_arenaRadius = radius;
			blockedSide.y = 0f;
			// The cut side is flattened, and a near-zero vector disables the cut, leaving a plain
			// circle.
			_blockedSide = blockedSide.sqrMagnitude > 0.0001f ? blockedSide.normalized : Vector3.zero;
			_blockedBeyond = blockedBeyond;
		}

		public bool HasArena => _hasArena;

		// A circle, optionally cut off on one side beyond a set distance. A positive
		// margin shrinks the area, a negative one widens it.
		public bool InArena(Vector3 point, float margin = 0f)
		{
			if (!_hasArena)
				return true;

			var offset = Flat(point - _arenaCenter);
			if (offset.magnitude > _arenaRadius - margin)
				return false;
			return _blockedSide == Vector3.zero || Vector3.Dot(offset, _blockedSide) <= _blockedBeyond - margin;
		}

		private Vector3 IntoArena(Vector3 point, float margin)
		{
			var offset = Flat(point - _arenaCenter);
			if (_blockedSide != Vector3.zero)
			{
				// The cut is applied before the circle clamp. With offset (12,0), side (1,0),
				// beyond 5 and margin 0.6, the offset is 12 - 4.4 = 7.6 past the cut and becomes
				// (4.4,0), which a circle of radius 10 - 0.6 leaves as it is.
				var beyond = Vector3.Dot(offset, _blockedSide) - (_blockedBeyond - margin);
				if (beyond > 0f)
					offset -= _blockedSide * beyond;
			}

			// A margin larger than the radius clamps to zero, pulling the point onto the center.
			var outside = Mathf.Max(0f, _arenaRadius - margin);
			if (offset.magnitude > outside)
				offset = offset.normalized * outside;
			return _arenaCenter + offset;
		}

        private void Awake()
        {
            _controller = GetComponent<EnemyController>();
            _move = GetComponent<EnemyCombatMovement>();
            _brain = GetComponent<EnemyBrain>();
            _health = GetComponent<EnemyHealth>();
            _attack = GetComponent<EnemyAttack>();
            _fury = GetComponent<BossFury>();
            _body = GetComponent<CharacterController>();
            _solid = LayerMask.GetMask("Ground", "Obstacle");
            _ground = LayerMask.GetMask("Ground");
        }

        private void OnEnable()
        {
            if (_health != null)
                _health.OnHealthChanged += Hurt;
        }

        private void OnDisable()
        {
            if (_health != null)
                _health.OnHealthChanged -= Hurt;
            // Disabling mid-veil shows the body again and starts the veil cooldown, but plays no
            // re-forming effects.
            if (_act == Act.Veil)
                Reappear(false);
            _act = Act.None;
            Retreating = false;
            // Stops any shedding still emitting.
            Emit(_shed, 0f);
        }

        private void Hurt(float current, float max)
        {
            // The first report only sets the baseline. Heals and drops under 0.01 queue nothing,
            // and each real drop queues one hit time.
            if (_lastHealth >= 0f && current < _lastHealth - 0.01f)
                _hits.Enqueue(Time.time);
            _lastHealth = current;
        }

        // True while this is moving the enemy it is attached to, so the caller does not
        // steer it as well.
        public bool Steer(Transform player, float distance, bool canSee, bool sameLevel)
        {
            Retreating = false;
            if (!enabled || settings == null || !settings.enabled)
                return false;

            if (Busy)
                return true;
            if (player == null)
                return false;

            _player = player;

            // Outside the arena, walk back in before anything else.
            if (ReturnToArena())
                return true;

            if (!canSee || !sameLevel)
                return false;

            var now = Time.time;
            // Hits older than hitWindow seconds stop counting toward a veil.
            while (_hits.Count > 0 && now - _hits.Peek() > settings.hitWindow)
                _hits.Dequeue();

            var veilReady = now >= _nextVeil;
            var leapReady = now >= _nextLeap;
            var cornered = _blocked > 0.45f && distance < settings.panicDistance;

            // Veil is tested before leap, so enough hits or being cornered veils even when a leap
            // is ready. A veilAfterHits of zero still needs one hit.
            if (veilReady && (_hits.Count >= Mathf.Max(1, settings.veilAfterHits) || cornered ||
                              (distance < settings.veilBelow && !leapReady)))
                if (BeginVeil())
                    return true;

            // Too close: leap away, or veil if no leap fits.
            if (leapReady && distance < settings.leapBelow)
                if (BeginLeap() || (veilReady && BeginVeil()))
                    return true;

            // Far enough away: nothing to back off from.
            if (distance >= settings.keepAway)
            {
                _blocked = 0f;
                return false;
            }

            // Outside the panic distance with the attack ready, the enemy stays and
            // fights instead of backing off.
            if (distance >= settings.panicDistance && _attack != null && !_attack.IsOnCooldown)
                return false;

            return Retreat(distance);
        }

        // True when a leap or a veil is ready and the player is close enough to set
        // one off.
        public bool WantsToBreak(float distance, bool canSee)
        {
            if (!enabled || settings == null || !settings.enabled || Busy || !canSee)
                return false;

            var now = Time.time;
            return distance < settings.leapBelow &&
                   (now >= _nextLeap || now >= _nextVeil);
        }

        private bool ReturnToArena()
        {
            // The -0.25 tolerance against the 0.6 target below leaves a band, so an enemy that has
            // just stepped back in is not pulled back and forth across the edge.
            if (!_hasArena || InArena(transform.position, -0.25f))
                return false;

            // Head for the nearest point inside the arena.
            var direction = Flat(IntoArena(transform.position, 0.6f) - transform.position);
            if (direction.sqrMagnitude < 0.01f)
                return false;

            // Returning is never slower than the walk speed, even with retreatSpeed under 1.
            var speed = Mathf.Max(0.1f, _controller.MoveSpeed) * Mathf.Max(1f, settings.retreatSpeed);
            _controller.MoveVelocity(direction.normalized * speed);
            _move.FaceTarget(_player);
            Retreating = true;
            return true;
        }

        // Leap

        private Vector3 Away()
        {
            var away = transform.position - _player.position;
            away.y = 0f;
            return away.sqrMagnitude > 0.0001f ? away.normalized : -transform.forward;
        }

        /// <summary>
        /// Straight back first, then ever wider turns to either side up to 95 degrees. The first
        /// clear one is used.
        /// </summary>
        private static readonly float[] RetreatAngles = { 0f, 30f, -30f, 60f, -60f, 95f, -95f };
        private static readonly float[] LeapAngles = { 0f, 40f, -40f, 80f, -80f };
        private static readonly float[] LeapScales = { 1f, 0.7f, 0.45f };

        private bool Retreat(float distance)
        {
            var away = Away();
            foreach (var offset in RetreatAngles)
            {
                var direction = Quaternion.Euler(0f, offset, 0f) * away;
                if (Clear(direction, 1.1f, 0.17f))
                {
                    // Blocked time drains by one second per second of clear retreat rather than
                    // resetting, so a brief opening does not end a cornered state at once.
                    _blocked = Mathf.Max(0f, _blocked - Time.deltaTime);

                    // Faster than the walk-up pace, so the player cannot simply keep
                    // closing at the same speed.
                    var speed = Mathf.Max(0.1f, _controller.MoveSpeed) * settings.retreatSpeed;
                    _controller.MoveVelocity(direction * speed);
                    _move.FaceTarget(_player);
                    Retreating = true;
                    return true;
                }
            }

            // Accumulates only on frames where all seven directions fail.
            _blocked += Time.deltaTime;
            return false;
        }

        private bool Clear(Vector3 direction, float length, float radius)
        {
            // A wall or a ledge ends the retreat there instead of sending it into it.
            if (Physics.SphereCast(transform.position + Vector3.up * 0.45f, radius, direction,
                out _, length, _solid, QueryTriggerInteraction.Ignore))
                return false;

            // The landing point must stay inside the territory and the arena.
            var to = transform.position + direction * length;
            if (!InsideTerritory(to, 0.4f) || !InArena(to, 0.3f))
                return false;

            // Ground must lie between 0.8 above and 0.8 below the landing point. Without it, the
            // spot counts as a drop.
            return Physics.Raycast(to + Vector3.up * 0.8f, Vector3.down, 1.6f, _solid, QueryTriggerInteraction.Ignore);
        }

        private bool InsideTerritory(Vector3 point, float margin)
        {
            if (_brain == null || !_brain.HasTerritory)
                return true;

            var offset = point - _brain.HomePosition;
            offset.y = 0f;
            return offset.magnitude <= _brain.CombatTerritoryRadius - margin;
        }

        private bool BeginLeap()
        {
            var away = Away();

            // Scales are the outer loop, so every angle is tried at full length before any is
            // shortened. With leapDistance 4 the lengths are 4, 2.8 and 1.8, fifteen tries in all.
            foreach (var scale in LeapScales)
            foreach (var offset in LeapAngles)
            {
                var direction = Quaternion.Euler(0f, offset, 0f) * away;
                var length = settings.leapDistance * scale;
                if (!Clear(direction, length, 0.2f))
                    continue;

                _leapLength = length;
                _act = Act.Leap;
                _actTime = 0f;
                _leapDirection = direction;
                // The cooldown starts at takeoff, so it runs down during the leap itself.
                _nextLeap = Time.time + settings.leapCooldown;
                LastMove = "Leap";
				Note($"leap angle {offset} length {length:F1}");
                Leaps++;
                Retreating = false;

                // A leap leaves the ground, so it is a real jump.
                _controller.Launch(settings.leapHeight, 0.06f);
                _controller.PlayState("JumpStart", 0.05f, 0, 0f);

				var at = transform.position + Vector3.up * 0.5f;
                FeatherFx.Burst(at, 22, 3.2f, settings.feathers, 0.30f);
                FeatherFx.Wisps(transform.position + Vector3.up * 0.05f, 6, FeatherFx.DeepViolet, 1.4f, 0.45f, 0.4f);
                Sfx.Play("core:hollow_wing_beat", at, 1f, 1f);
                return true;
            }

            Note("leap: no clear way back");
            return false;
        }

        private void TickLeap()
        {
            _actTime += Time.deltaTime;

            // Horizontal speed covers the chosen length in leapTime: 4 units over 0.5 s is 8 units
            // per second. The 0.1 floor keeps a zero leapTime from dividing by zero.
            if (_actTime < settings.leapTime)
            {
                // Only the horizontal part is pushed here; gravity and ground checks
                // own altitude.
                _controller.Dash(_leapDirection * (_leapLength / Mathf.Max(0.1f, settings.leapTime)));
            }
            else
            {
                _controller.StopMovement(false);
            }

			if (_player != null)
				_move.FaceTarget(_player);

			// Ends once the push is over and the enemy has landed. If it never registers the
			// ground, the leap ends anyway 1.2 s past leapTime.
			if ((_actTime >= settings.leapTime && !_controller.IsAirborne) ||
                _actTime > settings.leapTime + 1.2f)
            {
                FeatherFx.Burst(transform.position + Vector3.up * 0.15f, 8, 1.2f, settings.feathers, 0.25f);
                _act = Act.None;
            }
        }

        // Veil

        private bool BeginVeil()
        {
            if (!FindVeilPoint(out var to))
            {
                Note("veil: no place to re-form");
                return false;
            }

            _act = Act.Veil;
            _actTime = 0f;
            _gathered = false;
            _veilFrom = transform.position;
            _veilTo = to;
            // Hits that set this veil off do not count toward the next one.
            _hits.Clear();
            LastMove = "Veil";
            Note($"veil to {to}");
            Veils++;
            Retreating = false;

            Hidden = true;

            var at = _veilFrom + Vector3.up * 0.5f;
            FeatherFx.Burst(at, 46, 4.2f, settings.feathers, 0.35f);
            FeatherFx.Wisps(_veilFrom + Vector3.up * 0.05f, 12, FeatherFx.Violet, 2.4f, 0.7f, 0.45f);
            FeatherFx.Flash(at + Vector3.up * 0.4f, FeatherFx.Violet, 4.5f, 7f, 0.5f);
            Sfx.Play("core:hollow_veil", at, 1f, 1f);

            // Hide the body, not the script or the hurtbox: a veil does not make her
            // immune.
            _hidden.Clear();
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                // Renderers that are already off stay out of the list, so Reappear does not switch
                // them on. Particle renderers stay on, so feathers on the body keep showing.
                if (!r.enabled || r is ParticleSystemRenderer)
                    continue;
                r.enabled = false;
                _hidden.Add(r);
            }

            _controller.StopMovement(true);
            // The body moves at the start. Only its visuals wait out the hidden time.
            Place(_veilTo);
            if (_player != null)
                Face(_player.position);

            // The streak flies to the roosting point while the model is away, so they
            // arrive together instead of the model waiting out the flight.
            _streak = FeatherFx.Shedding(null, at, settings.feathers, 70f);

            return true;
        }

        private void TickVeil()
        {
            _actTime += Time.deltaTime;
            // Hidden time is at least 0.2 s, which also keeps the division safe.
            var hidden = Mathf.Max(0.2f, settings.veilHidden);
            var t = Mathf.Clamp01(_actTime / hidden);

            // The streak arcs from start to destination, rising from 0.6 to a peak of 2.0 above
            // the line at t = 0.5 and back down.
            if (_streak != null)
                _streak.transform.position = Vector3.Lerp(_veilFrom, _veilTo, t)
                                             + Vector3.up * (0.6f + Mathf.Sin(t * Mathf.PI) * 1.4f);

            // She must not walk off while unseen and reappear somewhere she never was.
            _controller.StopMovement(true);
            if (_player != null)
                Face(_player.position);

            // Gathering starts 0.3 s before re-forming. With a hidden time under 0.3 s, it fires
            // on the first tick.
            if (!_gathered && _actTime >= hidden - 0.3f)
            {
                _gathered = true;
                FeatherFx.Gather(_veilTo + Vector3.up * 0.5f, 30, 1.3f, settings.feathers, 0.3f);
            }

            if (_actTime >= hidden)
                Reappear(true);
        }

        private void Reappear(bool effects)
        {
            foreach (var r in _hidden)
            {
                if (r != null)
                    r.enabled = true;
            }
            _hidden.Clear();
            Hidden = false;
            _act = Act.None;

            if (_streak != null)
            {
                var main = _streak.main;
                // Emission stops, but live feathers play out, and the particle object removes
                // itself once empty.
                main.stopAction = ParticleSystemStopAction.Destroy;
                _streak.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _streak = null;
            }

            var now = Time.time;
            // The veil cooldown starts on re-forming, not on vanishing.
            _nextVeil = now + (_fury != null && _fury.IsFurious ? settings.furyVeilCooldown : settings.veilCooldown);

            // Hold the leap back briefly after re-forming, so the player gets a window
            // to close in.
            _nextLeap = Mathf.Max(_nextLeap, now + 1.5f);
            _blocked = 0f;

            if (!effects)
                return;

            var at = transform.position + Vector3.up * 0.5f;
            FeatherFx.Burst(at, 14, 2f, settings.feathers, 0.3f);
            FeatherFx.Wisps(transform.position + Vector3.up * 0.05f, 8, FeatherFx.Violet, 1.8f, 0.55f, 0.4f);
            FeatherFx.Flash(at + Vector3.up * 0.3f, FeatherFx.Violet, 3.5f, 6f, 0.45f);
            Sfx.Play("core:crow_caw", at, 0.9f, 0.72f);
        }

        private bool FindVeilPoint(out Vector3 best)
        {
            best = default;
            var score = float.MinValue;

            // Roost inside its own ground: the arena if there is one, else the leash
            // around home, else anywhere around the enemy.
            var confined = _hasArena || (_brain != null && _brain.HasTerritory);
            // The arena takes precedence over territory, which takes precedence over open ground
            // around the enemy.
            var center = _hasArena ? _arenaCenter : confined ? _brain.HomePosition : transform.position;
            var radius = _hasArena ? Mathf.Max(1f, _arenaRadius - 0.5f) : confined ? Mathf.Max(1f, _brain.leashRadius - 0.8f) : settings.veilDistance.y;
            var minimumFromHero = settings.veilDistance.x * 0.8f;
            var bodyRadius = _body != null ? _body.radius : 0.2f;
            var bodyHeight = _body != null ? _body.height : 0.8f;

            // Rings outward from the center; the best-scoring point of all wins.
            for (var ring = 1; ring <= RingCount; ring++)
            {
                // Four rings at quarter steps of the radius, with sixteen points each 22.5 degrees
                // apart. A radius of 10 gives rings at 2.5, 5, 7.5 and 10, for 64 candidates.
                var reach = radius * ring / RingCount;
                for (var step = 0; step < SamplesPerRing; step++)
                {
                    var angle = step * (360f / SamplesPerRing);
                    var candidate = center + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * reach;

                    // Unconfined, the point must be at least the minimum veil distance away.
                    if (!confined && Vector3.Distance(Flat(candidate), Flat(transform.position)) < settings.veilDistance.x)
                        continue;

                    // No candidate within 2.5 units of the current spot, confined or not.
                    if (Vector3.Distance(Flat(candidate), Flat(transform.position)) < 2.5f)
                        continue;
                    if (!InArena(candidate, 0.5f))
                        continue;

                    // Must be standing on something, at roughly the same height.
                    if (!Physics.Raycast(candidate + Vector3.up * 3f, Vector3.down, out var down, 6f, _solid, QueryTriggerInteraction.Ignore))
                        continue;
                    if (Mathf.Abs(down.point.y - transform.position.y) > 1.3f)
                        continue;

                    // Not embedded in geometry.
                    var feet = down.point;
                    // The capsule starts just above the feet, so the ground under them does not
                    // count as an overlap.
                    if (Physics.CheckCapsule(feet + Vector3.up * (bodyRadius + 0.08f),
                        feet + Vector3.up * Mathf.Max(bodyRadius + 0.1f, bodyHeight - bodyRadius),
                        bodyRadius, _solid, QueryTriggerInteraction.Ignore))
                        continue;

                    // With no player known, ring distance stands in for distance from the player.
                    var fromPlayer = _player != null ? Vector3.Distance(Flat(feet), Flat(_player.position)) : reach;
                    if (fromPlayer < minimumFromHero)
                        continue;
                    var inSight = _player == null ||
                                  !Physics.Linecast(feet + Vector3.up * 0.6f, _player.position + Vector3.up * 0.8f,
                                      _solid, QueryTriggerInteraction.Ignore);

                    // Distance from the player counts only up to veilDistance.y. Beyond that, a
                    // clear line to the player (+3) decides, with up to 0.5 of random jitter to
                    // break ties.
                    var value = Mathf.Min(fromPlayer, settings.veilDistance.y)
                                + (inSight ? 3f : 0f)
                                + UnityEngine.Random.value * 0.5f;
                    if (value <= score)
                        continue;

                    score = value;
                    best = feet;
                }
            }

            // False when no sample passes every check, in which case the veil is not started.
            return score > float.MinValue;
        }

        private void Place(Vector3 feet)
        {
            // The CharacterController is switched off for the move so it does not override the
            // direct transform change. Its previous enabled state is restored afterward.
            var body = _body != null && _body.enabled;
            if (_body != null)
                _body.enabled = false;
            transform.position = feet + Vector3.up * 0.02f;
            if (_body != null)
                _body.enabled = body;
        }

        private void Face(Vector3 point)
        {
            var to = point - transform.position;
            to.y = 0f;
            // Skips near-zero directions, which LookRotation cannot turn into a rotation.
            if (to.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(to);
        }

        private void Update()
        {
            if (_act == Act.Leap)
                TickLeap();
            else if (_act == Act.Veil)
                TickVeil();
        }

        private void LateUpdate()
        {
			if (settings == null || !settings.enabled)
                return;

            // Created the first time the enemy retreats; emits while retreating or leaping.
            if (_shed == null && Retreating)
                _shed = FeatherFx.Shedding(transform, Vector3.up * 0.55f, settings.feathers, 0f);

            // Shedding rate is 3.5 per second while retreating, 14 while leaping, and otherwise
            // zero.
            Emit(_shed, Retreating ? 3.5f : _act == Act.Leap ? 14f : 0f);
        }

        private static void Emit(ParticleSystem system, float rate)
        {
            if (system == null)
                return;
            var emission = system.emission;
            emission.rateOverTime = rate;
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        private float _lastHealth = -1f;
        private readonly Queue<float> _hits = new Queue<float>();
        private readonly List<Renderer> _hidden = new List<Renderer>();
    }
}
