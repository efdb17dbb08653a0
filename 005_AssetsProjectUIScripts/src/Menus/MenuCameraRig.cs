/*
 * Moves a menu camera between named shots, each a stored position, look-at point and field of
 * view. Awake snaps the camera onto the "title" shot, or onto the first shot when none has that
 * name. GoTo changes only the target. LateUpdate then eases position and look point with
 * SmoothDamp, and the field of view with an exponential lerp, all on unscaled time, and adds
 * Perlin-noise sway. RecordCurrent writes the live camera framing into the shot named by
 * shotToRecord, and Configure swaps the camera and list without resetting the current target.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.UI.Scripts.Menus
{
    // Câmera do menu presa aos planos gravados. Usa o tempo não escalado para o
    // movimento continuar suave mesmo com o jogo pausado.
    //
    // A gravação acontece no Editor pelo menu de contexto deste componente: "Gravar
    // plano atual" captura posição, ponto observado e campo visual da câmera em play.
    public class MenuCameraRig : MonoBehaviour
    {
        [System.Serializable]
        public class Shot
        {
            public string name = ShotTitle;
            public Vector3 position = new Vector3(0f, 2f, -6f);
            public Vector3 lookAt = Vector3.zero;
            [Range(15f, 80f)] public float fieldOfView = 38f;
        }

        // Lista ordenada dos planos, gravada pelo editor.
        [SerializeField] private List<Shot> shots = new List<Shot>();

        [Header("Movimento")]
        [SerializeField] private float smoothTime = 1.2f;
        [SerializeField] private float swayAmount = 0.12f;
        [SerializeField] private float swaySpeed = 0.16f;

        [Tooltip("Plano usado para a gravação pelo menu de contexto.")]
        [SerializeField] private string shotToRecord = ShotTitle;

        public const string ShotTitle = "title";
        public const string ShotLobby = "lobby";
        public const string ShotHero = "hero";
        public const string ShotWide = "wide";

        [SerializeField] private Camera targetCamera;

        private Shot _target;
        private Vector3 _position;
        private Vector3 _look;
        private Vector3 _positionVelocity;
        private Vector3 _lookVelocity;
        private float _fov;

        private void Awake()
        {
            if (targetCamera == null)
                targetCamera = GetComponent<Camera>();

            // With an empty list the target stays null and LateUpdate does nothing, so a later
            // GoTo eases in from the origin with a field of view of zero.
            _target = Find(ShotTitle) ?? (shots.Count > 0 ? shots[0] : null);
            if (_target == null)
                return;

            // Copying the shot directly makes the first frame show it without easing in.
            _position = _target.position;
            _look = _target.lookAt;
            _fov = _target.fieldOfView;
            Apply(Vector3.zero);
        }

        public void GoTo(string shotName)
        {
            // Unknown names are ignored, and the velocities carry over, so a switch in mid-move
            // stays smooth.
            var next = Find(shotName);
            if (next != null)
                _target = next;
        }

        private void LateUpdate()
        {
            if (_target == null)
                return;

            float dt = Time.unscaledDeltaTime;
            _position = Vector3.SmoothDamp(_position, _target.position, ref _positionVelocity, smoothTime, Mathf.Infinity, dt);
            _look = Vector3.SmoothDamp(_look, _target.lookAt, ref _lookVelocity, smoothTime, Mathf.Infinity, dt);
            // The factor 1 - exp(-2.5·dt) keeps the easing independent of frame rate: at dt =
            // 0.016 it closes about 3.9% of the gap.
            _fov = Mathf.Lerp(_fov, _target.fieldOfView, 1f - Mathf.Exp(-dt * 2.5f));

            // Deriva de ruído contínua em vez de senoide: evita o eco mecânico.
            float t = Time.unscaledTime * swaySpeed;
            // Each axis is centred on zero with its own range, so with swayAmount 0.12 the offset
            // reaches about ±0.12 on x, ±0.07 on y and ±0.06 on z.
            var sway = new Vector3(
                    (Mathf.PerlinNoise(t, 0.3f) - 0.5f) * 2f,
                    (Mathf.PerlinNoise(0.7f, t) - 0.5f) * 1.2f,
                    Mathf.PerlinNoise(t * 0.8f, 2.1f) - 0.5f)
                * swayAmount;

            Apply(sway);
        }

        private void Apply(Vector3 sway)
        {
            transform.position = _position + sway;
            // The look point moves with only 35% of the sway, so the view turns less than the
            // camera drifts.
            transform.LookAt(_look + sway * 0.35f);
            if (targetCamera != null)
                targetCamera.fieldOfView = _fov;
        }

        /// <summary>
        /// Only the first shot with a matching name is ever found, so any duplicates are
        /// unreachable.
        /// </summary>
        private Shot Find(string shotName) => shots.Find(s => s.name == shotName);

        // Grava o enquadramento atual como plano. Só no menu de contexto do editor.
        [ContextMenu("Gravar plano atual (posição da câmera)")]
        private void RecordCurrent()
        {
            var shot = Find(shotToRecord);
            if (shot == null)
            {
                shot = new Shot { name = shotToRecord };
                shots.Add(shot);
            }

            // This keeps the shot's old distance to its look point, at least 1. A new default shot
            // gives sqrt(40) ≈ 6.32.
            float lookDistance = Mathf.Max(1f, Vector3.Distance(shot.position, shot.lookAt));
            shot.position = transform.position;
            shot.lookAt = transform.position + transform.forward * lookDistance;
            if (targetCamera != null)
                shot.fieldOfView = targetCamera.fieldOfView;
        }

        /// <summary>
        /// The current target is not reset, so it can still point at a shot from the old list until
        /// GoTo is called.
        /// </summary>
        public void Configure(Camera cameraToDrive, List<Shot> newShots)
        {
            targetCamera = cameraToDrive;
            shots = newShots;
        }
    }
}
