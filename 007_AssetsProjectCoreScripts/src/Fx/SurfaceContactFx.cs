/*
 * Plays a short, material-dependent particle burst at a strike point. Spawn lazily creates one
 * host object and cycles through a ring of twelve child particle systems, so each new burst reuses
 * the oldest slot and clears whatever that slot was still showing. Each burst is placed just off
 * the surface facing along the normal, reconfigured for the material by Configure, then filled by
 * Emit with a fixed fan of particles. Configure and Emit are public and accept any particle
 * system.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Combat;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Fx {
    /// <summary>Small material-coloured particle splash where a strike meets a surface.</summary>
    public sealed class SurfaceContactFx : MonoBehaviour {
        /// <summary>
        /// Pool host shared by every Spawn call; OnDestroy and ResetStatics set it to null so the
        /// next Spawn builds a fresh one.
        /// </summary>
        private static SurfaceContactFx instance;

        // The FX script lives in a scene object that a reloaded domain would orphan.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            instance = null;
        }

        /// <summary>
        /// Slots are created lazily; next counts spawns and next % 12 picks the slot, so the 13th
        /// spawn reuses slot 0.
        /// </summary>
        private readonly ParticleSystem[] bursts = new ParticleSystem[12];
        private int next;

        private void OnDestroy() {
            if (instance == this) {
                instance = null;
            }
        }

        public static void Spawn(Vector3 point, Vector3 normal, CombatObstacle.MaterialKind material, int count = -1) {
            // Outside play mode nothing is spawned, so no GameObjects are added to an edited
            // scene.
            if (!Application.isPlaying) {
                return;
            }
            if (instance == null) {
                instance = new GameObject(nameof(SurfaceContactFx)).AddComponent<SurfaceContactFx>();
            }
            int slot = instance.next++ % instance.bursts.Length;
            var ps = instance.bursts[slot];
            if (ps == null) {
                var go = new GameObject("Surface burst");
                go.transform.SetParent(instance.transform, false);
                ps = go.AddComponent<ParticleSystem>();
                instance.bursts[slot] = ps;
            }
            // The previous burst in this slot is stopped and cleared before reuse. The 0.012
            // offset lifts the emitter off the surface, and LookRotation points its local +Z along
            // the normal, which Emit's fan relies on.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.transform.SetPositionAndRotation(point + normal * 0.012f, Quaternion.LookRotation(normal));
            Configure(ps, material);
            // Play comes before Emit; Configure disables emission, so the only particles are the
            // ones Emit adds.
            ps.Play();
            Emit(ps, material, count);
        }

        public static void Configure(ParticleSystem ps, CombatObstacle.MaterialKind material) {
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var wood = material == CombatObstacle.MaterialKind.Wood;
            var metal = material == CombatObstacle.MaterialKind.Metal;
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.8f;
            main.maxParticles = 32;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Three tiers keyed on material: metal is short-lived, small and heavy, wood sits in
            // between, and anything else lives longest, is largest and barely falls.
            main.startLifetime = metal ? 0.28f : wood ? 0.38f : 0.5f;
            main.startSize = metal ? 0.035f : wood ? 0.05f : 0.09f;
            main.gravityModifier = metal ? 1.2f : wood ? 0.8f : 0.15f;
            // Metal sparks are hot; wood chips and stone dust are earthy.
            main.startColor = metal
                ? new Color(1f, 0.76f, 0.3f)
                : wood
                    ? new Color(0.58f, 0.34f, 0.15f)
                    : material == CombatObstacle.MaterialKind.Dirt
                        ? new Color(0.48f, 0.28f, 0.12f, 0.7f)
                        : new Color(0.6f, 0.58f, 0.54f, 0.7f);

            var emission = ps.emission;
            // With emission and shape off, particle count and directions come only from Emit.
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            // Alpha starts full, eases to 0.8 by 30% of life and reaches 0 at death; white colour
            // keys leave startColor unchanged.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.3f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;

            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = StatusFxMaterials.For(metal ? StatusFxShape.Sparkle : wood ? StatusFxShape.WoodDrop : StatusFxShape.MetalGlint);
            // Metal and wood particles stretch along their velocity, with metal at 2.5x length and
            // wood at 1.7x; other materials render as billboards.
            renderer.renderMode = metal || wood ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
            renderer.lengthScale = metal ? 2.5f : 1.7f;
            renderer.velocityScale = 0.025f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var streams = new List<ParticleSystemVertexStream> {
                ParticleSystemVertexStream.Position,
                ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV,
                ParticleSystemVertexStream.AgePercent,
                ParticleSystemVertexStream.StableRandomX,
            };
            renderer.SetActiveVertexStreams(streams);
        }

        public static void Emit(ParticleSystem ps, CombatObstacle.MaterialKind material, int count = -1) {
            var wood = material == CombatObstacle.MaterialKind.Wood;
            var metal = material == CombatObstacle.MaterialKind.Metal;
            if (count < 0) {
                // Default counts are metal 14, wood 9 and anything else 7; an explicit 0 emits
                // nothing.
                count = metal ? 14 : (wood ? 9 : 7);
            }
            for (var i = 0; i < count; i++) {
                // Deterministic fan across the hemisphere over the struck face.
                var a = i * 2.399963f; // golden angle, in radians
                // Each step turns by the golden angle so the directions spread evenly around the
                // axis, and z = 0.65 tilts them toward the emitter's +Z, which is the surface
                // normal. For example, i = 1 gives a ≈ 2.4 rad and dir ≈ (-0.62, 0.57, 0.55).
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0.65f).normalized;
                // Speed depends on material: metal 1.1, wood 0.65, others 0.28.
                var p = new ParticleSystem.EmitParams {
                    position = ps.transform.position,
                    velocity = ps.transform.rotation * dir * (metal ? 1.1f : (wood ? 0.65f : 0.28f)),
                    rotation = i * 137.5f,
                };
                ps.Emit(p, 1);
            }
        }
    }
}
