/*
 * Shared timing and geometry for a chest-opening gesture. Request describes one gesture for the
 * Handler that other code installs. The helpers map gesture time t, which runs from 0 to Length
 * with touch at TouchAt and release at ReleaseAt, to a lid angle and a pose time, and they locate
 * the lid and its contact point.
 */
using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    public static class ContainerGesture
    {
        public sealed class Request
        {
            public Transform Target;
            public Func<Vector3> Contact;
            public Vector3 Forward;
            public bool Rummage;
            public float Radius = 3f;
            public Func<bool> Valid;
            public Action<float> Visual;
            public Action<bool> Finished;
        }

        public const float TouchAt = 0.36f;
        public const float ReleaseAt = 0.58f;
        public const float Length = 1.02f;
        public static Func<Request, bool> Handler;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Handler = null;
        }

        public static float LidAngle(float t)
        {
            // The lid value eases from 0 to 25 between TouchAt and ReleaseAt, then from 25 to 108
            // by Length; e.g. t = 0.47 gives 12.5 and t = 0.8 gives 66.5.
            return t <= ReleaseAt
                ? 25f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TouchAt, ReleaseAt, t))
                : Mathf.Lerp(25f, 108f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ReleaseAt, Length, t)));
        }

        public static float PoseTime(float t)
        {
            // Pose time follows t up to TouchAt and holds there until ReleaseAt, then runs from
            // 0.4 to 0.72 by Length; e.g. t = 0.8 gives 0.56.
            return t <= TouchAt ? t : t <= ReleaseAt ? TouchAt : Mathf.Lerp(0.4f, 0.72f, Mathf.InverseLerp(ReleaseAt, Length, t));
        }

        public static Transform FindLid(Transform target)
        {
            // The search includes target itself and inactive children, and the first transform
            // named chest_lid wins; it returns null if there is none.
            foreach (Transform t in target.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "chest_lid")
                {
                    return t;
                }
            }
            return null;
        }

        public static Bounds ModelBounds(Transform target)
        {
            bool any = false;
            Bounds result = default;
            foreach (MeshFilter filter in target.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                Bounds local = filter.sharedMesh.bounds;
                // Each bit of i picks a sign per axis (bit 0 x, bit 1 y, bit 2 z), so i = 5 is
                // (+x, -y, +z). All eight corners are carried into target's space, so rotated or
                // scaled child meshes are still enclosed.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 point = target.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!any)
                    {
                        result = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        result.Encapsulate(point);
                    }
                }
            }
            // With no mesh found, the result is the default zero-size bounds at the origin.
            return result;
        }

        public static Vector3 LidContact(Transform lid)
        {
            Bounds b = ModelBounds(lid);
            // The point sits at the centre of the lid's x and y extent, 0.003 past its largest
            // local z.
            return new Vector3(b.center.x, b.center.y, b.max.z + 0.003f);
        }
    }
}
