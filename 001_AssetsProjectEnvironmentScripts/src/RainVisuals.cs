/*
 * Builds and drives the rain visuals under one root object. Drops are a world-space particle
 * system kept in a box just ahead of and above the camera. Ground splashes and water rings come
 * from two burst systems fed only by explicit Emit calls, and an optional ring-shaped curtain mesh
 * follows the camera in heavy rain. The constructor creates everything once; Tick must then be
 * called each frame with rain strength in 0..1, wind, a RainCover and the frame time, and it
 * retunes speed, size, emission and curtain alpha from those. WeatherMaterials supplies shared
 * materials, cached per shape, and if the drop material is missing only the empty root exists and
 * Tick does nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Assets.Project.Environment.Scripts
{
    // Chuva visível: gotas (GPU, perto da câmera, com vento), mini-splashes no chão e
    // anéis na água (conforme o RainCover), e a parede de chuva de tempestade (anel de mesh
    // em volta da câmera). Materiais feitos em código (WeatherMaterials); sem o material das
    // gotas nada é criado.
    public sealed class RainVisuals
    {
        /// <summary>
        /// Emission rate at rain = 1; Tick scales it by rain^1.3, so rain 0.5 gives about 3400 ×
        /// 0.406 ≈ 1380 drops per second.
        /// </summary>
        public const float MaxDropRate = 3400f;
        /// <summary>
        /// Width and depth in metres of the emitter box the drops spawn from, centred BoxAhead
        /// metres in front of the camera.
        /// </summary>
        public const float BoxSize = 34f;
        /// <summary>
        /// Height of the emitter above the camera; Tick sets drop lifetime so a drop falls about
        /// twice this distance.
        /// </summary>
        public const float BoxHeight = 13f;
        public const float BoxAhead = 7f;
        /// <summary>
        /// Splash attempts per second at rain = 1, scaled by rain^1.1 and accumulated in
        /// _splashCarry.
        /// </summary>
        public const float SplashRate = 240f;
        /// <summary>
        /// Radius in metres around the focus point inside which splash positions are picked.
        /// </summary>
        public const float SplashRadius = 13f;
        /// <summary>
        /// Curtain ring radius and height in metres; Tick sinks the ring by 30% of the height below
        /// the camera.
        /// </summary>
        private const float CurtainRadius = 27f;
        private const float CurtainHeight = 56f;
        /// <summary>
        /// Besides the ring's resolution, this also caps how many splash attempts EmitSplashes
        /// makes per call.
        /// </summary>
        private const int CurtainSegments = 40;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Vertex streams given to every particle renderer, so the weather shader receives
        /// position, colour, UV and each particle's normalised age.
        /// </summary>
        private static readonly List<ParticleSystemVertexStream> Streams = new()
        {
            ParticleSystemVertexStream.Position,
            ParticleSystemVertexStream.Color,
            ParticleSystemVertexStream.UV,
            ParticleSystemVertexStream.AgePercent,
        };

        private readonly Transform _root;
        private readonly ParticleSystem _drops;
        private readonly ParticleSystem _splashes;
        private readonly ParticleSystem _rings;
        private readonly Transform _curtain;
        private readonly MeshRenderer _curtainRenderer;
        private readonly Mesh _curtainMesh;
        /// <summary>
        /// Reused each frame to push the curtain's faded colour without creating a material
        /// instance.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new();
        /// <summary>
        /// Fractional splash count left over between frames, so low rates still produce splashes
        /// over several frames.
        /// </summary>
        private float _splashCarry;
        /// <summary>
        /// Reused emit parameters; velocity, position, lifetime, size and colour are all set again
        /// before each Emit.
        /// </summary>
        private ParticleSystem.EmitParams _emit;

        /// <summary>
        /// False only when the drop material could not be created; Tick then returns immediately.
        /// </summary>
        public bool Valid => _drops != null;

        public RainVisuals(Transform parent)
        {
            // Created before the material check so Dispose has a root to destroy even when nothing
            // else was built.
            _root = new GameObject("RainVisuals").transform;
            _root.SetParent(parent, false);

            var dropMaterial = WeatherMaterials.For(WeatherShape.Drop);
            if (dropMaterial == null)
            {
                return;
            }

            _drops = CreateDrops(_root, dropMaterial);
            // Splash and ring systems are null when their material is missing.
            _splashes = CreateBurst(_root, "Splashes", WeatherMaterials.For(WeatherShape.Splash),
                ParticleSystemRenderMode.Billboard, 700);
            _rings = CreateBurst(_root, "Rings", WeatherMaterials.For(WeatherShape.Ring),
                ParticleSystemRenderMode.HorizontalBillboard, 400);

            var curtainMaterial = WeatherMaterials.For(WeatherShape.Curtain);
            if (curtainMaterial != null)
            {
                var go = new GameObject("RainCurtain");
                go.transform.SetParent(_root, false);
                // The curtain starts hidden; Tick enables it only once rain is strong enough for
                // its alpha to matter.
                _curtainMesh = BuildCurtainMesh(CurtainRadius, CurtainHeight, CurtainSegments);
                go.AddComponent<MeshFilter>().sharedMesh = _curtainMesh;
                _curtainRenderer = go.AddComponent<MeshRenderer>();
                _curtainRenderer.sharedMaterial = curtainMaterial;
                _curtainRenderer.shadowCastingMode = ShadowCastingMode.Off;
                _curtainRenderer.receiveShadows = false;
                _curtainRenderer.enabled = false;
                _curtain = go.transform;
            }
        }

        /// <summary>
        /// The mesh is generated in code and is not destroyed with its GameObject, so it is
        /// destroyed explicitly; destroying the root removes all child systems, while the materials
        /// stay in the shared WeatherMaterials cache.
        /// </summary>
        public void Dispose()
        {
            if (_curtainMesh != null) { Object.Destroy(_curtainMesh); }
            if (_root != null) { Object.Destroy(_root.gameObject); }
        }

        public void Tick(Camera camera, Vector3 focus, float rain, Vector2 wind,
            RainCover cover, float dt)
        {
            if (!Valid || camera == null)
            {
                return;
            }

            // Flattens the camera's forward onto the ground plane; when the camera looks straight
            // down or up, its up vector is flattened instead so the box still has a horizontal
            // direction to sit in.
            var camTransform = camera.transform;
            var forward = camTransform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = camTransform.up;
            }
            forward.y = 0f;
            forward.Normalize();

            // Keeps the emitter BoxAhead metres ahead horizontally and BoxHeight above the camera,
            // so drops fill the view rather than surround the camera evenly.
            _drops.transform.position = camTransform.position + forward * BoxAhead
                                        + Vector3.up * BoxHeight;

            // Fall speed grows with rain, and lifetime 2 × BoxHeight / speed lets drops fall past
            // the camera: rain 0 gives 26 / 7 ≈ 3.7 s, rain 1 gives 26 / 13.5 ≈ 1.9 s.
            var speed = Mathf.Lerp(7f, 13.5f, rain);
            var main = _drops.main;
            main.startLifetime = BoxHeight * 2f / speed;
            main.startSize = new ParticleSystem.MinMaxCurve(
                Mathf.Lerp(0.014f, 0.022f, rain), Mathf.Lerp(0.018f, 0.03f, rain));
            var velocity = _drops.velocityOverLifetime;
            // Wind x and y map to world x and z, each randomised between 0.9 and 1.2 times its
            // value; vertical speed varies between 0.9 and 1.12 times the base.
            velocity.x = new ParticleSystem.MinMaxCurve(wind.x * 0.9f, wind.x * 1.2f);
            velocity.y = new ParticleSystem.MinMaxCurve(-speed * 1.12f, -speed * 0.9f);
            velocity.z = new ParticleSystem.MinMaxCurve(wind.y * 0.9f, wind.y * 1.2f);

            var emission = _drops.emission;
            // At rain 0.002 or below the rate is zero and the system stops emitting while live
            // drops finish falling; above it, a stopped system is started again.
            emission.rateOverTime = rain > 0.002f ? MaxDropRate * Mathf.Pow(rain, 1.3f) : 0f;
            // The stretched renderer scales streak length by velocity, and this factor also grows
            // with rain, so heavy rain draws longer streaks.
            _drops.GetComponent<ParticleSystemRenderer>().velocityScale = Mathf.Lerp(0.03f, 0.05f, rain);
            if (rain > 0.002f && !_drops.isPlaying)
            {
                _drops.Play();
            }
            else if (rain <= 0.002f && _drops.isEmitting)
            {
                _drops.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }

            EmitSplashes(focus, rain, cover, dt);

            if (_curtainRenderer != null)
            {
                // Curtain strength is 0 up to rain 0.35 and squared above it: rain 0.675 gives
                // 0.5² = 0.25 and rain 1 gives 1. It shows once the squared value exceeds 0.01,
                // i.e. rain above about 0.415.
                var intensity = Mathf.Clamp01((rain - 0.35f) / 0.65f);
                intensity *= intensity;
                _curtainRenderer.enabled = intensity > 0.01f;
                if (_curtainRenderer.enabled)
                {
                    var position = camTransform.position;
                    // Centred on the camera horizontally and sunk by 16.8 m (30% of 56), so the
                    // ring spans from below the camera to about 39 m above it.
                    _curtain.position = new Vector3(position.x, position.y - CurtainHeight * 0.3f, position.z);
                    // The default colour's alpha is scaled by strength and applied per renderer
                    // through the property block, leaving the shared material unchanged.
                    var color = WeatherMaterials.DefaultColor(WeatherShape.Curtain);
                    color.a *= intensity;
                    _block.SetColor(ColorId, color);
                    _curtainRenderer.SetPropertyBlock(_block);
                }
            }
        }

        private void EmitSplashes(Vector3 focus, float rain, RainCover cover, float dt)
        {
            // Without enough rain, without a cover, or with a cover not yet placed, the carry is
            // reset so no backlog of splashes bursts out when rain resumes.
            if (rain <= 0.02f || cover == null || !cover.Placed)
            {
                _splashCarry = 0f;
                return;
            }

            // Example: rain 1 and dt 0.016 add 3.84, so three splashes are tried and 0.84 carries
            // over. At most CurtainSegments (40) are tried per call, and any excess stays in the
            // carry.
            _splashCarry += SplashRate * Mathf.Pow(rain, 1.1f) * dt;
            var max = Mathf.Min(CurtainSegments, Mathf.FloorToInt(_splashCarry));
            _splashCarry -= max;
            for (var i = 0; i < max; i++)
            {
                // Each probe is a random point within SplashRadius of the focus on the horizontal
                // plane; TryGet supplies the surface height and kind there, and points it rejects
                // are skipped.
                var offset = Random.insideUnitCircle * SplashRadius;
                var probe = new Vector3(focus.x + offset.x, focus.y, focus.z + offset.y);
                if (!cover.TryGet(probe, out var groundY, out var kind))
                {
                    continue;
                }

                _emit.velocity = Vector3.zero;
                if (kind == RainCoverKind.Solid)
                {
                    // Solid cover gets a short billboard splash lifted 2 cm above the surface,
                    // slightly larger in heavier rain.
                    _emit.position = new Vector3(probe.x, groundY + 0.02f, probe.z);
                    _emit.startLifetime = Random.Range(0.2f, 0.3f);
                    _emit.startSize = Random.Range(0.12f, 0.22f) * Mathf.Lerp(0.8f, 1.1f, rain);
                    _emit.startColor = Color.white;
                    _splashes.Emit(_emit, 1);
                }
                else if (kind == RainCoverKind.Water)
                {
                    // Water gets a longer-lived, larger ring from the horizontal-billboard system,
                    // lifted 2.5 cm above the surface.
                    _emit.position = new Vector3(probe.x, groundY + 0.025f, probe.z);
                    _emit.startLifetime = Random.Range(0.45f, 0.7f);
                    _emit.startSize = Random.Range(0.35f, 0.6f);
                    _emit.startColor = Color.white;
                    _rings.Emit(_emit, 1);
                }
            }
        }

        /// <summary>
        /// Creates the drop system stopped and with zero emission; Tick sets rate, speed, size and
        /// velocity and starts it. Start speed is 0, so velocity over lifetime alone moves the
        /// drops, and the stretched renderer turns that velocity into streak length.
        /// </summary>
        private static ParticleSystem CreateDrops(Transform parent, Material material)
        {
            var go = new GameObject("RainDrops");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stops and clears straight away so nothing runs before the configuration below is
            // applied.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            main.startLifetime = 2f;
            main.startSize = 0.02f;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 1f, 1f, 0.55f), new Color(1f, 1f, 1f, 1f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Headroom over the peak: 3400 per second times about 1.9 s of life keeps roughly 6500
            // drops alive at rain 1.
            main.maxParticles = 7000;
            main.scalingMode = ParticleSystemScalingMode.Shape;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(BoxSize, 0.5f, BoxSize);

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(-12f, -14f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.045f;
            renderer.lengthScale = 1f;
            renderer.cameraVelocityScale = 0f;
            Setup(renderer, material);
            return ps;
        }

        /// <summary>
        /// Builds a particle system that emits nothing by itself because emission and shape are
        /// both off; particles come only from Emit calls in EmitSplashes. It is started immediately
        /// so emitted particles simulate and expire, and it returns null when the material is
        /// missing.
        /// </summary>
        private static ParticleSystem CreateBurst(Transform parent, string name, Material material,
            ParticleSystemRenderMode mode, int max)
        {
            if (material == null)
            {
                return null;
            }

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = mode;
            Setup(renderer, material);
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Shared renderer setup for all three systems: the weather material, no shadows, no light
        /// or reflection probes, and the vertex streams the shader reads.
        /// </summary>
        private static void Setup(ParticleSystemRenderer renderer, Material material)
        {
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.SetActiveVertexStreams(Streams);
        }

        // Anel vertical em volta do pivot. UV.x dá a volta, UV.y vai da base ao topo.
        internal static Mesh BuildCurtainMesh(float radius, float height, int segments)
        {
            // Uses at least 3 segments. One extra column of vertices repeats the first angle with
            // UV.x = 1, so the texture runs 0 to 1 once around without wrapping back mid-quad; 40
            // segments give 82 vertices and 240 indices.
            segments = Mathf.Max(3, segments);
            var vertices = new Vector3[(segments + 1) * 2];
            var uvs = new Vector2[vertices.Length];
            var triangles = new int[segments * 6];
            for (var i = 0; i <= segments; i++)
            {
                var t = (float)i / segments;
                var angle = t * Mathf.PI * 2f;
                var outer = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                vertices[i * 2] = outer;
                vertices[i * 2 + 1] = outer + Vector3.up * height;
                uvs[i * 2] = new Vector2(t, 0f);
                uvs[i * 2 + 1] = new Vector2(t, 1f);
            }

            for (var i = 0; i < segments; i++)
            {
                var v = i * 2;
                var tri = i * 6;
                // Each segment is two triangles over the quad between column i (vertices v, v+1)
                // and column i+1 (v+2, v+3).
                triangles[tri] = v;
                triangles[tri + 1] = v + 1;
                triangles[tri + 2] = v + 2;
                triangles[tri + 3] = v + 2;
                triangles[tri + 4] = v + 1;
                triangles[tri + 5] = v + 3;
            }

            return new Mesh
            {
                name = "RainCurtain",
                hideFlags = HideFlags.DontSave,
                vertices = vertices,
                uv = uvs,
                triangles = triangles,
                bounds = new Bounds(new Vector3(0f, height * 0.5f, 0f), new Vector3(radius * 2f, height, radius * 2f)),
            };
        }
    }

    // Materiais da chuva, feitos em código a partir dos shaders em Resources/Weather
    // (ou via Shader.Find), guardados em cache por forma.
    internal static class WeatherMaterials
    {
        /// <summary>
        /// The Resources paths are tried first; the shader names serve as the Shader.Find fallback.
        /// </summary>
        public const string WeatherShaderResource = "Weather/Weather";
        public const string PuddleShaderResource = "Weather/Puddle";
        public const string WeatherShaderName = "Bread And Blades/Weather";
        public const string PuddleShaderName = "Bread And Blades/Puddle";

        private static readonly int ShapeId = Shader.PropertyToID("_Shape");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int UseCoverId = Shader.PropertyToID("_UseCover");
        private static readonly int UseFogId = Shader.PropertyToID("_UseFog");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        /// <summary>
        /// One material per shape, shared by every RainVisuals; an entry whose material has been
        /// destroyed fails the null check in For and is rebuilt.
        /// </summary>
        private static readonly Dictionary<WeatherShape, Material> Cache = new();
        private static Material _puddle;
        /// <summary>
        /// Set after a failed shader load so the warning is logged only once per session.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Runs at subsystem registration when play starts, clearing static caches that could
        /// otherwise carry over between play sessions without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Cache.Clear();
            _puddle = null;
            _warned = false;
        }

        public static Material For(WeatherShape shape)
        {
            if (Cache.TryGetValue(shape, out var cached) && cached != null)
            {
                return cached;
            }

            var shader = Load(WeatherShaderResource, WeatherShaderName);
            if (shader == null)
            {
                return null;
            }

            var material = new Material(shader)
            {
                name = $"Weather_{shape}",
                hideFlags = HideFlags.DontSave,
            };
            // _Shape selects the shape in the shader by the enum's integer value. Bolt alone
            // blends additively (destination One) with fog off, every other shape uses ordinary
            // alpha blending with fog, and only Drop and Splash enable _UseCover.
            material.SetFloat(ShapeId, (int)shape);
            var additive = shape == WeatherShape.Bolt;
            material.SetFloat(SrcBlendId, (float)BlendMode.SrcAlpha);
            material.SetFloat(DstBlendId, (float)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
            material.SetFloat(UseCoverId, shape is WeatherShape.Drop or WeatherShape.Splash ? 1f : 0f);
            material.SetFloat(UseFogId, additive ? 0f : 1f);
            material.SetColor(ColorId, DefaultColor(shape));
            Cache[shape] = material;
            return material;
        }

        public static Material Puddle
        {
            get
            {
                // Cached like For, but in its own field; a failed shader load returns null and is
                // retried on the next access.
                if (_puddle != null)
                {
                    return _puddle;
                }

                var shader = Load(PuddleShaderResource, PuddleShaderName);
                if (shader == null)
                {
                    return null;
                }

                _puddle = new Material(shader)
                {
                    name = "Weather_Puddle",
                    hideFlags = HideFlags.DontSave,
                };
                return _puddle;
            }
        }

        // Cor padrão de cada forma.
        internal static Color DefaultColor(WeatherShape shape)
        {
            // Curtain and any other unlisted shape fall to the default, a faint bluish grey with
            // 0.16 alpha.
            switch (shape)
            {
                case WeatherShape.Drop:
                    return new Color(0.80f, 0.88f, 1.00f, 0.42f);
                case WeatherShape.Splash:
                    return new Color(0.86f, 0.93f, 1.00f, 0.60f);
                case WeatherShape.Ring:
                    return new Color(0.90f, 0.96f, 1.00f, 0.50f);
                case WeatherShape.Puff:
                    return new Color(0.62f, 0.62f, 0.64f, 0.55f);
                case WeatherShape.Bolt:
                    return new Color(0.70f, 0.80f, 1.00f, 1.00f);
                default:
                    return new Color(0.78f, 0.84f, 0.92f, 0.16f);
            }
        }

        private static Shader Load(string resource, string shaderName)
        {
            // Tries Resources first, then Shader.Find; a shader that is found but unsupported on
            // this platform counts as missing and returns null.
            var shader = Resources.Load<Shader>(resource);
            if (shader == null)
            {
                shader = Shader.Find(shaderName);
            }

            if (shader != null && shader.isSupported)
            {
                return shader;
            }

            if (!_warned)
            {
                Debug.LogWarning($"[Chuva] Shader '{shaderName}' (Resources/{resource}) não " +
                                 "encontrado ou sem suporte: a chuva fica sem gotas.");
            }

            _warned = true;
            return null;
        }
    }
}
