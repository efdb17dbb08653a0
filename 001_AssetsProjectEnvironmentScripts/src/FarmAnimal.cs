/*
 * Drives a farm animal that lives around its spawn point: a small state machine alternates grazing
 * with short walks to random points within the roam radius, and switches to a faster flee when the
 * object tagged "Player" comes within the fear distance or when heat reaches it. Update chooses
 * the state, turns and moves the transform over the Ground layer, schedules idle bleats, then
 * passes the resulting speed to Animate, which swings the legs, bobs the body and poses the head.
 * Child transforms found by name in Awake are optional, and missing ones are just not animated.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// O bicho da fazenda. Mora num cantinho em volta de onde nasceu, pasta, passeia devagar e, quando o
    /// herói chega perto, <b>sai trotando</b> pro outro lado. De vez em quando berra.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FarmAnimal : MonoBehaviour, IHeatReactive
    {
        [Tooltip("Raio do canto dela (m).")]
        [SerializeField, Min(0.3f)] private float roam = 2.2f;

        [SerializeField, Min(0.05f)] private float walkSpeed = 0.35f;

        [SerializeField, Min(0.1f)] private float runSpeed = 1.5f;

        [Tooltip("Herói mais perto que isto: sai trotando.")]
        [SerializeField, Min(0.3f)] private float fear = 2.4f;

        /// <summary>
        /// Found by name in Awake; each may stay null, and Animate skips null ones.
        /// </summary>
        private Transform _body;
        private Transform _head;
        private readonly Transform[] _legs = new Transform[4];
        private Quaternion _headRest;
        private Quaternion[] _legRest = new Quaternion[4];
        /// <summary>
        /// _home is the spawn position that every walk target and the flee leash are measured from;
        /// _target is the current destination, used only on the ground plane.
        /// </summary>
        private Vector3 _bodyRest, _home, _target;

        private State _state;
        /// <summary>
        /// _until is the Time.time at which the current state ends, _bleatAt the time of the next
        /// idle bleat, and _seed a per-animal offset in [0,10) derived from the spawn position.
        /// </summary>
        private float _until, _phase, _bleatAt, _seed;
        private Transform _hero;
        private int _groundMask;

        private enum State { Graze, Walk, Flee }

        /// <summary>O corpo inteiro é o alvo do calor.</summary>
        public Transform HeatTransform => transform;

        private void OnEnable() => HeatReactiveTargets.Register(this);

        private void OnDisable() => HeatReactiveTargets.Unregister(this);

        /// <summary>Fogo por perto: foge da origem do calor, pega fogo pelo tempo dado e berra.</summary>
        public void ReactToHeat(Vector3 source, float seconds)
        {
            var away = transform.position - source;
            away.y = 0f;
            // With the fire almost on top of the animal there is no usable direction, so it runs
            // forward instead.
            if (away.sqrMagnitude < 0.01f) away = transform.forward;

            _state = State.Flee;
            // Unlike the flee started in Update, this target is not pulled back toward home.
            _target = transform.position + away.normalized * 2.5f;
            _until = Time.time + 2f;

            // The last argument is a callback reporting whether this component still exists and is
            // active.
            BurningBody.Ignite(gameObject, seconds, 0f, null, () => this != null && isActiveAndEnabled);
            Sfx.Play("core:sheep_bleat", transform.position + Vector3.up * 0.5f);
        }

        private void Awake()
        {
            _body = transform.Find("body");
            if (_body != null)
            {
                _bodyRest = _body.localPosition;
                _head = _body.Find("head");
                if (_head != null) _headRest = _head.localRotation;
                string[] names = { "leg_fl", "leg_fr", "leg_bl", "leg_br" };
                for (int i = 0; i < 4; i++)
                {
                    _legs[i] = _body.Find(names[i]);
                    if (_legs[i] != null) _legRest[i] = _legs[i].localRotation;
                }
            }

            _home = transform.position;
            // Example: spawning at x=1, z=2 gives |13.7+14.2| = 27.9, and 27.9 % 10 = 7.9, so the
            // first bleat comes 6 + 15.8 = 21.8 s after Awake and the head motion is shifted by
            // 7.9 s.
            _seed = Mathf.Abs(transform.position.x * 13.7f + transform.position.z * 7.1f) % 10f;
            _groundMask = LayerMask.GetMask("Ground");   // só o chão
            _bleatAt = Time.time + 6f + _seed * 2f;
            Begin(State.Graze, Random.Range(3f, 7f));
        }

        private void Begin(State state, float seconds)
        {
            _state = state;
            _until = Time.time + seconds;
            if (state == State.Walk)
            {
                var p = Random.insideUnitCircle * roam;
                _target = _home + new Vector3(p.x, 0f, p.y);
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            // The player is searched by tag each frame until found; a destroyed hero compares
            // equal to null, so the search resumes.
            if (_hero == null)
            {
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go != null) _hero = go.transform;
            }

            // medo: o herói entrou no raio — foge pro lado oposto, sem sair muito longe do cantinho
            if (_hero != null)
            {
                var away = transform.position - _hero.position;
                away.y = 0f;
                // Already fleeing animals skip this, so the target and timer aren't reset every
                // frame; once the flee ends, the animal can be scared again right away if the hero
                // is still close.
                if (away.magnitude < fear && _state != State.Flee)
                {
                    _state = State.Flee;
                    _until = Time.time + 1.6f;
                    var dir = away.sqrMagnitude > 0.001f ? away.normalized : transform.forward;
                    _target = transform.position + dir * 2.5f;
                    var drift = _target - _home;
                    drift.y = 0f;
                    // Example: roam 2.2 gives a 3.52 m leash; a dash ending 4 m from home is
                    // pulled back onto the 3.52 m circle in the same direction.
                    if (drift.magnitude > roam * 1.6f)
                        _target = _home + drift.normalized * roam * 1.6f;
                    Sfx.Play("core:sheep_bleat", transform.position + Vector3.up * 0.6f);
                    _bleatAt = Time.time + 8f;
                }
            }

            float speed = 0f;
            switch (_state)
            {
                case State.Graze:
                    if (Time.time >= _until) Begin(State.Walk, Random.Range(2f, 4f));
                    break;

                case State.Walk:
                case State.Flee:
                    speed = _state == State.Flee ? runSpeed : walkSpeed;
                    var to = _target - transform.position;
                    to.y = 0f;
                    // Running out of time also ends the move, so an unreachable target can't keep
                    // the animal walking or fleeing forever.
                    if (to.magnitude < 0.15f || Time.time >= _until)
                    {
                        Begin(State.Graze, Random.Range(4f, 9f));
                        speed = 0f;
                    }
                    else
                    {
                        var want = Quaternion.LookRotation(to.normalized);
                        transform.rotation = Quaternion.RotateTowards(
                            transform.rotation, want, (_state == State.Flee ? 360f : 120f) * dt);
                        // Moves along the current facing, not straight at the target, so the path
                        // curves while turning; a ray from 1 m above snaps the height to the
                        // Ground layer, and the height is kept when nothing is hit within 2.5 m.
                        var p = transform.position + transform.forward * speed * dt;
                        if (Physics.Raycast(p + Vector3.up, Vector3.down, out var hit, 2.5f, _groundMask, QueryTriggerInteraction.Ignore))
                            p.y = hit.point.y;
                        transform.position = p;
                    }
                    break;
            }

            if (Time.time >= _bleatAt)
            {
                _bleatAt = Time.time + Random.Range(12f, 26f);
                Sfx.Play("core:sheep_bleat", transform.position + Vector3.up * 0.6f, 0.7f);
            }

            Animate(speed, dt);
        }

        private void Animate(float speed, float dt)
        {
            // 0 when standing, 1 at walk speed or faster; at speed 0 the phase stops and the swing
            // and bob are zero.
            float walking = Mathf.Clamp01(speed / walkSpeed);
            // The phase is in cycles, so fleeing above walk speed runs the gait at 6 cycles per
            // second against 3.2 for walking.
            _phase += dt * (speed > walkSpeed ? 6f : 3.2f) * Mathf.Min(1f, walking);

            // pernas em diagonal
            float swing = Mathf.Sin(_phase * Mathf.PI * 2f) * (speed > walkSpeed ? 34f : 20f) * Mathf.Min(1f, walking);
            // Front-left and back-right share a sign, and front-right and back-left the other,
            // which gives the diagonal gait.
            float[] sign = { 1f, -1f, -1f, 1f };
            for (int i = 0; i < 4; i++)
                if (_legs[i] != null)
                    _legs[i].localRotation = _legRest[i] * Quaternion.Euler(swing * sign[i], 0f, 0f);

            if (_body != null)
                _body.localPosition = _bodyRest + Vector3.up
                    * (Mathf.Abs(Mathf.Sin(_phase * Mathf.PI * 2f)) * 0.025f * Mathf.Min(1f, walking));

            // cabeça: baixa ciscando enquanto pasta; erguida e olhando em volta quando anda
            if (_head != null)
            {
                bool grazing = _state == State.Graze;
                // look is 1 only while grazing; it turns on the lowered head and pecking and turns
                // off the slow side-to-side scan.
                float look = grazing ? 1f : 0f;
                float peck = Mathf.Sin((Time.time + _seed) * 5f) * 4f * look;
                var target = _headRest * Quaternion.Euler(
                    52f * look + peck + swing * 0.15f,
                    Mathf.Sin((Time.time + _seed) * 0.4f) * 10f * (1f - look),
                    0f);
                // Eases the head toward the pose each frame instead of snapping when the state
                // changes.
                _head.localRotation = Quaternion.Slerp(_head.localRotation, target, dt * 4f);
            }
        }
    }
}
