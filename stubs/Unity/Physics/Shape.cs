// Stand-in for the Unity engine: the geometry under the physics stand-in. A collider is a convex shape in
// world space: an oriented box, or a capsule (a sphere is a capsule whose two ends meet). Distances are
// signed (negative inside), so overlap, sweep and push-out all rest on one distance function.
using System;

namespace UnityEngine
{
    internal struct Shape
    {
        public bool box;
        public Vector3 c, h;      // centre; half extents (box)
        public Quaternion q, qi;  // rotation and its inverse (box)
        public Vector3 a, b;      // segment ends (capsule)
        public float r;           // radius (capsule)

        public static Shape Box(Vector3 c, Quaternion q, Vector3 h) => new Shape { box = true, c = c, q = q, qi = Quaternion.Inverse(q), h = h, a = c, b = c };
        public static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { a = a, b = b, r = r, c = (a + b) * 0.5f, q = Quaternion.identity };

        public float BoundRadius => box ? h.magnitude : (b - a).magnitude * 0.5f + r;
        public Shape Moved(Vector3 d) { var s = this; s.c += d; s.a += d; s.b += d; return s; }

        public Bounds Bounds
        {
            get
            {
                if (!box)
                {
                    var min = new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)) - Vector3.one * r;
                    var max = new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)) + Vector3.one * r;
                    return new Bounds((min + max) * 0.5f, max - min);
                }
                Vector3 x = q * new Vector3(h.x, 0, 0), y = q * new Vector3(0, h.y, 0), z = q * new Vector3(0, 0, h.z);
                var e = new Vector3(Math.Abs(x.x) + Math.Abs(y.x) + Math.Abs(z.x), Math.Abs(x.y) + Math.Abs(y.y) + Math.Abs(z.y), Math.Abs(x.z) + Math.Abs(y.z) + Math.Abs(z.z));
                return new Bounds(c, e * 2f);
            }
        }
    }

    internal static class Geo
    {
        public const float Eps = 1e-5f;

        static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        static Vector3 Axis(int i, float s) => i == 0 ? new Vector3(s, 0, 0) : i == 1 ? new Vector3(0, s, 0) : new Vector3(0, 0, s);

        public static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float l = Vector3.Dot(ab, ab);
            return l < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / l, 0f, 1f);
        }

        // Closest points of the segments p0-p1 and q0-q1.
        public static void SegSeg(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out Vector3 cp, out Vector3 cq)
        {
            Vector3 d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a < 1e-12f && e < 1e-12f) { s = t = 0; }
            else if (a < 1e-12f) { s = 0; t = Math.Clamp(f / e, 0f, 1f); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0; s = Math.Clamp(-c / a, 0f, 1f); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Math.Clamp((b * f - c * e) / den, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0f, 1f); }
                    else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0f, 1f); }
                }
            }
            cp = p0 + d1 * s;
            cq = q0 + d2 * t;
        }

        // Signed distance from p to the box, the nearest point on its surface and the outward normal there.
        static float BoxSd(in Shape s, Vector3 p, out Vector3 onS, out Vector3 n)
        {
            var l = s.qi * (p - s.c);
            var cl = new Vector3(Math.Clamp(l.x, -s.h.x, s.h.x), Math.Clamp(l.y, -s.h.y, s.h.y), Math.Clamp(l.z, -s.h.z, s.h.z));
            var d = l - cl;
            float m = d.magnitude;
            if (m > 1e-7f) { onS = s.c + s.q * cl; n = s.q * (d / m); return m; }
            int axis = 0; float best = float.NegativeInfinity;
            for (int i = 0; i < 3; i++) { float ex = Math.Abs(Get(l, i)) - Get(s.h, i); if (ex > best) { best = ex; axis = i; } }
            float sign = Get(l, axis) >= 0 ? 1f : -1f;
            n = s.q * Axis(axis, sign);
            onS = p + n * -best;
            return best;
        }

        // Signed distance from the segment p0-p1 to the shape, with the segment's nearest (or deepest) point,
        // the nearest point on the shape's surface and the shape's outward normal there.
        public static float SegSd(in Shape s, Vector3 p0, Vector3 p1, out Vector3 onQ, out Vector3 onS, out Vector3 n)
        {
            if (!s.box)
            {
                SegSeg(p0, p1, s.a, s.b, out onQ, out var k);
                var d = onQ - k;
                float m = d.magnitude;
                n = m > 1e-7f ? d / m : Perpendicular(s.b - s.a);
                onS = k + n * s.r;
                return m - s.r;
            }
            if ((p1 - p0).sqrMagnitude < 1e-12f) { onQ = p0; return BoxSd(s, p0, out onS, out n); }
            // The signed distance to a convex shape is convex along a line: its least is searched in the box's frame.
            Vector3 l0 = s.qi * (p0 - s.c), dl = s.qi * (p1 - s.c) - l0, h = s.h;
            float u = Argmin(x => LocalBoxSd(h, l0 + dl * x), 0f, 1f, 1e-4f);
            onQ = Vector3.Lerp(p0, p1, u);
            return BoxSd(s, onQ, out onS, out n);
        }

        static float LocalBoxSd(Vector3 h, Vector3 l)
        {
            float dx = Math.Abs(l.x) - h.x, dy = Math.Abs(l.y) - h.y, dz = Math.Abs(l.z) - h.z;
            float ox = Math.Max(dx, 0f), oy = Math.Max(dy, 0f), oz = Math.Max(dz, 0f);
            return (float)Math.Sqrt(ox * ox + oy * oy + oz * oz) + Math.Min(Math.Max(dx, Math.Max(dy, dz)), 0f);
        }

        // Golden-section search for the least of a convex function on [a, b], to within tol.
        static float Argmin(Func<float, float> f, float a, float b, float tol)
        {
            const float g = 0.618034f;
            float x1 = b - g * (b - a), x2 = a + g * (b - a), f1 = f(x1), f2 = f(x2);
            for (int i = 0; i < 60 && b - a > tol; i++)
            {
                if (f1 <= f2) { b = x2; x2 = x1; f2 = f1; x1 = b - g * (b - a); f1 = f(x1); }
                else { a = x1; x1 = x2; f1 = f2; x2 = a + g * (b - a); f2 = f(x2); }
            }
            return (a + b) * 0.5f;
        }

        static Vector3 Perpendicular(Vector3 v)
        {
            var p = Vector3.Cross(v, Vector3.up);
            if (p.sqrMagnitude < 1e-10f) p = Vector3.Cross(v, Vector3.right);
            return p.sqrMagnitude < 1e-10f ? Vector3.up : p.normalized;
        }

        static float BoxReach(in Shape s, Vector3 axis) =>
            s.h.x * Math.Abs(Vector3.Dot(s.q * Vector3.right, axis)) + s.h.y * Math.Abs(Vector3.Dot(s.q * Vector3.up, axis)) + s.h.z * Math.Abs(Vector3.Dot(s.q * Vector3.forward, axis));

        // Separating axis test of two boxes: the overlap along the axis of least overlap (negative when apart)
        // and that axis, pointing from b to a.
        static float BoxBox(in Shape a, in Shape b, out Vector3 n)
        {
            var ax = new[] { a.q * Vector3.right, a.q * Vector3.up, a.q * Vector3.forward };
            var bx = new[] { b.q * Vector3.right, b.q * Vector3.up, b.q * Vector3.forward };
            var axes = new Vector3[15];
            for (int i = 0; i < 3; i++) { axes[i] = ax[i]; axes[3 + i] = bx[i]; for (int j = 0; j < 3; j++) axes[6 + i * 3 + j] = Vector3.Cross(ax[i], bx[j]); }
            float best = float.PositiveInfinity; n = Vector3.up;
            foreach (var raw in axes)
            {
                float len = raw.magnitude;
                if (len < 1e-5f) continue;
                var axis = raw / len;
                float dist = Vector3.Dot(a.c - b.c, axis);
                float o = BoxReach(a, axis) + BoxReach(b, axis) - Math.Abs(dist);
                if (o < best) { best = o; n = dist >= 0 ? axis : -axis; }
            }
            return best;
        }

        // Signed separation of A from B (negative: A's penetration depth), the normal pointing from B to A and
        // the point of B's surface nearest A.
        public static float Separation(in Shape A, in Shape B, out Vector3 n, out Vector3 point)
        {
            if (!A.box)
            {
                float d = SegSd(B, A.a, A.b, out _, out point, out n) - A.r;
                return d;
            }
            if (!B.box)
            {
                float d = SegSd(A, B.a, B.b, out var onB, out _, out var na) - B.r;
                n = -na;
                point = onB - na * B.r;
                return d;
            }
            float o = BoxBox(A, B, out n);
            point = ClosestPoint(B, A.c);
            return -o;
        }

        // The point of the shape nearest p: p itself when p is inside.
        public static Vector3 ClosestPoint(in Shape s, Vector3 p)
        {
            float d = SegSd(s, p, p, out _, out var onS, out _);
            return d <= 0 ? p : onS;
        }

        public static bool Overlap(in Shape a, in Shape b) =>
            (a.c - b.c).magnitude <= a.BoundRadius + b.BoundRadius && Separation(a, b, out _, out _) <= 0f;

        // Whether the box around the capsule's two places meets the box around B.
        static bool BoxesMeet(in Shape from, in Shape to, in Shape B)
        {
            Bounds a = from.Bounds, b = to.Bounds, c = B.Bounds;
            Vector3 min = Vector3.Min(a.min, b.min), max = Vector3.Max(a.max, b.max);
            return min.x <= c.max.x && max.x >= c.min.x && min.y <= c.max.y && max.y >= c.min.y && min.z <= c.max.z && max.z >= c.min.z;
        }

        // Sweeps the capsule A along dir (a unit vector) for up to max against B. Returns false for no contact;
        // 'initial' tells that A already touches B at its start.
        public static bool Sweep(in Shape A, Vector3 dir, float max, in Shape B, out float t, out Vector3 n, out Vector3 point, out bool initial)
        {
            t = 0; n = -dir; point = Vector3.zero; initial = false;
            // Bounding spheres limit the search to the span where the two can meet.
            float R = A.BoundRadius + B.BoundRadius + 1e-3f;
            var oc = A.c - B.c;
            float bq = Vector3.Dot(oc, dir), cq = Vector3.Dot(oc, oc) - R * R, disc = bq * bq - cq;
            if (disc < 0) return false;
            float sq = (float)Math.Sqrt(disc);
            float t0 = Math.Max(0f, -bq - sq), t1 = Math.Min(max, -bq + sq);
            if (t0 > t1) return false;
            Shape A0 = A, B0 = B;
            float G(float x) => Separation(A0.Moved(dir * x), B0, out _, out _);
            if (G(0f) <= Eps)
            {
                initial = true;
                Separation(A, B, out n, out point);
                return true;
            }
            if (!BoxesMeet(A.Moved(dir * t0), A.Moved(dir * t1), B)) return false;
            float lo = t0, hi;
            if (G(t0) > Eps)
            {
                float tm = Argmin(G, t0, t1, 1e-5f);
                if (G(tm) > Eps) return false;
                hi = tm;
                for (int i = 0; i < 40 && hi - lo > 1e-6f; i++) { float mid = (lo + hi) * 0.5f; if (G(mid) > Eps) lo = mid; else hi = mid; }
            }
            t = lo;
            Separation(A.Moved(dir * t), B, out n, out point);
            return true;
        }
    }
}
