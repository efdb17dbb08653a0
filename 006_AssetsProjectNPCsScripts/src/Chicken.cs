/*
 * Runs one chicken as a small timed state machine. Start records its home point and calls Choose.
 * Each Update starts a flee when the hero comes within fear range, advances the current state,
 * plays a cluck at random intervals, and hands the movement speed to Pose, which animates the
 * bones from the rest poses captured in Awake. Choose prefers a live food patch from the static
 * Food list, which every chicken shares and Feed fills. Otherwise it rolls walk, peck or stand.
 * MoveTo does all the moving: it keeps the bird inside the yard when confined, stops at obstacles
 * and snaps it to the ground.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>A yard chicken: wanders around her home spot, pecks, runs from the hero and from heat,
    /// and comes to feed scattered nearby.</summary>
    public sealed class Chicken : MonoBehaviour, IHeatReactive
    {
        /// <summary>
        /// Stand idles, Walk roams near home, Peck pecks in place, Food goes to a fed patch and
        /// pecks there, Flee runs from the hero or from heat.
        /// </summary>
        private enum State { Stand, Walk, Peck, Food, Flee }

        /// <summary>
        /// Walk targets fall within this radius of _home. A food patch is taken up only within roam
        /// + 3 m of the chicken, and a hero flee is held within roam + 1 m of home.
        /// </summary>
        [SerializeField, Min(0.3f), Tooltip("Raio do canto dela (m).")] private float roam = 1.8f;
        [SerializeField, Min(0.1f)] private float walkSpeed = 0.35f;
        [SerializeField, Min(0.1f)] private float runSpeed = 1.6f;
        /// <summary>
        /// Measured on the ground plane only, so a height difference does not count.
        /// </summary>
        [SerializeField, Min(0.2f), Tooltip("Herói mais perto que isto: sai correndo.")] private float fear = 1.2f;
        [SerializeField] private bool confined;
        /// <summary>
        /// Only used when confined. The Rect's x maps to world x and its y to world z.
        /// </summary>
        [SerializeField] private Rect yard;

        /// <summary>
        /// Bones found by name in Awake. Any of them may be null, and Pose skips the missing ones.
        /// </summary>
        private Transform _body, _head, _legL, _legR, _wingL, _wingR, _tail;
        private Quaternion _headRest, _bodyRest, _legLRest, _legRRest, _wingLRest, _wingRRest, _tailRest;
        private Vector3 _bodyRestPos;

        private Vector3 _home, _target;
        private State _state;
        /// <summary>
        /// _until is the deadline of the current state. _peck is the time spent pecking and drives
        /// the head dip. _flap is the time spent fleeing and drives the wing beat. _seed gives each
        /// bird its own idle animation phase.
        /// </summary>
        private float _until, _stepPhase, _peck, _cluckAt, _flap, _seed;
        private Transform _hero;
        private int _groundMask;
        /// <summary>
        /// Patches are stored as world point, scatter radius and expiry time. Feed and Choose prune
        /// expired entries.
        /// </summary>
        private static readonly List<(Vector3 at, float radius, float until)> Food = new List<(Vector3, float, float)>();

        public void ConfigureYard(Rect bounds)
        {
            yard = bounds;
            confined = true;
        }

        /// <summary>
        /// Clamps x and z to the yard with a 0.2 m margin and leaves y alone. For a yard from x 0
        /// to 4, x 5 becomes 3.8.
        /// </summary>
        private Vector3 InYard(Vector3 point)
        {
            if (confined)
            {
                point.x = Mathf.Clamp(point.x, yard.xMin + 0.2f, yard.xMax - 0.2f);
                point.z = Mathf.Clamp(point.z, yard.yMin + 0.2f, yard.yMax - 0.2f);
            }
            return point;
        }

        public bool IsFleeing => _state == State.Flee;
        public bool IsEating => _state == State.Food;
        public Transform HeatTransform => transform;

        private void OnEnable() => HeatReactiveTargets.Register(this);
        private void OnDisable() => HeatReactiveTargets.Unregister(this);

        /// <summary>
        /// Flees 2.3 m directly away from the heat for up to 2 s. Unlike BeginFlee, the target is
        /// not pulled back toward home. When the source is within 0.1 m, the chicken runs along its
        /// own forward instead.
        /// </summary>
        public void ReactToHeat(Vector3 source, float seconds)
        {
            var away = Flat(transform.position - source);
            if (away.sqrMagnitude < 0.01f) away = transform.forward;
            _state = State.Flee;
            _target = InYard(transform.position + away.normalized * 2.3f);
            _until = Time.time + 2f;
            _flap = 0f;
            // The last argument reports whether this chicken still exists and is active and
            // enabled.
            BurningBody.Ignite(gameObject, seconds, 0f, null, () => this != null && isActiveAndEnabled);
            Sfx.Play("core:chicken_cluck", transform.position + Vector3.up * 0.2f);
        }

        /// <summary>Scatters food at a point: chickens within reach come and eat there for a few
        /// seconds.</summary>
        public static void Feed(Vector3 point, float radius)
        {
            // Expired patches are pruned before the new one is appended. The backward loop keeps
            // RemoveAt from skipping entries.
            for (var i = Food.Count - 1; i >= 0; i--)
                if (Food[i].until < Time.time)
                    Food.RemoveAt(i);
            // Radius is at least 0.2 m, and each patch lasts 6 s from now.
            Food.Add((point, Mathf.Max(0.2f, radius), Time.time + 6f));
        }

        /// <summary>
        /// Empties the shared list when the subsystem registers, so patches from an earlier play
        /// session are not left over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Food.Clear();

        private void Awake()
        {
            // Bones are looked up among all children, including inactive ones.
            _body = Find("body"); _head = Find("head");
            _legL = Find("leg_l"); _legR = Find("leg_r");
            _wingL = Find("wing_l"); _wingR = Find("wing_r");
            _tail = Find("tail");
            // Rest poses let Pose apply its offsets on top of the authored pose instead of
            // replacing it.
            if (_body != null) { _bodyRest = _body.localRotation; _bodyRestPos = _body.localPosition; }
            if (_head != null) _headRest = _head.localRotation;
            if (_legL != null) _legLRest = _legL.localRotation;
            if (_legR != null) _legRRest = _legR.localRotation;
            if (_wingL != null) _wingLRest = _wingL.localRotation;
            if (_wingR != null) _wingRRest = _wingR.localRotation;
            if (_tail != null) _tailRest = _tail.localRotation;
            _groundMask = LayerMask.GetMask("Ground");
            _seed = UnityEngine.Random.value * 10f;
        }

        /// <summary>
        /// Home is wherever the chicken stands at Start, and the first cluck comes 3–10 s later.
        /// </summary>
        private void Start()
        {
            _home = transform.position;
            _cluckAt = Time.time + UnityEngine.Random.Range(3f, 10f);
            Choose();
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            // A zero delta, such as while paused, skips movement, clucks and posing.
            if (dt <= 0f) return;
            // Keeps searching for the Player-tagged object every frame until one exists.
            if (_hero == null)
            {
                var player = GameObject.FindGameObjectWithTag("Player");
                if (player != null) _hero = player.transform;
            }

            // Skipped while already fleeing, so the flee target is not recomputed each frame. This
            // check can also cut short eating or pecking.
            if (_hero != null && _state != State.Flee &&
                Flat(_hero.position - transform.position).magnitude < fear)
                BeginFlee();

            var moved = 0f;
            switch (_state)
            {
                case State.Walk:
                    moved = MoveTo(_target, walkSpeed, dt);
                    // MoveTo returns 0 on arrival or when blocked, so a walk ends then or after
                    // its 5 s limit.
                    if (moved == 0f || Time.time > _until) Choose();
                    break;
                case State.Food:
                    // Runs at 70 % of run speed until within 0.12 m of its spot, then pecks there
                    // until the patch expires.
                    if (Flat(_target - transform.position).magnitude > 0.12f)
                        moved = MoveTo(_target, runSpeed * 0.7f, dt);
                    else _peck += dt;
                    if (Time.time > _until) Choose();
                    break;
                case State.Flee:
                    moved = MoveTo(_target, runSpeed, dt);
                    _flap += dt;
                    // Flee ends on arrival, when blocked, or after 2 s.
                    if (moved == 0f || Time.time > _until) Choose();
                    break;
                case State.Peck:
                    _peck += dt;
                    if (Time.time > _until) Choose();
                    break;
                default:
                    if (Time.time > _until) Choose();
                    break;
            }

            // The next cluck is set 5–14 s ahead.
            if (Time.time >= _cluckAt)
            {
                _cluckAt = Time.time + UnityEngine.Random.Range(5f, 14f);
                Sfx.Play("core:chicken_cluck", transform.position + Vector3.up * 0.2f);
            }
            // moved is the speed value from MoveTo, not a distance, and it is 0 when standing
            // still.
            Pose(moved, dt);
        }

        /// <summary>
        /// Every state change goes through here, and each call resets the flap timer.
        /// </summary>
        private void Choose()
        {
            _flap = 0f;
            // Walks the list from the end, so newer patches are tried first and removing expired
            // ones is safe. The first patch in range wins.
            for (var i = Food.Count - 1; i >= 0; i--)
            {
                var patch = Food[i];
                if (patch.until < Time.time) { Food.RemoveAt(i); continue; }
                // Range is measured from where the chicken stands now, not from home.
                if (Flat(patch.at - transform.position).magnitude > roam + 3f) continue;
                var spot = UnityEngine.Random.insideUnitCircle * patch.radius;
                // The chicken eats at a random point inside the patch and stays until the patch
                // expires.
                _target = patch.at + new Vector3(spot.x, 0f, spot.y);
                _state = State.Food;
                _until = patch.until;
                _peck = 0f;
                return;
            }

            // Rolls below 0.45 walk, rolls from 0.45 to 0.8 peck, and the remaining 20 % stand.
            var roll = UnityEngine.Random.value;
            if (roll < 0.45f)
            {
                var spot = UnityEngine.Random.insideUnitCircle * roam;
                // The target may fall outside the yard, but MoveTo clamps it.
                _target = _home + new Vector3(spot.x, 0f, spot.y);
                _state = State.Walk;
                _until = Time.time + 5f;
            }
            else if (roll < 0.8f)
            {
                _state = State.Peck;
                _peck = 0f;
                _until = Time.time + UnityEngine.Random.Range(1.5f, 3.5f);
            }
            else
            {
                _state = State.Stand;
                _until = Time.time + UnityEngine.Random.Range(1f, 2.5f);
            }
        }

        /// <summary>
        /// Runs 1.4–2.0 m straight away from the hero for up to 2 s. If the hero stands on the
        /// chicken, it runs along its own forward.
        /// </summary>
        private void BeginFlee()
        {
            var away = Flat(transform.position - _hero.position);
            if (away.sqrMagnitude < 0.0001f) away = transform.forward;
            var spot = transform.position + away.normalized * UnityEngine.Random.Range(1.4f, 2.0f);
            // No corner: back toward home, where there is room.
            var back = Flat(spot - _home);
            // With roam 1.8, a spot 4 m east of home is pulled in to 2.8 m east.
            if (back.magnitude > roam + 1f) spot = _home + back.normalized * (roam + 1f);
            _target = spot;
            _state = State.Flee;
            _until = Time.time + 2f;
            _flap = 0f;
            Sfx.Play("core:chicken_cluck", transform.position + Vector3.up * 0.2f, 1f, 1.25f);
        }

        /// <summary>
        /// Returns the speed when the chicken moved and 0 when it did not. Callers rely on the 0 to
        /// pick a new state.
        /// </summary>
        private float MoveTo(Vector3 target, float speed, float dt)
        {
            target = InYard(target);
            var to = Flat(target - transform.position);
            // Within 0.05 m counts as arrived. This also avoids LookRotation on a near-zero
            // vector.
            if (to.magnitude < 0.05f) return 0f;
            var step = UnityEngine.Quaternion.LookRotation(to.normalized);
            // Turns at up to 540° per second toward the target.
            transform.rotation = UnityEngine.Quaternion.RotateTowards(transform.rotation, step, 540f * dt);
            // The step is capped at the remaining distance so it never overshoots. At walk speed
            // 0.35 and dt 0.02 the step is 0.007 m.
            var distance = Mathf.Min(speed * dt, to.magnitude);
            const float probe = 0.09f;
            const float gap = 0.015f;
            // Only confined birds probe for walls: a 0.09 m sphere cast from 0.16 m up, the step
            // length plus 0.015 m ahead, on the Obstacle layer. A hit stops the bird for this
            // frame.
            if (confined && Physics.SphereCast(transform.position + Vector3.up * 0.16f, probe,
                    to.normalized, out var wall, distance + gap, LayerMask.GetMask("Obstacle"),
                    QueryTriggerInteraction.Ignore))
                return 0f;
            var next = InYard(transform.position + to.normalized * distance);
            // Drops a 2 m ray from 0.8 m above the new point onto the Ground layer. If it misses,
            // the height is left unchanged.
            if (Physics.Raycast(next + Vector3.up * 0.8f, Vector3.down, out var hit, 2f,
                    _groundMask, QueryTriggerInteraction.Ignore))
                next.y = hit.point.y;
            transform.position = next;
            return speed;
        }

        private void Pose(float speed, float dt)
        {
            // Steps advance at 6 + 7 × speed radians per second while moving: 8.45 at walk speed
            // 0.35, 17.2 at run speed 1.6. They freeze when still.
            _stepPhase += dt * (speed > 0.01f ? 6f + speed * 7f : 0f);
            var swing = Mathf.Sin(_stepPhase);
            // Legs swing 28° in opposite directions, scaled by min(1, speed × 3). At walk speed
            // 0.35 that factor is already 1.
            if (_legL != null)
                _legL.localRotation = _legLRest * Quaternion.Euler(28f * swing * Mathf.Min(1f, speed * 3f), 0f, 0f);
            if (_legR != null)
                _legR.localRotation = _legRRest * Quaternion.Euler(-28f * swing * Mathf.Min(1f, speed * 3f), 0f, 0f);

            // Pecking shows only while stopped in Peck or Food.
            var pecking = (_state == State.Peck || _state == State.Food) && speed < 0.01f;
            // Keeps the positive half of a 2.6 Hz sine, so the head dips and rests in turn.
            var peckDip = pecking ? Mathf.Max(0f, Mathf.Sin(_peck * Mathf.PI * 2f * 2.6f)) : 0f;
            // Moving gives a 10° bob at twice the step rate. Standing gives a slow 4° sway offset
            // by _seed.
            var headBob = speed > 0.01f ? Mathf.Sin(_stepPhase * 2f) * 10f : Mathf.Sin(Time.time * 1.3f + _seed) * 4f;
            if (_head != null)
                _head.localRotation = _headRest * Quaternion.Euler(headBob + 70f * peckDip, 0f, 0f);
            if (_body != null)
            {
                // Body pitch adds 25° of the peck dip plus 12° while fleeing. Roll follows the leg
                // swing, and the bob is at most 0.012 m.
                _body.localRotation = _bodyRest *
                    Quaternion.Euler(25f * peckDip + (_state == State.Flee ? 12f : 0f), 0f,
                        4f * swing * Mathf.Min(1f, speed * 3f));
                _body.localPosition = _bodyRestPos + Vector3.up * (Mathf.Abs(swing) * 0.012f * Mathf.Min(1f, speed * 3f));
            }

            // Wings: a slow lift-and-fold fidget at rest, a full flap while running.
            var wing = _state == State.Flee
                ? 50f + 35f * Mathf.Sin(_flap * 30f)
                : 6f * Mathf.Max(0f, Mathf.Sin(Time.time * 0.7f + _seed) - 0.9f) * 10f;
            // The rest fidget only shows while its sine is above 0.9, peaking at 6°. Fleeing beats
            // between 15° and 85°. The two wings are mirrored.
            if (_wingL != null) _wingL.localRotation = _wingLRest * Quaternion.Euler(0f, 0f, -wing);
            if (_wingR != null) _wingR.localRotation = _wingRRest * Quaternion.Euler(0f, 0f, wing);
            if (_tail != null)
                _tail.localRotation = _tailRest * Quaternion.Euler(8f * Mathf.Sin(Time.time * 2f + _seed), 0f, 0f);
        }

        private Transform Find(string bone)
        {
            // Returns the first child by name, including inactive ones, or null.
            foreach (var tr in GetComponentsInChildren<Transform>(true))
                if (tr.name == bone) return tr;
            return null;
        }

        /// <summary>
        /// Drops height so distances and directions stay on the ground plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
