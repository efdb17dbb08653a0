/*
 * Pools and animates small pet effect objects, one pool per PetFxKind. Play takes a pooled or
 * newly built object and resets its state, then appends it to the alive list. PlayBolt and
 * PlayRing call Play and then adjust that last entry into a homing bolt or a flat ground ring.
 * Each LateUpdate ages every alive entry and returns it to its kind's stack once t reaches 1 or
 * its orbit anchor is gone. Otherwise it runs Animate to set position, rotation and scale from t,
 * moves any attached magic projectile and lets Trail spawn more particles. The instance is created
 * on demand, and the alive list is capped at MaxAlive by evicting its front entry.
 */
using System.Collections.Generic;
using UnityEngine;
using Assets.Project.Core.Scripts.Animation;

namespace Assets.Project.Core.Scripts.Fx
{
    // Dispara e desenha cada PetFx: pool de particulas por tipo, arco de
    // impulsos, flutuacao, orbita, aneis no chao.
    //   PetFxPlayer.Instance.Play(kind, posicao, velocidade, tamanho, ancora, vida)
    public sealed class PetFxPlayer : MonoBehaviour
    {
        /// <summary>
        /// Builds a new "PetFx" GameObject when no instance exists or the previous one was
        /// destroyed, because Unity's == treats a destroyed object as null; every pooled object is
        /// later parented under this one.
        /// </summary>
        public static PetFxPlayer Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("PetFx");
                    _instance = go.AddComponent<PetFxPlayer>();
                }
                return _instance;
            }
        }
        private static PetFxPlayer _instance;

        /// <summary>
        /// Runs at subsystem registration so a static reference from an earlier play session does
        /// not survive when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _instance = null; }

        // ao ser destruido, as magias em voo param de emitir e a instancia e solta.
        void OnDestroy()
        {
            // Magic projectiles are owned by MagicFxPool, not by this pool, so they are only told
            // to stop emitting.
            foreach (var p in _alive)
                if (p.Magic != null) p.Magic.StopEmission();
            // The static is cleared only when this object is the registered instance, so
            // destroying a stray second copy leaves the live one in place.
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// When the list is full, Play releases index 0, which is the oldest entry still alive
        /// because new entries are always appended at the end.
        /// </summary>
        const int MaxAlive = 160;

        /// <summary>
        /// Per-effect state reused through the pool: Origin is the base position, and the
        /// physics-driven kinds move it every frame. Offset is relative to Anchor, Target is the
        /// homing goal in world space, and Arrive is the fraction of Life at which a bolt reaches
        /// Target.
        /// </summary>
        sealed class Particle
        {
            public PetFxKind Kind;
            public Transform Transform;
            public Vector3 Origin, Velocity, Offset;
            public Transform Anchor;
            public bool Orbiting, Homing;
            public MagicProjectileFx Magic;
            public bool MagicArrived;
            public bool Flat;
            public Vector3 Target;
            public float Ground;
            public float Age, Life, Scale, Seed, Phase, TrailTimer;
            public float Arrive = 1f;
        }
        /// <summary>
        /// The alive list is walked backwards in LateUpdate because Release removes entries by
        /// index.
        /// </summary>
        readonly List<Particle> _alive = new List<Particle>();
        /// <summary>
        /// Stacks are created lazily by Release, so a kind that has never been released has no
        /// entry here.
        /// </summary>
        readonly Dictionary<PetFxKind, Stack<Particle>> _free = new Dictionary<PetFxKind, Stack<Particle>>();

        // vida padrao por tipo (quando quem chama nao diz)
        static float DefaultLife(PetFxKind kind)
        {
            // Used only when a caller passes life <= 0; any kind without a case gets 1 second.
            switch (kind)
            {
                case PetFxKind.Heart: return 1.3f;
                case PetFxKind.Zzz: return 2.2f;
                case PetFxKind.Drop: return 0.7f;
                case PetFxKind.Star: return 1.2f;
                case PetFxKind.Puff: return 0.7f;
                case PetFxKind.Sparkle: return 0.9f;
                case PetFxKind.Ember: return 0.8f;
                case PetFxKind.Exclaim: return 0.9f;
                case PetFxKind.Note: return 1.4f;
                case PetFxKind.Gust: return 0.35f;
                case PetFxKind.Crumb: return 0.6f;
                case PetFxKind.Leaf: return 1.6f;
                case PetFxKind.Arcane: return 1.2f;
                case PetFxKind.Wave: return 0.6f;
                case PetFxKind.Quill: return 0.5f;
                case PetFxKind.Flame: return 0.42f;
                case PetFxKind.Fairy: return 0.85f;
                case PetFxKind.Spirit: return 0.75f;
                case PetFxKind.Rock: return 0.95f;
                case PetFxKind.DustRing: return 0.6f;
                case PetFxKind.WaterRing: return 0.7f;
                case PetFxKind.RuneRing: return 1.0f;
                case PetFxKind.Cyclone: return 1.4f;
                default: return 1f;
            }
        }

        // dispara uma fagulha. velocity: impulso inicial (m/s); scale: tamanho
        // em metros; anchor: se a particula orbita uma transform (estrela da
        // estonteacao, arcana do cajado); life <= 0 usa a vida padrao.
        public void Play(PetFxKind kind, Vector3 position, Vector3 velocity, float scale,
            Transform anchor, float life, float phase = 0f, Vector3 offset = default)
        {
            if (_alive.Count >= MaxAlive) Release(0);
            // A recycled particle keeps its values from its last use, so the lines below overwrite
            // the per-shot fields before it is shown again.
            var p = Take(kind);
            p.Origin = position;
            p.Velocity = velocity;
            p.Anchor = anchor;
            p.Orbiting = anchor != null;
            p.Homing = false; p.Flat = false; p.Arrive = 1f;
            p.Ground = position.y;
            p.Offset = offset;
            p.Age = 0f;
            // The 0.05 floor applies to rings too, because PlayRing passes its radius in as scale.
            p.Scale = Mathf.Max(0.05f, scale);
            // Seed falls in [0, 10) and is added to every sine phase in Animate and Trail, so
            // particles spawned together do not wobble in step.
            p.Seed = Random.value * 10f;
            p.Phase = phase;
            p.Life = life > 0f ? life : DefaultLife(kind);
            p.TrailTimer = 0f;
            p.Transform.position = position;
            // Starts at zero scale so the object cannot appear at its prefab size before its first
            // Animate pass sets the real scale.
            p.Transform.localScale = Vector3.zero;
            p.Transform.gameObject.SetActive(true);
            _alive.Add(p);
        }

        // arco ate o alvo: seconds de voo + linger parado no alvo. Arcana usa um
        // projetil de magia de verdade (a fagulha fica escondida).
        public void PlayBolt(PetFxKind kind, Vector3 from, Transform target,
            Vector3 targetOffset, float seconds, float linger, float scale)
        {
            // The target is passed as the anchor, which makes Play mark the particle as orbiting.
            // The lines below undo that, so a destroyed target does not cut the bolt short, and
            // the bolt keeps flying to its last known Target.
            Play(kind, from, Vector3.zero, scale, target, seconds + linger, 0f, targetOffset);
            // Play always appends its particle after any eviction, so the last entry is the one
            // just created.
            var p = _alive[_alive.Count - 1];
            p.Orbiting = false;
            p.Homing = true;
            // Arrive is where the flight ends within the normalized life. For example, seconds 0.6
            // and linger 0.2 give a life of 0.8 and Arrive 0.75, so the bolt sits at the target
            // for the last quarter.
            p.Arrive = seconds / (seconds + linger);
            p.Target = target.position + targetOffset;
            p.MagicArrived = false;
            if (kind == PetFxKind.Arcane)
            {
                // Launches the real projectile along from → Target at 0.26 × scale. When it
                // exists, the placeholder stays hidden and only its transform is used to drive the
                // projectile.
                p.Magic = MagicFxPool.Flight(MagicProjectileStyle.Arcane,
                    from, p.Target - from, 0.26f * scale, Color.white);
                if (p.Magic != null) p.Transform.gameObject.SetActive(false);
            }
        }

        // anel no chao que sai do ponto (DustRing/WaterRing/RuneRing)
        public void PlayRing(PetFxKind kind, Vector3 center, float radius, float seconds, Transform anchor)
        {
            // Stores the center relative to the anchor, so Animate can rebuild Origin from anchor
            // + offset each frame and the ring follows a moving anchor.
            var offset = anchor != null ? center - anchor.position : Vector3.zero;
            Play(kind, center, Vector3.zero, radius, anchor, seconds, 0f, offset);
            var p = _alive[_alive.Count - 1];
            // Cleared so that losing the anchor does not release the ring; Animate then simply
            // keeps the last Origin.
            p.Orbiting = false;
            // Makes Animate squash only the Y scale by flatPop, while X and Z keep the ring's
            // radius.
            p.Flat = true;
        }

        Particle Take(PetFxKind kind)
        {
            // Reuses a pooled object of the same kind first, which skips instantiation and the
            // component cleanup below.
            if (_free.TryGetValue(kind, out var stack) && stack.Count > 0)
                return stack.Pop();
            // usa o prefab do tipo; sem prefab, um cubo simples.
            // Colliders saem: as fagulhas nao sao obj de jogo.
            var template = PetFx.Template(kind);
            // A template is instantiated directly under this transform; the fallback cube is
            // parented afterwards with worldPositionStays false.
            var go = template != null
                ? Instantiate(template, transform)
                : GameObject.CreatePrimitive(PrimitiveType.Cube);
            if (template == null)
            {
                Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(transform, false);
            }
            go.name = kind.ToString();
            // Strips colliders from the whole hierarchy and turns off shadows on every renderer,
            // so pooled effects do not take part in physics or shadows.
            foreach (var col in go.GetComponentsInChildren<Collider>()) Destroy(col);
            foreach (var renderer in go.GetComponentsInChildren<Renderer>())
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            // A new particle is not put into _free here; it only enters a stack when Release
            // returns it.
            return new Particle { Kind = kind, Transform = go.transform };
        }

        /// <summary>
        /// Stops and drops any magic projectile, removes the entry from the alive list, then
        /// deactivates it and pushes it onto its kind's stack for Take to reuse.
        /// </summary>
        void Release(int index)
        {
            var p = _alive[index];
            if (p.Magic != null)
            {
                p.Magic.StopEmission();
                p.Magic = null;
            }
            _alive.RemoveAt(index);
            // Clears the anchor so a pooled entry holds no reference to a scene Transform while it
            // is idle.
            p.Anchor = null;
            p.Transform.gameObject.SetActive(false);
            if (!_free.TryGetValue(p.Kind, out var stack))
                _free[p.Kind] = stack = new Stack<Particle>();
            stack.Push(p);
        }

        Camera _camera;

        void LateUpdate()
        {
            if (_alive.Count == 0) return;
            // Looks up Camera.main again whenever the cached camera is missing or disabled.
            if (_camera == null || !_camera.isActiveAndEnabled) _camera = Camera.main;
            var dt = Time.deltaTime;
            var faceY = Quaternion.identity;
            if (_camera != null)
                faceY = Quaternion.Euler(0f, _camera.transform.eulerAngles.y, 0f);
            // Trail may call Play during this loop; new entries land past index i and are first
            // animated next frame.
            for (int i = _alive.Count - 1; i >= 0; i--)
            {
                var p = _alive[i];
                p.Age += dt;
                // t is the normalized age from 0 to 1. A bolt with a 0.8 s life is at t = 0.5
                // after 0.4 s.
                var t = p.Age / p.Life;
                // An orbiting particle whose anchor was destroyed is released right away, so
                // Animate can safely read p.Anchor.position in the orbit branches.
                if (t >= 1f || (p.Orbiting && p.Anchor == null)) { Release(i); continue; }
                // The position from before Animate gives the projectile its direction of travel
                // for this frame.
                var prevPos = p.Transform.position;
                // Zzz takes the full camera rotation, pitch included; every other kind uses the
                // yaw-only facing.
                var zeeFacing = p.Kind == PetFxKind.Zzz && _camera != null
                    ? _camera.transform.rotation
                    : faceY;
                Animate(p, t, dt, zeeFacing);
                if (p.Magic != null)
                {
                    p.Magic.Move(p.Transform.position, p.Transform.position - prevPos);
                    // The hit fires at most once. Magic is then cleared, so for the rest of the
                    // linger only the hidden placeholder remains.
                    if (t >= p.Arrive && !p.MagicArrived)
                    {
                        // chegou: a magia estoura ali mesmo
                        p.MagicArrived = true;
                        MagicFxPool.Hit(MagicProjectileStyle.Arcane,
                            p.Transform.position, 0.7f * p.Scale, Color.white);
                        p.Magic.StopEmission();
                        p.Magic = null;
                    }
                }
                // Runs after Animate so trail particles spawn at this frame's position.
                Trail(p, t, dt);
            }
        }

        // rastros durante o voo: faiscas no cometa, brisa no ciclone.
        void Trail(Particle p, float t, float dt)
        {
            // Only particles from PlayBolt leave trails.
            if (!p.Homing)
                return;
            // TrailTimer starts at 0, so the first trail particle spawns on the bolt's first
            // frame.
            p.TrailTimer -= dt;
            if (p.TrailTimer > 0f)
                return;
            var at = p.Transform.position;
            if (p.Kind == PetFxKind.Cyclone)
            {
                // ciclone: brisa girando em volta do vortice + folhinha de vez em quando
                p.TrailTimer = 0.045f;
                // The spawn angle sweeps 17 rad/s around the vortex, offset by Seed.
                var angle = p.Age * 17f + p.Seed;
                var around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var radius = Random.Range(0.03f, 0.3f) * p.Scale;
                // Crossing up with the radial direction gives the horizontal tangent, so each gust
                // is pushed around the vortex rather than away from it.
                var east = Vector3.Cross(Vector3.up, around);
                Play(PetFxKind.Gust,
                    at + around * (0.1f + radius * 0.4f) + Vector3.up * radius,
                    east * 2.2f + Vector3.up * 0.6f, p.Scale * 0.7f, null, 0.3f);
                // About 18% of the emissions, roughly every 0.045 s, also drop a leaf.
                if (Random.value < 0.18f)
                    Play(PetFxKind.Leaf,
                        at + around * 0.12f,
                        east * 1.4f + Vector3.up * 1.6f, 0.9f, null, 1.1f);
            }
            else if (t <= p.Arrive)
            {
                // cometa: rastrinho de faisca no caminho
                p.TrailTimer = 0.035f;
                // Applies to any homing kind other than Cyclone. After Arrive this branch is
                // skipped, so the bolt stops leaving sparkles while it lingers.
                Play(PetFxKind.Sparkle, at, Random.insideUnitSphere * 0.15f,
                    p.Scale * 0.45f, null, 0.35f);
            }
        }

        // ---------------------------------------------------------------------
        // ANIMACAO: t vai de 0 (nasce) a 1 (morre).
        // ---------------------------------------------------------------------
        static void Animate(Particle p, float t, float dt, Quaternion facing)
        {
            // Works on local copies of position, scale and rotation. The physics kinds also change
            // p.Velocity and p.Origin, so their motion builds up from frame to frame, while the
            // other kinds compute their pose from t and Age around a fixed Origin.
            var origin = p.Origin;
            var scale = p.Scale;
            var rot = facing;
            // The pop input climbs from 0 to 1 over the first 20% of life.
            var pop = MotionCurves.Overshoot(Mathf.Clamp01(t * 5f));
            // The InverseLerp input is 0 up to t = 0.7 and reaches 1 at t = 1, so this fade only
            // acts over the last 30% of life.
            var fadeOut = 1f - MotionCurves.Smooth(Mathf.InverseLerp(0.7f, 1f, t));
            // Read only for Flat particles; the ring cases below lower it as the ring ends.
            float flatPop = 1f;
            switch (p.Kind)
            {
                case PetFxKind.Heart:
                case PetFxKind.Note:
                    // Rises by 0.1 + 0.65 × Smooth(t) and sways ±0.08 sideways at 5 rad/s.
                    origin += new Vector3(Mathf.Sin(p.Seed + p.Age * 5f) * 0.08f,
                        0.65f * MotionCurves.Smooth(t) + 0.1f, 0f);
                    scale *= pop * fadeOut;
                    rot *= Quaternion.Euler(0f, 0f, Mathf.Sin(p.Seed + p.Age * 6f) * 12f);
                    break;
                case PetFxKind.Zzz:
                    // sobe inclinando pra tras, cresce, e depois desaparece.
                    origin += new Vector3(0.22f * t + Mathf.Sin(p.Seed + p.Age * 3f) * 0.04f,
                        0.5f * t, 0f);
                    // Grows from 0.55 to 1.25 of its size as t goes 0 → 1, on top of pop and fade.
                    scale *= Mathf.Lerp(0.55f, 1.25f, t) * pop * fadeOut;
                    rot *= Quaternion.Euler(0f, 0f, -10f + 20f * Mathf.Sin(p.Age * 2f));
                    break;
                case PetFxKind.Crumb:
                    // Velocity is updated before position every frame, giving a full-gravity
                    // ballistic arc.
                    p.Velocity += Physics.gravity * dt;
                    p.Origin += p.Velocity * dt;
                    origin = p.Origin;
                    scale *= 1f - t * 0.5f;
                    rot = Quaternion.Euler(p.Seed * 60f + p.Age * 400f, p.Seed * 90f, p.Age * 300f);
                    break;
                case PetFxKind.Leaf:
                    // cai que nem folha (vento + caimento + giro de queda)
                    p.Velocity += Physics.gravity * 0.06f * dt;
                    p.Velocity.x *= 1f - Mathf.Clamp01(1.6f * dt);
                    p.Velocity.z *= 1f - Mathf.Clamp01(1.6f * dt);
                    p.Velocity.y = Mathf.Max(p.Velocity.y, -0.35f);
                    p.Origin += p.Velocity * dt;
                    origin = p.Origin + new Vector3(Mathf.Sin(p.Seed + p.Age * 4f) * 0.06f,
                        0f, Mathf.Cos(p.Seed + p.Age * 3f) * 0.05f);
                    scale *= pop * fadeOut;
                    rot = Quaternion.Euler(
                        Mathf.Sin(p.Age * 5f + p.Seed) * 50f,
                        p.Seed * 70f + p.Age * 60f,
                        Mathf.Cos(p.Age * 4f) * 40f);
                    break;
                case PetFxKind.Drop:
                case PetFxKind.Ember:
                    // Ember takes −0.08 × gravity, so it slowly rises, while Drop falls with full
                    // gravity; both shrink to 30% by the end.
                    p.Velocity += Physics.gravity * (p.Kind == PetFxKind.Ember ? -0.08f : 1f) * dt;
                    p.Origin += p.Velocity * dt;
                    origin = p.Origin;
                    scale *= p.Kind == PetFxKind.Ember
                        ? 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(p.Age * 30f + p.Seed))
                        : 1f;
                    scale *= 1f - t * 0.7f;
                    break;
                case PetFxKind.Star:
                    if (p.Orbiting)
                    {
                        // Circles at 0.9 turns per second with a radius of 0.16; Phase is the
                        // starting fraction of a turn, so phase 0.5 starts on the opposite side.
                        var a = (p.Phase + p.Age * 0.9f) * Mathf.PI * 2f;
                        origin = p.Anchor.position + p.Offset + new Vector3(
                            Mathf.Cos(a) * 0.16f, 0.03f * Mathf.Sin(a * 2f), Mathf.Sin(a) * 0.16f);
                        // The orbiting star fades only over the last 8% of life, not the usual
                        // 30%.
                        scale *= pop * (1f - MotionCurves.Smooth(Mathf.InverseLerp(0.92f, 1f, t)));
                    }
                    else
                    {
                        // "estrela" solta: sobe e some
                        p.Origin += p.Velocity * dt;
                        origin = p.Origin + Vector3.up * 0.3f * t;
                        scale *= pop * fadeOut;
                    }
                    rot *= Quaternion.Euler(0f, 0f, p.Age * 220f);
                    break;
                case PetFxKind.Puff:
                    p.Origin += p.Velocity * dt;
                    p.Velocity *= 1f - Mathf.Clamp01(3f * dt);
                    origin = p.Origin;
                    scale *= Mathf.Lerp(0.4f, 1.5f, MotionCurves.Smooth(t)) * fadeOut;
                    rot = Quaternion.Euler(p.Seed * 40f, p.Seed * 70f + p.Age * 90f, 0f);
                    break;
                case PetFxKind.Sparkle:
                    // Position comes from the fixed Origin plus Velocity × Age, a constant drift
                    // that never changes stored state.
                    origin += Vector3.up * (0.35f * t) + p.Velocity * p.Age;
                    scale *= pop * fadeOut;
                    rot *= Quaternion.Euler(0f, 0f, p.Age * 300f + p.Seed * 30f);
                    break;
                case PetFxKind.Exclaim:
                    // The hop input runs 0 → 1 during the first half of life and then holds at 1.
                    origin += Vector3.up * 0.06f * MotionCurves.Hop(Mathf.Clamp01(t * 2f));
                    scale *= pop * fadeOut;
                    break;
                case PetFxKind.Arcane:
                    if (p.Homing)
                    {
                        // Target follows a live anchor, and the path is recomputed every frame
                        // from the fixed launch Origin.
                        if (p.Anchor != null)
                            p.Target = p.Anchor.position + p.Offset;
                        // cometa: acelera na reta e treme de lado
                        var u = Mathf.Clamp01(t / p.Arrive);
                        // Eases in: u = 0.5 gives 0.5 × 0.8 = 0.4 of the way, and u = 1 lands
                        // exactly on Target, where it stays during the linger.
                        var along = u * (0.6f + 0.4f * u);
                        var dir = p.Target - p.Origin;
                        var arc = Vector3.up * (0.12f * Mathf.Sin(Mathf.PI * u));
                        // When dir is vertical, the cross product is zero and normalizes to zero,
                        // so there is no side shake.
                        var side = Vector3.Cross(Vector3.up, dir).normalized;
                        origin = p.Origin + dir * along + arc
                            + side * (0.03f * Mathf.Sin(Mathf.PI * 2f * u * 1.5f + p.Seed) * (1f - u));
                        // Grows to full size over the first 10% of life, then shimmers between
                        // 0.55 and 1.15.
                        scale *= Mathf.Min(1f, t * 10f) *
                            (0.85f + 0.3f * Mathf.Sin(p.Age * 40f + p.Seed));
                    }
                    else if (p.Orbiting)
                    {
                        // arcanas do cajado: ciranda em volta do Chikito e some
                        var a = (p.Phase + p.Age * 0.55f) * Mathf.PI * 2f;
                        // The staff orbit has a radius of 0.22 at 0.55 turns per second and rises
                        // 0.07 over its life.
                        origin = p.Anchor.position + p.Offset + new Vector3(
                            Mathf.Cos(a) * 0.22f,
                            0.07f * MotionCurves.Smooth(t) + 0.025f * Mathf.Sin(a * 2f),
                            Mathf.Sin(a) * 0.22f);
                        scale *= pop * (1f - MotionCurves.Smooth(Mathf.InverseLerp(0.88f, 1f, t)));
                    }
                    else
                    {
                        // brilho isolado: leve pra cima + fade, com piscada
                        p.Origin += p.Velocity * dt;
                        p.Velocity *= 1f - Mathf.Clamp01(2.5f * dt);
                        origin = p.Origin + Vector3.up * (0.12f * t);
                        scale *= pop * fadeOut * (0.75f + 0.25f *
                            Mathf.Sin(p.Age * 25f + p.Seed));
                    }
                    rot *= Quaternion.Euler(0f, 0f, p.Age * 240f + p.Seed * 40f);
                    break;
                case PetFxKind.Gust:
                    p.Origin += p.Velocity * dt;
                    p.Velocity *= 1f - Mathf.Clamp01(2.5f * dt);
                    origin = p.Origin;
                    // Ramps up over the first 12.5% of life, then shrinks linearly to zero.
                    scale *= Mathf.Min(1f, t * 8f) * (1f - t);
                    // The threshold keeps LookRotation away from a near-zero direction.
                    if (p.Velocity.sqrMagnitude > 0.0001f)
                        rot = Quaternion.LookRotation(p.Velocity.normalized);
                    break;
                case PetFxKind.Wave:
                    p.Velocity += Physics.gravity * 0.55f * dt;
                    p.Velocity.x *= 1f - Mathf.Clamp01(2f * dt);
                    p.Velocity.z *= 1f - Mathf.Clamp01(2f * dt);
                    p.Origin += p.Velocity * dt;
                    // Ground is the spawn height, so the wave slides along that plane instead of
                    // falling through it.
                    if (p.Origin.y < p.Ground) p.Origin.y = p.Ground;
                    origin = p.Origin;
                    scale *= pop * Mathf.Lerp(0.8f, 1.3f, t) * fadeOut;
                    var flatVel = new Vector3(p.Velocity.x, 0f, p.Velocity.z);
                    if (flatVel.sqrMagnitude > 0.0001f)
                        rot = Quaternion.LookRotation(flatVel.normalized);
                    break;
                case PetFxKind.Quill:
                    p.Velocity += Physics.gravity * 0.3f * dt;
                    p.Origin += p.Velocity * dt;
                    origin = p.Origin;
                    scale *= Mathf.Min(1f, t * 12f) * fadeOut;
                    if (p.Velocity.sqrMagnitude > 0.0001f)
                        rot = Quaternion.LookRotation(p.Velocity.normalized) *
                            Quaternion.Euler(0f, 0f, p.Age * 900f);
                    break;
                case PetFxKind.Flame:
                    // Drag is applied first, then an upward pull of 1.4 m/s², so flames slow down
                    // and float up.
                    p.Velocity *= 1f - Mathf.Clamp01(2.4f * dt);
                    p.Velocity.y += 1.4f * dt;
                    p.Origin += p.Velocity * dt;
                    origin = p.Origin;
                    scale *= Mathf.Lerp(0.55f, 1.45f, MotionCurves.Smooth(t)) *
                        (1f - t * t) * (0.85f + 0.15f * Mathf.Sin(p.Age * 45f + p.Seed));
                    rot *= Quaternion.Euler(0f, 0f, 14f * Mathf.Sin(p.Age * 30f + p.Seed));
                    break;
                case PetFxKind.Fairy:
                    p.Origin += p.Velocity * dt;
                    p.Velocity *= 1f - Mathf.Clamp01(3f * dt);
                    origin = p.Origin + Vector3.up * (0.18f * t) +
                        new Vector3(0.02f * Mathf.Sin(p.Age * 9f + p.Seed), 0f, 0f);
                    scale *= pop * fadeOut * (0.8f + 0.2f * Mathf.Sin(p.Age * 28f + p.Seed));
                    rot *= Quaternion.Euler(0f, 0f, p.Age * 260f + p.Seed * 25f);
                    break;
                case PetFxKind.Spirit:
                    p.Origin += p.Velocity * dt;
                    p.Velocity *= 1f - Mathf.Clamp01(2.5f * dt);
                    origin = p.Origin + Vector3.up * (0.22f * MotionCurves.Smooth(t)) +
                        new Vector3(0.025f * Mathf.Sin(p.Age * 11f + p.Seed), 0f,
                            0.02f * Mathf.Cos(p.Age * 9f + p.Seed));
                    scale *= pop * (1f - t) * (0.85f + 0.15f * Mathf.Sin(p.Age * 22f + p.Seed));
                    rot *= Quaternion.Euler(0f, 0f, 10f * Mathf.Sin(p.Age * 14f + p.Seed));
                    break;
                case PetFxKind.Rock:
                    p.Velocity += Physics.gravity * dt;
                    p.Origin += p.Velocity * dt;
                    // Bounces only while moving downward. For example, vy = −3 becomes +1.05, and
                    // horizontal speed drops to 55%.
                    if (p.Origin.y < p.Ground && p.Velocity.y < 0f)
                    {
                        p.Origin.y = p.Ground;
                        p.Velocity = new Vector3(p.Velocity.x * 0.55f,
                            -p.Velocity.y * 0.35f, p.Velocity.z * 0.55f);
                    }
                    origin = p.Origin;
                    scale *= Mathf.Min(1f, t * 14f) *
                        (1f - MotionCurves.Smooth(Mathf.InverseLerp(0.75f, 1f, t)));
                    rot = Quaternion.Euler(p.Seed * 50f + p.Age * 520f,
                        p.Seed * 80f, p.Seed * 30f + p.Age * 380f);
                    break;
                case PetFxKind.DustRing:
                case PetFxKind.WaterRing:
                    // anel plano que abre de dentro pra fora no chao
                    if (p.Anchor != null)
                        p.Origin = p.Anchor.position + p.Offset;
                    origin = p.Origin + Vector3.up * 0.015f;
                    // Equals 1 − (1 − t)³: at t = 0.5 it is 0.875, giving a scale of 0.15 + 0.85 ×
                    // 0.875 ≈ 0.89, so the ring opens fast and settles.
                    var ringKnee = 1f - (1f - t) * (1f - t) * (1f - t);
                    scale *= Mathf.Lerp(0.15f, 1f, ringKnee);
                    // The ring flattens vertically from t = 0.45 onward, while its radius keeps
                    // its size.
                    flatPop = 1f - MotionCurves.Smooth(Mathf.InverseLerp(0.45f, 1f, t));
                    rot = Quaternion.Euler(0f, p.Seed * 36f +
                        p.Age * (p.Kind == PetFxKind.WaterRing ? 40f : 15f), 0f);
                    break;
                case PetFxKind.RuneRing:
                    // anel de magia (runas)
                    if (p.Anchor != null)
                        p.Origin = p.Anchor.position + p.Offset;
                    origin = p.Origin + Vector3.up * 0.02f;
                    // Pops over the first 30% of life; in the last 18% the flare swells it by up
                    // to 30% while flatPop thins it.
                    var runePop = MotionCurves.Overshoot(Mathf.Clamp01(t / 0.3f));
                    var runeFlare = MotionCurves.Smooth(Mathf.InverseLerp(0.82f, 1f, t));
                    scale *= Mathf.Lerp(0.2f, 1f, runePop) *
                        (1f + 0.04f * Mathf.Sin(p.Age * 14f) + 0.3f * runeFlare);
                    flatPop = 1f - MotionCurves.Smooth(Mathf.InverseLerp(0.9f, 1f, t));
                    rot = Quaternion.Euler(0f, p.Seed * 36f + p.Age * 50f, 0f);
                    break;
                case PetFxKind.Cyclone:
                    // vortice girando que voa ate o alvo
                    if (p.Anchor != null)
                        p.Target = p.Anchor.position + p.Offset;
                    // The 0.01 floor keeps the division finite even if Arrive is zero.
                    var u2 = Mathf.Clamp01(t / Mathf.Max(0.01f, p.Arrive));
                    origin = Vector3.Lerp(p.Origin, p.Target, u2 * (0.6f + 0.4f * u2)) +
                        new Vector3(Mathf.Sin(p.Age * 7f + p.Seed), 0f,
                            Mathf.Cos(p.Age * 6f + p.Seed)) * 0.04f;
                    // Grows in over the first 1/6 second of age, not of t, and fades over the last
                    // 14% of life.
                    scale *= Mathf.Min(1f, p.Age * 6f) *
                        (1f - MotionCurves.Smooth(Mathf.InverseLerp(0.86f, 1f, t))) *
                        (0.95f + 0.08f * Mathf.Sin(p.Age * 19f));
                    rot = Quaternion.Euler(
                        6f * Mathf.Sin(p.Age * 5f + p.Seed),
                        p.Age * 1100f,
                        6f * Mathf.Cos(p.Age * 4f + p.Seed));
                    break;
            }
            // Every case ends by writing the pose here, so kinds without a case still get their
            // position, their facing and Scale × pop-free base size.
            p.Transform.SetPositionAndRotation(origin, rot);
            // Clamped so a negative scale is never written to the transform.
            scale = Mathf.Max(0f, scale);
            // Flat rings keep their radius in X and Z and squash only Y by flatPop; other kinds
            // scale evenly on all axes.
            p.Transform.localScale = p.Flat
                ? new Vector3(scale, scale * Mathf.Max(0f, flatPop), scale)
                : Vector3.one * scale;
        }
    }
}
