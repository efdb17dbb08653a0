using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Fx
{
    /// <summary>
    /// A character's visible suffering. One rig per affliction, parented under the character and
    /// playing for as long as the afflicted flag stays standing: fire on the body that is burning,
    /// red beads at every wound, green bubbles rising off the skin, and a gout of green on a cough.
    ///
    /// It owns every object it makes. The emitters render through <see cref="StatusFxMaterials"/>.
    /// <see cref="Step"/> exists so EditMode can cook the emitters to any point of the effect
    /// without a play loop.
    /// </summary>
    public class StatusFxRig : MonoBehaviour
    {
        /// <summary>
        /// The weight scales the flame rate per part. The names must match bone names exactly, and
        /// Bleeding and Poisoned pick their parts by these same names.
        /// </summary>
        static readonly Dictionary<string, float> BodyParts = new Dictionary<string, float>
        {
            { "chest", 1.0f },
            { "face", 0.8f },
            { "left_arm_bottom", 0.45f },
            { "right_arm_bottom", 0.45f },
            { "left_arm_top", 0.30f },
            { "right_arm_top", 0.30f },
            { "left_leg_top", 0.35f },
            { "right_leg_top", 0.35f },
            { "left_leg_bottom", 0.30f },
            { "right_leg_bottom", 0.30f }
        };

        /// <summary>
        /// The renderer packs these streams in this order. The particle materials' shaders read
        /// them in the same order.
        /// </summary>
        static readonly List<ParticleSystemVertexStream> Streams = new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position,
            ParticleSystemVertexStream.Color,
            ParticleSystemVertexStream.UV,
            ParticleSystemVertexStream.AgePercent,
            ParticleSystemVertexStream.StableRandomX
        };

        /// <summary>
        /// burst is the number of particles emitted at once on each Play. Zero means none, and each
        /// repeated Play emits the burst again.
        /// </summary>
        readonly List<(ParticleSystem ps, int burst)> _systems = new List<(ParticleSystem, int)>();
        ParticleSystem _puffCloud;
        ParticleSystem _puffBubbles;
        Light _light;
        float _lightBase;
        float _lightLevel;
        float _clock;
        bool _playing;

        public StatusFxKind Kind { get; private set; }

        public bool IsPlaying => _playing;

        struct Part
        {
            public Transform Bone;
            /// <summary>
            /// Axis-aligned in the bone's own space. A rotated mesh therefore gets a larger box
            /// than its own bounds.
            /// </summary>
            public Bounds Local;
            public float Weight;
            public string Name;
        }

        public static StatusFxRig Create(Transform owner, StatusFxKind kind)
        {
            var go = new GameObject("StatusFx_" + kind);
            go.transform.SetParent(owner, false);
            var rig = go.AddComponent<StatusFxRig>();
            rig.Kind = kind;
            // Kind is set first because Build chooses what to make from it.
            rig.Build(owner);
            return rig;
        }

        public void Play()
        {
            _playing = true;
            foreach (var (ps, burst) in _systems)
            {
                if (ps == null)
                {
                    continue;
                }
                ps.Play(false);
                if (burst > 0)
                {
                    // The bursts, if the emitter was not standing by, light the body NOW instead
                    // of trickling out over the next half second.
                    ps.Emit(burst);
                }
            }
            if (_light != null)
            {
                _light.enabled = true;
            }
        }

        /// <summary>Stop mid-flight; existing particles run out their own lifetime.</summary>
        public void Stop(bool clear = false)
        {
            _playing = false;
            foreach (var (ps, _) in _systems)
            {
                if (ps == null)
                {
                    continue;
                }
                ps.Stop(false, clear ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting);
            }
            if (clear)
            {
                _lightLevel = 0f;
                if (_light != null)
                {
                    _light.enabled = false;
                }
            }
        }

        /// <summary>
        /// One plume, from the player's own face. Direction is a unit vector from the mouth.
        /// Works while the rig is still waiting for ignition (the normal case).
        /// </summary>
        public void Puff(Vector3 mouth, Vector3 direction, float strength = 1f)
        {
            // Only the cough rig has these emitters, and both are built together, so checking one
            // covers both.
            if (_puffCloud == null)
            {
                return;
            }
            // LookRotation has no heading for a zero vector, so a missing direction falls back to
            // the rig's forward.
            if (direction.sqrMagnitude < 1e-6f)
            {
                direction = transform.forward;
            }
            var rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            _puffCloud.transform.SetPositionAndRotation(mouth, rotation);
            _puffBubbles.transform.SetPositionAndRotation(mouth, rotation);
            // At strength 1 this is 9 cloud and 5 bubble particles. RoundToInt rounds halves to
            // even, so strength 0.5 gives 4 and 2.
            _puffCloud.Emit(Mathf.RoundToInt(9f * strength));
            _puffBubbles.Emit(Mathf.RoundToInt(5f * strength));
        }

        void Update()
        {
            Flicker(Time.deltaTime);
        }

        void OnDestroy()
        {
            // emitters and the light parented under the character's bones are not children of
            // this object; they go too
            foreach (var (ps, _) in _systems)
            {
                // The cough emitters sit under this object and are destroyed with it. Only those
                // placed under bones are destroyed by hand.
                if (ps != null && ps.transform.parent != transform)
                {
                    Discard(ps.gameObject);
                }
            }
            if (_light != null)
            {
                Discard(_light.gameObject);
            }
        }

        static void Discard(GameObject go)
        {
            // Destroy is not allowed outside play mode, so edit-time rigs need DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(go);
            }
            else
            {
                DestroyImmediate(go);
            }
        }

        /// <summary>
        /// Advance every emitter and the light by simulated time. Used by EditMode, where there
        /// is no play loop to do it.
        /// </summary>
        public void Step(float dt)
        {
            foreach (var (ps, _) in _systems)
            {
                if (ps != null)
                {
                    ps.Simulate(dt, false, false, false);
                }
            }
            Flicker(dt);
        }

        // --- The rig itself ------------------------------------------------------------------

        void Flicker(float dt)
        {
            if (_light == null)
            {
                return;
            }
            _clock += dt;
            // Fades up at 6 per second, about 0.17 s to full, and down at 2.5 per second, 0.4 s
            // from full. Stop(true) skips the fade-out by zeroing the level.
            _lightLevel = Mathf.MoveTowards(_lightLevel, _playing ? 1f : 0f, dt * (_playing ? 6f : 2.5f));
            // Ranges from about 0.70 to 1.16, so with a base of 1.6 the intensity peaks near 1.86.
            var flutter = 0.78f + 0.3f * Mathf.PerlinNoise(_clock * 9f, 0.37f) + 0.08f * Mathf.Sin(_clock * 31f);
            _light.intensity = _lightBase * flutter * _lightLevel;
            // The light is switched off once it is effectively dark, so a stopped fire costs
            // nothing to render.
            _light.enabled = _lightLevel > 0.001f;
        }

        void Build(Transform owner)
        {
            var parts = FindParts(owner);
            switch (Kind)
            {
                case StatusFxKind.Burning:
                    BuildBurning(parts);
                    return;
                case StatusFxKind.Bleeding:
                    BuildBleeding(parts);
                    return;
                case StatusFxKind.Poisoned:
                    BuildPoisoned(parts);
                    return;
                case StatusFxKind.Cough:
                    // Cough ignores the parts. Its plumes are placed by each Puff call.
                    BuildCough();
                    return;
            }
        }

        /// <summary>
        /// The character's own meshes, keyed by the name of the bone that carries each.
        /// </summary>
        static List<Part> FindParts(Transform owner)
        {
            var parts = new List<Part>();
            foreach (var filter in owner.GetComponentsInChildren<MeshFilter>(true))
            {
                var bone = filter.transform.parent;
                if (bone == null || filter.sharedMesh == null)
                {
                    continue;
                }
                var name = bone.name;
                // Only the first mesh found under each known bone name counts, and inactive
                // children are included. Parts whose names are not in BodyParts get no effect.
                if (BodyParts.TryGetValue(name, out var weight) && !parts.Exists(p => p.Name == name))
                {
                    parts.Add(new Part { Bone = bone, Local = BoundsIn(bone, filter), Weight = weight, Name = name });
                }
            }

            if (parts.Count == 0)
            {
                // no bone names found: fall back to the whole owner, two parts over its bounds
                var box = new Bounds();
                // The flag does the same job: encapsulating into a default Bounds would always
                // include the owner's origin.
                var any = false;
                foreach (var filter in owner.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null)
                    {
                        continue;
                    }
                    var b = BoundsIn(owner, filter);
                    if (!any)
                    {
                        box = b;
                        any = true;
                    }
                    else
                    {
                        box.Encapsulate(b);
                    }
                }
                if (!any)
                {
                    box = new Bounds(Vector3.up * 0.4f, new Vector3(0.4f, 0.8f, 0.4f));
                }
                // This fallback always leaves at least a chest and a face, so Main below never
                // indexes an empty list.
                parts.Add(new Part { Bone = owner, Local = box, Weight = 1f, Name = "chest" });
                // Worked number: the default box (centre y 0.4, size 0.4×0.8×0.4) gives a face
                // centred at y 0.64 with size 0.24×0.48×0.24.
                parts.Add(new Part { Bone = owner, Local = new Bounds(box.center + Vector3.up * box.extents.y * 0.6f, box.size * 0.6f), Weight = 0.8f, Name = "face" });
            }
            return parts;
        }

        /// <summary>All eight corners of a mesh filter's bounds, in the target transform's space.</summary>
        static Bounds BoundsIn(Transform space, MeshFilter filter)
        {
            var b = filter.sharedMesh.bounds;
            var encapsulated = new Bounds();
            for (var i = 0; i < 8; i++)
            {
                // Bit 0 of i picks x, bit 1 picks y, and i below 4 picks z, so the eight values of
                // i cover every corner exactly once.
                var corner = new Vector3(i % 2 == 0 ? b.min.x : b.max.x, i / 2 % 2 == 0 ? b.min.y : b.max.y, i < 4 ? b.min.z : b.max.z);
                var local = space.InverseTransformPoint(filter.transform.TransformPoint(corner));
                if (i == 0)
                {
                    // Seeded from the first corner, not from a default Bounds, which would drag
                    // the origin of the space into the box.
                    encapsulated = new Bounds(local, Vector3.zero);
                }
                else
                {
                    encapsulated.Encapsulate(local);
                }
            }
            return encapsulated;
        }

        void BuildBurning(List<Part> parts)
        {
            foreach (var part in parts)
            {
                var size = part.Local.size;
                // The largest face area times 650 times the weight, held to 4..18 per second. A
                // 0.3×0.4×0.2 chest gives 0.12×650 = 78, held to 18. A 0.1×0.3×0.1 forearm gives
                // 0.03×650×0.45 ≈ 8.8.
                var rate = Mathf.Clamp(Mathf.Max(size.x * size.y, Mathf.Max(size.x * size.z, size.y * size.z)) * 650f * part.Weight, 4f, 18f);
                var width = Mathf.Clamp(Mathf.Max(size.x, size.y) * 0.95f, 0.09f, 0.21f);
                var flames = Emitter(part.Bone, part.Local.center, size * 0.8f, StatusFxShape.Flame, "Flames_" + part.Name, 48);
                Configure(flames, rate,
                    new Vector2(0.30f, 0.52f), new Vector2(width * 0.75f, width * 1.15f),
                    Color.white, new Color(1f, 0.88f, 0.78f),
                    new Vector2(0.6f, 1.05f), spread: 0.08f, gravity: 0f, noise: 0.12f,
                    sizeCurve: Curve((0f, 0.5f), (0.2f, 1f), (1f, 0.35f)));
                // Emitted in one go on Play: ceil(18×0.35) = 7 for that chest and ceil(8.8×0.35) =
                // 4 for that forearm.
                _systems.Add((flames, Mathf.CeilToInt(rate * 0.35f)));
            }

            var chestPart = Main(parts, "chest");
            var facePart = Main(parts, "face");

            var embers = Emitter(chestPart.Bone, chestPart.Local.center, chestPart.Local.size * 1.3f, StatusFxShape.Ember, "Embers", 40);
            Configure(embers, 10f,
                new Vector2(0.55f, 1.1f), new Vector2(0.022f, 0.04f),
                Color.white, new Color(1f, 0.85f, 0.7f),
                new Vector2(0.7f, 1.5f), spread: 0.25f, gravity: 0f, noise: 0.6f,
                sizeCurve: Curve((0f, 1f), (1f, 0.4f)));
            _systems.Add((embers, 8));

            // smoke pours up off the head only
            var head = facePart.Local.center + Vector3.up * facePart.Local.extents.y * 0.9f;
            var smoke = Emitter(facePart.Bone, head, new Vector3(facePart.Local.size.x * 0.8f, 0.04f, facePart.Local.size.z * 0.8f), StatusFxShape.Smoke, "Smoke", 24);
            Configure(smoke, 4f,
                new Vector2(0.9f, 1.4f), new Vector2(0.14f, 0.24f),
                new Color(0.2f, 0.18f, 0.17f, 0.6f), new Color(0.32f, 0.28f, 0.26f, 0.5f),
                new Vector2(0.35f, 0.6f), spread: 0.08f, gravity: 0f, noise: 0.15f,
                sizeCurve: Curve((0f, 0.45f), (1f, 1.4f)), randomRotation: true);
            _systems.Add((smoke, 3));

            // an actual hearth to stand near
            var lightGo = new GameObject("FireLight");
            lightGo.transform.SetParent(chestPart.Bone, false);
            // Pushed 0.15 along the chest bone's z axis, off the body's centre.
            lightGo.transform.localPosition = chestPart.Local.center + new Vector3(0f, 0f, 0.15f);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.55f, 0.2f);
            _light.range = 2.2f;
            _light.shadows = LightShadows.None;
            _lightBase = 1.6f;
            // The light stays dark until Flicker raises it after Play.
            _light.intensity = 0f;
            _light.enabled = false;
        }

        void BuildBleeding(List<Part> parts)
        {
            foreach (var part in parts)
            {
                // Blood comes only from the chest, the face and the forearms.
                if (part.Name != "chest" && part.Name != "left_arm_bottom" && part.Name != "right_arm_bottom" && part.Name != "face")
                {
                    continue;
                }
                var rate = part.Name == "chest" ? 7f : 3.5f;
                var drops = Emitter(part.Bone, part.Local.center, part.Local.size * 0.8f, StatusFxShape.Drop, "Drops_" + part.Name, 24);
                Configure(drops, rate,
                    new Vector2(0.45f, 0.8f), new Vector2(0.045f, 0.075f),
                    new Color(0.7f, 0.04f, 0.06f), new Color(0.42f, 0f, 0.03f),
                    Vector2.zero, spread: 0f, gravity: 1.6f, noise: 0f,
                    sizeCurve: Curve((0f, 1f), (1f, 0.7f)));
                // a bead does not start from rest: the wound is what it is squeezed out of
                var main = drops.main;
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
                // and it leaves the wound in any direction
                var shape = drops.shape;
                // Fully random directions, so each bead takes its own path before gravity bends it
                // down.
                shape.randomDirectionAmount = 1f;
                _systems.Add((drops, part.Name == "chest" ? 6 : 2));
            }
        }

        void BuildPoisoned(List<Part> parts)
        {
            foreach (var part in parts)
            {
                // The chest can get both bubbles and a wisp. Bubble rates are 6.4, 4.8 and 2.4 per
                // second after the 1.6 factor.
                if (part.Name == "chest" || part.Name == "face" || part.Name.EndsWith("_arm_bottom"))
                {
                    var rate = part.Name == "chest" ? 4f : part.Name == "face" ? 3f : 1.5f;
                    var bubbles = Emitter(part.Bone, part.Local.center, part.Local.size * 1.05f, StatusFxShape.Bubble, "Bubbles_" + part.Name, 24);
                    Configure(bubbles, rate * 1.6f,
                        new Vector2(0.7f, 1.2f), new Vector2(0.06f, 0.11f),
                        new Color(0.68f, 1f, 0.3f, 0.95f), new Color(0.45f, 0.86f, 0.18f, 0.9f),
                        new Vector2(0.22f, 0.42f), spread: 0.05f, gravity: 0f, noise: 0.15f,
                        sizeCurve: Curve((0f, 0.5f), (0.2f, 1f), (1f, 1.05f)));
                    _systems.Add((bubbles, part.Name == "chest" ? 4 : 2));
                }

                if (part.Name == "chest" || part.Name.EndsWith("_leg_top"))
                {
                    // a wisp that curls up and off the chest and thighs
                    var wisp = Emitter(part.Bone, part.Local.center, part.Local.size * 1.1f, StatusFxShape.Cloud, "Wisps_" + part.Name, 16);
                    Configure(wisp, part.Name == "chest" ? 3.5f : 2f,
                        new Vector2(1.1f, 1.7f), new Vector2(0.13f, 0.21f),
                        new Color(0.46f, 0.78f, 0.2f, 0.9f), new Color(0.32f, 0.6f, 0.14f, 0.85f),
                        new Vector2(0.12f, 0.28f), spread: 0.06f, gravity: 0f, noise: 0.1f,
                        sizeCurve: Curve((0f, 0.5f), (1f, 1.5f)), randomRotation: true);
                    _systems.Add((wisp, 2));
                }
            }
        }

        /// <summary>
        /// A gout of green straight out of the face. Two combined cones so it reads as BLOW from
        /// a distance and as a cloud up close.
        /// </summary>
        void BuildCough()
        {
            _puffCloud = Emitter(transform, Vector3.zero, Vector3.zero, StatusFxShape.Cloud, "CoughCloud", 40);
            // A rate of zero means Play never sprays on its own. Particles come only from Puff's
            // Emit calls.
            Configure(_puffCloud, 0f,
                new Vector2(0.7f, 1.1f), new Vector2(0.12f, 0.22f),
                new Color(0.62f, 0.92f, 0.28f, 0.95f), new Color(0.45f, 0.78f, 0.2f, 0.9f),
                Vector2.zero, spread: 0f, gravity: -0.08f, noise: 0.1f,
                sizeCurve: Curve((0f, 0.4f), (0.3f, 1f), (1f, 1.6f)), randomRotation: true);
            ConePuff(_puffCloud, angle: 24f, speed: new Vector2(0.5f, 1f));

            _puffBubbles = Emitter(transform, Vector3.zero, Vector3.zero, StatusFxShape.Bubble, "CoughBubbles", 20);
            Configure(_puffBubbles, 0f,
                new Vector2(0.5f, 0.8f), new Vector2(0.03f, 0.06f),
                new Color(0.7f, 1f, 0.32f, 0.95f), new Color(0.5f, 0.88f, 0.2f, 0.9f),
                Vector2.zero, spread: 0f, gravity: -0.5f, noise: 0.2f,
                sizeCurve: Curve((0f, 0.6f), (1f, 1f)));
            ConePuff(_puffBubbles, angle: 30f, speed: new Vector2(0.3f, 0.6f));

            // listed without a burst so Play, Stop and Step reach both plumes too
            _systems.Add((_puffCloud, 0));
            _systems.Add((_puffBubbles, 0));
        }

        static void ConePuff(ParticleSystem ps, float angle, Vector2 speed)
        {
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = angle;
            shape.radius = 0.02f;
            shape.scale = Vector3.one;
            // The cone's scale is reset to one because Emitter gave these zero-sized boxes a floor
            // scale of 0.01, and keeping that would also shrink the 0.02 m radius and the cone's
            // spread.
            shape.position = Vector3.zero;
            var main = ps.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
            // a shot of breath does not coast: it is knocked straight out of the mouth and it
            // stops where it meets still air, the way any other cloud stops
            var drag = ps.limitVelocityOverLifetime;
            drag.enabled = true;
            // Anything faster than 0.15 m/s has part of its excess removed as it flies, so the
            // 0.5–1 m/s start speed quickly settles into a drift.
            drag.limit = new ParticleSystem.MinMaxCurve(0.15f);
            drag.dampen = 0.08f;
        }

        // --- Helpers -------------------------------------------------------------------------

        static Part Main(List<Part> parts, string name)
        {
            foreach (var part in parts)
            {
                if (part.Name == name)
                {
                    return part;
                }
            }
            // When the named part is missing, the effect lands on whichever part was found first.
            return parts[0];
        }

        /// <summary>
        /// One emitter parented under a body point, spraying over its bounds. Stopped and cleared
        /// until the rig plays.
        /// </summary>
        static ParticleSystem Emitter(Transform parent, Vector3 localCenter, Vector3 box, StatusFxShape shape, string name, int maxParticles)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localCenter;
            var ps = go.AddComponent<ParticleSystem>();
            // AddComponent has already woken the system with its default play-on-awake, so it is
            // stopped and cleared before any settings are written.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.duration = 1f;
            main.maxParticles = maxParticles;
            // World simulation leaves emitted particles behind as the body moves, so flames trail
            // a running character.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Hierarchy scaling lets the effects follow the character's scale.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // the parent transform carries all the motion; emit exactly where it is
            main.startSpeed = 0f;

            var shapeModule = ps.shape;
            shapeModule.shapeType = ParticleSystemShapeType.Box;
            // A zero-sized box is floored at 1 cm on each axis.
            shapeModule.scale = Vector3.Max(box, Vector3.one * 0.01f);

            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = StatusFxMaterials.For(shape);
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.maxParticleSize = 1f;
            renderer.SetActiveVertexStreams(Streams);
            return ps;
        }

        /// <summary>
        /// The baseline ribbon shared by all four kinds, with the few numbers that give a
        /// particular kind its character. Size is fraction-of-start-size over particle life;
        /// rise and spread are absolute m/s.
        /// </summary>
        static void Configure(ParticleSystem ps, float rate, Vector2 life, Vector2 size,
            Color colorA, Color colorB, Vector2 rise, float spread, float gravity, float noise,
            AnimationCurve sizeCurve, bool randomRotation = false)
        {
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startColor = new ParticleSystem.MinMaxGradient(colorA, colorB);
            main.gravityModifier = gravity;
            // Start rotation here is in radians, a full turn when randomised.
            main.startRotation = randomRotation ? new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f) : new ParticleSystem.MinMaxCurve(0f);

            var emission = ps.emission;
            emission.rateOverTime = rate;

            // world space, so the plume keeps its heading while the emitter moves beneath it
            var velocity = ps.velocityOverLifetime;
            // The velocity module is off only when there is no rise and no spread, as with blood
            // drops, which then fall by gravity alone.
            velocity.enabled = rise != Vector2.zero || spread > 0f;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-spread, spread);
            velocity.y = new ParticleSystem.MinMaxCurve(rise.x, rise.y);
            velocity.z = new ParticleSystem.MinMaxCurve(-spread, spread);

            var turbulence = ps.noise;
            turbulence.enabled = noise > 0f;
            turbulence.strength = noise;
            turbulence.frequency = 1.4f;
            turbulence.scrollSpeed = 0.6f;

            var sizeModule = ps.sizeOverLifetime;
            sizeModule.enabled = true;
            // The curve multiplies the start size over life: 1 is the size at birth.
            sizeModule.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);
        }

        static AnimationCurve Curve(params (float t, float v)[] keys)
        {
            var curve = new AnimationCurve();
            foreach (var (t, v) in keys)
            {
                curve.AddKey(new Keyframe(t, v));
            }
            for (var i = 0; i < curve.length; i++)
            {
                // Each key gets smoothed tangents so the size eases through it. AddKey rejects a
                // second key at the same time, so duplicate t values are dropped.
                curve.SmoothTangents(i, 0f);
            }
            return curve;
        }
    }
}
