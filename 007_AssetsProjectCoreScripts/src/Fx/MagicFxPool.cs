/*
 * Pools spell-projectile bodies and drives each body's look from its own age clock.
 * MagicFxPool.Acquire keys each body by style and by flight or impact. It reuses a released body
 * of that kind or instantiates a template loaded once from Resources, then places, scales,
 * restarts and tints it. Each MagicProjectileFx advances its age in Update, writes shader values
 * through a property block and can move along an eased path with TravelTo. On arrival it spawns a
 * Hit and stops emitting. It releases itself to its Pool once its impact time has passed or a set
 * delay after stopping.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Fx
{
    /// <summary>
    /// Reusable spell-projectile bodies. At most 64 bodies are alive at once; templates load lazily from
    /// Resources, and released bodies are recycled instead of being instantiated again.
    /// </summary>
    public sealed class MagicFxPool : MonoBehaviour
    {
        private static MagicFxPool _instance;
        private readonly Dictionary<int, Stack<MagicProjectileFx>> _free = new Dictionary<int, Stack<MagicProjectileFx>>();
        private readonly HashSet<MagicProjectileFx> _alive = new HashSet<MagicProjectileFx>();
        private readonly Dictionary<int, GameObject> _templates = new Dictionary<int, GameObject>();
        private const int Capacity = 64;

        /// <summary>
        /// Picks Fire for red-dominant colours and Wisp for green-dominant ones, otherwise Arcane.
        /// For example, Violet (0.68, 0.22, 1.0) fails the red test because 0.68 is below 1.2 ×
        /// 1.0, so it becomes Arcane.
        /// </summary>
        public static MagicProjectileStyle StyleForColor(Color color)
        {
            if (color.r > color.g * 1.3f && color.r > color.b * 1.2f) return MagicProjectileStyle.Fire;
            if (color.g > color.r * 1.2f && color.g > color.b * 1.2f) return MagicProjectileStyle.Wisp;
            return MagicProjectileStyle.Arcane;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { _instance = null; }

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }

        public static MagicProjectileFx Flight(MagicProjectileStyle style, Vector3 position,
            Vector3 direction, float size, Color tint)
        {
            return Acquire(style, false, position, direction, size, tint);
        }

        public static void Hit(MagicProjectileStyle style, Vector3 position, float size, Color tint)
        {
            // A hit has no flight direction, so forward is passed and the returned body is
            // discarded.
            Acquire(style, true, position, Vector3.forward, size, tint);
        }

        private static MagicProjectileFx Acquire(MagicProjectileStyle style, bool impact,
            Vector3 position, Vector3 direction, float size, Color tint)
        {
            if (!Application.isPlaying) return null;
            if (_instance == null)
                _instance = new GameObject("MagicFxPool").AddComponent<MagicFxPool>();
            MagicFxPool pool = _instance;
            // Only bodies in use count toward the cap of 64, and at the cap callers get null.
            if (pool._alive.Count >= Capacity) return null;
            // Flight and impact bodies of the same style get separate keys. For example, a style
            // with value 2 gives kind 4 for flight and 5 for impact.
            int kind = (int)style * 2 + (impact ? 1 : 0);
            MagicProjectileFx fx = null;
            if (pool._free.TryGetValue(kind, out Stack<MagicProjectileFx> stack))
                while (stack.Count > 0 && fx == null) fx = stack.Pop();
            if (fx == null)
            {
                if (!pool._templates.TryGetValue(kind, out GameObject template))
                    pool._templates[kind] = template = Resources.Load<GameObject>(
                        $"Fx/MagicProjectiles/{style}{(impact ? "Impact" : "Flight")}");
                if (template == null) return null;
                fx = Instantiate(template, pool.transform).GetComponent<MagicProjectileFx>();
            }
            // The pool reference is what lets the body release itself in Update.
            fx.Pool = pool;
            fx.Move(position, direction);
            fx.transform.localScale = Vector3.one * Mathf.Max(0.02f, size);
            fx.gameObject.SetActive(true);
            // Restart is called explicitly because OnEnable only fires when the body goes from
            // inactive to active.
            fx.Restart();
            // The tint is applied after Restart, which resets it to white.
            fx.SetTint(tint);
            // The glow starts off, and callers may turn it on.
            fx.SetDynamicLight(false);
            pool._alive.Add(fx);
            return fx;
        }

        internal void Release(MagicProjectileFx fx)
        {
            // Remove returns false for bodies not in use, so a second release of the same body is
            // ignored.
            if (fx == null || !_alive.Remove(fx)) return;
            int kind = (int)fx.Style * 2 + (fx.IsImpact ? 1 : 0);
            if (!_free.TryGetValue(kind, out Stack<MagicProjectileFx> stack))
                _free[kind] = stack = new Stack<MagicProjectileFx>();
            fx.gameObject.SetActive(false);
            stack.Push(fx);
        }
    }

    /// <summary>One pooled projectile body. The silhouette is driven by its own age clock, passed to the
    /// material through a property block.</summary>
    [DisallowMultipleComponent]
    public sealed class MagicProjectileFx : MonoBehaviour
    {
        private static readonly int Clock = Shader.PropertyToID("_FxTime");
        private static readonly int Tint = Shader.PropertyToID("_Tint");
        private static readonly int Fade = Shader.PropertyToID("_Fade");
        public const float ImpactSeconds = 0.7f;

        [SerializeField] private MagicProjectileStyle style;
        [SerializeField] private bool impact;
        [SerializeField] private MeshRenderer silhouette;
        [SerializeField] private ParticleSystem motes;
        [SerializeField] private Light glow;
        /// <summary>
        /// _age drives the shader clock, fade and glow. _stoppedAge counts the time since
        /// StopEmission, and _from, _to and _travelSeconds describe a TravelTo path.
        /// </summary>
        private MaterialPropertyBlock _block;
        private float _age;
        private float _stoppedAge;
        private bool _stopped;
        private Vector3 _from;
        private Vector3 _to;
        private float _travelSeconds;
        private bool _autoTravel;
        private Color _tint = Color.white;
        internal MagicFxPool Pool;

        public MagicProjectileStyle Style => style;
        public bool IsImpact => impact;
        /// <summary>
        /// True only for a flight body that has not been stopped.
        /// </summary>
        public bool Emitting => !_stopped && !impact;

        public void Configure(MagicProjectileStyle look, bool isImpact, MeshRenderer mesh, ParticleSystem particles, Light light)
        {
            style = look;
            impact = isImpact;
            silhouette = mesh;
            motes = particles;
            glow = light;
        }

        private void OnEnable() => Restart();

        public void Restart()
        {
            _age = _stoppedAge = 0f;
            _stopped = _autoTravel = false;
            _tint = Color.white;
            if (_block == null) _block = new MaterialPropertyBlock();
            if (silhouette != null) silhouette.enabled = true;
            if (glow != null) glow.enabled = true;
            if (motes != null)
            {
                // Motes are cleared before playing, so particles from the previous use do not
                // remain.
                motes.Clear(true);
                motes.Play(true);
            }
            Sample(0f);
        }

        public void SetTint(Color color)
        {
            _tint = color;
            // Resampling at the current age pushes the new tint to the material at once.
            Sample(_age);
        }

        public void SetDynamicLight(bool enabled)
        {
            if (glow != null) glow.enabled = enabled;
        }

        public void Move(Vector3 position, Vector3 direction)
        {
            transform.position = position;
            // Rotation is kept for a near-zero direction, since LookRotation needs a non-zero
            // vector.
            if (direction.sqrMagnitude > 0.00001f)
                transform.rotation = Quaternion.LookRotation(direction.normalized);
        }

        public void StopEmission()
        {
            // The guard keeps repeated calls from restarting the 0.65-second release timer.
            if (_stopped) return;
            _stopped = true;
            _autoTravel = false;
            _stoppedAge = 0f;
            if (silhouette != null) silhouette.enabled = false;
            if (glow != null) glow.enabled = false;
            // Existing motes live out their lifetime. Only new emission stops.
            if (motes != null) motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void TravelTo(Vector3 destination, float seconds)
        {
            _from = transform.position;
            _to = destination;
            _travelSeconds = Mathf.Max(0.05f, seconds);
            _autoTravel = true;
        }

        public void Sample(float seconds)
        {
            // The age is stored even without a silhouette, so the clock and release timing still
            // advance.
            _age = Mathf.Max(0f, seconds);
            if (silhouette == null) return;
            if (_block == null) _block = new MaterialPropertyBlock();
            // Reading the block first keeps any other values already set on the renderer.
            silhouette.GetPropertyBlock(_block);
            _block.SetFloat(Clock, _age);
            _block.SetColor(Tint, _tint);
            // Impact bodies fade from 1 at age 0.6 to 0 at age 0.7. For example, age 0.65 gives
            // 0.5. Flight bodies stay at 1.
            _block.SetFloat(Fade, impact ? Mathf.Clamp01((ImpactSeconds - _age) * 10f) : 1f);
            silhouette.SetPropertyBlock(_block);
            if (glow != null)
                glow.intensity = impact
                    ? Mathf.Max(0f, 2.0f * (1f - _age / ImpactSeconds))
                    : 1.1f + 0.14f * Mathf.Sin(_age * 24f);
        }

        private void Update()
        {
            Sample(_age + Time.deltaTime);
            if (_autoTravel)
            {
                // t uses the age since the last Restart, not the time since TravelTo was called.
                float t = Mathf.Clamp01(_age / _travelSeconds);
                // The easing 1 - (1 - t)² slows the body near the end: at t = 0.5 it is 75% of the
                // way.
                Move(Vector3.Lerp(_from, _to, 1f - (1f - t) * (1f - t)), _to - _from);
                // The impact size is 1.8 times the current world X scale. StopEmission clears
                // _autoTravel, so the hit is spawned only once.
                if (t >= 1f) { MagicFxPool.Hit(style, _to, transform.lossyScale.x * 1.8f, _tint); StopEmission(); }
            }
            if (_stopped) _stoppedAge += Time.deltaTime;
            // Impact bodies are released at age 0.95 and stopped bodies 0.65 seconds after
            // stopping. A body without a Pool is never released.
            if (Pool != null && ((impact && _age >= ImpactSeconds + 0.25f) || (_stopped && _stoppedAge >= 0.65f)))
                Pool.Release(this);
        }
    }
}
