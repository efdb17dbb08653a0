// Stand-in for Cinemachine (Unity.Cinemachine): the virtual camera, the brain and the third-person
// follow. Plain: they keep the values the game sets; nothing drives the real camera.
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

    public class CinemachineBrain : MonoBehaviour { }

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
