using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Enemies.Scripts.Fx;
using Assets.Project.Enemies.Scripts.Setup;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts
{
    /// <summary>
    /// Ataque corpo-a-corpo do inimigo. O golpe básico nasce do <see cref="attackTrigger"/>; quando
    /// o SO do arquétipo traz um <see cref="EnemyDefinition.AttackMove"/> repertório, sorteia-se um
    /// a cada golpe (protagonista: avanço, mordida, espinhos…), com o seu aviso e FX.
    /// </summary>
    public class EnemyAttack : MonoBehaviour
    {
        [Header("Attack")]
        public float attackRange = 1.6f;
        public float attackAngle = 110f;
        public float windupTime = 0.25f;
        public float activeTime = 0.15f;
        public float recoverTime = 0.35f;
        public float attackCooldown = 1f;
        public float attackDamage = 10f;
        public float hitHeight = 0.9f;
        public float hitRadius = 0.9f;
        public float hitOffset = 0.9f;
        public float attackKnockback = 6f;
        public float attackTurnSpeed = 540f;
        public string attackTrigger = "Attack";

        [Header("Postura e crítico")]
        [Tooltip("Dano de postura no herói = dano do golpe × isto (golpe básico; os do repertório têm o seu).")]
        public float postureMultiplier = 1f;
        [Tooltip("Dano do golpe crítico no herói com a postura quebrada = dano do golpe × isto.")]
        public float criticalMultiplier = 1.75f;
        [Tooltip("Empurrão do golpe crítico = empurrão do golpe × isto.")]
        public float criticalKnockbackMultiplier = 1.5f;

        [Header("Hit Filtering")]
        public LayerMask hitMask;

        /// <summary>
        /// The most follow-ups one opening move can chain.
        /// </summary>
        public const int MaxChain = 2;

        readonly Collider[] _hitBuffer = new Collider[8];
        readonly List<EnemyDefinition.AttackMove> _moves = new List<EnemyDefinition.AttackMove>();
        readonly List<EnemyDefinition.AttackMove> _authoredMoves = new List<EnemyDefinition.AttackMove>();
        readonly List<EnemyDefinition.AttackMove> _candidates = new List<EnemyDefinition.AttackMove>();
        /// <summary>
        /// The time at which each move with a reuse cooldown may be drawn again. Moves with no
        /// entry are always ready.
        /// </summary>
        readonly Dictionary<EnemyDefinition.AttackMove, float> _moveReadyAt = new Dictionary<EnemyDefinition.AttackMove, float>();

        EnemyController _controller;
        EnemyIdentity _identity;
        EnemyHealth _health;
        BossFury _fury;
        AttackTelegraph _telegraph;
        EnemyAttackFx _fx;
        float _nextAttackTime;
        bool _hasAppliedDamage;
        int _hitsDone;
        int _chain;
        EnemyDefinition.AttackMove _current;
        bool _critical;

        // ---- Valores do golpe em curso (repertório ou golpe básico) ----

        public float WindupTime => _current?.windupTime ?? windupTime;
        public float AttackTurnSpeed => _current?.turnSpeed ?? attackTurnSpeed;
        float Range => _current?.range ?? attackRange;
        float HitHeight => _current?.hitHeight ?? hitHeight;
        float HitRadius => _current?.hitRadius ?? hitRadius;
        float HitOffset => _current?.hitOffset ?? hitOffset;
        float Damage => _current?.damage ?? attackDamage;
        /// <summary>
        /// Negative multipliers are clamped to zero posture damage.
        /// </summary>
        float PostureDamage => Damage * Mathf.Max(0f, _current?.postureMultiplier ?? postureMultiplier);
        float Knockback => _current?.knockback ?? attackKnockback;
        float ActiveTime => _current?.ActiveDuration ?? activeTime;
        float RecoverTime => _current?.recoverTime ?? recoverTime;
        /// <summary>
        /// Fury scales both repertoire and basic cooldowns.
        /// </summary>
        float Cooldown => (_current?.cooldown ?? attackCooldown) * (_fury != null ? _fury.CooldownScale : 1f);
        float DamageScale => _fury != null ? _fury.DamageScale : 1f;

        public float CooldownRemaining => Mathf.Max(0f, _nextAttackTime - Time.time);
        public bool IsOnCooldown => CooldownRemaining > 0f;
        public EnemyDefinition.AttackMove CurrentMove => _current;

        /// <summary>O golpe atual ignora a postura do defensor (o guarda não protege).</summary>
        public bool CurrentIsUnblockable => _current != null && _current.unblockable;

        /// <summary>Armadura do golpe atual (repertório; golpe básico = 1).</summary>
        public float CurrentHyperArmor => _current != null
            ? _current.ResolveHyperArmor(_fury != null && _fury.enabled)
            : 1f;

        /// <summary>Este ataque foi montado pelo decisor como crítico (só já com a postura quebrada).</summary>
        public bool CurrentIsCritical => _critical;

        /// <summary>Repertório do atacante (o decisor lê o alcance e a escolha dos golpes aqui).</summary>
        public IReadOnlyList<EnemyDefinition.AttackMove> Moves => _moves;

        /// <summary>Acertos já desferidos no golpe em curso.</summary>
        public int HitsDone => _hitsDone;

        /// <summary>Só o <c>attackRange</c> do SO conta para a lista de alcance: o decisor escolhe
        /// entre UMA distância só. Nos golpes do repertório estão os limites de distância (min/max).</summary>
        public void SetMoves(IEnumerable<EnemyDefinition.AttackMove> moves)
        {
            _moves.Clear();
            _authoredMoves.Clear();
            _moveReadyAt.Clear();
            _current = null;
            // Looked up here as well, so health gating and fury scaling do not depend on Awake
            // having run first.
            _health = GetComponent<EnemyHealth>();
            _fury = GetComponent<BossFury>();
            // A null list leaves the repertoire empty, so only the basic attack is used.
            if (moves == null) return;
            foreach (EnemyDefinition.AttackMove move in moves)
            {
                if (move == null) continue;
                // Moves with weight 0 are still kept, so a follow-up can name a move that is never
                // drawn on its own.
                _authoredMoves.Add(move);
                if (move.weight > 0)
                    _moves.Add(move);
            }
            if (_moves.Count == 0) return;
            // O alcance do decisor é o do golpe que ele escolhe EM GERAL: só os que valem de sempre
            // (sem súbito nem submisso à vida) contam — se não, o passo de aproximação o esticaria.
            float minRange = float.MaxValue;
            foreach (var m in _moves)
                if (m.minRange <= 0f && m.healthBelow >= 1f) minRange = Mathf.Min(minRange, m.range);
            // If every move is gated, fall back to the shortest range of all.
            if (minRange == float.MaxValue)
                foreach (var m in _moves) minRange = Mathf.Min(minRange, m.range);
            // This overwrites the inspector value, so the basic path in CanStartAttack also uses
            // the repertoire range.
            attackRange = minRange;
        }

        void Awake()
        {
            _controller = GetComponent<EnemyController>();
            _identity = GetComponent<EnemyIdentity>();
            _health = GetComponent<EnemyHealth>();
            _fury = GetComponent<BossFury>();
            // Inimigo acerta herói E aliado invocado (facção do alvo decide); não machuca um colega de facção.
            hitMask = LayerMask.GetMask("Player", "Enemy");
        }

        /// <summary>
        /// Get-or-add on first use. The cached field may stay null until then.
        /// </summary>
        EnemyAttackFx Fx => _fx != null ? _fx : (_fx = TryGetComponent(out EnemyAttackFx fx) ? fx : gameObject.AddComponent<EnemyAttackFx>());
        AttackTelegraph Telegraph => _telegraph != null ? _telegraph : (_telegraph = TryGetComponent(out AttackTelegraph t) ? t : gameObject.AddComponent<AttackTelegraph>());

        public Vector3 GetHitCenter()
        {
            return transform.position + Vector3.up * HitHeight + transform.forward.normalized * HitOffset;
        }

        // ---- Fonte que o decisor lê ----

        /// <summary>Ele pode começar um golpe nesta distância? (O "estou ocupado" é do decisor.)</summary>
        public bool CanStartAttack(Transform target, bool canSee)
        {
            EnemyGuard guard = GetComponent<EnemyGuard>();
            // While the guard is held, no attack can start.
            if (guard != null && guard.Holding) return false;
            if (Time.time < _nextAttackTime) return false;
            if (target == null || !canSee) return false;
            if (_moves.Count == 0)
            {
                // With no repertoire, the inspector range and angle decide.
                return Vector3.Distance(transform.position, target.position) <= attackRange
                    && IsInAttackCone(target, attackAngle);
            }
            return CollectCandidates(target) > 0;
        }

        /// <summary>Golpe crítico embaixo da postura quebrada do herói: o alvo já está preso, então
        /// vale qualquer distância do repertório (o decisor para de andar e desfere — a leitura).</summary>
        public bool CanStartCritical(Transform target)
        {
            // A critical skips the cooldown and sight checks, because the target is already held.
            if (target == null) return false;
            if (_moves.Count == 0)
                return Vector3.Distance(transform.position, target.position) <= attackRange;
            return CollectCandidates(target, anyAngle: true) > 0;
        }

        // ---- Execução (o decisor inicia; estes são os passos da máquina) ----

        public void BeginAttack(Transform target, bool critical = false)
        {
            _chain = 0;
            _critical = critical;
            // A critical ignores the cone. With no candidate, the basic attack runs with a null
            // move.
            StartMove(target, _moves.Count > 0 && CollectCandidates(target, anyAngle: critical) > 0 ? PickMove() : null);
        }

        /// <summary>Terminou o golpe; se o anterior emenda outro (combo), começa já o golpe emenda.</summary>
        public bool TryFollowUp(Transform target)
        {
            // The chain counts follow-ups, so a combo is at most the opening move plus MaxChain
            // follow-ups.
            if (_current == null || string.IsNullOrEmpty(_current.followUp)
                || _chain >= MaxChain || target == null)
                return false;

            var chance = Mathf.Clamp01(_current.followUpChance + (_fury != null ? _fury.FollowUpBonus : 0f));
            if (chance <= 0f || Random.value >= chance) return false;
            EnemyDefinition.AttackMove next = FindMove(_current.followUp);
            // A follow-up skips weight, minRange and cone checks, but it still respects its reuse
            // cooldown and health gate.
            if (next == null || !IsMoveReady(next, Time.time) || HealthFraction > next.healthBelow) return false;
            // 15% slack on the range. A range of 2 still chains at 2.3.
            if (Vector3.Distance(transform.position, target.position) > next.range * 1.15f) return false;

            // Uses the field, so no FX component is created just to end one. The old effect ends
            // before the next move begins.
            _fx?.End();
            _chain++;
            StartMove(target, next);
            return true;
        }

        EnemyDefinition.AttackMove FindMove(string moveName)
        {
            foreach (var m in _authoredMoves)
                if (m.name == moveName) return m;
            return null;
        }

        void StartMove(Transform target, EnemyDefinition.AttackMove move)
        {
            _hasAppliedDamage = false;
            _hitsDone = 0;
            _current = move;
            // The reuse cooldown is counted from the start of the move, not from its end.
            if (move != null && move.reuseCooldown > 0f)
                _moveReadyAt[move] = Time.time + move.reuseCooldown;
            FaceTarget(target, AttackTurnSpeed);
            if (_current != null && !string.IsNullOrEmpty(_current.state))
                _controller?.PlayAction(_current.state, 0.06f);
            else if (!string.IsNullOrEmpty(attackTrigger))
                _controller?.PlayTrigger(attackTrigger);

            if (_current == null) return;
            if (_current.HasSpecial)
                Fx.Begin(_current, target);
            Vector3 pos = transform.position + Vector3.up * HitHeight;
            if (_current.unblockable)
                Sfx.Play("core:unblockable_warning", pos);
            // Skips the warning sound when it is the unblockable warning, so that sound never
            // plays twice.
            if (!string.IsNullOrEmpty(_current.warningSound) && _current.warningSound != "core:unblockable_warning")
                Sfx.Play(_current.warningSound, pos);
            if (_current.unblockable)
                Telegraph.Begin(_current.windupTime);
        }

        /// <summary>Avanço do golpe (o mergulho do estilete): velocidade durante o finzinho do
        /// windup, apontando onde o alvo ESTÁ — para no contato, não atravessa.</summary>
        public bool TryGetLunge(float windupTimer, Transform target, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            if (_current == null || _current.lunge <= 0f) return false;
            // A floor of 0.05 s keeps the division below from blowing up. The lunge is a distance
            // covered over the window: a lunge of 2 over 0.25 s gives 8 units/s.
            float window = Mathf.Max(0.05f, _current.lungeTime);
            if (windupTimer < _current.windupTime - window) return false;
            if (target != null)
            {
                Vector3 to = target.position - transform.position;
                to.y = 0f;
                // Stops advancing once within 80% of the hit offset, so the attacker does not pass
                // through the target.
                if (to.magnitude <= _current.hitOffset * 0.8f) return false;
            }
            velocity = transform.forward * (_current.lunge / window);
            return true;
        }

        /// <summary>Travar a mira dos últimos instantes do windup (o jogador pode desviar de lado).</summary>
        public bool ShouldTrackTarget(float windupTimer)
        {
            // With a 0.5 s windup and a 0.15 s lock, the attacker tracks the target until 0.35 s
            // and then holds its aim.
            return _current == null || _current.aimLockBeforeImpact <= 0f
                || windupTimer < Mathf.Max(0f, WindupTime - _current.aimLockBeforeImpact);
        }

        /// <summary>O ataque em curso é inútil/impossível? (distância além do alcance com folga,
        /// ou sem visada até o alvo). Só cancela antes de 60% do windup; imbloqueáveis e críticos nunca.</summary>
        public bool ShouldCancelWindup(float distanceToTarget, bool canSee, float timer)
        {
            if (CurrentIsUnblockable || _critical) return false;
            // 30% slack over the range. Cancelling is only allowed in the first 60% of the windup,
            // so a 0.5 s windup can cancel only before 0.3 s.
            bool tooFar = distanceToTarget > Range * 1.3f;
            bool blind = !canSee;
            return (tooFar || blind) && timer < WindupTime * 0.6f;
        }

        public bool UpdateActive(Transform target, ref float timer)
        {
            // Passing the full windup time means the attacker turns during the active phase only
            // when there is no move or the move has no aim lock.
            if (ShouldTrackTarget(WindupTime))
                FaceTarget(target, AttackTurnSpeed);
            int hitCount = _current != null ? _current.HitCount : 1;
            float interval = _current != null ? Mathf.Max(0.05f, _current.hitInterval) : 0f;
            // The first hit fires once, as soon as the active phase starts; hit n fires once the
            // timer reaches n × interval. For example, 3 hits at 0.1 s fire at 0, 0.1 and 0.2 s. A
            // long frame can fire several hits in the same call.
            while (_hitsDone < hitCount && (_hitsDone == 0 ? !_hasAppliedDamage : timer >= _hitsDone * interval))
            {
                PerformAttackHit(target);
                // If the move is cleared during a hit, stop hitting. Otherwise, re-read the hit
                // count from the current move.
                if (_current == null) break;
                hitCount = _current.HitCount;
            }
            timer += Time.deltaTime;
            // The active phase ends only when its time has run out and every hit of the move has
            // landed.
            return timer >= ActiveTime && (_current == null || _hitsDone >= hitCount);
        }

        public bool UpdateRecover(Transform target, ref float timer)
        {
            FaceTarget(target, AttackTurnSpeed);
            timer += Time.deltaTime;
            if (timer >= RecoverTime)
            {
                // The cooldown starts when recovery ends. Fury shortens or lengthens it through
                // CooldownScale.
                _nextAttackTime = Time.time + Cooldown;
                _fx?.End();
                _current = null;
                _chain = 0;
                _critical = false;
                return true;
            }
            return false;
        }

        public void ResetHit() => _hasAppliedDamage = false;

        public void CancelMove()
        {
            if (_telegraph != null) _telegraph.End();
            _fx?.End();
            _current = null;
            _chain = 0;
            _critical = false;
        }

        /// <summary>Fôlego depois de uma tentativa no vazio: o próximo golpe não vem tão colado
        /// que pareça um estalo sem espaço entre eles. Só estende o cooldown que já houver.</summary>
        public void DelayNextAttack(float seconds)
        {
            // Max keeps this from ever shortening a longer cooldown that is already running.
            _nextAttackTime = Mathf.Max(_nextAttackTime, Time.time + seconds);
        }

        /// <summary>1 = cheia, 0 = sem vida — alimenta o <c>healthBelow</c> do repertório.</summary>
        public float HealthFraction => _health != null && _health.MaxHealth > 0f
            ? Mathf.Clamp01(_health.CurrentHealth / _health.MaxHealth)
            : 1f;

        public void FaceTarget(Transform target, float turnSpeed)
        {
            if (target == null) return;
            Vector3 toTarget = target.position - transform.position;
            toTarget.y = 0f;
            // A near-zero vector would give LookRotation no direction, so the rotation is left as
            // it is.
            if (toTarget.sqrMagnitude < 0.0001f) return;
            Quaternion targetRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, turnSpeed * Time.deltaTime);
        }

        // ---- Escolha do golpe ----

        int CollectCandidates(Transform target, bool anyAngle = false)
        {
            _candidates.Clear();
            if (target == null) return 0;
            float distance = Vector3.Distance(transform.position, target.position);
            float health = HealthFraction;
            foreach (EnemyDefinition.AttackMove move in _moves)
            {
                if (!IsMoveReady(move, Time.time)) continue;
                if (!IsAvailable(move, distance, health)) continue;
                if (!anyAngle && !IsInAttackCone(target, move.angle)) continue;
                _candidates.Add(move);
            }
            return _candidates.Count;
        }

        public static bool IsAvailable(EnemyDefinition.AttackMove move, float distance, float healthFraction)
        {
            if (move == null || move.weight <= 0) return false;
            if (distance > move.range || distance < move.minRange) return false;
            return healthFraction <= move.healthBelow;
        }

        public bool IsMoveReady(EnemyDefinition.AttackMove move, float now)
        {
            return move != null && (!_moveReadyAt.TryGetValue(move, out var readyAt) || now >= readyAt);
        }

        EnemyDefinition.AttackMove PickMove()
        {
            int total = 0;
            // Every candidate has a weight above zero, because moves with weight 0 never reach the
            // list. So this roll needs at least one candidate, which is why it is only called
            // after a positive count.
            foreach (EnemyDefinition.AttackMove m in _candidates) total += m.weight; // 0 = fora do sorteio normal
            int roll = Random.Range(0, total);
            foreach (EnemyDefinition.AttackMove m in _candidates)
            {
                // Weighted draw. With weights 3 and 1, the total is 4 and the roll is 0–3: rolls
                // 0–2 pick the first move and 3 picks the second.
                if (roll < m.weight) return m;
                roll -= m.weight;
            }
            return _candidates[_candidates.Count - 1];
        }

        bool IsInAttackCone(Transform target, float angle)
        {
            Vector3 toTarget = target.position - transform.position;
            toTarget.y = 0f;
            // A target standing on the attacker counts as inside the cone. The angle is the full
            // width: 110° means 55° to each side.
            if (toTarget.sqrMagnitude < 0.001f) return true;
            return Vector3.Angle(transform.forward, toTarget.normalized) <= angle * 0.5f;
        }

        void PerformAttackHit(Transform target)
        {
            // Set before anything else, so the first-hit condition in UpdateActive cannot fire it
            // again.
            _hasAppliedDamage = true;
            int hitIndex = _hitsDone++;
            bool unblockable = CurrentIsUnblockable;
            if (_telegraph != null) _telegraph.End();

            Vector3 center = GetHitCenter();
            Sfx.Play(EnemyIdentity.SoundsOf(_identity).swing, center);
            if (_current != null && _current.impactShake > 0f)
                CameraShake.Add(_current.impactShake);
            if (_current != null && _current.HasSpecial)
                Fx.Hit(_current, hitIndex, center, target, DamageScale);
            float damage = Damage * DamageScale;
            // A repertoire move with zero damage plays only its effects and sound.
            if (_current != null && damage <= 0f) return; // só efeito, sem dano

            // Faísca quando o golpe bate em parede/escudo na caixa de hit
            if (CombatSight.TryGetBlock(transform.position + Vector3.up * 0.65f, center + transform.forward * HitRadius, out RaycastHit swingBlock))
            {
                CombatObstacle.MaterialKind m = CombatObstacle.MaterialOf(swingBlock.collider);
                SurfaceContactFx.Spawn(swingBlock.point, swingBlock.normal, m);
                Sfx.Play(m == CombatObstacle.MaterialKind.Metal ? "core:weapon_metal_contact" : m == CombatObstacle.MaterialKind.Wood ? "core:weapon_wood_contact" : "core:weapon_stone_contact", swingBlock.point);
            }

            // At most 8 colliders are read; any more in the sphere are dropped.
            int count = Physics.OverlapSphereNonAlloc(center, HitRadius, _hitBuffer, hitMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider col = _hitBuffer[i];
                // Only the attacker's own root collider is skipped here.
                if (col.transform == transform) continue;

                // Inimigo de facção adversa (aliado invocado, p.ex.): dano com recuo, sem postura de guarda
                EnemyHealth otherFaction = col.GetComponentInParent<EnemyHealth>();
                // An enemy of the same faction is skipped entirely and never falls through to the
                // hero handling below.
                if (otherFaction != null)
                {
                    if (!EnemyFactionCombat.CanFight(_health, otherFaction)) continue;
                    if (!CombatSight.IsClear(transform.position + Vector3.up * 0.65f, col.bounds.center)) continue;
                    otherFaction.TakeFactionDamage(damage, transform.position, Knockback, _health);
                    // Each break means one swing damages at most one target from the overlap list.
                    break;
                }

                if (!CombatSight.IsClear(transform.position + Vector3.up * 0.65f, col.bounds.center)) continue;

                // Crítico: só embaixo da postura quebrada do herói (ICriticalTarget) — a leitura.
                if (_critical)
                {
                    ICriticalTarget staggeredHero = col.GetComponentInParent<ICriticalTarget>();
                    // If the hero is not staggered, the hit falls through to the normal guard
                    // path.
                    if (staggeredHero != null && staggeredHero.IsStaggered)
                    {
                        staggeredHero.ReceiveCritical(Damage * criticalMultiplier, transform.position,
                            Knockback * criticalKnockbackMultiplier);
                        break;
                    }
                }

                // Postura: o guarda do herói segura o golpe; o imbloqueável a ignora.
                IAttackReceiver attackReceiver = col.GetComponentInParent<IAttackReceiver>();
                if (attackReceiver != null)
                {
                    GuardResult outcome = attackReceiver.ReceiveAttack(damage, transform.position, Knockback, unblockable, PostureDamage);
                    if (outcome == GuardResult.Hit && _current != null && _current.poison > 0f)
                        col.GetComponentInParent<IAilmentReceiver>()?.AddPoison(_current.poison);
                    if (outcome == GuardResult.Hit && _current != null && _current.frost > 0f)
                        col.GetComponentInParent<IFrostReceiver>()?.AddFrost(_current.frost);
                    // A parry staggers the attacker. Special tells it which kind of parry it was.
                    if (outcome.IsParry())
                    {
                        IParryable stagger = GetComponent<IParryable>();
                        stagger?.OnParried(outcome == GuardResult.Special, col.transform.position);
                    }
                    break;
                }
                IDamageable damageable = col.GetComponentInParent<IDamageable>();
                if (damageable != null)
                {
                    damageable.TakeDamage(damage, transform.position, Knockback);
                    break;
                }
            }

            // Aliados invocados também apanham (possuídos viram facção inimiga)
            AllyTargets.HitInSphere(center, HitRadius, damage, transform.position, Knockback, true);
        }
    }
}
