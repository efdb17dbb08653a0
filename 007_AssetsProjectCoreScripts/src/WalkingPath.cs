/*
 * Finds a walking path over colliders on the Ground layer without a prebuilt grid. It explores a
 * square lattice of 0.25-unit steps in XZ around the start and finds the floor height of each new
 * point by raycast. An edge is accepted only if Clear can walk a capsule of the body's size along
 * it in 0.1-unit samples, climbing no more than step per sample. Find first tries a straight line,
 * then runs A* until a point near the target has a clear line to it, and then shortens the result
 * by skipping waypoints. The dictionaries, open list and hit buffer are reused between calls, so
 * an instance runs one search at a time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts
{
    /// <summary>
    /// A* sobre o chão real, sem grade e sem mapa pré-feito:
    /// os pés caminham por pontos descobertos à medida que a busca explora.
    /// As arestas só servem se o corpo cabe entre elas.
    /// </summary>
    public sealed class WalkingPath
    {
        /// <summary>
        /// Lattice spacing of the search in world units.
        /// </summary>
        private const float Cell = 0.25f;
        /// <summary>
        /// Distance between samples along an edge in Clear.
        /// </summary>
        private const float Spacing = 0.1f;
        /// <summary>
        /// Small lift so the ground under the feet does not count as an obstacle.
        /// </summary>
        private const float Skin = 0.02f;

        private readonly float radius;
        private readonly float height;
        private readonly float step;
        private readonly int ground = LayerMask.GetMask("Ground");
        private readonly int obstacles;
        private readonly Dictionary<Vector2Int, Vector3> points = new Dictionary<Vector2Int, Vector3>();
        private readonly Dictionary<Vector2Int, float> costs = new Dictionary<Vector2Int, float>();
        private readonly Dictionary<Vector2Int, Vector2Int> parents = new Dictionary<Vector2Int, Vector2Int>();
        private readonly HashSet<Vector2Int> closed = new HashSet<Vector2Int>();
        private readonly List<Vector2Int> open = new List<Vector2Int>();
        /// <summary>
        /// Fixed hit buffer; RaycastNonAlloc returns at most 32 hits.
        /// </summary>
        private readonly RaycastHit[] supports = new RaycastHit[32];

        public WalkingPath(float radius, float height, float step, int obstacleMask = 0)
        {
            this.radius = radius;
            // Height is at least the diameter, so the top sphere centre of the capsule never sits
            // below the bottom one.
            this.height = Mathf.Max(height, radius * 2f);
            this.step = Mathf.Max(Spacing, step);
            // A mask of 0 means the default Obstacle and Barrier layers.
            this.obstacles = obstacleMask != 0 ? obstacleMask : LayerMask.GetMask("Obstacle", "Barrier");
        }

        /// <summary>Apoio mais alto embaixo do ponto (o que sobe degraus primeiro); falso se o ponto caiu da borda.</summary>
        public bool Ground(Vector3 near, out Vector3 feet)
        {
            feet = near;
            // The ray starts step+Skin above the point and runs 2·step+0.04 down. With step 0.3 it
            // covers 0.32 above the point to 0.32 below it.
            int count = Physics.RaycastNonAlloc(near + Vector3.up * (step + Skin), Vector3.down, supports, step * 2f + 0.04f, ground, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                // Faces with normal.y of 0.55 or less count as walls. Among the rest, the shortest
                // distance wins, which is the highest surface.
                if (supports[i].normal.y <= 0.55f || supports[i].distance >= best) continue;
                best = supports[i].distance;
                feet.y = supports[i].point.y;
            }
            // Only y is replaced in feet; x and z stay as given.
            return !float.IsPositiveInfinity(best);
        }

        public bool Free(Vector3 feet)
        {
            // The lower sphere of the capsule sits Skin above the feet, so touching the floor is
            // not a collision.
            return !Physics.CheckCapsule(feet + Vector3.up * (radius + Skin), feet + Vector3.up * (height - radius + Skin), radius, obstacles, QueryTriggerInteraction.Ignore);
        }

        public bool Clear(Vector3 from, Vector3 to)
        {
            // The start is snapped to the ground; the end is not, and is only compared at the end.
            if (!Ground(from, out from) || !Free(from)) return false;

            // Uses at least one sample. A horizontal gap of 0.25 gives ceil(2.5) = 3 samples.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(new Vector2(from.x, from.z), new Vector2(to.x, to.z)) / Spacing));
            Vector3 previous = from;
            for (int i = 1; i <= steps; i++)
            {
                Vector3 point = Vector3.Lerp(from, to, (float)i / steps);
                // Each sample starts at the previous height, so Ground finds the surface near the
                // current level and follows stairs rather than jumping to a floor above.
                point.y = previous.y;
                if (!Ground(point, out point) || !Free(point) || Mathf.Abs(point.y - previous.y) > step + Skin) return false;

                Vector3 movement = point - previous;
                // The capsule sweep between samples catches thin obstacles that fall between two
                // sample positions.
                if (movement.sqrMagnitude > 0.000001f && Physics.CapsuleCast(previous + Vector3.up * (radius + Skin), previous + Vector3.up * (height - radius + Skin), radius, movement.normalized, movement.magnitude, obstacles, QueryTriggerInteraction.Ignore))
                    return false;
                previous = point;
            }
            // The walk must end within Spacing of the target's height, so a target on another
            // level fails even when the horizontal line is open.
            return Mathf.Abs(previous.y - to.y) < Spacing;
        }

        public bool Find(Vector3 from, Vector3 to, List<Vector3> path, float maxRadius = 6f)
        {
            path.Clear();
            // The target must have ground and room for the body; the start only needs ground.
            if (!Ground(from, out from) || !Ground(to, out to) || !Free(to)) return false;
            // A direct line gives a one-point path: the target.
            if (Clear(from, to)) { path.Add(to); return true; }

            // Clears the state kept from the previous search.
            points.Clear(); costs.Clear(); parents.Clear(); closed.Clear(); open.Clear();
            Vector2Int root = Vector2Int.zero;
            points[root] = from; costs[root] = 0f; open.Add(root);

            // At most 2500 expansions. The open list is scanned linearly for each one.
            for (int budget = 0; open.Count > 0 && budget < 2500; budget++)
            {
                int bestIndex = 0;
                float bestScore = float.PositiveInfinity;
                for (int i = 0; i < open.Count; i++)
                {
                    // Score is the cost so far plus the straight distance to the target.
                    float score = costs[open[i]] + Vector3.Distance(points[open[i]], to);
                    if (score < bestScore) { bestScore = score; bestIndex = i; }
                }

                Vector2Int cell = open[bestIndex];
                open.RemoveAt(bestIndex);
                if (!closed.Add(cell)) continue;

                Vector3 point = points[cell];
                // The goal test is a distance under 0.65 (Cell·2.6) plus a clear line to the
                // target.
                if (Vector3.Distance(point, to) < Cell * 2.6f && Clear(point, to))
                {
                    path.Add(to);
                    // Walks the parents back to the root and then adds the start, building the
                    // path backwards.
                    while (cell != root) { path.Add(points[cell]); cell = parents[cell]; }
                    path.Add(from);
                    path.Reverse();
                    // For each point, the farthest later point with a clear line is kept and the
                    // ones between are dropped. For example, from, a, b, c, to with Clear(from, c)
                    // true becomes from, c, to.
                    for (int i = 0; i < path.Count - 2; i++)
                    {
                        int jump = path.Count - 1;
                        while (jump > i + 1 && !Clear(path[i], path[jump])) jump--;
                        if (jump > i + 1) path.RemoveRange(i + 1, jump - i - 1);
                    }
                    // The start is removed, so the path begins at the first waypoint.
                    path.RemoveAt(0);
                    return true;
                }

                for (int i = 0; i < 4; i++)
                {
                    Vector2Int direction = i == 0 ? Vector2Int.left : i == 1 ? Vector2Int.right : i == 2 ? Vector2Int.up : Vector2Int.down;
                    Vector2Int next = cell + direction;
                    // Limits the search to maxRadius around the start. The default of 6 allows up
                    // to 24 lattice steps along one axis.
                    if (closed.Contains(next) || next.sqrMagnitude * Cell * Cell > maxRadius * maxRadius) continue;

                    // Positions come from the lattice around the start. Height is seeded from the
                    // parent so Ground picks the surface near it.
                    Vector3 target = from + new Vector3(next.x * Cell, 0f, next.y * Cell);
                    target.y = point.y;
                    if (!Ground(target, out target) || !Clear(point, target)) continue;

                    float cost = costs[cell] + Vector3.Distance(point, target);
                    // A known cell is only updated when the new cost is lower.
                    if (costs.TryGetValue(next, out float previous) && previous <= cost) continue;
                    costs[next] = cost;
                    points[next] = target;
                    parents[next] = cell;
                    if (!open.Contains(next)) open.Add(next);
                }
            }
            return false;
        }
    }
}
