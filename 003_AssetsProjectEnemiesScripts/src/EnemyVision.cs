using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts {
    /// <summary>
    /// Sight check from range, view cone and wall blocking. The range shrinks for a crouching
    /// target unless it was seen recently.
    /// </summary>
    public class EnemyVision : MonoBehaviour {
        public float detectionRange = 10f;
        public float fieldOfView = 120f; // graus
        public float eyeHeight = 0.8f;
        public LayerMask visionObstacles;

        [Tooltip("Já na briga (viu o alvo há pouco), agachar não despista: o alcance volta ao normal.")]
        public float alertMemory = 4f;

        private GridSystem _grid;
        private Transform _stealthOwner;
        private IStealthTarget _stealth;
        private ITargetable _targetable;

        /// <summary>Última posição em que o alvo foi visto.</summary>
        public Vector3 LastSeenPosition { get; private set; }
        /// <summary>Instante do último avistamento (0 = nunca viu o alvo).</summary>
        public float LastSeenTime { get; private set; }

        private void Awake() {
            _grid = FindAnyObjectByType < GridSystem >();
        }

        /// <summary>
        /// Consulta direta (sem state). Mantida pra debug / lógica externa.
        /// </summary>
        public bool CanSee(Transform target) {
            return CanSee(target, false, 0f);
        }

        /// <summary>
        /// Variante "em alerta": persegue/ataca (Chase/Attack) com alcance estendido e sem
        /// o cone — já na briga, o inimigo PERCEBE em volta, não basta estar de frente.
        /// Paredes continuam bloqueando, e alvo SEM alvejabilidade
        /// continua invisível de todo jeito.
        /// </summary>
        public bool CanSee(Transform target, bool alert, float alertRange) {
            if (target == null) return false;
            // Alvo morreu: não conta mais como percebido.
            var combat = target.GetComponentInParent < ICombatTarget >();
            // A dead target fails before its components are cached.
            if (combat != null && !combat.IsAlive) return false;

            CacheTarget(target);
            // Only an explicit IsTargetable false hides the target; without ITargetable it counts
            // as targetable.
            if (_targetable is { IsTargetable: false }) {
                return false;
            }

            Vector3 eyes = transform.position + Vector3.up * eyeHeight;
            // aim fixo na cápsula do alvo, não no feet: centro fica "muito abaixo" e fov falha perto
            Vector3 aim = target.position + Vector3.up * 0.8f;
            Vector3 to = aim - eyes;
            float dist = to.magnitude;
            // Agachado: reduz o alcance de percepção. Dentro da janela de
            // alerta o alcance cheio vale (não despista no meio da briga).
            float range = alert
                ? Mathf.Max(detectionRange, alertRange)
                : detectionRange * VisibilityOf(target);
            // Alert range is never below detectionRange. Otherwise it is scaled: 10 m × 0.3 gives
            // 3 m.
            if (dist > range) {
                return false;
            }

            Vector3 dir = to.normalized;
            float angle = Vector3.Angle(transform.forward, dir);

            // The cone is split evenly: 120 gives 60° to either side. In alert mode the cone is
            // skipped.
            if (!alert && angle > fieldOfView * 0.5f) {
                return false;
            }

            // Paredes bloqueiam a visão: visionObstacles, ou a layer de obstáculos do grid como fallback.
            LayerMask mask = visionObstacles.value != 0
                ? visionObstacles
                : _grid != null ? _grid.obstacleLayer : (LayerMask)0;
            // With both masks empty, walls are not checked at all.
            if (mask.value != 0 && Physics.Raycast(eyes, dir, dist, mask)) {
                return false;
            }

            // Stores the target's pivot, not the aim point.
            LastSeenPosition = target.position;
            LastSeenTime = Time.time;
            return true;
        }

        /// <summary>
        /// Alvejabilidade sem geometria de percepção: alvo vivo e não marcado como
        /// inalvejável.
        /// </summary>
        public bool IsTargetable(Transform target) {
            if (target == null) {
                return false;
            }

            var combat = target.GetComponentInParent < ICombatTarget >();
            if (combat is { IsAlive: false }) {
                return false;
            }

            CacheTarget(target);
            return _targetable is not { IsTargetable: false };
        }

        /// <summary>
        /// Marca o alvo como visto nesta posição.
        /// </summary>
        public void Remember(Vector3 position) {
            LastSeenPosition = position;
            LastSeenTime = Time.time;
        }

        /// <summary>
        /// Multiplicador da percepção pela postura do alvo: 1 em pé, IStealthTarget.VisibilityMultiplier
        /// agachado.
        /// </summary>
        private float VisibilityOf(Transform target) {
            // A LastSeenTime of 0 means never seen. Within alertMemory seconds of the last
            // sighting, the multiplier is 1.
            if (Time.time - LastSeenTime < alertMemory && LastSeenTime > 0f) {
                return 1f; // já na briga: agachar não despista
            }

            CacheTarget(target);

            // The 0.05 floor keeps some range: 0.5 m out of 10.
            return _stealth == null
                ? 1f
                : Mathf.Clamp(_stealth.VisibilityMultiplier, 0.05f, 1f);
        }

        private void CacheTarget(Transform target) {
            // Component lookups repeat only when the target transform changes; components added to
            // the same target later are not seen.
            if (target == _stealthOwner) {
                return;
            }

            _stealthOwner = target;
            _stealth = target.GetComponentInParent < IStealthTarget >();
            _targetable = target.GetComponentInParent < ITargetable >();
        }
    }
}
