using UnityEngine;
namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Vida do jogo parado: um enfeite que desliza com velocidade constante, volta
    /// para o outro lado ao passar da distância no eixo X e pode balançar no eixo Y.
    /// É só de olhar.
    /// </summary>
    public class AmbientDrift : MonoBehaviour
    {
        [SerializeField] private Vector3 velocity = new Vector3(0.25f, 0f, 0f);
        [Tooltip("Ao passar desta distância do ponto inicial no eixo X, volta para o outro lado.")]
        [SerializeField] private float wrapDistance;
        [SerializeField] private float bobAmount;
        [SerializeField] private float bobSpeed = 0.5f;

        private Vector3 _start; // posição local
        private float _seed;
        
        private void Awake()
        {
            _start = transform.localPosition;
            // A random phase in roughly [0, 2π) keeps instances from bobbing in step.
            _seed = Random.value * 6.28f;
        }
        private void Update()
        {
            var position = transform.localPosition + velocity * Time.deltaTime;
            // A wrapDistance of zero or less disables wrapping.
            if (wrapDistance > 0f && Mathf.Abs(position.x - _start.x) > wrapDistance)
            {
                // The object jumps to the opposite edge rather than keeping the overshoot. For
                // example, start 0, wrap 5, x 5.1 becomes -5.
                position.x = _start.x - Mathf.Sign(position.x - _start.x) * wrapDistance;
            }
                
            // When bobbing is on, y is set from the sine, so any y velocity is discarded.
            if (bobAmount > 0f) position.y = _start.y + Mathf.Sin(Time.time * bobSpeed + _seed) * bobAmount;
            transform.localPosition = position;
        }

        /// <summary>Quem enfeita a cena monta o que se desloca.</summary>
        public void Configure(Vector3 newVelocity, float newWrapDistance, float newBobAmount, float newBobSpeed)
        {
            velocity = newVelocity;
            wrapDistance = newWrapDistance;
            bobAmount = newBobAmount;
            bobSpeed = newBobSpeed;
        }
    }
}
