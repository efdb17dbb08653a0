/*
 * Moves one butterfly through a small state machine: it flutters around a home point, lands on a
 * random spot near the ground, rests, and then flutters again, while Flee cuts in whenever a
 * threat comes close. Init must run first to set the home, build the visual and start fluttering.
 * Static lists shared by every instance track the enabled butterflies and any registered threats,
 * alongside a cached hero and camera. Each frame Update checks camera distance and night, scans
 * for threats every 0.15 seconds, and then runs the current state's handler. Every handler moves
 * the butterfly through Steer, and Wings animates the two wing props.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Core.Scripts.WorldTime;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A meadow butterfly. It colors an otherwise still field, perches on a nearby
    /// flower, and lifts off when the hero (or anything registered) gets close.
    /// It hides at night.
    /// </summary>
    public sealed class Butterfly : MonoBehaviour
    {
        /// <summary>
        /// Flutter leads to Land, then Rest, then back to Flutter; Flee returns to Flutter; Hidden
        /// holds for the whole night.
        /// </summary>
        public enum State { Flutter, Land, Rest, Flee, Hidden }
        public State Current => _state;

        public static IReadOnlyList<Butterfly> All => Active;
        public bool IsFleeing => _state == State.Flee;
        public bool IsVisible => _visible && _state != State.Hidden;
        public Vector3 Position => transform.position;

        private static readonly List<Butterfly> Active = new List<Butterfly>();
        /// <summary>
        /// Null entries are pruned lazily in TryFindThreat, while inactive entries stay in the
        /// list.
        /// </summary>
        private static readonly List<Transform> Threats = new List<Transform>();
        private static Transform _hero;
        private static Camera _camera;

        /// <summary>Registers a mover the butterfly should flee from.</summary>
        public static void AddThreat(Transform threat)
        {
            if (threat != null && !Threats.Contains(threat)) Threats.Add(threat);
        }

        /// <summary>Drops a mover that no longer frightens anything.</summary>
        public static void RemoveThreat(Transform threat) => Threats.Remove(threat);

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, which clears the statics when
        /// Unity enters play mode without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Active.Clear();
            Threats.Clear();
            _hero = null;
            _camera = null;
        }

        /// <summary>Flight distance from the hero; a resting butterfly lets her come a little closer.</summary>
        public const float HeroFear = 1.7f;
        /// <summary>
        /// Registered threats use this radius, with no reduction for a resting butterfly.
        /// </summary>
        public const float ThreatFear = 1.3f;

        private Vector3 _home;
        private float _homeRadius;
        /// <summary>
        /// Steer keeps the butterfly at least 0.12 above this height.
        /// </summary>
        private float _ground;
        private State _state;
        private float _timer;
        private float _scanTimer;
        private Vector3 _target;
        private Vector3 _flower;
        private Vector3 _velocity;
        private float _wingPhase;
        private float _seed;
        private Transform _wingL, _wingR;
        private Transform _visual;

        public void Init(Vector3 home, float radius, PetFxKind wing, int seed)
        {
            _home = home;
            _homeRadius = Mathf.Max(0.4f, radius);
            _ground = home.y;
            _seed = seed * 0.37f;
            // The seeded generator fixes the wing phase and the first flutter length; later
            // choices use UnityEngine.Random instead.
            var random = new System.Random(seed);
            _wingPhase = (float)random.NextDouble() * 6f;

            _visual = new GameObject("Visual").transform;
            _visual.SetParent(transform, false);
            _visual.localScale = Vector3.one * 1.6f;
            PetFx.CreateProp(PetFxKind.ButterflyBody, _visual);
            _wingR = PetFx.CreateProp(wing, _visual).transform;
            _wingL = PetFx.CreateProp(wing, _visual).transform;
            // A negative x scale mirrors the second wing prop to form the left wing.
            _wingL.localScale = new Vector3(-1f, 1f, 1f);

            transform.position = home + new Vector3(0f, 0.6f, 0f);
            // The first flutter lasts between 2 and 6 seconds.
            BeginFlutter((float)random.NextDouble() * 4f + 2f);
        }

        private void OnEnable() { if (!Active.Contains(this)) Active.Add(this); }
        private void OnDisable() => Active.Remove(this);

        private void Update()
        {
            var dt = Time.deltaTime;
            // A zero delta, as when the game is paused, freezes all state.
            if (dt <= 0f) return;
            if (_camera == null || !_camera.isActiveAndEnabled) _camera = Camera.main;
            // The comparison uses squared distance against 45 squared; with no camera, the
            // butterfly always counts as viewed.
            var viewed = _camera == null || (_camera.transform.position - transform.position).sqrMagnitude < 45 * 45;
            var daylight = WorldClock.Current == null || WorldClock.Current.NightFactor <= 0.5f;
            SetVisible(viewed && daylight);

            if (!daylight)
            {
                // At night the state only switches to Hidden; no movement, scan or wing update
                // runs.
                _state = State.Hidden;
                return;
            }
            // When daylight returns, a Hidden butterfly starts a 2-second flutter.
            if (_state == State.Hidden) BeginFlutter(2f);
            // Out of view, the timers stop too, so the state resumes where it left off.
            if (!viewed) return;

            _scanTimer -= dt;
            if (_scanTimer <= 0f)
            {
                _scanTimer = 0.15f;
                // A butterfly that is already fleeing is not rescanned, which keeps its escape
                // target fixed.
                if (_state != State.Flee && TryFindThreat(out var threat))
                    BeginFlee(threat);
            }

            _timer -= dt;
            switch (_state)
            {
                case State.Flutter: Flutter(dt); break;
                case State.Land: Land(dt); break;
                case State.Rest: Rest(dt); break;
                case State.Flee: Flee(dt); break;
            }
            Wings(dt);
        }

        private void BeginFlutter(float seconds)
        {
            _state = State.Flutter;
            _timer = seconds;
            PickTarget();
        }

        private void PickTarget()
        {
            // Flutter targets fall within the home radius plus 0.9, between 0.3 and 1.1 above the
            // ground.
            var circle = UnityEngine.Random.insideUnitCircle * (_homeRadius + 0.9f);
            _target = new Vector3(_home.x + circle.x, _ground + UnityEngine.Random.Range(0.3f, 1.1f), _home.z + circle.y);
        }

        private void Flutter(float dt)
        {
            // A squared distance of 0.04 means closer than 0.2.
            if ((transform.position - _target).sqrMagnitude < 0.04f) PickTarget();
            Steer(_target, 0.9f, dt);
            transform.position += new Vector3(
                Mathf.Sin(Time.time * 5.1f + _seed),
                Mathf.Sin(Time.time * 9.3f + _seed) * 0.8f,
                Mathf.Cos(Time.time * 4.3f + _seed)) * 0.25f * dt;

            if (_timer <= 0f)
            {
                _state = State.Land;
                // The landing spot falls within 80% of the home radius and 0.16 above the ground;
                // reaching it is given 6 seconds.
                var circle = UnityEngine.Random.insideUnitCircle * _homeRadius * 0.8f;
                _flower = new Vector3(_home.x + circle.x, _ground + 0.16f, _home.z + circle.y);
                _timer = 6f;
            }
        }

        private void Land(float dt)
        {
            Steer(_flower, 0.6f, dt);
            // It snaps onto the spot within about 0.055, or once the 6 seconds run out.
            if ((transform.position - _flower).sqrMagnitude < 0.003f || _timer <= 0f)
            {
                transform.position = _flower;
                _velocity = Vector3.zero;
                _state = State.Rest;
                _timer = UnityEngine.Random.Range(3f, 7f);
            }
        }

        private void Rest(float dt)
        {
            if (_timer <= 0f) BeginFlutter(UnityEngine.Random.Range(4f, 9f));
        }

        private void BeginFlee(Vector3 threat)
        {
            _state = State.Flee;
            _timer = UnityEngine.Random.Range(2.2f, 3.2f);
            var away = transform.position - threat;
            away.y = 0f;
            // Directly on top of the threat, a random horizontal direction is used instead.
            if (away.sqrMagnitude < 0.0001f) away = UnityEngine.Random.insideUnitSphere;
            away.y = 0f;
            // The escape target is 3.2 away horizontally and 1.4 to 2.2 higher; the impulse below
            // gives an immediate jolt upward and away.
            _target = transform.position + away.normalized * 3.2f + Vector3.up * UnityEngine.Random.Range(1.4f, 2.2f);
            _velocity += away.normalized * 1.2f + Vector3.up * 1.4f;
        }

        private void Flee(float dt)
        {
            Steer(_target, 2.4f, dt);
            if (_timer <= 0f) BeginFlutter(UnityEngine.Random.Range(3f, 6f));
        }

        private void Steer(Vector3 target, float speed, float dt)
        {
            var toTarget = target - transform.position;
            var distance = toTarget.magnitude;
            // Speed tapers near the target: at 0.1 away with speed 0.9, the desired speed is
            // min(0.9, 0.3) = 0.3.
            var desired = distance > 0.001f ? toTarget / distance * Mathf.Min(speed, distance * 3f) : Vector3.zero;
            // Velocity changes by at most 4 units per second, so turns and flee jolts ease in.
            _velocity = Vector3.MoveTowards(_velocity, desired, 4f * dt);
            transform.position += _velocity * dt;

            var position = transform.position;
            if (position.y < _ground + 0.12f)
                transform.position = new Vector3(position.x, _ground + 0.12f, position.z);

            var heading = new Vector3(_velocity.x, 0f, _velocity.z);
            // The butterfly turns only when its horizontal speed is above 0.02.
            if (heading.sqrMagnitude > 0.0004f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(heading.normalized), 6f * dt);
        }

        private void Wings(float dt)
        {
            if (_wingL == null || _wingR == null) return;
            float angle;
            if (_state == State.Rest)
            {
                _wingPhase += dt * 2.2f; // resting: a slow breath, not a flutter
                angle = 20f + 55f * (0.5f + 0.5f * Mathf.Sin(_wingPhase));
            }
            else
            {
                _wingPhase += dt * (_state == State.Flee ? 85f : 62f);
                // In flight the wings swing between 10 and 75 degrees, faster while fleeing.
                angle = 10f + 65f * (0.5f + 0.5f * Mathf.Sin(_wingPhase));
            }
            _wingR.localRotation = Quaternion.Euler(0f, 0f, angle);
            _wingL.localRotation = Quaternion.Euler(0f, 0f, -angle);
        }

        private bool TryFindThreat(out Vector3 threat)
        {
            if (_hero == null)
            {
                var hero = GameObject.FindGameObjectWithTag("Player");
                _hero = hero != null ? hero.transform : null;
            }
            var butterflyPosition = transform.position;
            if (_hero != null)
            {
                var delta = _hero.position - butterflyPosition;
                // Halving the height difference makes vertical distance count less; a hero 2 above
                // and directly overhead measures 1, inside the 1.7 radius.
                delta.y *= 0.5f;
                // A resting butterfly flees only within 1.275 of the hero.
                if (delta.magnitude < (_state == State.Rest ? HeroFear * 0.75f : HeroFear))
                {
                    threat = _hero.position;
                    return true;
                }
            }

            // Iterating backward lets RemoveAt drop destroyed threats without skipping entries.
            for (var i = Threats.Count - 1; i >= 0; i--)
            {
                var candidate = Threats[i];
                if (candidate == null) { Threats.RemoveAt(i); continue; }
                if (!candidate.gameObject.activeInHierarchy) continue;
                var delta = candidate.position - butterflyPosition;
                delta.y *= 0.5f;
                if (delta.magnitude < ThreatFear)
                {
                    threat = candidate.position;
                    return true;
                }
            }
            threat = default;
            return false;
        }

        /// <summary>
        /// Hides the visual while the butterfly is out of view or it is night.
        /// </summary>
        private bool _visible = true;
        /// <summary>
        /// The Visual child is toggled only on a change, and nothing happens before Init has built
        /// it.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (_visible == visible || _visual == null) return;
            _visible = visible;
            _visual.gameObject.SetActive(visible);
        }
    }
}
