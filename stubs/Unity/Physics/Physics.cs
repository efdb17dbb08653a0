// Stand-in for the Unity engine: Physics, the scene queries (rays, sweeps, overlaps) over the live colliders,
// honouring layer masks and QueryTriggerInteraction; the layer collision matrix; and the fixed step that
// moves rigidbodies and sends OnTrigger/OnCollision Enter, Stay and Exit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        /// <summary>
        /// Always the hit collider's own Transform; Unity gives the Transform of the attached
        /// Rigidbody when there is one, which can sit on a parent object.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public class Collision
    {
        internal Collision(Collider other, Vector3 relativeVelocity) { collider = other; this.relativeVelocity = relativeVelocity; }
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        /// <summary>
        /// These give the other collider's own object and Transform; Unity's Collision gives the
        /// Rigidbody's object and Transform when the other collider has an attached Rigidbody.
        /// </summary>
        public GameObject gameObject => collider.gameObject;
        public Transform transform => collider.transform;
        public Rigidbody rigidbody => collider.attachedRigidbody;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static readonly uint[] s_ignoredLayers = new uint[32];
        static readonly HashSet<(Collider, Collider)> s_ignoredPairs = new HashSet<(Collider, Collider)>();
        static Dictionary<(Collider, Collider), Vector3> s_triggers = new Dictionary<(Collider, Collider), Vector3>();
        static Dictionary<(Collider, Collider), Vector3> s_contacts = new Dictionary<(Collider, Collider), Vector3>();

#pragma warning disable CA2255 // hooks the physics step and the primitives' colliders in when the stand-in loads
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Hook()
        {
            EngineLoop.AfterFixedUpdate += Step;
            EngineLoop.PrimitiveBuilder += (go, type) =>
            {
                // Plane and Quad primitives get no collider in this stub, while Unity gives each
                // of them a MeshCollider.
                if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
                else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
                else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            };
        }
#pragma warning restore CA2255

        // Queries read every Transform when they run, so there is nothing to publish.
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { s_ignoredPairs.Add((collider1, collider2)); s_ignoredPairs.Add((collider2, collider1)); }
            else { s_ignoredPairs.Remove((collider1, collider2)); s_ignoredPairs.Remove((collider2, collider1)); }
        }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) { s_ignoredLayers[layer1 & 31] |= 1u << layer2; s_ignoredLayers[layer2 & 31] |= 1u << layer1; }
            else { s_ignoredLayers[layer1 & 31] &= ~(1u << layer2); s_ignoredLayers[layer2 & 31] &= ~(1u << layer1); }
        }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => (s_ignoredLayers[layer1 & 31] & (1u << layer2)) != 0;

        // Whether two colliders touch each other in the simulation (not in queries, which use masks alone).
        internal static bool ShouldCollide(Collider a, Collider b)
        {
            if (a == b || s_ignoredPairs.Contains((a, b))) return false;
            var ra = a.attachedRigidbody;
            if (ra != null && ra == b.attachedRigidbody) return false;
            int la = a.gameObject.layer & 31, lb = b.gameObject.layer & 31;
            if ((a.excludeLayers.value & (1 << lb)) != 0 || (b.excludeLayers.value & (1 << la)) != 0) return false;
            if ((a.includeLayers.value & (1 << lb)) != 0 || (b.includeLayers.value & (1 << la)) != 0) return true;
            return !GetIgnoreLayerCollision(la, lb);
        }

        internal static List<Collider> LiveColliders()
        {
            Collider.s_all.RemoveAll(c => !Object.IsAlive(c));
            return Collider.s_all.Where(c => c.Live).ToList();
        }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            return LiveColliders().Where(c => (mask & (1 << (c.gameObject.layer & 31))) != 0 && (triggers || !c.isTrigger));
        }

        // ---- sweeps and rays ----
        static List<RaycastHit> Cast(Shape shape, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, bool keepInitial)
        {
            var list = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f || maxDistance < 0f) return list;
            var dir = direction / len;
            foreach (var c in Candidates(mask, q))
            {
                if (!Geo.Sweep(shape, dir, maxDistance, c.Shape, out var t, out var n, out var p, out var initial)) continue;
                if (!initial) list.Add(new RaycastHit { m_Collider = c, point = p, normal = n, distance = t });
                else if (keepInitial) list.Add(new RaycastHit { m_Collider = c, point = Vector3.zero, normal = -dir, distance = 0f });
            }
            // Hits come back sorted nearest first, so RaycastAll, SphereCastAll and the NonAlloc
            // calls here return them in distance order, an order Unity does not promise for those
            // calls.
            list.Sort((x, y) => x.distance.CompareTo(y.distance));
            return list;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q) =>
            Cast(Shape.Capsule(origin, origin, 0f), direction, maxDistance, mask, q, false);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(Shape.Capsule(origin, origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(Shape.Capsule(origin, origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Cast(Shape.Capsule(origin, origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(Cast(Shape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        // ---- overlaps ----
        static List<Collider> Overlap(Shape shape, int mask, QueryTriggerInteraction q) =>
            Candidates(mask, q).Where(c => Geo.Overlap(shape, c.Shape)).ToList();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(Shape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(Overlap(Shape.Box(center, orientation, halfExtents), mask, queryTriggerInteraction), results);
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) => OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(position, position, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Box(center, orientation, halfExtents), layermask, queryTriggerInteraction).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents) => CheckBox(center, halfExtents, Quaternion.identity);

        // ---- the fixed step ----
        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            var live = LiveColliders();
            var contacts = new Dictionary<(Collider, Collider), Vector3>();
            Rigidbody.s_all.RemoveAll(r => !Object.IsAlive(r));
            foreach (var rb in Rigidbody.s_all.ToArray())
                if (Object.IsAlive(rb) && rb.gameObject.activeInHierarchy) rb.Step(dt, live, contacts);

            // Triggers: one side a trigger, one side a Rigidbody or a CharacterController.
            var triggers = new Dictionary<(Collider, Collider), Vector3>();
            var shapes = live.Select(c => c.Shape).ToArray();
            var bodied = live.Select(c => c is CharacterController || c.attachedRigidbody != null).ToArray();
            for (int i = 0; i < live.Count; i++)
                for (int j = i + 1; j < live.Count; j++)
                {
                    if (!(live[i].isTrigger || live[j].isTrigger) || !(bodied[i] || bodied[j])) continue;
                    if (!ShouldCollide(live[i], live[j]) || !Geo.Overlap(shapes[i], shapes[j])) continue;
                    triggers[Key(live[i], live[j])] = Vector3.zero;
                }
            Dispatch(ref s_triggers, triggers, "OnTrigger", (self, other, v) => other);
            Dispatch(ref s_contacts, contacts, "OnCollision", (self, other, v) => new Collision(other, v));
        }

        internal static (Collider, Collider) Key(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        // Enter for new pairs, Stay for kept ones, Exit for pairs that came apart while both stayed live
        // (as in Unity, a collider disabled or destroyed sends no Exit).
        static void Dispatch(ref Dictionary<(Collider, Collider), Vector3> before, Dictionary<(Collider, Collider), Vector3> now, string prefix, Func<Collider, Collider, Vector3, object> arg)
        {
            var old = before;
            before = now;
            foreach (var pair in now)
            {
                string msg = prefix + (old.ContainsKey(pair.Key) ? "Stay" : "Enter");
                Send(pair.Key.Item1, msg, arg(pair.Key.Item1, pair.Key.Item2, pair.Value));
                Send(pair.Key.Item2, msg, arg(pair.Key.Item2, pair.Key.Item1, pair.Value));
            }
            foreach (var pair in old)
            {
                if (now.ContainsKey(pair.Key) || !pair.Key.Item1.Live || !pair.Key.Item2.Live) continue;
                Send(pair.Key.Item1, prefix + "Exit", arg(pair.Key.Item1, pair.Key.Item2, pair.Value));
                Send(pair.Key.Item2, prefix + "Exit", arg(pair.Key.Item2, pair.Key.Item1, pair.Value));
            }
        }

        // A collider's messages go to its own object and to its Rigidbody's object.
        static void Send(Collider self, string message, object arg)
        {
            if (!Object.IsAlive(self) || self.gameObject == null) return;
            SendTo(self.gameObject, message, arg);
            var rb = self.attachedRigidbody;
            if (rb != null && rb.gameObject != self.gameObject) SendTo(rb.gameObject, message, arg);
        }

        internal static void SendTo(GameObject go, string message, object arg)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && Object.IsAlive(mb)) Messages.Invoke(mb, message, arg, true);
        }
    }
}
