/*
 * Keeps a round-robin pool of up to 64 projected scars. Each scar is a unit-cube mesh scaled and
 * oriented by Placement, drawn with a shared material whose per-scar texture, tints and fade are
 * set through one MaterialPropertyBlock. Spawn lazily creates the single host. Put loads the
 * shader on first use, fills the next slot and records the pose relative to the struck collider's
 * transform. Every frame, LateUpdate recomputes each scar's world pose from that anchor, hides
 * scars whose anchor is gone or inactive or whose time is up, and fades them over the final
 * FadeSeconds.
 */
using System;
using Assets.Project.Core.Scripts.Combat;
using UnityEngine;
using UnityEngine.Rendering;

namespace Assets.Project.Core.Scripts.Fx {
    /// <summary>
    /// Fixed-capacity scars on the surfaces that were struck, projected with one shared box
    /// mesh. Each scar stays attached to the obstacle it landed on, so it rides a moving
    /// platform and clears itself when that platform is removed; it fades after
    /// <see cref="Lifetime"/> and the oldest is reused.
    /// </summary>
    public sealed class SurfaceImpactMarks : MonoBehaviour {
        /// <summary>
        /// Expiry is set Lifetime seconds after placement, and the fade runs inside the final
        /// FadeSeconds, so a scar is fully opaque for 40 s and then fades over 5 s.
        /// </summary>
        public const int Capacity = 64;
        public const float Lifetime = 45f;
        public const float FadeSeconds = 5f;

        /// <summary>Reach of the projection box behind/in front of the hit plane.</summary>
        public const float Reach = 0.04f;

        /// <summary>
        /// Lazily created host; Spawn rebuilds it whenever it is null.
        /// </summary>
        private static SurfaceImpactMarks instance;

        // The mark pool is lazily-created scene state; an orphaned instance from a reloaded
        // domain would swallow every spawn.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            instance = null;
        }

        /// <summary>
        /// Mark is a mutable struct, so every access goes through ref to write into the array
        /// rather than into a copy; next is the spawn counter whose remainder by Capacity picks the
        /// slot.
        /// </summary>
        private readonly Mark[] marks = new Mark[Capacity];
        private MaterialPropertyBlock properties;
        private Material material;
        /// <summary>
        /// Static cache, so every scar of every instance shares one mesh.
        /// </summary>
        private static Mesh cube;
        private int next;

        public static void Spawn(Collider surface, Vector3 point, Vector3 normal, Vector3 direction,
                SurfaceMarkKind kind, CombatObstacle.MaterialKind surfaceMaterial, float strength) {
            // Nothing happens outside play mode or without a collider, because each scar needs a
            // transform to anchor to.
            if (!Application.isPlaying || surface == null) {
                return;
            }
            if (instance == null) {
                instance = new GameObject(nameof(SurfaceImpactMarks)).AddComponent<SurfaceImpactMarks>();
            }
            instance.Put(surface, point, normal, direction, kind, surfaceMaterial, strength);
        }

        // The placement rule, isolated so it is testable without a scene: kind-specific
        // orientation, stronger hits scar larger (clamped), and the seed picks the lean.
        public static void Placement(Vector3 point, Vector3 normal, Vector3 direction,
                SurfaceMarkKind kind, float strength, int seed, out Vector3 position, out Quaternion rotation,
                out Vector3 size) {
            // A near-zero normal falls back to Vector3.back. When the strike runs along the
            // normal, the in-surface direction falls back to world right, then world forward, so
            // along ends up a usable unit vector.
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.back;
            var along = Vector3.ProjectOnPlane(direction, normal);
            if (along.sqrMagnitude < 1e-4f) {
                along = Vector3.ProjectOnPlane(Vector3.right, normal);
            }
            if (along.sqrMagnitude < 1e-4f) {
                along = Vector3.ProjectOnPlane(Vector3.forward, normal);
            }
            along.Normalize();
            // Cracks lean only slightly off the strike direction; cuts and punctures take a
            // seeded full spin.
            along = Quaternion.AngleAxis(kind == SurfaceMarkKind.Crack
                ? Hash(seed, 1) * 14f - 7f
                : Hash(seed, 1) * 360f, normal) * along;
            var backward = -normal;
            // Forward points into the surface and up is backward × along, which leaves the box's
            // local X on the strike line, so a Cut's long 0.58 side follows the stroke.
            rotation = Quaternion.LookRotation(backward, Vector3.Cross(backward, along));
            // Example: strength 2 clamps to 1.5 and the seeded jitter multiplies by 0.9 to 1.1, so
            // a crack is at most 0.52 × 1.65 ≈ 0.86 wide. Depth stays 0.08, with half of it on
            // each side of the hit point.
            var boost = Mathf.Clamp(strength, 0.6f, 1.5f) * Mathf.Lerp(0.9f, 1.1f, Hash(seed, 2));
            size = kind switch {
                SurfaceMarkKind.Crack => new Vector3(0.52f * boost, 0.52f * boost, 0.08f),
                SurfaceMarkKind.Cut => new Vector3(0.58f * boost, 0.17f * boost, 0.08f),
                _ => new Vector3(0.16f * boost, 0.16f * boost, 0.08f),
            };
            position = point;
        }

        // Reads as a dark groove in the surface's own light, tinted per material.
        public static void Tints(CombatObstacle.MaterialKind surface, out Color dark, out Color light) {
            // Unlisted materials take the grey default pair; light channels may exceed 1.
            switch (surface) {
                case CombatObstacle.MaterialKind.Wood:
                    dark = new Color(0.24f, 0.15f, 0.09f);
                    light = new Color(1.75f, 1.52f, 1.15f);
                    return;
                case CombatObstacle.MaterialKind.Dirt:
                    dark = new Color(0.26f, 0.17f, 0.10f);
                    light = new Color(1.45f, 1.28f, 1.05f);
                    return;
                case CombatObstacle.MaterialKind.Metal:
                    dark = new Color(0.40f, 0.40f, 0.44f);
                    light = new Color(2.6f, 2.6f, 2.75f);
                    return;
                default:
                    dark = new Color(0.22f, 0.22f, 0.25f);
                    light = new Color(1.75f, 1.72f, 1.65f);
                    return;
            }
        }

        private void Put(Collider surface, Vector3 point, Vector3 normal, Vector3 direction,
                SurfaceMarkKind kind, CombatObstacle.MaterialKind surfaceMaterial, float strength) {
            // If the shader is missing or unsupported, the call returns before next advances, so
            // no slot is used and the load is retried on the next spawn. The property block is
            // created alongside the material because Apply needs it.
            if (material == null) {
                var shader = Resources.Load<Shader>("Fx/SurfaceScar");
                if (shader == null || !shader.isSupported) {
                    return;
                }
                material = new Material(shader) {
                    name = "Surface scars (scene)",
                };
                properties = new MaterialPropertyBlock();
            }

            // Round-robin: spawn 65 lands in slot 0 again, keeping that slot's GameObject and
            // renderer and rewriting only pose, tint, texture and expiry.
            var slot = next++ % Capacity;
            ref var mark = ref marks[slot];
            if (mark.Go == null) {
                mark.Go = new GameObject("Impact scar");
                mark.Go.transform.SetParent(transform, false);
                mark.Go.AddComponent<MeshFilter>().sharedMesh = Cube();
                var renderer = mark.Go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                mark.Renderer = renderer;
            }

            var surfaceTransform = surface.transform;
            // The seed mixes the quantised hit position with the already-advanced counter, so two
            // hits on the same spot still get different lean, size and texture.
            var seed = Mathf.RoundToInt(point.x * 97f) ^ (Mathf.RoundToInt(point.y * 131f) << 8)
                ^ (Mathf.RoundToInt(point.z * 71f) << 16) ^ (next * 7919);
            Placement(point, normal, direction, kind, strength, seed, out var position, out var rotation, out var size);
            var go = mark.Go;
            go.transform.SetPositionAndRotation(position, rotation);
            go.transform.localScale = size;
            mark.Anchor = surfaceTransform;
            // The pose is also stored in the anchor's local space so LateUpdate can follow the
            // surface as it moves or rotates.
            mark.LocalPoint = mark.Anchor.InverseTransformPoint(position);
            mark.LocalRotation = Quaternion.Inverse(mark.Anchor.rotation) * rotation;
            Tints(surfaceMaterial, out mark.Dark, out mark.Light);
            // The seed's low bit picks one of two texture variants per kind.
            mark.Texture = SurfaceScarTextures.Get(kind, seed & 1);
            mark.Expiry = Time.time + Lifetime;
            Apply(ref mark, 1f);
            go.SetActive(true);
        }

        private void Apply(ref Mark mark, float fade) {
            // One block serves every renderer, so it is cleared first and no value from the
            // previous scar carries over.
            properties.Clear();
            properties.SetTexture("_MainTex", mark.Texture);
            properties.SetColor("_Dark", mark.Dark);
            properties.SetColor("_Light", mark.Light);
            properties.SetFloat("_Fade", fade);
            mark.Renderer.SetPropertyBlock(properties);
        }

        private void LateUpdate() {
            var now = Time.time;
            for (var i = 0; i < Capacity; i++) {
                ref var mark = ref marks[i];
                // Unbuilt and hidden slots are skipped; a hidden slot stays hidden until Put
                // reuses it.
                if (mark.Go == null || !mark.Go.activeSelf) {
                    continue;
                }
                // The null test also catches a destroyed anchor, since a destroyed Unity object
                // compares equal to null.
                if (now >= mark.Expiry || mark.Anchor == null || !mark.Anchor.gameObject.activeInHierarchy) {
                    // The surface is gone (removed from play) — leaving the scar behind it
                    // would deface the room, so it goes with it.
                    mark.Go.SetActive(false);
                    continue;
                }
                // Ride the obstacle (dynamic platforms move and rotate).
                mark.Go.transform.SetPositionAndRotation(
                    mark.Anchor.TransformPoint(mark.LocalPoint),
                    mark.Anchor.rotation * mark.LocalRotation);
                var remaining = mark.Expiry - now;
                // Fade only starts inside the final FadeSeconds; with 2 s remaining, the fade is 2
                // / 5 = 0.4.
                if (remaining < FadeSeconds) {
                    Apply(ref mark, remaining / FadeSeconds);
                }
            }
        }

        /// <summary>Shared unit cube — the scar projection box.</summary>
        public static Mesh Cube() {
            if (cube != null) {
                return cube;
            }
            cube = new Mesh {
                name = "Scar projection box",
                hideFlags = HideFlags.DontSave,
            };
            var vertices = new Vector3[8];
            for (var i = 0; i < 8; i++) {
                // Bits 0, 1 and 2 of the index choose the x, y and z corner at ±0.5; for example,
                // i = 6 (binary 110) gives (-0.5, 0.5, 0.5).
                vertices[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            }
            cube.vertices = vertices;
            cube.triangles = new[] {
                0, 2, 1, 1, 2, 3, // -Z
                4, 5, 6, 5, 7, 6, // +Z
                0, 1, 4, 1, 5, 4, // -Y
                2, 6, 3, 3, 6, 7, // +Y
                0, 4, 2, 2, 4, 6, // -X
                1, 3, 5, 3, 7, 5, // +X
            };
            // Bounds match the unit cube centred at the origin.
            cube.bounds = new Bounds(Vector3.zero, Vector3.one);
            return cube;
        }

        internal static float Hash(int seed, int salt) {
            unchecked {
                // Wrap-around is part of the mix. The low 24 bits divided by 2^24 − 1 give a value
                // from 0 to 1 inclusive, always the same for the same seed and salt.
                var h = (uint)(seed * 747796405 + salt * -1403630843);
                h = (h ^ (h >> 16)) * 0x85ebca77;
                h = (h ^ (h >> 13)) * 0xc2b2ae3d;
                return ((h ^ (h >> 16)) & 0xffffff) / 16777215f;
            }
        }

        private void OnDestroy() {
            if (instance == this) {
                instance = null;
            }
            // Scar objects and the runtime material belong to this instance and are destroyed with
            // it; the shared cube mesh is kept.
            for (var i = 0; i < Capacity; i++) {
                if (marks[i].Go != null) {
                    Destroy(marks[i].Go);
                }
            }
            if (material != null) {
                Destroy(material);
            }
        }

        /// <summary>
        /// Anchor, LocalPoint and LocalRotation give the pose each frame; Dark, Light and Texture
        /// are reapplied by Apply while the scar fades.
        /// </summary>
        private struct Mark {
            public GameObject Go;
            public Renderer Renderer;
            public Transform Anchor;
            public Vector3 LocalPoint;
            public Quaternion LocalRotation;
            public float Expiry;
            public Color Dark;
            public Color Light;
            public Texture2D Texture;
        }
    }
}
