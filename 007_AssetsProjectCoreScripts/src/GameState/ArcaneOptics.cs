/*
 * Pure 2D mirror math for light beams, with no stored state. A mirror is a flat segment set by its
 * centre, its half-width and a normal, given either as a 45° bearing step or as a yaw in degrees.
 * Reflect turns a beam direction off a mirror. Hit and HitYaw test a ray against a mirror segment,
 * and Receiver tests a ray against a circular target.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>Mirror geometry: bearings step by 45°.
    /// It is pure math, shared by every caller.</summary>
    public static class ArcaneOptics
    {
        public static Vector2 Normal(int bearing)
        {
            // Bearing 0 gives the normal (0,1) and bearing 2 gives (1,0).
            var radians = bearing * Mathf.PI * 0.25f;
            return new Vector2(Mathf.Sin(radians), Mathf.Cos(radians));
        }

        public static Vector2 Reflect(Vector2 incoming, int bearing)
        {
            // Both inputs are normalized, so the result is a unit direction; with bearing 1, an
            // incoming (1,0) leaves as (0,-1).
            return Vector2.Reflect(incoming.normalized, Normal(bearing)).normalized;
        }

        /// <summary>Mirror normal from an arbitrary yaw in degrees.</summary>
        public static Vector2 NormalYaw(float yaw)
        {
            var radians = yaw * Mathf.Deg2Rad;
            return new Vector2(Mathf.Sin(radians), Mathf.Cos(radians));
        }

        public static Vector2 ReflectYaw(Vector2 incoming, float yaw)
        {
            return Vector2.Reflect(incoming.normalized, NormalYaw(yaw)).normalized;
        }

        public static bool HitYaw(Vector2 origin, Vector2 direction, Vector2 centre, float yaw,
            float halfWidth, out float distance)
        {
            return HitNormal(origin, direction, centre, NormalYaw(yaw), halfWidth, out distance);
        }

        public static bool Hit(Vector2 origin, Vector2 direction, Vector2 centre, int bearing,
            float halfWidth, out float distance)
        {
            return HitNormal(origin, direction, centre, Normal(bearing), halfWidth, out distance);
        }

        private static bool HitNormal(Vector2 origin, Vector2 direction, Vector2 centre,
            Vector2 normal, float halfWidth, out float distance)
        {
            var facing = Vector2.Dot(direction, normal);
            distance = 0f;

            // A ray nearly parallel to the mirror's line never reaches it; a negative facing is
            // allowed, so both faces of the mirror count.
            if (Mathf.Abs(facing) < 0.0001f)
            {
                return false;
            }

            distance = Vector2.Dot(centre - origin, normal) / facing;
            // Rejects crossings behind the origin or within 0.025 along the ray, so a beam that
            // starts on a mirror does not hit that mirror again.
            if (distance <= 0.025f)
            {
                return false;
            }

            return (origin + direction * distance - centre).sqrMagnitude <= halfWidth * halfWidth;
        }

        public static bool Receiver(Vector2 origin, Vector2 direction, Vector2 centre,
            float radius, out float distance)
        {
            // The centre is projected onto the ray, so distance runs to the closest approach, not
            // to the circle's edge.
            distance = Vector2.Dot(centre - origin, direction);
            if (distance <= 0.025f)
            {
                return false;
            }

            return (origin + direction * distance - centre).sqrMagnitude <= radius * radius;
        }
    }
}
