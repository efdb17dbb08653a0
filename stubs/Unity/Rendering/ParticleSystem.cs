// Stand-in for the Unity engine: ParticleSystem with its modules, MinMaxCurve, MinMaxGradient, Burst,
// EmitParams and Particle, and ParticleSystemRenderer. Plain: the modules keep the values the game
// sets; particles are only counted and aged (spawned by Emit, the emission rate and bursts, moved by
// their velocity, gone at the end of their lifetime), so that play state, particleCount and the stop
// action (destroy or disable once a finished system is empty) behave; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemVertexStream { Position = 0, Normal = 1, Tangent = 2, Color = 3, UV = 4, UV2 = 5, Center = 6, AgePercent = 7, AgeLifetime = 8, StableRandomX = 9, Custom1X = 10 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }

            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public float Evaluate(float time, float lerpFactor = 1f) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerpFactor),
                ParticleSystemCurveMode.Curve => (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier,
                _ => Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier,
            };
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public Color Evaluate(float time, float lerpFactor = 1f) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerpFactor),
                ParticleSystemGradientMode.Gradient => gradientMax?.Evaluate(time) ?? Color.white,
                _ => Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor),
            };
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public Burst(float time, short count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; }
        }

        public struct EmitParams
        {
            internal Vector3? m_position, m_velocity, m_size3D, m_rotation3D;
            internal float? m_size, m_lifetime;
            internal Color32? m_color;
            public Vector3 position { get => m_position ?? default; set => m_position = value; }
            public Vector3 velocity { get => m_velocity ?? default; set => m_velocity = value; }
            public float startSize { get => m_size ?? 0f; set => m_size = value; }
            public Vector3 startSize3D { get => m_size3D ?? default; set => m_size3D = value; }
            public float startLifetime { get => m_lifetime ?? 0f; set => m_lifetime = value; }
            public Color32 startColor { get => m_color ?? default; set => m_color = value; }
            public Vector3 rotation3D { get => m_rotation3D ?? default; set => m_rotation3D = value; }
            public float rotation { get => rotation3D.z; set => m_rotation3D = new Vector3(0f, 0f, value); }
            public bool applyShapeToPosition { get; set; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            /// <summary>
            /// Here this is only the particle's own velocity. In Unity it also includes what the
            /// velocity-over-lifetime and similar modules add.
            /// </summary>
            public Vector3 totalVelocity => velocity;
            public Vector3 rotation3D { get; set; }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public Vector3 startSize3D { get; set; }
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public Color32 startColor { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public uint randomSeed { get; set; }

            float Age01 => startLifetime > 0f ? 1f - remainingLifetime / startLifetime : 0f;
            public Vector3 GetCurrentSize3D(ParticleSystem system) => system.m.sizeEnabled ? startSize3D * system.m.size.Evaluate(Age01) : startSize3D;
            public float GetCurrentSize(ParticleSystem system) => GetCurrentSize3D(system).x;
            public Color32 GetCurrentColor(ParticleSystem system) => system.m.colorEnabled ? (Color32)(startColor * system.m.color.Evaluate(Age01)) : startColor;
        }

        // Every module's values, in one serialized block so that Instantiate copies them.
        [Serializable]
        internal sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true, startSize3D, startRotation3D;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemStopAction stopAction;
            public Transform customSimulationSpace;
            public bool emissionEnabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public Burst[] bursts = Array.Empty<Burst>();
            public bool shapeEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, angle = 25f, radiusThickness = 1f, randomDirectionAmount;
            public Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
            public bool colorEnabled, sizeEnabled, velocityEnabled, limitEnabled, noiseEnabled, rotationEnabled, trailsEnabled, collisionEnabled;
            public MinMaxGradient color = Color.white;
            public MinMaxCurve size = 1f, velocityX, velocityY, velocityZ, orbitalY, radial, limit = 1f, noiseStrength = 1f, noiseScroll, rotationZ;
            public MinMaxCurve bounce = 1f, collisionDampen, lifetimeLoss;
            public ParticleSystemSimulationSpace velocitySpace;
            public float dampen, noiseFrequency = 0.5f;
            public ParticleSystemCollisionType collisionType;
            public LayerMask collidesWith = -1;
        }

        [SerializeField] internal Settings m = new Settings();
        readonly List<Particle> m_particles = new List<Particle>();
        bool m_awoken, m_playing, m_emitting, m_paused;
        float m_time, m_emitDebt;
        /// <summary>
        /// Every system shares one generator with a fixed seed, so runs repeat exactly and
        /// useAutoRandomSeed has no effect. In Unity an automatic seed gives a different result on
        /// each play.
        /// </summary>
        static readonly System.Random s_random = new System.Random(1);
        static readonly List<ParticleSystem> s_all = new List<ParticleSystem>();

        static ParticleSystem() => EngineLoop.AfterLateUpdate += TickAll;
        ParticleSystem() => s_all.Add(this);
        internal override void OnComponentRemoved() => s_all.Remove(this);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);

        public bool isPlaying => m_playing && !m_paused;
        public bool isEmitting => m_playing && m_emitting && !m_paused;
        public bool isStopped => !m_playing && !m_paused;
        public bool isPaused => m_paused;
        public int particleCount => m_particles.Count;
        public float time { get => m_time; set => m_time = Mathf.Max(0f, value); }
        public bool useAutoRandomSeed { get; set; } = true;

        IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Tree(withChildren))
            {
                ps.m_awoken = true;
                if (ps.m_paused) { ps.m_paused = false; continue; }
                if (!ps.m_playing) { ps.m_time = 0f; ps.m_emitDebt = 0f; }
                ps.m_playing = ps.m_emitting = true;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Tree(withChildren))
            {
                ps.m_awoken = true;
                ps.m_emitting = ps.m_paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps.m_particles.Clear(); ps.Finish(); }
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var ps in Tree(withChildren)) { ps.m_awoken = true; if (ps.m_playing) ps.m_paused = true; } }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Tree(withChildren)) ps.m_particles.Clear(); }
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var ps in Tree(withChildren))
            {
                ps.m_awoken = true;
                if (restart) { ps.m_particles.Clear(); ps.m_time = 0f; ps.m_emitDebt = 0f; }
                if (restart || !ps.m_playing) ps.m_playing = ps.m_emitting = true;
                // One step of t seconds is taken whatever fixedTimeStep says; with fixedTimeStep
                // set, Unity splits the time into fixed steps.
                ps.Step(t);
                ps.m_paused = true;
            }
        }

        public void Emit(int count) { for (int i = 0; i < count; i++) Spawn(default); }
        public void Emit(EmitParams emitParams, int count) { for (int i = 0; i < count; i++) Spawn(emitParams); }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);
        public int GetParticles(Particle[] particles, int size)
        {
            int n = Math.Min(Math.Min(size, particles.Length), m_particles.Count);
            m_particles.CopyTo(0, particles, 0, n);
            return n;
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size)
        {
            m_particles.Clear();
            for (int i = 0; i < size && i < particles.Length && m_particles.Count < m.maxParticles; i++)
                if (particles[i].remainingLifetime > 0f) m_particles.Add(particles[i]);
        }

        void Spawn(EmitParams p)
        {
            if (m_particles.Count >= m.maxParticles) return;
            float r = (float)s_random.NextDouble(), t = m.duration > 0f ? m_time / m.duration : 0f;
            bool world = m.simulationSpace == ParticleSystemSimulationSpace.World;
            // The shape module is not read here. A particle starts at the system's position in
            // world space, or at the local origin otherwise, and heads along forward, where Unity
            // places and aims it by the chosen shape. The startSize3D and startRotation3D flags
            // and EmitParams.applyShapeToPosition are also ignored.
            var dir = world ? transform.forward : Vector3.forward;
            float life = p.m_lifetime ?? m.startLifetime.Evaluate(t, r), size = p.m_size ?? m.startSize.Evaluate(t, r);
            m_particles.Add(new Particle
            {
                position = p.m_position ?? (world ? transform.position : Vector3.zero),
                velocity = p.m_velocity ?? dir * m.startSpeed.Evaluate(t, r),
                startSize3D = p.m_size3D ?? new Vector3(size, size, size),
                rotation3D = p.m_rotation3D ?? new Vector3(0f, 0f, m.startRotation.Evaluate(t, r) * Mathf.Rad2Deg),
                startColor = p.m_color ?? (Color32)m.startColor.Evaluate(t, r),
                startLifetime = life,
                remainingLifetime = life,
                randomSeed = (uint)s_random.Next(),
            });
        }

        void Step(float dt)
        {
            if (dt <= 0f) return;
            for (int i = m_particles.Count - 1; i >= 0; i--)
            {
                var p = m_particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_particles.RemoveAt(i); continue; }
                // Particles move only in a straight line at their start velocity. Gravity,
                // velocity over lifetime, limit, noise, rotation and collision settings are stored
                // but never applied, unlike in Unity.
                p.position += p.velocity * dt;
                m_particles[i] = p;
            }
            if (!m_emitting) return;
            float before = m_time;
            m_time += dt;
            if (m.emissionEnabled)
            {
                m_emitDebt += m.rateOverTime.Evaluate(m.duration > 0f ? before / m.duration : 0f, 0.5f) * dt;
                while (m_emitDebt >= 1f) { m_emitDebt -= 1f; Spawn(default); }
                // A burst fires once per cycle, when the cycle time passes its time; cycleCount
                // and repeatInterval are not used. Unity repeats a burst cycleCount times,
                // repeatInterval apart.
                foreach (var b in m.bursts)
                    if (b.time >= before && b.time < m_time) Emit(Mathf.RoundToInt(b.count.Evaluate(0f, (float)s_random.NextDouble())));
            }
            if (m_time >= m.duration)
            {
                if (m.loop) m_time -= m.duration;
                else { m_time = m.duration; m_emitting = false; }
            }
        }

        // The system is done once it emits no more and its last particle is gone.
        void Finish()
        {
            if (!m_playing) return;
            m_playing = false;
            if (m.stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            else if (m.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
            else if (m.stopAction == ParticleSystemStopAction.Callback) gameObject.SendMessage("OnParticleSystemStopped", SendMessageOptions.DontRequireReceiver);
        }

        static void TickAll()
        {
            foreach (var ps in s_all.ToArray())
            {
                if (!IsAlive(ps) || ps.gameObject == null || !ps.gameObject.activeInHierarchy) continue;
                if (!ps.m_awoken) { ps.m_awoken = true; if (ps.m.playOnAwake) ps.Play(false); }
                if (!ps.m_playing || ps.m_paused) continue;
                ps.Step(Time.deltaTime);
                if (!ps.m_emitting && ps.m_particles.Count == 0) ps.Finish();
            }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.m.duration; set => ps.m.duration = value; }
            public bool loop { get => ps.m.loop; set => ps.m.loop = value; }
            public bool playOnAwake { get => ps.m.playOnAwake; set => ps.m.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.m.startLifetime; set => ps.m.startLifetime = value; }
            public MinMaxCurve startSpeed { get => ps.m.startSpeed; set => ps.m.startSpeed = value; }
            public MinMaxCurve startSize { get => ps.m.startSize; set => ps.m.startSize = value; }
            public float startSizeMultiplier { get => ps.m.startSize.constantMax; set => ps.m.startSize.constantMax = value; }
            public bool startSize3D { get => ps.m.startSize3D; set => ps.m.startSize3D = value; }
            public MinMaxCurve startRotation { get => ps.m.startRotation; set => ps.m.startRotation = value; }
            public bool startRotation3D { get => ps.m.startRotation3D; set => ps.m.startRotation3D = value; }
            public MinMaxGradient startColor { get => ps.m.startColor; set => ps.m.startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.m.gravityModifier; set => ps.m.gravityModifier = value; }
            public int maxParticles { get => ps.m.maxParticles; set => ps.m.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.m.simulationSpace; set => ps.m.simulationSpace = value; }
            public Transform customSimulationSpace { get => ps.m.customSimulationSpace; set => ps.m.customSimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.m.scalingMode; set => ps.m.scalingMode = value; }
            public ParticleSystemStopAction stopAction { get => ps.m.stopAction; set => ps.m.stopAction = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.emissionEnabled; set => ps.m.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.m.rateOverTime; set => ps.m.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => ps.m.rateOverTime.constantMax; set => ps.m.rateOverTime.constantMax = value; }
            public void SetBursts(Burst[] bursts) => ps.m.bursts = bursts?.ToArray() ?? Array.Empty<Burst>();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.shapeEnabled; set => ps.m.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.m.shapeType; set => ps.m.shapeType = value; }
            public float radius { get => ps.m.radius; set => ps.m.radius = value; }
            public float radiusThickness { get => ps.m.radiusThickness; set => ps.m.radiusThickness = value; }
            public float angle { get => ps.m.angle; set => ps.m.angle = value; }
            public float randomDirectionAmount { get => ps.m.randomDirectionAmount; set => ps.m.randomDirectionAmount = value; }
            public Vector3 position { get => ps.m.shapePosition; set => ps.m.shapePosition = value; }
            public Vector3 rotation { get => ps.m.shapeRotation; set => ps.m.shapeRotation = value; }
            public Vector3 scale { get => ps.m.shapeScale; set => ps.m.shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.colorEnabled; set => ps.m.colorEnabled = value; }
            public MinMaxGradient color { get => ps.m.color; set => ps.m.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.sizeEnabled; set => ps.m.sizeEnabled = value; }
            public MinMaxCurve size { get => ps.m.size; set => ps.m.size = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.velocityEnabled; set => ps.m.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => ps.m.velocitySpace; set => ps.m.velocitySpace = value; }
            public MinMaxCurve x { get => ps.m.velocityX; set => ps.m.velocityX = value; }
            public MinMaxCurve y { get => ps.m.velocityY; set => ps.m.velocityY = value; }
            public MinMaxCurve z { get => ps.m.velocityZ; set => ps.m.velocityZ = value; }
            public MinMaxCurve orbitalY { get => ps.m.orbitalY; set => ps.m.orbitalY = value; }
            public MinMaxCurve radial { get => ps.m.radial; set => ps.m.radial = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.limitEnabled; set => ps.m.limitEnabled = value; }
            public MinMaxCurve limit { get => ps.m.limit; set => ps.m.limit = value; }
            public float dampen { get => ps.m.dampen; set => ps.m.dampen = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.noiseEnabled; set => ps.m.noiseEnabled = value; }
            public MinMaxCurve strength { get => ps.m.noiseStrength; set => ps.m.noiseStrength = value; }
            public float frequency { get => ps.m.noiseFrequency; set => ps.m.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => ps.m.noiseScroll; set => ps.m.noiseScroll = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.rotationEnabled; set => ps.m.rotationEnabled = value; }
            public MinMaxCurve z { get => ps.m.rotationZ; set => ps.m.rotationZ = value; }
        }

        public struct TrailModule
        {
            readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.trailsEnabled; set => ps.m.trailsEnabled = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem ps;
            internal CollisionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.m.collisionEnabled; set => ps.m.collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => ps.m.collisionType; set => ps.m.collisionType = value; }
            public LayerMask collidesWith { get => ps.m.collidesWith; set => ps.m.collidesWith = value; }
            public MinMaxCurve bounce { get => ps.m.bounce; set => ps.m.bounce = value; }
            public MinMaxCurve dampen { get => ps.m.collisionDampen; set => ps.m.collisionDampen = value; }
            public MinMaxCurve lifetimeLoss { get => ps.m.lifetimeLoss; set => ps.m.lifetimeLoss = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        Mesh[] m_meshes = Array.Empty<Mesh>();
        readonly List<ParticleSystemVertexStream> m_streams = new List<ParticleSystemVertexStream>();

        [field: SerializeField] public ParticleSystemRenderMode renderMode { get; set; }
        [field: SerializeField] public ParticleSystemRenderSpace alignment { get; set; }
        [field: SerializeField] public float velocityScale { get; set; }
        [field: SerializeField] public float lengthScale { get; set; } = 2f;
        [field: SerializeField] public float cameraVelocityScale { get; set; }
        [field: SerializeField] public float maxParticleSize { get; set; } = 0.5f;
        public Mesh mesh { get => m_meshes.Length > 0 ? m_meshes[0] : null; set => m_meshes = value == null ? Array.Empty<Mesh>() : new[] { value }; }
        public int meshCount => m_meshes.Length;
        public int GetMeshes(Mesh[] meshes) { int n = Math.Min(meshes.Length, m_meshes.Length); Array.Copy(m_meshes, meshes, n); return n; }
        public void SetMeshes(Mesh[] meshes) => m_meshes = meshes?.Where(x => x != null).ToArray() ?? Array.Empty<Mesh>();
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { m_streams.Clear(); m_streams.AddRange(streams); }
    }
}
