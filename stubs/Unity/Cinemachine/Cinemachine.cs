// Stand-in for Cinemachine (Unity.Cinemachine): the virtual camera, the brain and the third-person
// follow. Plain: they keep the values the game sets; the brain places its camera where the live
// virtual camera's follow puts it (no damping, no obstacle avoidance).
using System.Linq;
using UnityEngine;

namespace Unity.Cinemachine
{
    public struct LensSettings
    {
        public float FieldOfView, NearClipPlane, FarClipPlane;
        public static LensSettings Default => new LensSettings { FieldOfView = 40f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
    }

    public class CinemachineCamera : MonoBehaviour
    {
        public Transform Follow { get; set; }
        public Transform LookAt { get; set; }
        public int Priority { get; set; }
        public LensSettings Lens = LensSettings.Default;
        public bool PreviousStateIsValid { get; set; }
    }

    /// Each LateUpdate, the enabled virtual camera of highest Priority drives this object's camera: at its
    /// Follow's position plus Follow's rotation x (ShoulderOffset + back x CameraDistance) with a third-person
    /// follow, else at its own transform; facing that rotation, with the lens's field of view.
    public class CinemachineBrain : MonoBehaviour
    {
        void LateUpdate()
        {
            var live = FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled)
                .OrderByDescending(c => c.Priority).FirstOrDefault();
            if (live == null) return;
            var follow = live.GetComponent<CinemachineThirdPersonFollow>();
            var rotation = live.Follow != null ? live.Follow.rotation : live.transform.rotation;
            var arm = follow != null ? follow.ShoulderOffset + Vector3.back * follow.CameraDistance : Vector3.zero;
            var position = live.Follow != null ? live.Follow.position + rotation * arm : live.transform.position;
            transform.SetPositionAndRotation(position, rotation);
            var camera = GetComponent<Camera>();
            if (camera != null) camera.fieldOfView = live.Lens.FieldOfView;
        }
    }

    public class CinemachineThirdPersonFollow : MonoBehaviour
    {
        public struct ObstacleSettings
        {
            public bool Enabled;
            public LayerMask CollisionFilter;
            public string IgnoreTag;
            public float CameraRadius, DampingIntoCollision, DampingFromCollision;
        }

        public Vector3 Damping = new Vector3(0.1f, 0.5f, 0.3f);
        public Vector3 ShoulderOffset = new Vector3(0.5f, -0.4f, 0f);
        public float VerticalArmLength = 0.4f;
        public float CameraSide = 1f;
        public float CameraDistance = 2f;
        public ObstacleSettings AvoidObstacles;
    }
}
