/*
 * Drives pooled, purely visual effects for a walking pet: a puff of footprint particles and a
 * short-lived support platform under each paw as it lands, plus a steady trickle of wisps from the
 * tail and spine. Configure supplies the transforms and renderers. Each Sample call lazily sizes
 * the pools, advances every live fragment and platform, detects paw contacts from phase wraps, and
 * emits new particles. Fragments live in a ring buffer that overwrites the oldest slot, while
 * platforms are linked both ways to the paw that holds them. A large jump or near-invisibility
 * clears everything, so no trail stretches across the gap.
 */
using UnityEngine;

namespace Assets.Project.Pets.Scripts
{
    /// <summary>
    /// Pooled visual-only particles for gait contacts, tail wisps, and spectral collapse.
    /// </summary>
    public sealed class PetSpectralEffects : MonoBehaviour
    {
        public const int FragmentBudget = 36;
        public const int PlatformBudget = 12;
        public static readonly Vector3 PawSoleOffset = new Vector3(0f, -0.044f, 0.013f);

        [SerializeField] private Transform[] paws, fragments;
        [SerializeField] private Renderer[] pawRenderers, fragmentRenderers;
        [SerializeField] private Transform tail, back;
        [SerializeField] private Transform[] platforms;
        [SerializeField] private Renderer[] platformRenderers;
        private Vector3[] _positions, _velocities, _sizes, _platformPositions;
        private Quaternion[] _platformRotations;
        private float[] _ages, _lifetimes, _platformAges, _platformFade;
        private int[] _platformPaws;
        /// <summary>
        /// Platform slot held by each paw, or -1. _platformPaws is the reverse link, and both must
        /// be updated together. This array, _emittedPawPlatforms and _lastPawPhase hold four
        /// entries, so paw indices must stay below 4.
        /// </summary>
        private readonly int[] _pawPlatforms = new[] { -1, -1, -1, -1 };
        private readonly int[] _emittedPawPlatforms = new int[4];
        private MaterialPropertyBlock _block;
        private int _cursor, _platformCursor, _serial;
        private float _emission, _lastPhase;
        private readonly float[] _lastPawPhase = new float[4];
        private bool _ready, _contactsReady;
        private Vector3 _lastPosition;
        private static readonly int Visibility = Shader.PropertyToID("_Visibility");
        private static readonly int Dissolve = Shader.PropertyToID("_Dissolve");
        private static readonly int Age = Shader.PropertyToID("_Age");
        private static readonly int Seed = Shader.PropertyToID("_Seed");

        public int ActiveFragments { get; private set; }
        public int ActivePlatforms { get; private set; }
        public int EmittedFootprints { get; private set; }
        public System.Collections.Generic.IReadOnlyList<int> EmittedPawPlatforms => _emittedPawPlatforms;

        /// <summary>
        /// Must run before the first Sample, because Initialize sizes its arrays only once. Each
        /// transform array pairs index for index with the renderer array after it. Platforms are
        /// optional: a null supports array gives zero platform slots.
        /// </summary>
        public void Configure(Transform[] feet, Renderer[] feetMeshes,
            Transform tailTip, Transform spine, Transform[] pool, Renderer[] meshes,
            Transform[] supports = null, Renderer[] supportMeshes = null)
        {
            paws = feet;
            pawRenderers = feetMeshes;
            tail = tailTip;
            back = spine;
            fragments = pool;
            fragmentRenderers = meshes;
            platforms = supports;
            platformRenderers = supportMeshes;
        }

        private void Initialize()
        {
            // Runs at most once. With no fragment pool it stays unready and Sample does nothing,
            // so Configure can still supply a pool later.
            if (_ready || fragments == null || fragments.Length == 0) return;
            int count = fragments.Length;
            _positions = new Vector3[count];
            _velocities = new Vector3[count];
            _sizes = new Vector3[count];
            _ages = new float[count];
            _lifetimes = new float[count];
            int platformCount = platforms == null ? 0 : platforms.Length;
            _platformPositions = new Vector3[platformCount];
            _platformRotations = new Quaternion[platformCount];
            _platformAges = new float[platformCount];
            _platformFade = new float[platformCount];
            _platformPaws = new int[platformCount];
            // -1 marks a platform slot with no paw attached.
            for (int i = 0; i < platformCount; i++) _platformPaws[i] = -1;
            _block = new MaterialPropertyBlock();
            _lastPosition = transform.position;
            _ready = true;
        }

        public void Sample(float dt, float phase, float movement, float visible, float run = 0f, bool stepping = true)
        {
            Initialize();
            if (!_ready) return;
            dt = Mathf.Max(0f, dt);
            run = Mathf.Clamp01(run);
            float size = Mathf.Abs(transform.lossyScale.x);
            Vector3 displacement = transform.position - _lastPosition;
            _lastPosition = transform.position;

            // Global and sub-cycle discontinuities must never join a stale foot
            // origin; the complete cycle boundary remains necessarily impossible.
            bool warp = displacement.sqrMagnitude > 1f;
            // Footprints and platforms appear only while stepping with clear movement and the pet
            // mostly visible.
            bool gait = stepping && movement > 0.15f && visible > 0.5f;
            // A move of more than one world unit in one sample, or visibility at or below 0.01,
            // counts as a break: pools are wiped and contact tracking restarts.
            bool discontinuity = warp || visible <= 0.01f;
            if (discontinuity) ClearPools();
            // Live fragments advance before new ones are emitted below, so a particle emitted this
            // frame starts aging on the next Sample from its spawn point.
            UpdateFragments(dt, displacement, visible);
            if (!gait) ClearPlatforms();
            else UpdatePlatforms(dt, phase, run, visible);

            // Phase advance since the last sample, folded into [0,1); for example, 0.9 to 0.1
            // gives 0.2. Contacts are trusted only when the previous sample was a clean gait frame
            // and the phase moved forward by more than 0 and at most 0.35.
            float wrapped = Mathf.Repeat(phase - _lastPhase, 1f);
            bool continuous = _contactsReady && gait && !discontinuity && wrapped > 0f && wrapped <= 0.35f;
            for (int i = 0; i < paws.Length; i++)
            {
                float footPhase = PetMotion.SpectralPawPhase(phase, run, i);
                float lift = movement * PetMotion.SpectralPawLift(footPhase, run);
                _block.Clear();
                // Lifted paws dissolve more and dim by up to a quarter, scaled by movement.
                _block.SetFloat(Dissolve, 0.1f + 0.72f * lift);
                _block.SetFloat(Visibility, visible * (1f - 0.25f * lift));
                pawRenderers[i].SetPropertyBlock(_block);
                float previous = _lastPawPhase[i];
                float footWrapped = Mathf.Repeat(footPhase - previous, 1f);
                // A contact is a per-paw phase wrap. For example, a previous phase of 0.95 and a
                // current one of 0.05 give a 0.10 advance. The new phase must also fall inside the
                // stance part of the cycle.
                if (continuous && footPhase < previous && footWrapped <= 0.35f && footPhase < PetMotion.SpectralStance(run))
                {
                    Vector3 origin = paws[i].TransformPoint(PawSoleOffset);
                    StartPlatform(i);
                    // Three puffs at sideways offsets -1, 0 and +1. They rise faster and live
                    // shorter as run increases, and all are scaled by the pet's size.
                    for (int j = 0; j < 3; j++)
                    {
                        float sideways = j - 1f;
                        Vector3 velocity = (Vector3.up * Mathf.Lerp(0.09f, 0.17f, run) + transform.right * sideways * 0.095f - transform.forward * 0.045f) * size;
                        Emit(origin + transform.right * sideways * 0.018f * size, velocity, new Vector3(0.005f, 0.010f, 0.005f), Mathf.Lerp(0.27f, 0.20f, run));
                    }
                    EmittedFootprints++;
                    _emittedPawPlatforms[i]++;
                }
                _lastPawPhase[i] = footPhase;
            }
            _lastPhase = phase;
            // The next frame may detect contacts only if this one was a clean gait frame.
            _contactsReady = gait && !discontinuity;
            if (discontinuity) return;
            // The wisp rate accumulates fractionally: 22 per second when moving and 12 when idle,
            // scaled by visibility. With dt 0.1, moving and fully visible, 2.2 accrues, two wisps
            // emit and 0.2 carries over. At most three wisps emit per sample, and any surplus
            // stays in the accumulator.
            _emission += dt * (movement > 0.1f ? 22f : 12f) * visible;
            int count = Mathf.Min(3, Mathf.FloorToInt(_emission));
            _emission -= count;
            for (int i = 0; i < count; i++)
            {
                int sequence = ++_serial;
                // A fixed angle step per wisp spreads successive wisps around their source. Every
                // fourth wisp comes from the spine and the rest from the tail tip.
                float angle = sequence * 2.39996f;
                bool spine = sequence % 4 == 0;
                Transform source = spine ? back : tail;
                Vector3 local = new Vector3(Mathf.Sin(angle) * 0.068f, 0.105f + 0.040f * Mathf.Sin(angle * 1.3f), spine ? Mathf.Cos(angle) * 0.080f : -0.055f + Mathf.Cos(angle) * 0.025f);
                Vector3 velocity = (Vector3.up * 0.075f - transform.forward * 0.045f + transform.right * Mathf.Sin(angle) * 0.018f) * size;
                // Size swings between 0.006 and 0.012 with the angle. Wisps live 0.30 s while
                // moving and 0.65 s when idle.
                Emit(source.TransformPoint(local), velocity, Vector3.one * (0.006f + 0.006f * (0.5f + 0.5f * Mathf.Cos(angle))), movement > 0.1f ? 0.30f : 0.65f);
            }
        }

        private void UpdateFragments(float dt, Vector3 displacement, float visible)
        {
            ActiveFragments = 0;
            for (int i = 0; i < fragments.Length; i++)
            {
                _ages[i] += dt;
                // A slot expires once its age reaches its lifetime. ClearPools zeroes lifetimes so
                // that every slot reads as expired.
                bool active = visible > 0.01f && _ages[i] < _lifetimes[i];
                fragmentRenderers[i].enabled = active;
                if (!active) continue;
                ActiveFragments++;
                float normalized = _ages[i] / _lifetimes[i];
                // Particles follow 72% of the pet's own displacement, so trails stay near the body
                // without being rigidly attached.
                _positions[i] += _velocities[i] * dt + displacement * 0.72f;
                fragments[i].position = _positions[i];
                // Scale shrinks quadratically toward 15% while visibility fades linearly. At half
                // life the scale is 1 - 0.85 * 0.25 = 0.7875 and the visibility is 0.5.
                fragments[i].localScale = _sizes[i] * Mathf.Lerp(1f, 0.15f, normalized * normalized);
                _block.Clear();
                _block.SetFloat(Visibility, (1f - normalized) * visible);
                fragmentRenderers[i].SetPropertyBlock(_block);
            }
        }

        private void UpdatePlatforms(float dt, float phase, float run, float visible)
        {
            ActivePlatforms = 0;
            for (int i = 0; i < _platformPaws.Length; i++)
            {
                if (!platformRenderers[i].enabled) continue;
                _platformAges[i] += dt;
                int paw = _platformPaws[i];
                if (paw >= 0)
                {
                    // A held platform tracks its paw through the stance part of the cycle, then is
                    // released to fade in place.
                    if (PetMotion.SpectralPawPhase(phase, run, paw) < PetMotion.SpectralStance(run))
                        PlaceUnderPaw(i, paw);
                    else ReleasePlatform(i);
                }
                // Alpha is read before this frame's fade step, so a just-released platform draws
                // once at full strength. The fade lasts about 0.28 s at a walk and 0.21 s at a
                // full run.
                float alpha = _platformPaws[i] >= 0 ? 1f : Mathf.Clamp01(1f - _platformFade[i]);
                if (_platformPaws[i] < 0) _platformFade[i] += dt / Mathf.Lerp(0.28f, 0.21f, run);
                if (alpha <= 0f)
                {
                    platformRenderers[i].enabled = false;
                    continue;
                }
                platforms[i].SetPositionAndRotation(_platformPositions[i], _platformRotations[i]);
                // Pops in from 82% to full size over 0.055 s and spreads to 1.28 times as it
                // fades. Visibility uses alpha squared, so it falls off faster than alpha itself.
                float appear = Mathf.Lerp(0.82f, 1f, Mathf.Clamp01(_platformAges[i] / 0.055f));
                float expansion = 1f + _platformFade[i] * 0.28f;
                platforms[i].localScale = new Vector3(0.075f, 0.095f, 1f) * appear * expansion;
                _block.Clear();
                _block.SetFloat(Visibility, alpha * alpha * visible);
                _block.SetFloat(Age, _platformAges[i]);
                _block.SetFloat(Seed, i * 1.731f);
                platformRenderers[i].SetPropertyBlock(_block);
                ActivePlatforms++;
            }
        }

        private void StartPlatform(int paw)
        {
            if (platforms == null || platforms.Length == 0) return;
            // A paw keeps at most one platform: its old one is detached to fade out before a new
            // one is taken.
            if (_pawPlatforms[paw] >= 0) ReleasePlatform(_pawPlatforms[paw]);
            int slot = -1;
            // Round-robin search from the cursor. The first disabled slot wins at once; otherwise
            // the first fading, unheld slot is reused. If every slot is held by a paw, no platform
            // starts.
            for (int n = 0; n < platforms.Length; n++)
            {
                int candidate = (_platformCursor + n) % platforms.Length;
                if (!platformRenderers[candidate].enabled) { slot = candidate; break; }
                if (_platformPaws[candidate] < 0 && slot < 0) slot = candidate;
            }
            if (slot < 0) return;
            _platformCursor = (slot + 1) % platforms.Length;
            _pawPlatforms[paw] = slot;
            _platformPaws[slot] = paw;
            _platformAges[slot] = 0f;
            _platformFade[slot] = 0f;
            PlaceUnderPaw(slot, paw);
            platforms[slot].SetPositionAndRotation(_platformPositions[slot], _platformRotations[slot]);
            platforms[slot].localScale = new Vector3(0.075f, 0.095f, 1f) * 0.82f;
            _block.Clear();
            _block.SetFloat(Visibility, 1f);
            _block.SetFloat(Age, 0f);
            _block.SetFloat(Seed, slot * 1.731f);
            platformRenderers[slot].SetPropertyBlock(_block);
            // Reusing an already enabled fading slot leaves the count unchanged.
            if (!platformRenderers[slot].enabled) ActivePlatforms++;
            platformRenderers[slot].enabled = true;
        }

        private void PlaceUnderPaw(int slot, int paw)
        {
            _platformPositions[slot] = paws[paw].TransformPoint(PawSoleOffset);
            // The heading is flattened onto the ground, and the body's forward is used when the
            // paw points nearly straight up or down. The platform's local z then faces down and
            // its y follows that heading.
            Vector3 forward = Vector3.ProjectOnPlane(paws[paw].forward, Vector3.up);
            if (forward.sqrMagnitude < 0.001f) forward = transform.forward;
            _platformRotations[slot] = Quaternion.LookRotation(Vector3.down, forward.normalized);
        }

        private void ReleasePlatform(int slot)
        {
            int paw = _platformPaws[slot];
            if (paw >= 0) _pawPlatforms[paw] = -1;
            _platformPaws[slot] = -1;
            // Fade restarts from zero, so the detached platform fades from full alpha.
            _platformFade[slot] = 0f;
        }

        private void Emit(Vector3 position, Vector3 velocity, Vector3 size, float life)
        {
            // Ring buffer: once all slots are used, the oldest particle is overwritten.
            int slot = _cursor++ % fragments.Length;
            _positions[slot] = position;
            _velocities[slot] = velocity;
            _sizes[slot] = size;
            _ages[slot] = 0f;
            _lifetimes[slot] = life;
            // Yaw varies by 37 degrees per wisp serial. Footprint puffs reuse whatever serial the
            // last wisp left.
            fragments[slot].SetPositionAndRotation(position, transform.rotation * Quaternion.Euler(0f, _serial * 37, 0f));
            fragments[slot].localScale = size;
            _block.Clear();
            _block.SetFloat(Visibility, 1f);
            fragmentRenderers[slot].SetPropertyBlock(_block);
            // Overwriting a slot that is still live does not change the count.
            if (!fragmentRenderers[slot].enabled) ActiveFragments++;
            fragmentRenderers[slot].enabled = true;
        }

        private void ClearPlatforms()
        {
            for (int i = 0; i < _platformPaws.Length; i++)
            {
                platformRenderers[i].enabled = false;
                _platformPaws[i] = -1;
                _platformFade[i] = 0f;
            }
            for (int i = 0; i < _pawPlatforms.Length; i++) _pawPlatforms[i] = -1;
            ActivePlatforms = 0;
        }

        private void ClearPools()
        {
            for (int i = 0; i < fragments.Length; i++)
            {
                if (fragmentRenderers[i] != null) fragmentRenderers[i].enabled = false;
                _lifetimes[i] = 0f;
            }
            ClearPlatforms();
            ActiveFragments = 0;
            _emission = 0f;
            // Forces the next gait frame to set new phase baselines before any footprint can emit.
            _contactsReady = false;
        }

        private void OnDisable()
        {
            if (!_ready) return;
            ClearPools();
            // The first Sample after re-enabling measures displacement from this position.
            _lastPosition = transform.position;
            // Null property blocks drop the dissolve and visibility overrides, so the paws render
            // with their material defaults.
            foreach (Renderer hidden in pawRenderers)
                if (hidden != null) hidden.SetPropertyBlock(null);
        }
    }
}
