using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Combat
{
    /// The hurled-scythe heavy. The weapon visually leaves the hand, is
    /// carried by <see cref="Flight"/>, then returns to the hand.
    [DisallowMultipleComponent]
    public sealed class ThrownWeapon : MonoBehaviour
    {
        /// Spin of the flying weapon in degrees per second.
        public const float SpinSpeed = -1150f;

        /// <summary>
        /// Metres: the blade loops 0.9 m to the side and rises 0.12 m at the far point.
        /// </summary>
        public const float LoopWidth = 0.9f, LoopRise = 0.12f;

        /// Share of the flight spent blending out of and back into the hand.
        public const float HandBlend = 0.12f;

        /// The palm pivot in the weapon model's local space.
        public static readonly Vector3 Pivot = new Vector3(-0.16f, 0.72f, 0f);

        const float WhooshEvery = 0.17f;

        /// <summary>
        /// Holds only the renderers this class turned off, so ones already disabled stay off after
        /// Finish.
        /// </summary>
        readonly List<Renderer> _hidden = new List<Renderer>();
        readonly HashSet<IDamageable> _struckOut = new HashSet<IDamageable>();
        readonly HashSet<IDamageable> _struckBack = new HashSet<IDamageable>();
        /// <summary>
        /// Overlaps past 24 in one frame are dropped.
        /// </summary>
        readonly Collider[] _buffer = new Collider[24];

        /// The visible weapon has left the hand.
        public bool InFlight => _flying != null;
        /// The held model while in flight: racks mount it where the weapon lies.
        public Transform Flying => _flying;

        Transform _source;
        Transform _flying;
        Flight _flight;
        float _started, _radius, _nextWhoosh;
        LayerMask _mask;
        System.Action<Collider, Vector3> _onHit;
        System.Action _onReturn;

        public void Launch(Transform model, Vector3 forward, float range, float duration,
            float radius, LayerMask mask, System.Action<Collider, Vector3> onHit,
            System.Action onReturn)
        {
            // A relaunch first restores the previous model and runs its onReturn before its state
            // is overwritten.
            Finish();
            if (model == null) return;
            _flight = Flight.Begin(model, forward, range, duration);
            _radius = radius;
            _mask = mask;
            _onHit = onHit;
            _onReturn = onReturn;
            _started = Time.time;
            _nextWhoosh = Time.time + 0.085f; // the first whoosh lands with the wind-up
            _struckOut.Clear();
            _struckBack.Clear();
            _source = model;
            // A duplicate, not a move: unequipping destroys the original model
            // with the equipment, and the flying blade must survive that.
            var copy = Instantiate(model.gameObject, model.position, model.rotation);
            copy.name = model.name + " (in flight)";
            // The copy has no parent, so the world scale carries over as its local scale.
            copy.transform.localScale = model.lossyScale;
            // The airborne blade is dressing: it never strikes a second time.
            foreach (var destroyed in copy.GetComponentsInChildren<Collider>(true))
                Destroy(destroyed);
            _flying = copy.transform;
            // The held model is hidden until the flight ends.
            foreach (var r in model.GetComponentsInChildren<Renderer>())
                if (r.enabled) { r.enabled = false; _hidden.Add(r); }
            _flight.Place(_flying, _source, 0f);
        }

        /// End the flight early and bring the weapon back to the hand.
        public void Catch() => Finish();

        void Update()
        {
            if (_flying == null) return;
            var elapsed = Time.time - _started;
            // If the held model is destroyed mid-flight, the flight ends.
            if (elapsed >= _flight.Duration || _source == null) { Finish(); return; }
            _flight.Place(_flying, _source, elapsed);
            Strike(elapsed);
            if (Time.time >= _nextWhoosh)
            {
                _nextWhoosh = Time.time + WhooshEvery;
                Sfx.Play("core:scythe_spin", _flying.position, 0.55f, 1.1f);
            }
        }

        void Strike(float elapsed)
        {
            var u = elapsed / _flight.Duration;
            // Hold reaches 0.5 at u = 0.06 and falls below it after 0.94, so the blade only
            // strikes clear of the hand blend.
            if (_onHit == null || Hold(u) < 0.5f) return;
            var tip = _flight.Center(_source, elapsed);
            var hit = u < 0.5f ? _struckOut : _struckBack; // each target can be hit once out and once back
            var count = Physics.OverlapSphereNonAlloc(tip, _radius, _buffer, _mask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var collider = _buffer[i];
                // The slot is cleared so a stale collider never carries into a later query.
                _buffer[i] = null;
                if (collider == null || collider.transform.IsChildOf(transform)) continue;
                var target = collider.GetComponentInParent<IDamageable>();
                // Add is false for a target already struck in this half. A target with several
                // colliders therefore takes one hit out and one back.
                if (target != null && hit.Add(target))
                    _onHit.Invoke(collider, collider.ClosestPoint(tip));
            }
        }

        void Finish()
        {
            foreach (var r in _hidden)
                if (r != null) r.enabled = true;
            _hidden.Clear();
            var returned = _flying != null;
            if (_flying != null) Destroy(_flying.gameObject);
            _flying = null;
            _source = null;
            _onHit = null;
            // The callback is cleared before it runs, so a Launch from inside it sees no flight
            // and does not invoke it again.
            var arrived = _onReturn; _onReturn = null;
            if (returned) arrived?.Invoke(); // only a weapon that was in flight returns
        }

        void OnDisable() => Finish();

        /// Offset of the flight path from the palm: out along the throw and back,
        /// with one sideways loop and a slight rise.
        public static Vector3 Offset(float u, float range, Vector3 forward, Vector3 right)
        {
            u = Mathf.Clamp01(u);
            // sin(pi*u) goes 0, 1, 0, so the full range is reached at u = 0.5. The loop swings
            // right in the first half and left in the second. Example: u = 0.25 gives 0.71 of the
            // range ahead and 0.9 m to the right.
            var outward = Mathf.Sin(Mathf.PI * u);
            return forward * (range * outward)
                 + right * (LoopWidth * Mathf.Sin(2f * Mathf.PI * u))
                 + Vector3.up * (LoopRise * outward);
        }

        /// The weapon's lengthwise heading, horizontal.
        public static float ShaftYaw(Quaternion rotation)
        {
            // The shaft runs along the model's local up.
            var along = rotation * Vector3.up;
            return Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Both branches point the shaft along the given yaw. flipped only chooses which face lies
        /// up.
        /// </summary>
        public static Quaternion Lying(float yaw, bool flipped)
            => flipped
                ? Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.Euler(90f, 0f, 0f)
                : Quaternion.AngleAxis(yaw - 180f, Vector3.up) * Quaternion.Euler(-90f, 0f, 0f);

        /// Bell blend: 0 in hand, 1 in the air.
        public static float Hold(float u)
        {
            // Smoothstep ramps cover the first and last 12% of the flight, and the value is 1
            // between them. Example: u = 0.06 gives 0.5.
            var rise = Mathf.Clamp01(u / HandBlend);
            var settle = Mathf.Clamp01((1f - u) / HandBlend);
            rise = rise * rise * (3f - 2f * rise);
            settle = settle * settle * (3f - 2f * settle);
            return rise * settle;
        }

        /// A weapon flying laid out, with no rolling added.
        public struct Flight
        {
            public Vector3 Forward, Right;
            public float Range, Duration, StartYaw;
            public bool Flipped;

            /// Fix the level throw direction and the shaft's starting heading and side.
            public static Flight Begin(Transform hand, Vector3 forward, float range, float duration)
            {
                forward.y = 0f;
                // A throw with no level component falls back to world forward.
                forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
                return new Flight
                {
                    Forward = forward,
                    Right = Vector3.Cross(Vector3.up, forward),
                    Range = range,
                    Duration = Mathf.Max(0.1f, duration),
                    StartYaw = ShaftYaw(hand.rotation),
                    Flipped = (hand.rotation * Vector3.forward).y < 0f,
                };
            }

            public void Place(Transform flying, Transform hand, float elapsed)
            {
                var u = Mathf.Clamp01(elapsed / Duration);
                var sweep = StartYaw + ThrownWeapon.SpinSpeed * elapsed;
                // This is the angle the free spin misses the hand's heading by at the end.
                // Blending it in by smoothstep lands the blade aligned with the hand.
                var level = Mathf.DeltaAngle(StartYaw + ThrownWeapon.SpinSpeed * Duration, ThrownWeapon.ShaftYaw(hand.rotation));
                var settle = u * u * (3f - 2f * u);
                var rotation = ThrownWeapon.Lying(sweep + level * settle, Flipped);
                // The rotated pivot is subtracted so the blade spins about the palm point, not the
                // model origin.
                var path = hand.TransformPoint(ThrownWeapon.Pivot)
                         + ThrownWeapon.Offset(u, Range, Forward, Right)
                         - rotation * Vector3.Scale(ThrownWeapon.Pivot, hand.lossyScale);
                var b = ThrownWeapon.Hold(u);
                // Hold eases from the hand pose onto the path and back again.
                flying.SetPositionAndRotation(Vector3.Lerp(hand.position, path, b), Quaternion.Slerp(hand.rotation, rotation, b));
            }

            /// World-space spin centre, the point the strike is measured around.
            public Vector3 Center(Transform hand, float elapsed)
                => hand.TransformPoint(ThrownWeapon.Pivot)
                 + ThrownWeapon.Offset(Mathf.Clamp01(elapsed / Duration), Range, Forward, Right);
        }
    }
}
