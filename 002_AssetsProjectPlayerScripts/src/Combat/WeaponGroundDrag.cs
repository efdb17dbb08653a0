/*
 * Turns a weapon that is dragged over the floor into scrape effects: sparks, dust, a scratch trail
 * and a sound. Setup builds two particle systems and a trail renderer as children and must run
 * once before LateUpdate does anything. Each frame LateUpdate smooths the horizontal speed and, if
 * the player is fast enough and not attacking, asks Touching for a floor point under the weapon's
 * lower socket. While that holds, it places the trail there and emits sparks every frame and dust
 * and sound on their own timers.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Player.Scripts.Equipment;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Combat
{
    /// Trails the weapon through the dust when it drags along the ground.
    /// The lower of the weapon's "TrailTip" and "TrailBase" sockets is tested
    /// against the floor; while the player moves fast enough and is not attacking,
    /// it throws sparks and dust, leaves a scratch trail and plays a scrape sound.
    [DisallowMultipleComponent]
    public sealed class WeaponGroundDrag : MonoBehaviour
    {
        /// <summary>
        /// Equals how far the downward probe in Touching reaches below the socket (0.42 minus
        /// 0.35).
        /// </summary>
        public const float Contact = 0.07f;

        /// <summary>
        /// Smoothed horizontal speed, in units per second, that _speed must reach before a drag
        /// counts.
        /// </summary>
        public const float MinSpeed = 2.2f;

        /// <summary>
        /// Seconds between scrape sounds (randomised by up to 15% either way) and between dust
        /// puffs.
        /// </summary>
        const float ScrapeEvery = 0.13f, DustEvery = 0.05f;

        PlayerEquipment _equipment;
        CombatController _combat;
        Material _material;
        ParticleSystem _sparks, _dust;
        TrailRenderer _scratch;
        /// <summary>
        /// Set only at the end of a successful Setup; until then LateUpdate returns at once.
        /// </summary>
        bool _ready;
        Vector3 _previousPosition;
        float _speed, _nextScrape, _nextDust;
        /// <summary>
        /// Holds up to eight ray hits; any beyond that are not seen by Touching.
        /// </summary>
        readonly RaycastHit[] _hits = new RaycastHit[8];

        /// Whether the weapon is dragging along the ground this frame.
        public bool Dragging { get; private set; }

        /// <summary>
        /// A null material or an earlier success returns early, so calling this again creates no
        /// extra effect objects.
        /// </summary>
        public void Setup(Material material)
        {
            if (_ready || material == null) return;
            _material = material;
            _equipment = GetComponent<PlayerEquipment>();
            _combat = GetComponent<CombatController>();
            // Sparks fall under 1.6 times gravity; the slightly negative value lets dust drift
            // upward.
            _sparks = NewParticles("Drag sparks", 1.6f, 200);
            _dust = NewParticles("Drag dust", -0.05f, 120);
            var go = new GameObject("Drag scratch");
            go.transform.SetParent(transform, false);
            _scratch = go.AddComponent<TrailRenderer>();
            _scratch.sharedMaterial = _material;
            // TransformZ faces the trail along the child's Z axis, which LateUpdate points along
            // the floor normal, so the scratch lies flat on the ground.
            _scratch.alignment = LineAlignment.TransformZ;
            _scratch.time = 0.9f;
            _scratch.minVertexDistance = 0.04f;
            _scratch.widthCurve = new AnimationCurve(new Keyframe(0f, 0.05f), new Keyframe(1f, 0.015f));
            _scratch.colorGradient = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(new Color(0.13f, 0.1f, 0.09f), 0f),
                    new GradientColorKey(new Color(0.2f, 0.16f, 0.13f), 1f) },
                alphaKeys = new[] { new GradientAlphaKey(0.75f, 0f), new GradientAlphaKey(0f, 1f) },
            };
            _scratch.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _scratch.receiveShadows = false;
            _scratch.emitting = false;
            // Seeding from the current position keeps the first frame from reading a jump from the
            // origin as speed.
            _previousPosition = transform.position;
            _ready = true;
        }

        /// <summary>
        /// With emission and shape off, the system shows only particles passed to Emit; world
        /// simulation leaves them behind as the player moves.
        /// </summary>
        ParticleSystem NewParticles(string name, float gravity, int max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var system = go.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.enabled = false;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = _material;
            return system;
        }

        void LateUpdate()
        {
            if (!_ready) return;
            var dt = Time.deltaTime;
            if (dt > 0f)
            {
                var delta = transform.position - _previousPosition;
                delta.y = 0f;
                // Eases 30% of the way to the new reading each frame: from rest, 0.05 m covered in
                // 0.016 s (3.125 m/s) gives about 0.94, so a drag starts only after a few fast
                // frames.
                _speed = Mathf.Lerp(_speed, delta.magnitude / dt, 0.3f);
            }
            _previousPosition = transform.position;
            var near = Vector3.zero;
            var normal = Vector3.up;
            // Short-circuit order means the raycast in Touching runs only when fast enough and not
            // attacking.
            Dragging = _speed >= MinSpeed
                && (_combat == null || !_combat.IsAttacking)
                && Touching(out near, out normal);
            if (!Dragging) { if (_scratch.emitting) _scratch.emitting = false; return; }
            _scratch.transform.SetPositionAndRotation(near + normal * 0.012f, Quaternion.LookRotation(normal, transform.forward));
            // Clearing on a fresh start keeps the new trail from joining points left by an earlier
            // drag elsewhere.
            if (!_scratch.emitting)
            {
                _scratch.Clear();
                _scratch.emitting = true;
            }
            var t = Mathf.Clamp01(_speed / 7f);
            var backward = -transform.forward;
            // At 3.5 m/s, t is 0.5 and this rounds 1 to 3.5, giving 1 to 4 sparks a frame; at 7
            // m/s or more it gives 2 to 5.
            var burst = Mathf.RoundToInt(Random.Range(1f, 3.5f) * (0.5f + t));
            for (var i = 0; i < burst; i++)
            {
                var jitter = Random.insideUnitSphere * 0.6f;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = near + normal * 0.02f,
                    velocity = (backward * Random.Range(1.2f, 3.2f) + normal * Random.Range(0.8f, 2.4f) + jitter) * (0.7f + t * 0.6f),
                    startLifetime = Random.Range(0.15f, 0.35f),
                    startSize = Random.Range(0.015f, 0.035f),
                    startColor = Random.value < 0.3f ? new Color(1f, 0.96f, 0.8f) : new Color(1f, Random.Range(0.45f, 0.7f), 0.15f),
                }, 1);
            }
            if (Time.time >= _nextDust)
            {
                _nextDust = Time.time + DustEvery;
                _dust.Emit(new ParticleSystem.EmitParams
                {
                    position = near + normal * 0.03f,
                    velocity = backward * Random.Range(0.2f, 0.6f) + normal * Random.Range(0.2f, 0.5f) + Random.insideUnitSphere * 0.15f,
                    startLifetime = Random.Range(0.45f, 0.8f),
                    startSize = Random.Range(0.12f, 0.22f),
                    startColor = new Color(0.55f, 0.48f, 0.4f, Random.Range(0.18f, 0.3f)),
                }, 1);
            }
            if (Time.time >= _nextScrape)
            {
                _nextScrape = Time.time + ScrapeEvery * Random.Range(0.85f, 1.15f);
                // Volume rises from 0.55 when barely moving to 1 at 7 m/s; pitch varies by up to
                // 8%.
                Sfx.Play("core:scythe_drag", near, 0.55f + 0.45f * t, Random.Range(0.92f, 1.08f));
            }
        }

        bool Touching(out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero; normal = Vector3.up;
            var model = _equipment != null ? _equipment.PrimaryModel : null;
            if (model == null) return false;
            // The claws never drag along the ground.
            if (model.name.StartsWith("BearClaws")) return false;
            var renderer = model.GetComponentInChildren<Renderer>();
            if (renderer == null || !renderer.enabled) return false; // sheathed or held away
            var tip = CombatComboEffects.FindAnchor(model.transform, "TrailTip");
            var butt = CombatComboEffects.FindAnchor(model.transform, "TrailBase");
            if (tip == null && butt == null) return false; // sockets only: no fallback length
            // Uses the butt when the tip socket is missing or sits higher than the butt.
            if (tip == null || (butt != null && butt.position.y < tip.position.y)) tip = butt;
            // A short ray down from just above the lower socket.
            var count = Physics.RaycastNonAlloc(tip.position + Vector3.up * 0.35f, Vector3.down, _hits, 0.42f, ~0, QueryTriggerInteraction.Ignore);
            // The nearest hit outside the player's own hierarchy wins; with none, best stays at
            // MaxValue and the method returns false.
            var best = float.MaxValue;
            for (var i = 0; i < count; i++)
            {
                var h = _hits[i];
                if (h.collider == null || h.transform.IsChildOf(transform) || h.distance >= best) continue;
                best = h.distance; point = h.point; normal = h.normal;
            }
            return best < float.MaxValue;
        }

        /// <summary>
        /// Particles already emitted are left to finish; the trail just stops adding points.
        /// </summary>
        void OnDisable()
        {
            Dragging = false;
            if (_scratch != null) _scratch.emitting = false;
        }
    }
}
