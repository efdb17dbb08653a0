// Stand-in for the Unity engine: GeometryUtility, the camera frustum planes and the box test against them.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        /// Fills six planes facing into the camera's view: left, right, bottom, top, near, far.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var t = camera.transform;
            Vector3 eye = t.position, forward = t.forward, right = t.right, up = t.up;
            float near = camera.nearClipPlane, far = camera.farClipPlane;
            float halfY = camera.orthographic ? camera.orthographicSize : Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfX = halfY * camera.aspect;
            if (camera.orthographic)
            {
                planes[0] = new Plane(right, eye - right * halfX);
                planes[1] = new Plane(-right, eye + right * halfX);
                planes[2] = new Plane(up, eye - up * halfY);
                planes[3] = new Plane(-up, eye + up * halfY);
            }
            else
            {
                planes[0] = new Plane(Vector3.Cross(up, forward - right * halfX), eye);
                planes[1] = new Plane(Vector3.Cross(forward + right * halfX, up), eye);
                planes[2] = new Plane(Vector3.Cross(forward - up * halfY, right), eye);
                planes[3] = new Plane(Vector3.Cross(right, forward + up * halfY), eye);
            }
            planes[4] = new Plane(forward, eye + forward * near);
            planes[5] = new Plane(-forward, eye + forward * far);
        }

        /// True when the box is inside or touches every plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var plane in planes)
            {
                var n = plane.normal;
                var e = bounds.extents;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(bounds.center) + reach < 0f) return false;
            }
            return true;
        }
    }
}
