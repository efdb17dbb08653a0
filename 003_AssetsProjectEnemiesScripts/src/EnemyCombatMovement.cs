/*
 * Moves one enemy around its target during combat, either holding a ring at a given radius or
 * closing straight in to strike, and passes the resulting velocity to EnemyController. TickRing
 * and TickApproach are called per frame with the current target; both turn the body toward it, add
 * a push away from nearby colliders on the Enemy layer, and route one smoothed velocity through
 * Move. A ring tick combines a radial correction toward the ring, a sideways drift toward the
 * given slot point, and a random intent (circle, hold or feint) that is rerolled on a timer.
 * Velocity, strafe side, intent and stuck timer persist between ticks; ResetMotion clears only the
 * motion part.
 */
using UnityEngine;

namespace Assets.Project.Enemies.Scripts
{
    /// <summary>
    /// Marcação em anel em volta do alvo.
    /// Nunca estaciona exatamente no alvo: sempre corrige a distância até o anel
    /// da vez (aproxima ou recua), anda de lado numa ronda frouxa e busca um
    /// ângulo de espera que não cole em ninguém da matilha.
    /// O deslocamento vai pelo EnemyController.
    /// </summary>
    public class EnemyCombatMovement : MonoBehaviour
    {
        [Header("Distâncias")]
        [Tooltip("Calcula a distância do golpe pelo alcance do ataque (alcance - offset).")]
        public bool deriveIdealFromAttack = true;

        /// <summary>
        /// Used only when deriveIdealFromAttack is off or there is no EnemyAttack; either way Start
        /// clamps the result to at least 0.2 m.
        /// </summary>
        [Tooltip("Distância em que ele para para bater.")]
        public float idealDistance = 0.8f;

        public float idealDistanceOffset = 0.1f;

        /// <summary>
        /// Start adds a random offset to this once, so enemies sharing these values still end up on
        /// slightly different rings.
        /// </summary>
        [Tooltip("Anel de pressão: perto do alvo, rodeando e esperando a vez de atacar (m).")]
        public float pressureDistance = 1.9f;

        [Tooltip("Anel de espera: quem não está na vez fica aqui, espalhado (m).")]
        public float waitDistance = 3.6f;

        /// <summary>
        /// Example with ring 1.9 and tolerance 0.35: any distance from 1.55 to 2.25 m gets no
        /// radial push.
        /// </summary>
        [Tooltip("Folga em volta do anel em que ele não corrige a distância (m).")]
        public float radialTolerance = 0.35f;

        [Header("Velocidades")]
        [Tooltip("Velocidade rodeando o alvo de lado (m/s).")]
        public float strafeSpeed = 0.9f;

        [Tooltip("Multiplica a velocidade de perseguição ao avançar para bater.")]
        public float approachSpeedMultiplier = 1f;

        [Tooltip("Multiplica a velocidade de caminhada ao recuar para o anel.")]
        public float backstepSpeedMultiplier = 0.85f;

        [Header("Ronda")]
        [Tooltip("Cada intenção (rodear, parar, ameaçar) dura entre estes tempos (s).")]
        public float combatModeMin = 0.8f;

        public float combatModeMax = 2.2f;

        [Tooltip("Chance de ficar parado só encarando.")]
        [Range(0f, 1f)] public float holdChance = 0.3f;

        [Tooltip("Chance de dar um passo à frente para ameaçar (só no anel de pressão).")]
        [Range(0f, 1f)] public float feintChance = 0.2f;

        /// <summary>
        /// Rolled on every intent change, independent of which intent was picked.
        /// </summary>
        [Tooltip("Chance de trocar o lado da ronda a cada intenção nova.")]
        [Range(0f, 1f)] public float strafeSwitchChance = 0.35f;

        /// <summary>
        /// Length of the ray IsBlocked casts along the strafe direction; wallFlipCooldown keeps the
        /// side from flipping again on every frame while the ray still hits.
        /// </summary>
        public float strafeWallCheckDistance = 0.8f;
        public float wallFlipCooldown = 0.5f;

        /// <summary>
        /// Enemies closer than this push each other apart, with a push that grows linearly as they
        /// get closer.
        /// </summary>
        [Header("Separação entre inimigos")]
        public float separationRadius = 1.1f;
        public float separationWeight = 1.2f;

        [Header("Suavização")]
        [Tooltip("Tempo para a velocidade chegar à desejada (s). Pequeno = responsivo.")]
        public float movementSmoothTime = 0.2f;

        [Tooltip("Tempo para virar para o alvo (s).")]
        public float rotationSmoothTime = 0.15f;

        /// <summary>
        /// Example: 5 gives a cap of 900 degrees per second in FaceTarget.
        /// </summary>
        [Tooltip("Limite de giro (×180 graus/s).")]
        public float combatTurnSpeed = 5f;

        /// <summary>
        /// Strafe side, +1 or -1. It flips on an intent reroll, when a wall is ahead, or when Move
        /// detects being stuck.
        /// </summary>
        private float _strafeDir = 1f;

        /// <summary>
        /// Fixed buffer for the overlap query; neighbours beyond the first 16 hits are ignored.
        /// </summary>
        private readonly Collider[] _separationHits = new Collider[16];

        private EnemyController _controller;
        private EnemyAttack _attack;
        private LayerMask _enemyMask;
        private LayerMask _obstacleMask;

        private enum Intent { Circle, Hold, Feint }
        private Intent _intent;
        private float _nextIntentTime;
        private float _nextWallFlipTime;

        private Vector3 _velocity;
        private Vector3 _velocitySmoothing;
        private float _rotationVelocity;
        private Vector3 _lastPosition;
        private float _stuckTimer;

        /// <summary>Distância em que o ataque deste inimigo acerta.</summary>
        public float AttackDistance { get; private set; }

        /// <summary>Alvo e anel do último tick.</summary>
        public Transform LastTarget { get; private set; }
        public float CurrentRing { get; private set; }

        private void Awake()
        {
            _controller = GetComponent<EnemyController>();
            _attack = GetComponent<EnemyAttack>();
            // Masks are built from layer names, so renaming those layers makes the queries find
            // nothing.
            _enemyMask = LayerMask.GetMask("Enemy");
            _obstacleMask = LayerMask.GetMask("Ground", "Obstacle");
        }

        private void Start()
        {
            _strafeDir = Random.value < 0.5f ? -1f : 1f;

            // AttackDistance stays 0 until Start has run. Example: attackRange 1.2 with offset 0.1
            // gives 1.1; attackRange 0.25 gives 0.15, which is raised to 0.2.
            AttackDistance = deriveIdealFromAttack && _attack != null
                ? Mathf.Max(0.2f, _attack.attackRange - idealDistanceOffset)
                : Mathf.Max(0.2f, idealDistance);

            // anéis e ritmo escalonados dentro de cada matilha
            pressureDistance += Random.Range(-0.15f, 0.2f);
            // Randomised once per instance; the waiting ring gets a wider spread than the pressure
            // ring.
            waitDistance += Random.Range(-0.3f, 0.4f);
            strafeSpeed *= Random.Range(0.85f, 1.15f);
        }

        public void ResetMotion()
        {
            _velocity = Vector3.zero;
            _velocitySmoothing = Vector3.zero;
            _stuckTimer = 0f;
        }

        /// <summary>Gira para o alvo (planar) no estilo combate.</summary>
        public void FaceTarget(Transform target)
        {
            if (target == null) return;

            var dir = target.position - transform.position;
            dir.y = 0f;
            // Within 0.1 m of the target the facing direction is unreliable, so the current
            // rotation is kept.
            if (dir.sqrMagnitude < 0.01f) return;

            float targetAngle = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

            // A turn speed of zero or less removes the cap instead of blocking turning.
            float maxSpeed = combatTurnSpeed > 0f ? combatTurnSpeed * 180f : Mathf.Infinity;
            float newAngle = rotationSmoothTime > 0f
                ? Mathf.SmoothDampAngle(transform.eulerAngles.y, targetAngle, ref _rotationVelocity, rotationSmoothTime, maxSpeed, Time.deltaTime)
                : Mathf.MoveTowardsAngle(transform.eulerAngles.y, targetAngle, maxSpeed * Time.deltaTime);

            transform.rotation = Quaternion.Euler(0f, newAngle, 0f);
        }

        /// <summary>Um tick da AGUARDAR NO ANEL: corrige a distância até `ring`
        /// (aproxima ou recua), anda de lado e desloca-se em direção ao espaço
        /// livre que o diretor deu para este inimigo.</summary>
        public void TickRing(Transform target, Vector3 slot, float ring, bool pressure)
        {
            if (target == null || _controller == null) return;

            LastTarget = target;
            CurrentRing = ring;

            Vector3 toTarget = Flat(target.position - transform.position);
            float dist = toTarget.magnitude;
            // When standing on the target there is no direction to it, so the current forward is
            // used to keep the math finite.
            Vector3 inward = dist > 0.001f ? toTarget / dist : transform.forward;
            // Cross(up, outward) gives the horizontal direction around the target; positive
            // lateral moves along it.
            Vector3 tangent = Vector3.Cross(Vector3.up, -inward);

            UpdateIntent(pressure);

            float speed = Mathf.Max(0.1f, _controller.MoveSpeed);
            float run = Mathf.Max(speed, _controller.ChaseSpeed);

            // A feint aims 0.5 m inside the ring, so the radial term steps the enemy forward
            // without changing its assigned ring.
            float effectiveRing = ring - (_intent == Intent.Feint ? 0.5f : 0f);
            float error = dist - effectiveRing;

            // radial: aproxima e recua, nunca para em cima do alvo
            float radial = 0f;
            if (error > radialTolerance)
            {
                // Example: ring 1.9 at distance 2.5 gives error 0.6 and a factor of
                // min(0.6-0.35+0.3, 1) = 0.55 of walk speed. The extra 0.3 keeps the push from
                // fading to nothing at the tolerance edge, and errors over 2 m use the run speed.
                radial = Mathf.Min(error - radialTolerance + 0.3f, 1f) * (error > 2f ? run : speed);
            }
            else if (error < -radialTolerance)
            {
                // Example: at distance 1.2 on ring 1.9, error -0.7 gives -min(0.65, 1) × speed ×
                // 0.85, a slower step backward.
                radial = -Mathf.Min(-error - radialTolerance + 0.3f, 1f) * speed * backstepSpeedMultiplier;
            }

            // desloca-se de lado na direção do lugar que o diretor lhe deu no anel
            Vector3 outward = -inward;
            Vector3 onWay = Flat(slot - target.position);
            // The signed angle between the enemy's current direction from the target and the
            // slot's direction is converted to arc length in metres. Example: 30 degrees at 2 m
            // gives about 1.05 m.
            float bearing = onWay.sqrMagnitude > 0.0001f
                ? Vector3.SignedAngle(outward, onWay.normalized, Vector3.up) * Mathf.Deg2Rad * Mathf.Max(dist, 0.5f)
                : 0f;
            // Under 0.2 m of arc there is no drift. Above that, 1.5 × arc is clamped to ±1, so
            // 1.05 m already gives full speed toward the slot.
            float lateral = Mathf.Abs(bearing) > 0.2f ? Mathf.Clamp(bearing * 1.5f, -1f, 1f) * Mathf.Max(speed, strafeSpeed) : 0f;

            if (_intent == Intent.Circle)
            {
                // A strafe ray that hits an obstacle reverses the circling side, at most once per
                // wallFlipCooldown.
                if (IsBlocked(tangent * _strafeDir) && Time.time >= _nextWallFlipTime)
                {
                    _strafeDir = -_strafeDir;
                    _nextWallFlipTime = Time.time + wallFlipCooldown;
                }
                lateral += _strafeDir * strafeSpeed;
            }

            Vector3 separation = CalculateSeparation() * separationWeight * speed;

            Vector3 desired = inward * radial + tangent * lateral + separation;
            // The cap matches the radial choice: run speed only when more than 2 m outside the
            // ring.
            desired = Vector3.ClampMagnitude(desired, error > 2f ? run : Mathf.Max(speed, strafeSpeed));

            Move(desired, movementSmoothTime);
            FaceTarget(target);
        }

        /// <summary>Avançar em linha reta até `minDistance` (ou a distância do
        /// ataque, a maior). Devolve true quando está na distância.</summary>
        public bool TickApproach(Transform target, float minDistance)
        {
            if (target == null || _controller == null) return false;

            LastTarget = target;
            CurrentRing = AttackDistance;

            Vector3 to = Flat(target.position - transform.position);
            float dist = to.magnitude;
            float stopAt = Mathf.Max(minDistance, AttackDistance);

            FaceTarget(target);

            // The 0.05 m margin keeps the enemy from stopping and starting again around the exact
            // stop distance.
            if (dist <= stopAt + 0.05f)
            {
                ResetMotion();
                _controller.StopMovement(true);
                return true;
            }

            // Speed eases off near the stop point. Example: 0.1 m short gives 0.1 × 5 + 0.4 = 0.9
            // m/s, unless chase speed is lower.
            float speed = Mathf.Min(Mathf.Max(0.1f, _controller.ChaseSpeed) * approachSpeedMultiplier,
                                    (dist - stopAt) * 5f + 0.4f);
            Vector3 desired = to / Mathf.Max(dist, 0.001f) * speed;
            // Separation is weighted half as much here as in TickRing, so neighbours slow the
            // charge less.
            desired += CalculateSeparation() * separationWeight * 0.5f * _controller.MoveSpeed;

            Move(desired, movementSmoothTime * 0.5f);
            return false;
        }

        private void Move(Vector3 desired, float smoothTime)
        {
            _velocity = Vector3.SmoothDamp(_velocity, desired, ref _velocitySmoothing,
                Mathf.Max(0.01f, smoothTime));

            // Stuck means asking for more than 0.3 m/s while moving under 0.01 m since the
            // previous call; this relies on Move running once per frame.
            if (desired.sqrMagnitude > 0.09f && (transform.position - _lastPosition).sqrMagnitude < 0.0001f)
                _stuckTimer += Time.deltaTime;
            else
                _stuckTimer = 0f;
            _lastPosition = transform.position;

            // After 0.6 s stuck, the strafe side flips and velocity restarts from zero so the
            // enemy tries the other way.
            if (_stuckTimer > 0.6f)
            {
                _strafeDir = -_strafeDir;
                _velocity = Vector3.zero;
                _stuckTimer = 0f;
            }

            // Below 0.05 m/s the controller is told to stop instead of receiving a tiny velocity.
            if (_velocity.sqrMagnitude < 0.0025f)
            {
                _controller.StopMovement(false);
                return;
            }

            _controller.MoveVelocity(_velocity);
        }

        private void UpdateIntent(bool pressure)
        {
            if (Time.time < _nextIntentTime) return;

            float roll = Random.value;
            // One roll covers all intents. With pressure, a roll below feintChance gives a feint
            // and below feintChance + holdChance gives a hold. Without pressure the feint band
            // counts as hold, so the defaults give a 50% chance of holding.
            if (pressure && roll < feintChance) _intent = Intent.Feint;
            else if (roll < feintChance + holdChance) _intent = Intent.Hold;
            else _intent = Intent.Circle;

            if (Random.value < strafeSwitchChance) _strafeDir = -_strafeDir;

            float duration = Random.Range(combatModeMin, combatModeMax);
            // Feints last half as long, so the step forward is brief.
            if (_intent == Intent.Feint) duration *= 0.5f;
            _nextIntentTime = Time.time + duration;
        }

        private Vector3 CalculateSeparation()
        {
            if (separationRadius <= 0f || separationWeight <= 0f) return Vector3.zero;

            Vector3 total = Vector3.zero;
            int hits = Physics.OverlapSphereNonAlloc(transform.position, separationRadius,
                _separationHits, _enemyMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var hit = _separationHits[i];
                // Skips this enemy's own colliders, including those on child objects.
                if (hit.transform == transform || hit.transform.IsChildOf(transform)) continue;

                Vector3 away = Flat(transform.position - hit.transform.position);
                float d = away.magnitude;
                if (d < 0.001f)
                {
                    // When two enemies sit at the same spot, each pushes along its own right
                    // vector so they still separate.
                    away = transform.right;
                    d = 0.001f;
                }
                total += (away / d) * (1f - Mathf.Clamp01(d / separationRadius));
            }
            // Several close neighbours add up, but the total is capped at 1, so the final strength
            // is set only by separationWeight and speed.
            return Vector3.ClampMagnitude(total, 1f);
        }

        private bool IsBlocked(Vector3 direction)
        {
            if (direction.sqrMagnitude < 0.0001f) return false;

            // The ray starts 0.5 m above the pivot, which keeps it from hitting the ground under
            // the enemy.
            return Physics.Raycast(transform.position + Vector3.up * 0.5f, direction.normalized,
                strafeWallCheckDistance, _obstacleMask, QueryTriggerInteraction.Ignore);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }
    }
}
