/*
 * Keeps a per-scene list of tree perches, hands them out to actors fleeing a threat, and shapes
 * their flights. Refresh scans the scene and caches it, while Ensure rebuilds only when a
 * different scene is passed, so TryFind and the other queries share one lazily built list. TryFind
 * picks the nearest unreserved perch and records a reservation for the actor, which lasts until
 * Release or the next rebuild. CruiseHeight, Flight, InView and EntryPoint build a three-phase
 * flight path and an off-screen starting point.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Assets.Project.Environment.Scripts
{
    public static class ForestPerches
    {
        public readonly struct Perch
        {
            public readonly Transform Tree;
            public readonly Vector3 Rest;
            /// <summary>
            /// A perch becomes invalid once its tree is destroyed or deactivated, and TryFind and
            /// CruiseHeight skip such entries rather than removing them.
            /// </summary>
            public bool Valid => Tree != null && Tree.gameObject.activeInHierarchy;
            public Perch(Transform tree, Vector3 rest) { Tree = tree; Rest = rest; }
            /// <summary>
            /// Position at a given time: the rest point plus the wind offset FoliageInteraction
            /// gives for this tree.
            /// </summary>
            public Vector3 At(float time) => Rest + FoliageInteraction.TreeWindOffset(Tree, Rest, time);
        }

        static readonly List<Perch> perches = new List<Perch>();
        /// <summary>
        /// Maps each actor to the tree it has claimed, and claiming again overwrites the entry.
        /// </summary>
        static readonly Dictionary<Transform, Transform> reservations = new Dictionary<Transform, Transform>();
        static Scene cachedScene;
        public static IReadOnlyList<Perch> All => perches;

        /// <summary>
        /// Clears static state left from an earlier play session, and the default Scene makes the
        /// next Ensure call rebuild.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { perches.Clear(); reservations.Clear(); cachedScene = new Scene(); }

        public static void Refresh(Scene scene)
        {
            // A rebuild drops every reservation, so actors lose their claims without notice.
            perches.Clear(); reservations.Clear(); cachedScene = scene;
            var seen = new HashSet<Transform>();
            foreach (var root in scene.GetRootGameObjects())
                foreach (var transform in root.GetComponentsInChildren<Transform>())
                {
                    // The seen set stops a transform from being added twice.
                    if (!FoliageInteraction.IsTree(transform.name) || FoliageInteraction.IsHanging(transform.name) ||
                        transform.name.StartsWith("Research_") || !seen.Add(transform)) continue;
                    var anchor = transform.GetComponent<TreePerchAnchor>();
                    // The rest point must sit at least 2.4 units above the tree's pivot, so a
                    // pivot at y 0 with a rest point at y 2.0 is rejected.
                    if (anchor != null && anchor.RestPosition.y - transform.position.y >= 2.4f)
                        perches.Add(new Perch(transform, anchor.RestPosition));
                }
        }

        public static void Ensure(Scene scene) { if (cachedScene != scene) Refresh(scene); }

        public static void Release(Transform actor)
        {
            if (actor != null) reservations.Remove(actor);
        }

        public static bool TryFind(Scene scene, Transform actor, Vector3 from, Vector3 threat, Transform exclude, out Perch result,
            System.Func<Perch, bool> reachable = null, float minThreatDistance = 5f)
        {
            Ensure(scene); float best = float.PositiveInfinity; result = default;
            foreach (var perch in perches)
            {
                if (!perch.Valid || perch.Tree == exclude) continue;
                // The threat distance is measured on the horizontal plane only, and a negative
                // minimum counts as zero.
                var away = perch.Rest - threat; away.y = 0f;
                float safe = Mathf.Max(0f, minThreatDistance);
                if (away.sqrMagnitude < safe * safe) continue;
                bool occupied = false;
                // Only another live actor's reservation blocks a perch, so an actor querying again
                // can get its own tree back.
                foreach (var pair in reservations)
                    if (pair.Key != null && pair.Key != actor && pair.Value == perch.Tree) { occupied = true; break; }
                if (occupied) continue;
                float d = (perch.Rest - from).sqrMagnitude;
                // Squared distances are compared, so perches beyond 65 units are ignored and ties
                // keep the earlier perch; reachable runs only for candidates that would beat the
                // current best.
                if (d > 65f * 65f || d >= best) continue;
                if (reachable != null && !reachable(perch)) continue;
                best = d; result = perch;
            }
            // When nothing qualifies, result stays default, and its null Tree makes Valid false.
            if (!result.Valid) return false;
            // A null actor gets a perch without claiming it.
            if (actor != null) reservations[actor] = result.Tree;
            return true;
        }

        public static bool IsHighRefuge(Perch perch)
        {
            int mask = LayerMask.GetMask("Ground", "Obstacle");
            // A refuge requires clear air around the perch across several radii and directions.
            for (int ring = 0; ring < 2; ring++)
                for (int i = 0; i < 12; i++)
                {
                    // Twelve directions 30 degrees apart on rings of radius 1.1 and 2 are each
                    // cast down 6 units from 1.2 above the rest point, and any non-tree hit less
                    // than 1.8 below the perch disqualifies it.
                    float a = i * Mathf.PI / 6f;
                    float radius = ring == 0 ? 1.1f : 2f;
                    Vector3 origin = perch.Rest + new Vector3(Mathf.Cos(a) * radius, 1.2f, Mathf.Sin(a) * radius);
                    if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 6f, mask, QueryTriggerInteraction.Ignore)
                        && hit.transform != perch.Tree && !hit.transform.IsChildOf(perch.Tree)
                        && hit.point.y > perch.Rest.y - 1.8f) return false;
                }
            return true;
        }

        public static float CruiseHeight(Vector3 start, Vector3 end)
        {
            // Starts 2 units above the higher endpoint.
            float height = Mathf.Max(start.y, end.y) + 2f;
            var path = end - start; path.y = 0f;
            foreach (var p in perches)
            {
                var perch = p; if (!perch.Valid) continue;
                var rel = perch.Rest - start; rel.y = 0f;
                // f projects the perch onto the start-end segment, clamped to it. For example,
                // with start (0,0,0), end (10,0,0) and a rest point at (5,6,3), f is 0.5 and the
                // offset is 3, which is under 4, so the height rises to 8.
                float f = path.sqrMagnitude > .01f ? Mathf.Clamp01(Vector3.Dot(rel, path) / path.sqrMagnitude) : 0f;
                if ((rel - path * f).sqrMagnitude < 4f * 4f) height = Mathf.Max(height, perch.Rest.y + 2f);
            }
            return height;
        }

        public static Vector3 Flight(Vector3 start, Vector3 end, float time, float cruiseHeight)
        {
            // Time is split into a climb (first 23%), a level cruise (54%) and a descent (last
            // 23%), each eased with SmoothStep. At t 0.5 the flight is halfway along the cruise
            // leg.
            float t = Mathf.Clamp01(time);
            var up = start; up.y = cruiseHeight;
            var over = end; over.y = cruiseHeight;
            if (t < .23f) return Vector3.Lerp(start, up, Mathf.SmoothStep(0f, 1f, t / .23f));
            if (t < .77f) return Vector3.Lerp(up, over, Mathf.SmoothStep(0f, 1f, (t - .23f) / .54f));
            return Vector3.Lerp(over, end, Mathf.SmoothStep(0f, 1f, (t - .77f) / .23f));
        }

        public static bool InView(Camera camera, Vector3 point)
        {
            // With no camera every point counts as visible, and the test allows a 12% margin
            // beyond each viewport edge.
            if (camera == null) return true;
            var viewport = camera.WorldToViewportPoint(point);
            return viewport.z > 0f && viewport.z < camera.farClipPlane && viewport.x > -.12f && viewport.x < 1.12f && viewport.y > -.12f && viewport.y < 1.12f;
        }

        public static Vector3 EntryPoint(Camera camera, Vector3 destination, Vector3 fallback)
        {
            if (camera == null) return destination + fallback;
            // Places the point up and left beyond the view, at the destination's distance clamped
            // to 18–40 units, and never lower than 5 units above the destination.
            float depth = Mathf.Clamp(Vector3.Distance(camera.transform.position, destination), 18f, 40f);
            var point = camera.ViewportToWorldPoint(new Vector3(-.30f, .85f, depth));
            point.y = Mathf.Max(destination.y + 5f, point.y);
            return point;
        }
    }
}
