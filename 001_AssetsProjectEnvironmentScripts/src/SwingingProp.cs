using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// Light props carried by the global `AmbientWind` field rather than their own
    /// scripted sway, and knocked by the hero passing close. Each pivots about the hook
    /// it hangs from on a damped spring, so it lags the wind and swings back under its
    /// own weight. Farther than `activeDistance` from the camera it stops computing.
    ///
    /// Three styles:
    /// - `Lantern` swings on both axes.
    /// - `Sign` swings on one axis only.
    /// - `Cloth` swings on one axis too, damped harder, with a flutter on top of the
    ///   wind that grows with the wind's strength.
    [DisallowMultipleComponent]
    public sealed class SwingingProp : MonoBehaviour
    {
        public enum Style { Lantern, Sign, Cloth }

        [Tooltip("Ponto de onde pende, no espaço do próprio objeto (o gancho).")]
        [SerializeField] Vector3 pivot = new Vector3(0f, 0.16f, 0f);
        [Tooltip("Tempo de uma ida e volta (s).")]
        [SerializeField, Min(0.2f)] float period = 1.6f;
        [Tooltip("Maior inclinação (graus).")]
        [SerializeField, Range(1f, 80f)] float maxAngle = 14f;
        [Tooltip("Quanto o vento empurra (graus de inclinação com vento 1).")]
        [SerializeField, Min(0f)] float windAngle = 6f;
        [Tooltip("Esbarrão de quem passa perto (graus/s por m/s de quem passa).")]
        [SerializeField, Min(0f)] float bumpGain = 22f;
        [Tooltip("Distância (m) em que quem passa esbarra.")]
        [SerializeField, Min(0f)] float bumpRadius = 0.9f;
        [Tooltip("Mais longe da câmera que isto, para de calcular (m).")]
        [SerializeField, Min(1f)] float activeDistance = 40f;

        [SerializeField] Style style;

        Vector3 _basePosition;
        Quaternion _baseRotation;
        Vector2 _angle;
        Vector2 _speed;
        float _seed;
        Vector3 _lastHero;
        bool _hasLastHero;

        /// Sets the swing per instance. The pivot is the hook in the prop's own space,
        /// so the thing swings the way something hanging does. The period is held to at
        /// least 0.2 s and the angle cap to 1..80 degrees. The current swing is left
        /// untouched.
        public void Configure(Style swingStyle, Vector3 hookPivot, float swingPeriod,
                              float maxDegrees, float windDegrees)
        {
            style = swingStyle;
            pivot = hookPivot;
            period = Mathf.Max(0.2f, swingPeriod);
            maxAngle = Mathf.Clamp(maxDegrees, 1f, 80f);
            windAngle = Mathf.Max(0f, windDegrees);
        }

        /// Rescales the hook for a scale applied after the prop was configured. The
        /// swing is untouched.
        public void ScalePivot(Vector3 scale) => pivot = Vector3.Scale(pivot, scale);

        public Style SwingStyle => style;

        /// The hook in the prop's own space.
        public Vector3 Pivot => pivot;

        /// The current tilt about the hook, in degrees about the local X and Z axes.
        public Vector2 Angle => _angle;

        static Transform _hero;
        static Camera _camera;
        static int _lookupFrame = -1;

        void Awake()
        {
            // The rest pose is taken once. Apply rewrites local position and rotation from it
            // every frame, so any later local move of the prop is overwritten.
            _basePosition = transform.localPosition;
            _baseRotation = transform.localRotation;
            // Per-instance phase so a row of clothes does not flutter in lockstep.
            _seed = (transform.position.x * 0.37f + transform.position.z * 0.61f) % 10f;
        }

        /// <summary>
        /// Statics are cleared at subsystem registration so a cached camera or hero does not carry
        /// into the next play session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _hero = null;
            _camera = null;
            _lookupFrame = -1;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f)
                return; // paused: the swing freezes too

            FindShared();
            // Without a camera the prop always computes. Comparing squared distances avoids a
            // square root.
            if (_camera != null &&
                (_camera.transform.position - transform.position).sqrMagnitude
                    > activeDistance * activeDistance)
                return;

            Step(dt);
            Apply();
        }

        /// One step: the wind's request in the prop's own frame, the hero's bump, then
        /// the damped spring pulls the angle toward the request and the cap limits it.
        /// The angle is measured from local up, relative to the parent's rotation.
        public void Step(float dt)
        {
            dt = Mathf.Min(dt, 0.05f); // a long pause must not launch the pendulum

            // Built from the rest rotation rather than the swung one, so the swing never feeds
            // back into its own wind frame.
            Quaternion up = Quaternion.Inverse(
                (transform.parent != null
                    ? transform.parent.rotation
                    : Quaternion.identity) * _baseRotation);
            Vector2 windXZ = AmbientWind.At(transform.position);
            Vector3 wind = up * new Vector3(windXZ.x, 0f, windXZ.y);

            // Cloth flutters on top of the mean wind; with no wind the flutter is zero.
            float flutter = style == Style.Cloth
                ? 0.35f * Mathf.Sin(Time.time * 7.3f + _seed) * windXZ.magnitude
                : 0f;

            // The wind in the prop's frame: x tilts about local X, y about local Z.
            Vector2 target = new Vector2(-wind.z, wind.x) * windAngle;

            if (style == Style.Cloth)
                target.x += flutter * windAngle;

            // A hero moving close by knocks the prop along their horizontal motion.
            if (_hero != null)
            {
                Vector3 pos = _hero.position;
                // The hero's first position is only recorded; a bump needs two positions.
                if (_hasLastHero)
                {
                    Vector3 rel = pos - transform.position;
                    // The first 1.2 m of height difference is ignored, so a hero standing below or
                    // beside a hanging prop still brushes it. Being 1.5 m apart vertically counts
                    // as 0.3 m.
                    rel.y = Mathf.Max(0f, Mathf.Abs(rel.y) - 1.2f);
                    if (rel.magnitude < bumpRadius)
                    {
                        Vector3 motion = (pos - _lastHero) / dt;
                        motion.y = 0f;
                        Vector3 bump = up * motion;
                        // Each step in reach adds speed in proportion to the hero's. At 3 m/s,
                        // with gain 22 and dt 0.016, that is about 6.3 deg/s per step.
                        _speed += new Vector2(-bump.z, bump.x) * (bumpGain * dt * 6f);
                    }
                }
                // Recorded every step, in reach or not, so the motion is the displacement since
                // the previous step.
                _lastHero = pos;
                _hasLastHero = true;
            }

            // A period of 1.6 s gives omega ≈ 3.93 rad/s and a spring factor of about 15.4. The
            // factor on speed damps, and cloth gets twice as much.
            float omega = 2f * Mathf.PI / period;
            float stiffness = style == Style.Cloth ? 2.2f : 1.1f;
            Vector2 accel2 = (target - _angle) * (omega * omega) - _speed * stiffness;
            // Speed is updated first and the new speed moves the angle, which holds steadier than
            // moving the angle first.
            _speed += accel2 * dt;
            _angle += _speed * dt;

            // Only a lantern swings on both axes; signs and cloth keep to one.
            if (style != Style.Lantern)
            {
                // Zeroed after the spring, so no swing builds on the unused axis.
                _angle.y = 0f;
                _speed.y = 0f;
            }

            if (_angle.magnitude > maxAngle)
            {
                // Saturate with the speed halved rather than reflected, so the next
                // step is free to carry the swing back down.
                _angle = _angle.normalized * maxAngle;
                _speed *= 0.5f;
            }
        }

        /// Turns the prop by its angle about the hook: rotation plus the offset that
        /// keeps the hook in place.
        void Apply()
        {
            // _angle.x turns about local X and _angle.y about local Z.
            Quaternion roll = Quaternion.Euler(_angle.x, 0f, _angle.y);
            transform.localRotation = _baseRotation * roll;
            // The hook offset is scaled by localScale, then turned by the rest rotation. At zero
            // angle the offset is zero and the prop sits at rest.
            transform.localPosition = _basePosition
                + _baseRotation * Vector3.Scale(transform.localScale, pivot - roll * pivot);
        }

        static void FindShared()
        {
            // One lookup per frame serves every prop.
            if (_lookupFrame == Time.frameCount)
                return;
            _lookupFrame = Time.frameCount;
            // Camera.main is fetched again when the cached camera is gone or disabled.
            if (_camera == null || !_camera.isActiveAndEnabled)
                _camera = Camera.main;
            if (_hero == null && Time.frameCount % 30 == 0)
            {
                // Tagged lookup, retried every 30 frames while the hero is missing.
                var heroObject = GameObject.FindGameObjectWithTag("Player");
                _hero = heroObject != null ? heroObject.transform : null;
            }
        }
    }
}
