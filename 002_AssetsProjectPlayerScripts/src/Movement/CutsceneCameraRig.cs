using Assets.Project.Core.Scripts.Cinematics;
using Unity.Cinemachine;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Movement
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-40)]
    public sealed class CutsceneCameraRig : MonoBehaviour, ICutsceneCamera
    {
        public const int ShotPriority = 100;

        private CinemachineCamera _camera;
        private CameraBoom _boom;

        // The pose of the current shot; the shake is applied on top of it.
        private Vector3 _shotPosition;
        private Quaternion _shotRotation;
        private float _trauma;

        /// <summary>
        /// The host starts inactive, so shakes are only received while a shot is live. OnDisable
        /// drops leftover trauma so the next shot starts still.
        /// </summary>
        private void OnEnable() => Core.Scripts.Combat.CameraShake.Requested += AddTrauma;

        private void OnDisable()
        {
            Core.Scripts.Combat.CameraShake.Requested -= AddTrauma;
            _trauma = 0f;
        }

        private void AddTrauma(float amount) => _trauma = Mathf.Clamp01(_trauma + amount);

        // Applied as a rotation offset atop the shot, never written back into it: the next shake has to start from the same pose.
        private void LateUpdate()
        {
            // Squaring the trauma makes small amounts gentle. Trauma 0.5 gives at most 0.95° per
            // axis, and full trauma gives 3.8°.
            var n = _trauma * _trauma;
            // Unscaled time keeps the shake moving while the time scale is slowed or zero.
            var t = Time.unscaledTime * 24f;

            // A separate noise row per axis keeps the three axes from moving in step.
            var offset = new Vector3(
                (Mathf.PerlinNoise(11f, t) * 2f - 1f),
                (Mathf.PerlinNoise(29f, t) * 2f - 1f),
                (Mathf.PerlinNoise(47f, t) * 2f - 1f)) * (n * 3.8f);

            transform.SetPositionAndRotation(_shotPosition, _shotRotation * Quaternion.Euler(offset));

            // Trauma decays by 1.25 per second of unscaled time.
            _trauma = Mathf.Max(0f, _trauma - Time.unscaledDeltaTime * 1.25f);
        }

        /// <summary>
        /// Creates the cutscene's own camera on a separate, initially inactive object and registers it as the cutscene camera.
        /// Its priority lets the shot outrank the regular camera while it is active.
        /// </summary>
        public static CutsceneCameraRig Create(CameraBoom boom)
        {
            var host = new GameObject("CutsceneCamera");
            // Kept inactive so the priority-100 camera cannot take over before the first Shot.
            host.SetActive(false);

            var rig = host.AddComponent<CutsceneCameraRig>();
            rig._boom = boom;
            rig._camera = host.AddComponent<CinemachineCamera>();
            rig._camera.Priority = ShotPriority;

            var lens = rig._camera.Lens;
            lens.FieldOfView = 45f;
            lens.NearClipPlane = 0.05f;
            lens.FarClipPlane = 400f;
            rig._camera.Lens = lens;

            Cutscene.Camera = rig;
            return rig;
        }

        /// <summary>
        /// Stores the pose as the base for the shake. Activating the host makes the shot live. The
        /// field of view is clamped to 15–90°.
        /// </summary>
        public void Shot(Vector3 position, Quaternion rotation, float fieldOfView)
        {
            _shotPosition = position;
            _shotRotation = rotation;

            transform.SetPositionAndRotation(position, rotation);
            if (_camera != null)
            {
                var lens = _camera.Lens;
                lens.FieldOfView = Mathf.Clamp(fieldOfView, 15f, 90f);
                _camera.Lens = lens;
            }

            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
        }

        public void Release()
        {
            // Unity's "== null" is true once this component has been destroyed; then only the registration is cleared.
            if (this == null)
            {
                if (ReferenceEquals(Cutscene.Camera, this))
                {
                    Cutscene.Camera = null;
                }

                return;
            }

            // Already released: returning here keeps the boom from snapping a second time.
            if (!gameObject.activeSelf)
            {
                return;
            }

            gameObject.SetActive(false);

            if (_boom != null)
            {
                _boom.SnapBehindHero();
            }
        }

        private void OnDestroy()
        {
            if (ReferenceEquals(Cutscene.Camera, this))
            {
                Cutscene.Camera = null;
            }
        }
    }
}
