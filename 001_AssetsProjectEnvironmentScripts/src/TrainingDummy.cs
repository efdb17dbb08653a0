/*
 * Turns hits on a training dummy or archery target into feedback: a floating damage number, a
 * spring-driven lean and squash of the body bone, a straw burst, a sound and a TrainingHitEvent. A
 * caller that calls NoteHitPoint before TakeDamage in the same frame supplies the point for the
 * bullseye test and the straw origin. Launch and Spike start and cut short a vertical flight that
 * Update steps, lifting the body, collider, LockPoint and number anchor together and spinning the
 * body until it lands. Every pose is rebuilt from the rest rotations, scale and positions that
 * CaptureRest records once, and OnDisable restores them.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Feedback;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Boneco de treino (preenchido de palha). Leva o dano de verdade, mostra o número do dano,
    /// balança para o lado oposto de quem acertou e solta palha. <c>core:training_dummy</c> é o
    /// boneco comum; com um miolo (<see cref="bullseye"/>) vira alvo, e o acerto na mosca sai
    /// destacado e salta "Bullseye!". Com rockOnlyForward só balança para frente e para trás
    /// (alvo de arco no cavalete). Golpes que lançam o jogam no ar, girando tonto, até voltar ao pé.
    /// </summary>
    [DisallowMultipleComponent]
    public class TrainingDummy : MonoBehaviour, IDamageable, ICombatTarget, IHitPointReceiver, ILaunchReceiver
    {
        [Tooltip("Id do boneco no evento de treino (core:training_dummy, core:training_target...).")]
        [SerializeField] private string dummyId = "core:training_dummy";

        [Header("Balanço")]
        [SerializeField, Range(2f, 45f)] private float maxLean = 30f;
        [SerializeField, Min(1f)] private float stiffness = 90f;
        [SerializeField, Min(0f)] private float damping = 4.5f;
        [Tooltip("Velocidade de inclinação (graus/s) que todo golpe dá.")]
        [SerializeField, Min(0f)] private float kickBase = 70f;
        [Tooltip("Graus/s a mais por ponto de dano.")]
        [SerializeField, Min(0f)] private float kickPerDamage = 6f;
        [Tooltip("Graus/s a mais por ponto de empurrão (knockback) do golpe.")]
        [SerializeField, Min(0f)] private float kickPerKnockback = 25f;
        [SerializeField, Min(10f)] private float maxKick = 320f;
        [SerializeField, Min(0.01f)] private float bullseyeRadius = 0.08f;
        [Tooltip("Tolerância até a face: evita contar o verso ou um acerto longe do painel como na mosca.")]
        [SerializeField, Min(0.01f)] private float bullseyeDepth = 0.08f;

        [Tooltip("Só balança para frente e para trás (alvo de arco no cavalete).")]
        [SerializeField] private bool rockOnlyForward;
        [Header("Alvo de arco")]
        [Tooltip("Miolo do alvo (a face olha para −Z do objeto). Vazio = boneco comum.")]
        [SerializeField] private Transform bullseye;

        [Header("Ossos")]
        [Tooltip("Parte que balança (pivô no pé do poste).")]
        [SerializeField] private Transform body;
        [Tooltip("Cabeça: chicoteia um pouco atrás do corpo (opcional).")]
        [SerializeField] private Transform head;
        [Tooltip("Braços: giram em volta do poste (opcional).")]
        [SerializeField] private Transform arms;
        [Tooltip("Onde o número do dano aparece.")]
        [SerializeField] private Transform numberAnchor;

        [Header("Effects")]
        [SerializeField] private ParticleSystem straw;
        [SerializeField] private Color strawColor = new Color(0.95f, 0.8f, 0.36f);
        [SerializeField] private Color strawColorDark = new Color(0.78f, 0.6f, 0.24f);
        [SerializeField] private string hitSound = "core:dummy_hit";

        [Header("Lançado (golpes que lançam)")]
        [Tooltip("Gravidade (m/s², negativa) do voo — a mesma dos inimigos.")]
        [SerializeField] private float gravity = -15f;
        [Tooltip("Fração da gravidade enquanto flutua depois do topo (o malabarismo).")]
        [SerializeField, Range(0f, 1f)] private float hangGravityScale = 0.08f;
        [Tooltip("Graus/s que o boneco gira, tonto, no ar.")]
        [SerializeField, Min(0f)] private float dizzySpin = 300f;
        [Tooltip("Segundos tonto (balançando) depois de voltar ao pé.")]
        [SerializeField, Min(0f)] private float landDizzy = 0.8f;
        /// <summary>
        /// The spring state that TakeDamage and Land kick and Update steps. ApplyPose reads its
        /// lean, lean velocity, pop and twist.
        /// </summary>
        private readonly DummyWobble _wobble = new DummyWobble();
        /// <summary>
        /// Rest values recorded once by CaptureRest. Each pose is composed on top of these, not on
        /// the previous frame's pose.
        /// </summary>
        private Quaternion _bodyRest, _headRest, _armsRest;
        private Vector3 _bodyScale;
        private bool _hasRest;
        private bool _posed;
        /// <summary>
        /// Tags _notedPoint with the frame it was noted in. A value of -1 means no point is noted,
        /// and TakeDamage sets it back to -1 after reading it.
        /// </summary>
        private int _notedFrame = -1;
        private Vector3 _notedPoint;
        /// <summary>
        /// Vertical flight in world units: _lift is the height above the rest pose and
        /// _liftVelocity its rate. When both are zero the dummy is grounded.
        /// </summary>
        private float _lift, _liftVelocity;
        /// <summary>
        /// _hangUntil and _dizzyUntil are Time.time stamps that end the slowed fall and the dizzy
        /// window after landing. _spin is the dizzy yaw in degrees.
        /// </summary>
        private float _hangUntil, _dizzyUntil, _spin;
        /// <summary>
        /// Rest local positions that ApplyLift offsets from.
        /// </summary>
        private Vector3 _bodyPosition, _colliderCenter, _lockPosition, _numberPosition;
        private BoxCollider _collider;
        private Transform _lockPoint;

        public string DummyId => dummyId;
        public bool IsTarget => bullseye != null;
        /// <summary>O corpo que balança.</summary>
        public Transform Body => body;
        /// <summary>O balanço/pancada do corpo.</summary>
        public DummyWobble Wobble => _wobble;
        /// <summary>Quanto o corpo está levantado do pé.</summary>
        public float Lift => _lift;
        /// <summary>Está no ar (levantado ou voltando)?</summary>
        public bool IsAirborne => _lift > 0f || _liftVelocity > 0f;

        /// <summary>
        /// Follows isActiveAndEnabled, so a disabled dummy reads as not alive and TakeDamage
        /// ignores its hits.
        /// </summary>
        public bool IsAlive => isActiveAndEnabled;

        /// <summary>Liga os ossos, os efeitos e o miolo do alvo, e captura a pose de repouso de novo.</summary>
        public void Configure(string id, Transform bodyBone, Transform headBone, Transform armsBone, Transform number, ParticleSystem strawFx, Transform bullseyeCenter = null, float bullseyeSize = 0.08f)
        {
            dummyId = id;
            body = bodyBone;
            head = headBone;
            arms = armsBone;
            numberAnchor = number;
            straw = strawFx;
            bullseye = bullseyeCenter;
            bullseyeRadius = bullseyeSize;
            // Clearing the flag makes CaptureRest read the rest pose again from the newly assigned
            // bones instead of keeping the old one.
            _hasRest = false;
            CaptureRest();
        }

        /// <summary>
        /// Alvo de arco: só balança para frente e para trás, com a inclinação máxima, a mola e o
        /// freio dados.
        /// </summary>
        public void ConfigureRocking(float lean, float spring, float brake)
        {
            rockOnlyForward = true;
            maxLean = lean;
            stiffness = spring;
            damping = brake;
            // The values go straight to the wobble because CaptureRest copies them only on its
            // first run.
            _wobble.MaxLean = maxLean;
            _wobble.Stiffness = stiffness;
            _wobble.Damping = damping;
        }

        private void Awake()
        {
            CaptureRest();
        }

        private void CaptureRest()
        {
            // After the first run this returns at once, including the calls from TakeDamage and
            // Launch, so the rest pose is the one seen on that first run.
            if (_hasRest)
            {
                return;
            }

            _hasRest = true;
            if (body != null)
            {
                _bodyRest = body.localRotation;
                _bodyScale = body.localScale;
            }

            if (head != null)
            {
                _headRest = head.localRotation;
            }

            if (arms != null)
            {
                _armsRest = arms.localRotation;
            }

            if (body != null)
            {
                _bodyPosition = body.localPosition;
            }

            _collider = GetComponent<BoxCollider>();
            if (_collider != null)
            {
                _colliderCenter = _collider.center;
            }

            // LockPoint is an optional direct child found by name. Its rest position is kept so it
            // can rise with the body.
            _lockPoint = transform.Find("LockPoint");
            if (_lockPoint != null)
            {
                _lockPosition = _lockPoint.localPosition;
            }

            if (numberAnchor != null)
            {
                _numberPosition = numberAnchor.localPosition;
            }

            _wobble.MaxLean = maxLean;
            _wobble.Stiffness = stiffness;
            _wobble.Damping = damping;
        }

        /// <summary>Guarda o ponto de acerto do golpe deste frame (usado para a mosca e a palha).</summary>
        public void NoteHitPoint(Vector3 point)
        {
            _notedPoint = point;
            _notedFrame = Time.frameCount;
        }

        public void TakeDamage(float amount, Vector3 sourcePosition, float knockbackForce = 0f)
        {
            CaptureRest();
            // The noted point counts only if it was noted this frame. It is consumed even when the
            // damage is rejected, so it cannot carry over into a later hit.
            bool hasPoint = _notedFrame == Time.frameCount;
            _notedFrame = -1;
            // Zero, negative, NaN or infinite damage shows nothing and kicks nothing.
            if (!isActiveAndEnabled || amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount))
            {
                return;
            }

            // This local shadows the field: from here on it holds the hit result, while IsBullseye
            // still reads the field.
            bool bullseye = hasPoint && IsBullseye(_notedPoint);
            Vector3 anchor = NumberPosition;
            FloatingText.ShowDamage(Mathf.RoundToInt(amount), anchor, bullseye);
            if (bullseye)
            {
                FloatingText.ShowText("Bullseye!", anchor + Vector3.up * 0.35f, FloatingTextStyle.TimerWarning);
            }

            // O corpo cede para o lado oposto de quem acertou.
            Vector3 away = transform.position - sourcePosition;
            away.y = 0f;
            // An attacker at the same horizontal spot gives no direction, so the lean falls back
            // to the dummy's own forward.
            if (away.sqrMagnitude < 0.0001f)
            {
                away = transform.forward;
            }

            away.Normalize();
            if (rockOnlyForward)
            {
                // Alvo de arco: só para frente ou para trás.
                float forward = Vector3.Dot(away, transform.forward);
                // Snaps to plus or minus forward by the sign of the dot product, and a hit from
                // exactly sideways counts as forward.
                away = transform.forward * (forward >= 0f ? 1f : -1f);
            }

            // Example: 10 damage and knockback 2 give 70 + 60 + 50 = 180 degrees per second, under
            // the 320 cap.
            float kick = Mathf.Min(maxKick, kickBase + Mathf.Max(0f, amount) * kickPerDamage + Mathf.Max(0f, knockbackForce) * kickPerKnockback);
            // The sideways share of the push, plus up to 0.35 of random jitter, sets the arm
            // twist, which is passed on only when arms exist.
            float twist = Vector3.Dot(away, transform.right) + Random.Range(-0.35f, 0.35f);
            _wobble.Kick(new Vector2(away.x, away.z), kick, arms != null ? twist * kick * 1.2f : 0f);
            EmitStraw(hasPoint ? _notedPoint : (Vector3?)null, away, amount);
            // Volume starts at 0.65 and grows 0.02 per point of damage: 10 damage plays at 0.85,
            // and 17.5 or more is clamped at 1.
            Sfx.Play(hitSound, transform.position + Vector3.up * 0.55f, Mathf.Clamp(0.65f + amount * 0.02f, 0.65f, 1f), 1f);
            if (bullseye)
            {
                Sfx.Play("core:target_bullseye", anchor, 1f, 1f);
            }

            EventBus.Publish(new TrainingHitEvent(dummyId, amount, anchor, bullseye));
        }

        public bool IsBullseye(Vector3 point)
        {
            if (bullseye == null)
            {
                return false;
            }

            // Splits the offset into a depth along the face normal and a radial part in the face
            // plane. Example: a point 0.05 in front and 0.06 to the side passes both 0.08 limits,
            // while a point 0.1 in front fails on depth.
            Vector3 offset = point - bullseye.position;
            float depth = Vector3.Dot(offset, bullseye.forward);
            if (Mathf.Abs(depth) > bullseyeDepth)
            {
                return false;
            }

            offset -= bullseye.forward * depth;
            return offset.magnitude <= bullseyeRadius;
        }

        /// <summary>
        /// Without an anchor the number appears 1.3 units above the root.
        /// </summary>
        private Vector3 NumberPosition => numberAnchor != null ? numberAnchor.position : transform.position + Vector3.up * 1.3f;

        private void EmitStraw(Vector3? point, Vector3 away, float amount)
        {
            if (straw == null)
            {
                return;
            }

            // Without a noted point, a target emits from its bullseye center. Otherwise the straw
            // starts at the body, or the root if there is no body, raised 0.5 and shifted 0.14
            // toward the attacker.
            Vector3 origin = point ?? (bullseye != null ? bullseye.position : (body != null ? body.position : transform.position) + Vector3.up * 0.5f - away * 0.14f);
            // One extra straw per 3 damage over a base of 4, clamped to the range 4 to 18: 10
            // damage gives 7 and 60 gives 18.
            int particles = Mathf.Clamp(4 + Mathf.RoundToInt(amount / 3f), 4, 18);
            var emit = new ParticleSystem.EmitParams();
            for (int i = 0; i < particles; i++)
            {
                Vector3 spray = Random.insideUnitSphere * 0.08f;
                emit.position = origin + spray;
                // Along the hit direction the net speed ranges from 1.3 back toward the attacker
                // to 0.2 away from it, plus an upward push and random scatter.
                emit.velocity = -away * Random.Range(0.4f, 1.3f) + away * Random.Range(0f, 0.6f) + Vector3.up * Random.Range(0.8f, 2f) + Random.insideUnitSphere * 0.5f;
                emit.startLifetime = Random.Range(0.55f, 1f);
                emit.startSize3D = new Vector3(Random.Range(0.012f, 0.022f), Random.Range(0.012f, 0.022f), Random.Range(0.05f, 0.1f));
                emit.rotation3D = new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f));
                emit.startColor = Color.Lerp(strawColorDark, strawColor, Random.value);
                straw.Emit(emit, 1);
            }
        }

        // ---------------- lançado: voo, giro tonto e volta ao pé --------------------

        public bool CanBeLaunched => isActiveAndEnabled && !IsTarget && body != null;

        /// <summary>Está no ar ou ainda tonto depois de voltar ao pé?</summary>
        public bool IsJuggled => IsAirborne || Time.time < _dizzyUntil;

        /// <summary>Lança o boneco até a altura dada; ele flutua por <paramref name="hang"/> segundos depois do topo.</summary>
        public bool Launch(float height, float hang, Vector3 sourcePosition)
        {
            if (!CanBeLaunched || height <= 0f)
            {
                return false;
            }

            CaptureRest();
            float speed = AttackData.LaunchSpeed(height, gravity);
            // Taking the larger speed means a relaunch during the rise never slows the dummy.
            _liftVelocity = Mathf.Max(_liftVelocity, speed);
            // The hang ends after speed/abs(gravity) seconds, the time to reach the top, plus the
            // extra hang. For example, speed 6 with gravity -15 reaches the top in 0.4 s. The 0.01
            // floor keeps the divisor from reaching zero.
            _hangUntil = Time.time + speed / Mathf.Max(0.01f, Mathf.Abs(gravity)) + Mathf.Max(0f, hang);
            // A relaunch cancels any dizziness left from the last landing.
            _dizzyUntil = 0f;
            return true;
        }

        /// <summary>Crava o boneco para baixo: corta a flutuação e cai com pelo menos a velocidade dada.</summary>
        public void Spike(float speed)
        {
            // The hang always ends here, but the velocity changes only while the dummy is
            // airborne.
            _hangUntil = 0f;
            if (IsAirborne)
            {
                // Min keeps an existing fall that is already faster and turns any rise into a fall
                // of at least the given speed.
                _liftVelocity = Mathf.Min(_liftVelocity, -Mathf.Abs(speed));
            }
        }

        /// <summary>
        /// Um passo do voo: sobe e cai com a gravidade, gira tonto no ar e, já no chão, desfaz o giro.
        /// </summary>
        internal void StepFlight(float dt)
        {
            if (IsAirborne)
            {
                // The slowed gravity applies only on the way down and before _hangUntil. The rise
                // uses full gravity, and the fall near the top floats at hangGravityScale.
                bool hanging = _liftVelocity <= 0f && Time.time < _hangUntil;
                _liftVelocity += gravity * (hanging ? hangGravityScale : 1f) * dt;
                // Velocity is updated before position, so each step's height already uses the new
                // velocity.
                _lift += _liftVelocity * dt;
                // Wrapping into 0 to 360 keeps the spin bounded however long the flight lasts.
                _spin = Mathf.Repeat(_spin + dizzySpin * dt, 360f);
                if (_lift <= 0f)
                {
                    Land();
                }
            }
            else if (_spin != 0f)
            {
                // On the ground the spin unwinds toward 0 the shorter way, at 1.5 times the air
                // rate. It snaps to exactly 0 once close, so Update stops calling this method.
                _spin = Mathf.MoveTowardsAngle(_spin, 0f, dizzySpin * 1.5f * dt);
                if (Mathf.Abs(Mathf.DeltaAngle(_spin, 0f)) < 0.01f)
                {
                    _spin = 0f;
                }
            }

            ApplyLift();
            ApplyPose();
        }

        private void Land()
        {
            _lift = 0f;
            _liftVelocity = 0f;
            _hangUntil = 0f;
            // Landing opens the dizzy window that keeps IsJuggled true for landDizzy seconds.
            _dizzyUntil = Time.time + landDizzy;
            Vector2 shake = Random.insideUnitCircle;
            // A shake in a random direction at 0.8 of the max kick. A near-zero random vector
            // falls back to up so that zero is never normalized. Arms, if present, get a twist of
            // the full max kick.
            _wobble.Kick(shake.sqrMagnitude > 0.0001f ? shake.normalized : Vector2.up, maxKick * 0.8f, arms != null ? maxKick : 0f);
            Sfx.Play(hitSound, transform.position + Vector3.up * 0.3f, 0.9f, 0.8f);
        }

        /// <summary>O corpo sobe (preservando o balanço), e o colisor, o LockPoint e o número vão junto.</summary>
        private void ApplyLift()
        {
            // The world-up lift is converted into the root's local space for the collider,
            // LockPoint and number, and into the body parent's space for the body, so the parts
            // rise straight up even under rotated or scaled parents.
            Vector3 up = transform.InverseTransformVector(Vector3.up * _lift);
            if (body != null && body.parent != null)
            {
                body.localPosition = _bodyPosition + body.parent.InverseTransformVector(Vector3.up * _lift);
            }

            if (_collider != null)
            {
                _collider.center = _colliderCenter + up;
            }

            if (_lockPoint != null)
            {
                _lockPoint.localPosition = _lockPosition + up;
            }

            // The number anchor moves only when it is a direct child of the root, because its rest
            // position is stored in root space.
            if (numberAnchor != null && numberAnchor.parent == transform)
            {
                numberAnchor.localPosition = _numberPosition + up;
            }
        }

        private void Update()
        {
            // Nothing runs until the rest pose is captured, because every pose is built from it.
            if (!_hasRest)
            {
                return;
            }

            // Flight steps also run while a leftover spin unwinds on the ground.
            bool flying = IsAirborne || _spin != 0f;
            if (flying)
            {
                StepFlight(Time.deltaTime);
            }

            // At rest, the pose is written once more only if the last written pose was not
            // neutral. After that the dummy stays idle.
            if (_wobble.Resting && !flying)
            {
                if (_posed)
                {
                    ApplyPose();
                }

                return;
            }

            _wobble.Step(Time.deltaTime);
            if (_wobble.Resting)
            {
                _wobble.Reset();
            }

            ApplyPose();
        }

        private void ApplyPose()
        {
            // Records whether this pose differs from rest, so Update knows whether one more write
            // is needed once the dummy is idle.
            _posed = !_wobble.Resting || _spin != 0f;
            if (body != null)
            {
                Quaternion parentRotation = body.parent != null ? body.parent.rotation : Quaternion.identity;
                // Lean and spin are wrapped between the parent rotation and its inverse so they
                // act about world axes, then they are applied on top of the rest rotation.
                body.localRotation = Quaternion.Inverse(parentRotation) * LeanRotation(_wobble.Lean) * Quaternion.AngleAxis(_spin, Vector3.up) * parentRotation * _bodyRest;
                // Squash follows pop squared: at a pop of 1 the body widens to 1.07 on x and z and
                // shortens to 0.94 on y.
                float pop = _wobble.Pop * _wobble.Pop;
                body.localScale = Vector3.Scale(_bodyScale, new Vector3(1f + 0.07f * pop, 1f - 0.06f * pop, 1f + 0.07f * pop));
            }

            if (head != null && head.parent != null)
            {
                // The head tilts against the body's lean velocity, at 6 percent of it and capped
                // at 14 degrees, so it trails the swing.
                Vector2 bob = Vector2.ClampMagnitude(-_wobble.LeanVelocity * 0.06f, 14f);
                Quaternion parentRotation = head.parent.rotation;
                head.localRotation = Quaternion.Inverse(parentRotation) * LeanRotation(bob) * parentRotation * _headRest;
            }

            if (arms != null)
            {
                arms.localRotation = _armsRest * Quaternion.Euler(0f, _wobble.Twist, 0f);
            }
        }

        private static Quaternion LeanRotation(Vector2 lean)
        {
            // The length of the lean vector is the tilt in degrees, and its direction is the
            // horizontal direction (x, z). The axis is perpendicular to both up and that
            // direction.
            float magnitude = lean.magnitude;
            if (magnitude < 0.0001f)
            {
                // A near-zero lean returns identity so the code never divides by zero.
                return Quaternion.identity;
            }

            Vector3 dir = new Vector3(lean.x, 0f, lean.y) / magnitude;
            Vector3 axis = Vector3.Cross(Vector3.up, dir);
            return Quaternion.AngleAxis(magnitude, axis);
        }

        private void OnDisable()
        {
            if (!_hasRest)
            {
                return;
            }

            _wobble.Reset();
            if (body != null)
            {
                body.localRotation = _bodyRest;
                body.localScale = _bodyScale;
            }

            if (head != null)
            {
                head.localRotation = _headRest;
            }

            if (arms != null)
            {
                arms.localRotation = _armsRest;
            }

            // Clearing the flight state and then applying the lift puts the collider, LockPoint
            // and number back at their rest positions.
            _lift = _liftVelocity = _hangUntil = _dizzyUntil = _spin = 0f;
            ApplyLift();
            _posed = false;
        }
    }
}
