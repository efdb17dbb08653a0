using UnityEngine;

namespace Assets.Project.UI.Scripts.Menus
{
    // Pose do herói no menu principal: parado na animação idle, como decoração,
    // e sem integração com o estado de combate do PlayerMovement.
    [RequireComponent(typeof(Animator))]
    public class MenuCharacterPose : MonoBehaviour
    {
        [SerializeField] private float turnAmount = 6f;
        [SerializeField] private float turnSpeed = 0.25f;

        private Animator _animator;

        private static readonly int Grounded = Animator.StringToHash("Grounded");
        private static readonly int Speed = Animator.StringToHash("Speed");
        private static readonly int MotionSpeed = Animator.StringToHash("MotionSpeed");

        private Quaternion _baseRotation;
        private float _seed;

        private void Awake()
        {
            _animator = GetComponent<Animator>();
            _baseRotation = transform.localRotation;
            // A random noise offset, so several posed characters do not turn in step.
            _seed = Random.value * 10f;
        }

        private void Update()
        {
            // Fica ancorado em pé na animação idle, sem deslizar para os lados.
            if (_animator.runtimeAnimatorController != null)
            {
                SetIfPresent(Grounded, true);
                SetIfPresent(Speed, 0f);
                SetIfPresent(MotionSpeed, 1f);
            }

            // Virada lenta por ruído no eixo vertical, para o personagem não ficar
            // rígido enquanto a câmera se mexe.
            float t = Time.time * turnSpeed;
            // Yaw stays within about ±turnAmount degrees (±6 by default).
            float yaw = (Mathf.PerlinNoise(_seed, t) - 0.5f) * 2f * turnAmount;
            // Always applied on top of the rotation captured in Awake, so the turning never
            // accumulates drift.
            transform.localRotation = _baseRotation * Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// Checks name and type before setting, so controllers without the parameter do not trigger
        /// Animator warnings.
        /// </summary>
        private void SetIfPresent(int hash, bool value)
        {
            foreach (var p in _animator.parameters)
                if (p.nameHash == hash && p.type == AnimatorControllerParameterType.Bool)
                {
                    _animator.SetBool(hash, value);
                    return;
                }
        }

        private void SetIfPresent(int hash, float value)
        {
            foreach (var p in _animator.parameters)
                if (p.nameHash == hash && p.type == AnimatorControllerParameterType.Float)
                {
                    _animator.SetFloat(hash, value);
                    return;
                }
        }
    }
}
