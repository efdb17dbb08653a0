/*
 * Draws a thrust effect as a dynamic mesh of thin coloured quads plus a point light, and rebuilds
 * it from scratch on every Tick. Setup must run once first to create the mesh, the renderer and
 * the light. Begin then binds the blade base and tip transforms and starts a windup phase, during
 * which Tick draws a shrinking diamond and a short streak at the tip. Each Hit snapshots the tip
 * as an echo, which Tick animates for 0.28 seconds and then drops. End clears the echoes, empties
 * the mesh and turns the light off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Fx
{
    public sealed class DuelThrustVisual : MonoBehaviour
    {
        private Mesh mesh;
        private Light pulse;
        private Transform bladeBase;
        private Transform bladeTip;
        private Color color;
        private float windup;
        private bool preparing;
        private readonly List<Vector3> vertices = new();
        private readonly List<Color> colors = new();
        private readonly List<int> indices = new();
        private readonly List<Echo> echoes = new();

        public void Setup(Material material)
        {
            mesh = new Mesh { name = "Duel needle filaments" };
            // Marked dynamic because Tick replaces all of its vertices on every call.
            mesh.MarkDynamic();
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            // Tick moves this child light onto the tip each call. Shadows are off and range 0.8
            // keeps its reach small.
            var light = new GameObject("Needle light");
            light.transform.SetParent(transform, false);
            pulse = light.AddComponent<Light>();
            pulse.shadows = LightShadows.None;
            pulse.range = 0.8f;
        }

        public void Begin(Transform from, Transform tip, Color tint, float anticipation)
        {
            // Echoes left from a previous thrust are dropped, so they cannot flash during the new
            // windup.
            echoes.Clear();
            bladeBase = from;
            bladeTip = tip;
            color = tint;
            windup = anticipation;
            preparing = true;
            pulse.color = tint;
            pulse.enabled = true;
        }

        /// <summary>
        /// Records where the tip was and which way the blade pointed. Tick ages the echo by
        /// comparing its own elapsed with this time, so both must use the same clock. Does nothing
        /// until Begin has bound both transforms.
        /// </summary>
        public void Hit(float elapsed)
        {
            if (bladeTip == null || bladeBase == null) return;
            echoes.Add(new Echo
            {
                tip = bladeTip.position,
                axis = (bladeTip.position - bladeBase.position).normalized,
                time = elapsed
            });
        }

        public void End()
        {
            preparing = false;
            echoes.Clear();
            if (mesh != null) mesh.Clear();
            if (pulse != null) pulse.enabled = false;
        }

        /// <summary>
        /// Empties the three buffers, appends windup geometry and then the live echoes, and uploads
        /// everything as one submesh. With no windup and no echoes the mesh ends up empty.
        /// </summary>
        public void Tick(float elapsed)
        {
            if (mesh == null || bladeTip == null || bladeBase == null) return;
            vertices.Clear();
            colors.Clear();
            indices.Clear();

            pulse.transform.position = bladeTip.position;
            // The glow rises linearly from 0.15 to 0.55 over the windup and is zero otherwise.
            // Echoes below can raise it further.
            pulse.intensity = preparing && elapsed < windup
                ? 0.15f + 0.4f * Mathf.Clamp01(elapsed / windup)
                : 0f;

            if (preparing && elapsed < windup)
            {
                var progress = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, windup));
                var tip = bladeTip.position;
                var axis = (tip - bladeBase.position).normalized;
                Frame(axis, out var right, out var up);
                // Example: with windup 0.5 and elapsed 0.25, progress is 0.5, so the radius is
                // 0.0825 and the alpha is 0.475.
                var radius = Mathf.Lerp(0.13f, 0.035f, progress);
                Diamond(tip, right, up, radius, 0.006f, 0.2f + 0.55f * progress);
                // A thin streak along the blade, from 0.16 behind the tip to 0.08 past it.
                Line(tip - axis * 0.16f, tip + axis * 0.08f,
                    right * 0.003f, 0.25f + progress * 0.35f);
            }

            // Walks backwards so that RemoveAt does not shift echoes that have not been visited
            // yet.
            for (var i = echoes.Count - 1; i >= 0; i--)
            {
                var echo = echoes[i];
                var age = elapsed - echo.time;
                if (age > 0.28f)
                {
                    echoes.RemoveAt(i);
                    continue;
                }

                // Example: age 0.14 gives progress 0.5, alpha 0.4, light 0.75 and diamond radius
                // 0.08, with the centre pushed 0.065 forward along the stored axis.
                var progress = Mathf.Clamp01(age / 0.28f);
                var alpha = (1f - progress) * 0.8f;
                // Max lets the brightest live echo win over the windup glow and over older echoes.
                pulse.intensity = Mathf.Max(pulse.intensity, 1.5f * (1f - progress));
                Frame(echo.axis, out var right, out var up);
                var center = echo.tip + echo.axis * progress * 0.13f;
                Diamond(center, right, up,
                    0.025f + progress * 0.11f,
                    0.009f * (1f - progress * 0.7f), alpha);
                // Three parallel streaks spaced 0.026 apart across the blade. Each is drawn as two
                // crossed quads, one widened along right and one along up, so a streak viewed
                // edge-on in one quad still shows in the other.
                foreach (var side in new[] { -1f, 0f, 1f })
                {
                    var offset = right * side * 0.026f;
                    var from = center - echo.axis * 0.38f + offset;
                    var to = center + echo.axis * 0.08f + offset;
                    Line(from, to, right * 0.005f, alpha * 0.6f);
                    Line(from, to, up * 0.005f, alpha * 0.6f);
                }
            }

            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
        }

        /// <summary>
        /// Builds two unit vectors perpendicular to axis and to each other. When axis is close to
        /// vertical, its cross product with world up is near zero, so world right is used instead.
        /// Up is then rebuilt from right and axis.
        /// </summary>
        private static void Frame(Vector3 axis, out Vector3 right, out Vector3 up)
        {
            right = Vector3.Cross(axis, Vector3.up).normalized;
            if (right.sqrMagnitude < 0.01f) right = Vector3.right;
            up = Vector3.Cross(right, axis).normalized;
        }

        /// <summary>
        /// Outlines a square turned 45 degrees in the right/up plane, with corners radius away from
        /// p. Each edge is widened along the diagonal perpendicular to it, giving it thickness
        /// across the edge rather than along it.
        /// </summary>
        private void Diamond(Vector3 p, Vector3 r, Vector3 u, float radius, float width, float alpha)
        {
            var a = p + u * radius;
            var b = p + r * radius;
            var c = p - u * radius;
            var d = p - r * radius;
            Line(a, b, (r + u).normalized * width, alpha);
            Line(b, c, (r - u).normalized * width, alpha);
            Line(c, d, (r + u).normalized * width, alpha);
            Line(d, a, (r - u).normalized * width, alpha);
        }

        /// <summary>A fibra tem largura; uma linha em zero nunca seria vista.</summary>
        private void Line(Vector3 a, Vector3 b, Vector3 width, float alpha)
        {
            // Base index of this quad's four vertices in the shared buffer.
            var i = vertices.Count;
            foreach (var point in new[] { a - width, a + width, b - width, b + width })
            {
                // Points arrive in world space and are stored relative to this object, because the
                // mesh is drawn with this transform.
                vertices.Add(transform.InverseTransformPoint(point));
                var tint = color;
                tint.a = alpha;
                colors.Add(tint);
            }
            // The index list holds the quad's two triangles twice, with opposite winding, so the
            // quad shows from both sides whatever the back-face culling.
            foreach (var index in new[] { 0, 1, 2, 2, 1, 3, 2, 1, 0, 3, 1, 2 }) indices.Add(i + index);
        }

        private void OnDestroy()
        {
            if (mesh == null) return;
            // Destroy is not allowed outside play mode, so the editor path uses DestroyImmediate.
            if (Application.isPlaying) Destroy(mesh);
            else DestroyImmediate(mesh);
        }

        /// <summary>
        /// Snapshot taken by Hit. Tip and axis are world-space value copies, so the echo stays
        /// where it was even when the blade moves.
        /// </summary>
        private struct Echo
        {
            public Vector3 tip;
            public Vector3 axis;
            public float time;
        }
    }
}
