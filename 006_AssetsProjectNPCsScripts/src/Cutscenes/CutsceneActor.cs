using Assets.Project.Core.Scripts.Animation;
using Assets.Project.Enemies.Scripts.Data;
using Assets.Project.Enemies.Scripts.Setup;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts.Cutscenes
{
    /// <summary>
    /// Ator de cena: um inimigo do jogo sem o que é de batalha. Anda, olha e toca estados da
    /// própria máquina do Animator; o andar passa ao Animator pelo <see cref="CharacterAnimator"/>
    /// quadro a quadro.
    /// </summary>
    public sealed class CutsceneActor
    {
        public readonly Transform Transform;

        private readonly Animator _animator;
        private Vector3 _last;

        private CutsceneActor(Transform transform)
        {
            Transform = transform;
            _animator = transform.GetComponentInChildren<Animator>();

            // O controller de ator vem do Resources: o do brute ou o do goblin comum.
            string actorController = transform.name.Contains("brute") ? "GoblinBrute_actor" : "Goblin_actor";
            RuntimeAnimatorController template = Resources.Load<RuntimeAnimatorController>("Cinematics/" + actorController);
            // If the resource is missing, the prefab's own controller stays.
            if (_animator != null && template != null)
            {
                _animator.runtimeAnimatorController = template;
            }

            _last = transform.position;
        }

        /// <summary>
        /// Põe um inimigo figurante na cena pelo <c>EnemyIdentity.Spawn</c>, com o prefab genérico do
        /// <see cref="EnemyDatabase"/>; só o que é de batalha sai.
        /// </summary>
        public static CutsceneActor SpawnEnemy(string enemyId, Vector3 position, float yaw, Transform parent)
        {
            // Returns null when the prefab or spawn is missing; callers must handle a null actor.
            GameObject prefab = EnemyDatabase.Instance != null ? EnemyDatabase.Instance.GenericEnemyPrefab : null;
            if (prefab == null)
            {
                Debug.LogWarning("[Cutscene] Sem o prefab genérico dos inimigos: figurante pulado.");
                return null;
            }

            EnemyIdentity identity = EnemyIdentity.Spawn(prefab, enemyId, position, Quaternion.Euler(0f, yaw, 0f), parent);
            if (identity == null)
            {
                return null;
            }

            GameObject enemy = identity.gameObject;
            enemy.name = "Figurante_" + enemyId;

            // Figurante de cena: scripts, colisão e física desligados.
            foreach (MonoBehaviour script in enemy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script != null
                    && !(script is EnemyIdentity)
                    && !(script is EnemyModelRoot))
                {
                    script.enabled = false;
                }
            }

            foreach (Collider geometry in enemy.GetComponentsInChildren<Collider>(true))
            {
                geometry.enabled = false;
            }

            CharacterController body = enemy.GetComponent<CharacterController>();
            if (body != null)
            {
                body.enabled = false;
            }

            foreach (Rigidbody rigidbody in enemy.GetComponentsInChildren<Rigidbody>(true))
            {
                // Kinematic so gravity and forces never move the actor; only this class does.
                rigidbody.isKinematic = true;
            }

            // Untagged so tag lookups do not find the extra.
            enemy.tag = "Untagged";
            return new CutsceneActor(enemy.transform);
        }

        /// <summary>Um passo em direção ao alvo. Chegou: para e devolve true.</summary>
        public bool MoveTowards(Vector3 target, float speed, float tolerance = 0.2f)
        {
            Vector3 delta = target - Transform.position;
            delta.y = 0f;

            // Distance is horizontal only; height never blocks arrival.
            if (delta.magnitude <= tolerance)
            {
                Animate(Vector3.zero);
                return true;
            }

            // Clamped so the last step lands on the target instead of overshooting.
            float step = Mathf.Min(speed * Time.deltaTime, delta.magnitude);
            Quaternion face = Quaternion.LookRotation(delta.normalized);
            // Turns at up to 540°/s.
            Transform.rotation = Quaternion.RotateTowards(Transform.rotation, face, 540f * Time.deltaTime);

            Vector3 next = Transform.position + delta.normalized * step;
            // Height eases 20% of the gap per frame toward target.y, so the rate depends on frame
            // rate.
            next.y = Mathf.Lerp(Transform.position.y, target.y, 0.2f);
            Transform.position = next;

            Animate(delta.normalized * speed);
            return false;
        }

        /// <summary>Gira aos poucos para um ponto, parado.</summary>
        public void Face(Vector3 point)
        {
            Vector3 look = point - Transform.position;
            look.y = 0f;
            if (look.sqrMagnitude > 0.0001f)
            {
                // Up to 360°/s; a 180° turn takes 0.5 s.
                Transform.rotation = Quaternion.RotateTowards(Transform.rotation, Quaternion.LookRotation(look), 360f * Time.deltaTime);
            }

            Animate(Vector3.zero);
        }

        /// <summary>Para no lugar.</summary>
        public void Stand()
        {
            Animate(Vector3.zero);
        }

        /// <summary>
        /// Olha o ponto num quadro, sem o giro gradual do <see cref="Face"/>.
        /// </summary>
        public void LookImmediatelyAt(Vector3 point)
        {
            Vector3 look = point - Transform.position;
            look.y = 0f;
            if (look.sqrMagnitude > 0.0001f)
            {
                Transform.rotation = Quaternion.LookRotation(look);
            }

            Stand();
        }

        /// <summary>Passa para um estado da própria máquina do Animator (camada 1), se ele existir.</summary>
        public void Play(string state, float blend = 0.12f)
        {
            if (_animator == null)
            {
                return;
            }

            // Null or empty maps to "Empty"; a state missing on layer 1 is ignored silently.
            int hash = Animator.StringToHash(string.IsNullOrEmpty(state) ? "Empty" : state);
            if (_animator.HasState(1, hash))
            {
                _animator.CrossFadeInFixedTime(hash, blend, 1, 0f);
            }
        }

        /// <summary>Passa a velocidade ao Animator pelo <see cref="CharacterAnimator"/>.</summary>
        private void Animate(Vector3 velocity)
        {
            if (_animator == null)
            {
                return;
            }

            CharacterAnimator.SetLocalVelocity(_animator, Transform, velocity, 0.1f, Time.deltaTime);
        }

        public void Destroy()
        {
            if (Transform != null)
            {
                Object.Destroy(Transform.gameObject);
            }
        }
    }
}
