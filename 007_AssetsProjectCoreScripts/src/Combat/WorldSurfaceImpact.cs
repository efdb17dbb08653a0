using Assets.Project.Core.Scripts.Fx;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>The single entry for a weapon striking world geometry: effects, marks
    /// and sound. A bespoke feature subscribes for its own contact FX/simulation
    /// without making this core impact system know any individual prefab.</summary>
    public static class WorldSurfaceImpact
    {
        public static event System.Action<Collider, Vector3, float> Contact;

        /// <summary>
        /// This drops subscribers left from a previous run when Play Mode starts without a domain
        /// reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => Contact = null;

        public static void Apply(RaycastHit hit, SurfaceMarkKind kind, Vector3 direction,
            float strength = 1f, bool metalWeapon = false)
        {
            // A hit without a collider produces no effect, mark, sound or Contact.
            if (hit.collider == null) return;
            CombatObstacle.MaterialKind material = CombatObstacle.MaterialOf(hit.collider, hit.point);
            SurfaceContactFx.Spawn(hit.point, hit.normal, material);
            if (metalWeapon && material == CombatObstacle.MaterialKind.Mineral)
                // The two-tone sparks the metal doors answer with; mineral walls
                // keep their heavier scatter above.
                SurfaceContactFx.Spawn(hit.point, hit.normal, CombatObstacle.MaterialKind.Metal, 6);
            SurfaceImpactMarks.Spawn(hit.collider, hit.point, hit.normal, direction,
                kind, material, strength);
            Audio.Sfx.Play(CombatObstacle.ContactSound(material, metalWeapon), hit.point);
            if (Contact == null) return;
            // Each subscriber runs separately, so one that throws is logged and the rest still
            // run. Contact fires after the built-in effects and sound.
            foreach (System.Action<Collider, Vector3, float> callback in Contact.GetInvocationList())
            {
                try { callback(hit.collider, hit.point, strength); }
                catch (System.Exception exception) { Debug.LogException(exception); }
            }
        }
    }
}
