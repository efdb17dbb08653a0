/*
 * Computes enemy effect geometry from plain inputs: where eruptions appear, whether an expanding
 * wave reaches a body, whether feet count as grounded for a wave, and how projectiles fan out. The
 * only randomness comes from the Random passed in, so a fixed seed reproduces the same points.
 * EnemyFxMeshes builds the unit-sized procedural meshes the visuals scale and tint. In those
 * meshes, vertex alpha shapes each fade.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Enemies.Scripts.Data;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Fx
{
    /// <summary>
    /// Deterministic trajectory and crossing rules shared by runtime visuals and tests.
    /// </summary>
    public static class EnemyFxMath
    {
        /// <summary>
        /// The upper bound on how far the feet may sit above the ground for OnWaveGround to be
        /// true.
        /// </summary>
        public const float WaveClearance = 0.4f;

        /// <summary>
        /// Step orders points in time. FollowsTarget is set only by the Hunt pattern.
        /// </summary>
        public struct EruptionPoint
        {
            public Vector3 Position;
            public int Step;
            public bool FollowsTarget;
        }

        public static List<EruptionPoint> EruptionPoints(EnemyDefinition.EruptionSpec spec, Vector3 origin,
            Vector3 forward, Vector3 target, System.Random rng)
        {
            var results = new List<EruptionPoint>();
            if (spec == null || spec.count <= 0) return results;
            // Forward is flattened to the ground plane and falls back to world forward when nearly
            // zero. Target is moved to the origin's height, so every point shares one height.
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-4f) forward = Vector3.forward;
            forward.Normalize();
            target.y = origin.y;
            switch (spec.pattern)
            {
                case EnemyDefinition.EruptionPattern.Line:
                    int lines = Mathf.Max(1, spec.lines);
                    for (int line = 0; line < spec.count; line++)
                        for (int lane = 0; lane < lines; lane++)
                        {
                            float angle = lines == 1 ? 0f : Mathf.Lerp(-spec.fanAngle * 0.5f, spec.fanAngle * 0.5f, lane / (float)(lines - 1));
                            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * forward;
                            results.Add(new EruptionPoint { Position = origin + dir * (spec.spacing * (line + 1)), Step = line });
                        }
                    break;
                case EnemyDefinition.EruptionPattern.Ring:
                    // Points are spaced 360/count degrees apart, starting at the facing yaw, all
                    // at distance spacing and Step 0. For example, count 4 gives facing, +90, +180
                    // and +270.
                    float facing = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
                    for (int i = 0; i < spec.count; i++)
                    {
                        Vector3 dir = Quaternion.Euler(0f, facing + 360f * i / spec.count, 0f) * Vector3.forward;
                        results.Add(new EruptionPoint { Position = origin + dir * spec.spacing, Step = 0 });
                    }
                    break;
                case EnemyDefinition.EruptionPattern.Target:
                    for (int i = 0; i < spec.count; i++)
                    {
                        Vector3 offset = Vector3.zero;
                        // The first point lands exactly on the target. Later ones land at a random
                        // angle and at 0.45 to 1.0 times spacing. With a null rng the angle is pi
                        // and the radius is the full spacing, so every extra point sits at target
                        // minus spacing on X.
                        if (i > 0)
                        {
                            double angle = (rng?.NextDouble() ?? 0.5) * Mathf.PI * 2.0;
                            float radius = spec.spacing * (0.45f + 0.55f * (float)(rng?.NextDouble() ?? 1.0));
                            offset = new Vector3((float)Math.Cos(angle), 0f, (float)Math.Sin(angle)) * radius;
                        }
                        results.Add(new EruptionPoint { Position = target + offset, Step = i });
                    }
                    break;
                case EnemyDefinition.EruptionPattern.Hunt:
                    for (int i = 0; i < spec.count; i++)
                        results.Add(new EruptionPoint { Position = target, Step = i, FollowsTarget = true });
                    break;
            }
            return results;
        }

        /// <summary>
        /// Treats the wave as a ring swept from previousRadius to radius this frame, widened by
        /// half its width plus the body radius. For example, previous 2, radius 3, width 0.6 and
        /// body 0.5 give clearance 0.8, so distances 1.2 to 3.8 count as crossed.
        /// </summary>
        public static bool WaveCrosses(float previousRadius, float radius, float width, float distance, float bodyRadius)
        {
            float clearance = width * 0.5f + bodyRadius;
            return distance >= previousRadius - clearance && distance <= radius + clearance;
        }

        /// <summary>
        /// Both bounds are exclusive: the feet must be less than WaveClearance above the ground and
        /// less than 1.2 below it.
        /// </summary>
        public static bool OnWaveGround(float feetY, float groundY) =>
            feetY - groundY < WaveClearance && feetY - groundY > -1.2f;

        public static Vector3[] FanDirections(Vector3 aim, int count, float spread)
        {
            // A negative count yields an empty array. A count of 1 returns the aim itself.
            var directions = new Vector3[Mathf.Max(0, count)];
            if (aim.sqrMagnitude < 1e-6f) aim = Vector3.forward;
            aim.Normalize();
            for (int i = 0; i < directions.Length; i++)
            {
                // Yaw is spread evenly about world up, and the aim is not flattened, so its pitch
                // is kept. For example, count 3 and spread 40 give -20, 0 and 20 degrees.
                float yaw = count == 1 ? 0f : Mathf.Lerp(-spread * 0.5f, spread * 0.5f, i / (float)(count - 1));
                directions[i] = Quaternion.AngleAxis(yaw, Vector3.up) * aim;
            }
            return directions;
        }
    }

    public static class EnemyFxMeshes
    {
        private const int Segments = 48;

        public static Mesh Ring(float inner) => Band(360f, inner, "Effect ring");
        public static Mesh Arc(float degrees, float inner) => Band(degrees, inner, "Effect crescent");

        /// <summary>
        /// Builds a flat band from radius inner to 1, centred on +Z. Even vertices lie on the inner
        /// edge and odd vertices on the outer edge. Each segment gets two triangles joining its
        /// pair to the next pair.
        /// </summary>
        private static Mesh Band(float degrees, float inner, string name)
        {
            // Full rings keep fade at 1 so the seam does not darken. Arcs fade as sin, transparent
            // at both ends and opaque in the middle.
            bool full = degrees >= 359.9f;
            var p = new Vector3[(Segments + 1) * 2];
            var c = new Color[p.Length];
            var tri = new int[Segments * 6];
            for (int i = 0; i <= Segments; i++)
            {
                float a = (i / (float)Segments - 0.5f) * degrees * Mathf.Deg2Rad;
                var d = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                p[i * 2] = d * inner;
                p[i * 2 + 1] = d;
                float fade = full ? 1f : Mathf.Sin(Mathf.PI * i / Segments);
                c[i * 2] = new Color(1, 1, 1, 0.15f * fade);
                c[i * 2 + 1] = new Color(1, 1, 1, fade);
                // The last pair only closes the strip; there is no next pair to make triangles
                // with.
                if (i == Segments) continue;
                int v = i * 2;
                int t = i * 6;
                tri[t] = v; tri[t + 1] = v + 2; tri[t + 2] = v + 1;
                tri[t + 3] = v + 1; tri[t + 4] = v + 2; tri[t + 5] = v + 3;
            }
            var mesh = new Mesh { name = name, vertices = p, colors = c, triangles = tri };
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh Disc()
        {
            var p = new Vector3[Segments + 2];
            var c = new Color[p.Length];
            var tri = new int[Segments * 3];
            p[0] = Vector3.zero;
            c[0] = new Color(1, 1, 1, 0.35f);
            // The rim gets Segments+1 vertices, so the last one repeats the first and the fan
            // closes. The centre is dimmer than the white rim.
            for (int i = 0; i <= Segments; i++)
            {
                float a = i / (float)Segments * Mathf.PI * 2f;
                p[i + 1] = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                c[i + 1] = Color.white;
                if (i == Segments) continue;
                tri[i * 3] = 0; tri[i * 3 + 1] = i + 1; tri[i * 3 + 2] = i + 2;
            }
            var mesh = new Mesh { name = "Effect disc", vertices = p, colors = c, triangles = tri };
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh Pillar()
        {
            const int rings = 4, sides = 20;
            var p = new Vector3[(rings + 1) * (sides + 1)];
            var c = new Color[p.Length];
            var tri = new int[rings * sides * 6];
            for (int y = 0; y <= rings; y++)
            {
                float v = y / (float)rings;
                // Vertices stay on the unit cylinder; this value only sets alpha, from 1 at the
                // base to 0 at the top. At half height it is about 0.38.
                float radius = Mathf.Pow(1f - v, 1.4f);
                for (int s = 0; s <= sides; s++)
                {
                    float a = s / (float)sides * Mathf.PI * 2f;
                    int index = y * (sides + 1) + s;
                    p[index] = new Vector3(Mathf.Sin(a), v, Mathf.Cos(a));
                    c[index] = new Color(1, 1, 1, radius);
                }
            }
            int n = 0;
            for (int y = 0; y < rings; y++)
                for (int s = 0; s < sides; s++)
                {
                    int a = y * (sides + 1) + s;
                    int b = a + sides + 1;
                    tri[n++] = a; tri[n++] = b; tri[n++] = a + 1;
                    tri[n++] = a + 1; tri[n++] = b; tri[n++] = b + 1;
                }
            var mesh = new Mesh { name = "Effect column", vertices = p, colors = c, triangles = tri };
            mesh.RecalculateBounds();
            return mesh;
        }

        public static Mesh Cube()
        {
            // Borrows the built-in cube's mesh from a throwaway primitive. Edit mode needs
            // DestroyImmediate. The returned mesh is shared, so the summon visual instantiates a
            // copy before its own cleanup destroys it.
            var scratch = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var mesh = scratch.GetComponent<MeshFilter>().sharedMesh;
            if (Application.isPlaying) UnityEngine.Object.Destroy(scratch);
            else UnityEngine.Object.DestroyImmediate(scratch);
            return mesh;
        }
    }
}
