// Stand-in for the Unity engine: GeometryUtility, the camera's view frustum as six planes (left, right,
// bottom, top, near, far; normals inward) and the test of a box against them.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var t = camera.transform;
            Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
            var near = camera.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, camera.nearClipPlane));
            Vector3 bl = camera.ViewportToWorldPoint(new Vector3(0f, 0f, 1f)), tr = camera.ViewportToWorldPoint(new Vector3(1f, 1f, 1f));
            Vector3 o = camera.orthographic ? bl - f : p, o2 = camera.orthographic ? tr - f : p;
            planes[0] = new Plane(Vector3.Cross(u, bl - o).normalized, bl);
            planes[1] = new Plane(Vector3.Cross(tr - o2, u).normalized, tr);
            planes[2] = new Plane(Vector3.Cross(bl - o, r).normalized, bl);
            planes[3] = new Plane(Vector3.Cross(r, tr - o2).normalized, tr);
            planes[4] = new Plane(f, near);
            planes[5] = new Plane(-f, p + f * camera.farClipPlane);
        }

        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(camera, planes);
            return planes;
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var plane in planes)
            {
                var n = plane.normal;
                var far = bounds.center + new Vector3(n.x >= 0 ? bounds.extents.x : -bounds.extents.x, n.y >= 0 ? bounds.extents.y : -bounds.extents.y, n.z >= 0 ? bounds.extents.z : -bounds.extents.z);
                if (plane.GetDistanceToPoint(far) < 0f) return false;
            }
            return true;
        }
    }
}
