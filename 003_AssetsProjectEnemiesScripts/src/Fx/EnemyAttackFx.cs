using System.Collections.Generic;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Enemies.Scripts.Data;
using UnityEngine;
using EnemyDefinition = Assets.Project.Enemies.Scripts.Data.EnemyDefinition;

namespace Assets.Project.Enemies.Scripts.Fx {
    /// <summary>
    /// The visual choreography of one telegraphed special move. It only watches the move's own
    /// clock: windup begins, charge builds on the authored bone, hit frames release the authored
    /// shockwave / eruption / projectile. <see cref="Hit"/> takes the target and a damage scale
    /// that is applied to every strike the move releases.
    /// </summary>
    [DisallowMultipleComponent]
    public class EnemyAttackFx : MonoBehaviour {
        // Earth kicked up by the pound.
        private static readonly Color Earth = new Color(0.42f, 0.36f, 0.3f, 0.45f);

        private EnemyDefinition.AttackMove _move;
        private Transform _target;
        private float _start;
        private bool _active;
        private bool _trailStarted;
        private bool _chargeLit;
        private WeaponSwingTrail _trail;
        private DuelThrustVisual _thrust;
        private Light _light;
        private Light _auraLight;
        private bool _aura;
        private Color _auraColor;
        private float _auraAccumulator;
        private float _chargeAccumulator;
        private float _dustAccumulator;
        private CharacterController _body;

        /// <summary>
        /// The height is never below 0.5, and 1 is used when the body has no CharacterController.
        /// </summary>
        private float BodyHeight => _body != null ? Mathf.Max(0.5f, _body.height) : 1f;

        private void Awake() {
            _body = GetComponent<CharacterController>();
        }

        /// <summary>The wind-up has begun: start watching <paramref name="move"/>'s clock.</summary>
        public void Begin(EnemyDefinition.AttackMove move, Transform target) {
            // Clears the previous move's trail, thrust and charge light first, so a new move never
            // inherits them. The aura is left alone.
            End();
            if (move == null || !move.HasSpecial) return;
            _move = move;
            _target = target;
            _start = Time.time;
            _active = true;
            _trailStarted = false;
            _chargeLit = false;
            var fx = move.fx;
            if (fx != null && fx.thrustEcho) {
                var vocabulary = EnemyFx.Instance;
                var (member, tip) = Anchors(fx.trailBone);
                if (vocabulary != null && vocabulary.GlowMaterial != null && member != null && tip != null) {
                    if (_thrust == null) {
                        var thrustObject = new GameObject("Duel thrust filaments");
                        thrustObject.transform.SetParent(transform, false);
                        _thrust = thrustObject.AddComponent<DuelThrustVisual>();
                        _thrust.Setup(vocabulary.GlowMaterial);
                    }
                    _thrust.Begin(member, tip, fx.color, move.windupTime);
                }
            }
            if (fx != null && !string.IsNullOrEmpty(fx.chargeSound)) Sfx.Play(fx.chargeSound, ChargePoint());
        }

        /// <summary>A strike of <paramref name="move"/> connected this frame: leave its mark.</summary>
        public void Hit(EnemyDefinition.AttackMove move, int hit, Vector3 hitCenter, Transform target, float damageScale) {
            if (move == null || !move.HasSpecial) return;
            var vocabulary = EnemyFx.Instance;
            var fx = move.fx;
            if (fx != null && fx.thrustEcho) {
                // The thrust visual is given the time elapsed since Begin.
                _thrust?.Hit(Time.time - _start);
            }
            var tint = fx != null && fx.color.a > 0f ? fx.color : new Color(1f, 0.9f, 0.7f, 0.9f);
            // Debris is mostly earth with 15% of the tint, and keeps the earth's alpha.
            var debrisTint = Color.Lerp(Earth, new Color(tint.r, tint.g, tint.b, Earth.a), 0.15f);
            // Without ground below, the effect lands at the hit's x/z but at the body's own
            // height.
            Vector3 point = EnemyFx.TryGround(hitCenter, out var ground)
                ? ground
                : new Vector3(hitCenter.x, transform.position.y, hitCenter.z);

            if (fx != null) {
                if (fx.impactBurst > 0f && vocabulary != null) {
                    vocabulary.Burst(point, fx.impactBurst, tint, fx.debris, debrisTint);
                }
                // A thrust echo sounds at the weapon rather than at the ground point.
                if (!string.IsNullOrEmpty(fx.impactSound)) Sfx.Play(fx.impactSound, fx.thrustEcho ? ChargePoint() : point);
            }
            // Without the shared instance, the burst is skipped and no shockwave, eruption or
            // projectile is released, so the move deals no damage. Only the impact sound still
            // plays.
            if (vocabulary == null) return;

            if (move.shockwave != null && move.shockwave.Enabled) {
                var wave = move.shockwave;
                vocabulary.Shockwave(point, wave, new EnemyFx.Strike {
                    Owner = GetComponent<EnemyHealth>(),
                    Damage = wave.damage * damageScale,
                    Knockback = wave.knockback,
                    Frost = wave.frost,
                    Unblockable = wave.unblockable,
                }, tint, debrisTint);
                Sfx.Play("core:boss_shockwave", point);
            }
            if (move.eruption != null && move.eruption.Enabled) {
                var erupt = move.eruption;
                vocabulary.Erupt(erupt, point, transform.forward, target, new EnemyFx.Strike {
                    Owner = GetComponent<EnemyHealth>(),
                    Damage = erupt.damage * damageScale,
                    Knockback = erupt.knockback,
                    Poison = erupt.poison,
                    Frost = erupt.frost,
                    Unblockable = erupt.unblockable,
                }, tint, debrisTint);
            }
            if (move.projectile != null && move.projectile.Enabled) {
                var projectile = move.projectile;
                var forward = transform.forward;
                // The release point: outside the capsule, at the authored height.
                var starboardClearance = (_body != null ? _body.radius * transform.lossyScale.x : 0.3f) + 0.35f;
                var muzzle = transform.position + Vector3.up * projectile.launchHeight + (forward * starboardClearance);
                if (projectile.look == EnemyDefinition.ProjectileLook.Arrow) {
                    // A bow looses from its own `Muzzle` when the rig has one.
                    var bowTip = FindBone("Muzzle");
                    if (bowTip != null) muzzle = bowTip.position;
                }
                if (projectile.look == EnemyDefinition.ProjectileLook.KatanaSlash) {
                    // Draw-cut off the blade: the slash leaves from the `TrailTip` point, never
                    // lower than the authored launch height.
                    var blade = FindBone("TrailTip");
                    if (blade != null) {
                        muzzle = blade.position;
                        // A blade held low still releases no lower than launchHeight above the
                        // body's origin.
                        muzzle.y = Mathf.Max(muzzle.y, transform.position.y + projectile.launchHeight);
                    }
                }
                vocabulary.Launch(projectile, muzzle, forward, target, new EnemyFx.Strike {
                    Owner = GetComponent<EnemyHealth>(),
                    Damage = projectile.damage * damageScale,
                    Knockback = projectile.knockback,
                    Poison = projectile.poison,
                    Frost = projectile.frost,
                    Unblockable = projectile.unblockable,
                }, tint);
                Sfx.Play(projectile.look == EnemyDefinition.ProjectileLook.Arrow ? "core:crow_bow_release"
                    : projectile.look == EnemyDefinition.ProjectileLook.Glob ? "core:boss_spit"
                    : projectile.look == EnemyDefinition.ProjectileLook.Crescent || projectile.look == EnemyDefinition.ProjectileLook.KatanaSlash ? "core:boss_crescent"
                    : "core:boss_orb", muzzle);
            }

            // The charge has been spent on this strike: the gathered light lets go with it.
            if (_light != null && _chargeLit) _light.intensity *= 1.6f;
        }

        /// <summary>Stop choreographing: the strike is spent, recovering, or interrupted.</summary>
        public void End() {
            _active = false;
            _move = null;
            if (_trail != null) _trail.End();
            _thrust?.End();
            if (_light != null) _light.enabled = false;
            _chargeLit = false;
        }

        /// <summary>
        /// A standing aura about this body — the enraged phase's broadcast that a boss is ON. Unlike
        /// the telegraph above, this starts with no wind-up and never ends with one: it is the
        /// fight's state.
        /// </summary>
        public void SetAura(Color color) {
            _aura = true;
            _auraColor = color;
            if (_auraLight == null) {
                var lightObject = new GameObject("FuryLight");
                var mount = FindBone("torso") ?? transform;
                lightObject.transform.SetParent(mount, false);
                // Only the root needs an offset, so the light is raised to 60% of body height. A
                // torso bone already sits there.
                if (mount == transform) lightObject.transform.localPosition = Vector3.up * BodyHeight * 0.6f;
                _auraLight = lightObject.AddComponent<Light>();
                _auraLight.type = LightType.Point;
                _auraLight.shadows = LightShadows.None;
            }
            _auraLight.color = color;
            // A 2 m body gives a range of 2.5 + 3 = 5.5.
            _auraLight.range = 2.5f + (BodyHeight * 1.5f);
            _auraLight.enabled = true;
        }

        /// <summary>True after <see cref="SetAura"/> until <see cref="ClearAura"/>.</summary>
        public bool HasAura => _aura;

        /// <summary>The aura's colour.</summary>
        public Color AuraColor => _auraColor;

        /// <summary>The phase has expired; the fight's glow goes out with it.</summary>
        public void ClearAura() {
            _aura = false;
            if (_auraLight != null) _auraLight.enabled = false;
        }

        private void Update() {
            // An aura belongs to the fight, not to a strike, so it runs whether or not a special is
            // mid-telegraph.
            float detailNow = Time.time;
            if (_aura) TickAura(detailNow);
            // The aura ticks before this check, so it runs while no move is active.
            if (!_active || _move == null) return;
            float windup = _move.windupTime;
            float t = Time.time - _start;
            _thrust?.Tick(t);
            var fx = _move.fx;

            // The trail opens shortly before the windup ends and closes once the active window is over.
            if (fx != null && !fx.thrustEcho && !string.IsNullOrEmpty(fx.trailBone)) {
                // The trail opens min(0.3, windup/2) seconds before the windup ends. A 0.4 s
                // windup opens it at 0.2 s, a 1 s windup at 0.7 s. It fires once per Begin.
                if (!_trailStarted && t >= windup - Mathf.Min(0.3f, windup * 0.5f)) StartTrail(fx);
                // The trail closes 0.12 s after the active window ends.
                if (_trailStarted && t > windup + _move.ActiveDuration + 0.12f && _trail != null && _trail.Emitting) _trail.End();
            }

            // The gather: hot motes rising off the anchor and a point light spooling up, so a special
            // is readable before the hit frame.
            if (fx != null && fx.charge && t < windup) {
                Vector3 at = ChargePoint();
                // The 0.1 floor keeps a zero windup from dividing by zero.
                float charge = Mathf.Clamp01(t / Mathf.Max(0.1f, windup));
                // The rate climbs from 20 to 70 motes per second. The fraction carries over
                // between frames, so at 60 fps the early gather spawns about one mote every third
                // frame.
                _chargeAccumulator += Time.deltaTime * Mathf.Lerp(20f, 70f, charge);
                var motes = Mathf.FloorToInt(_chargeAccumulator);
                _chargeAccumulator -= motes;
                if (motes > 0) EnemyFx.Instance?.Motes(at, 0.5f + (BodyHeight * 0.35f), fx.color, motes);
                EnsureLight(at);
                _chargeLit = true;
                _light.color = fx.color;
                // The ramp is quadratic: half charge gives 0.5 + 6.5 × 0.25 = 2.125, and full
                // charge gives 7.
                _light.intensity = Mathf.Lerp(0.5f, 7f, charge * charge);
                _light.range = 2f + (BodyHeight * 1.5f);
            } else if (_chargeLit && _light != null) {
                // Fades at 18 per second, so a full 7 goes dark in about 0.39 s.
                _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, Time.deltaTime * 18f);
                if (_light.intensity <= 0.01f) { _light.enabled = false; _chargeLit = false; }
            }

            // Dust kicked up behind the body during the lunge.
            if (fx != null && fx.dashDust && _move.lunge > 0f && t >= windup - _move.lungeTime && t <= windup + 0.05f) {
                _dustAccumulator += Time.deltaTime * 40f;
                var dust = Mathf.FloorToInt(_dustAccumulator);
                _dustAccumulator -= dust;
                if (dust > 0) EnemyFx.Instance?.Dust(transform.position - (transform.forward * 0.3f), 0.6f, dust, Earth, 0.4f, 1.1f);
            }
        }

        private void TickAura(float now) {
            // The breath in the glow is the enraged phase being alive.
            if (_auraLight != null) _auraLight.intensity = 1.4f + 0.5f * Mathf.Sin(now * 5.3f) + 0.3f * Mathf.Sin(now * 13.1f);
            // Trickling embers off the body: the count follows the capsule — taller bodies, more
            // embers.
            _auraAccumulator += Time.deltaTime * (14f + (BodyHeight * 8f));
            int sparks = Mathf.FloorToInt(_auraAccumulator);
            // The count is drained before the instance check, so embers that could not spawn are
            // dropped rather than released in one burst later.
            _auraAccumulator -= sparks;
            if (sparks <= 0) return;
            var vocabulary = EnemyFx.Instance;
            if (vocabulary == null) return;
            float radius = _body != null ? _body.radius * Mathf.Abs(transform.lossyScale.x) + 0.15f : 0.4f;
            Vector3 mid = transform.position + (Vector3.up * BodyHeight * 0.5f);
            vocabulary.Embers(mid, new Vector3(radius, BodyHeight * 0.45f, radius), _auraColor, sparks, 0.9f, 1.2f);
        }

        private void StartTrail(EnemyDefinition.AttackFx fx) {
            // Set before the checks below, so a missing bone or glow material gives up for this
            // move instead of retrying every frame.
            _trailStarted = true;
            var (member, tip) = Anchors(fx.trailBone);
            if (member == null || tip == null) return;
            if (_trail == null) {
                var vocabulary = EnemyFx.Instance;
                if (vocabulary == null || vocabulary.GlowMaterial == null) return;
                var trailObject = new GameObject("Strike trail");
                trailObject.transform.SetParent(transform, false);
                _trail = trailObject.AddComponent<WeaponSwingTrail>();
                _trail.Setup(vocabulary.GlowMaterial);
            }
            var tint = fx.color;
            tint.a = Mathf.Min(0.45f, tint.a); // a foe's steel, not the player's: legible, never a smear
            _trail.Begin(member, tip, tint, 0.2f);
        }

        private Vector3 ChargePoint() {
            // With no authored bone, the charge gathers at "right_hand". Without that bone, it
            // gathers at 70% of body height.
            var bone = _move != null && _move.fx != null && !string.IsNullOrEmpty(_move.fx.trailBone) ? _move.fx.trailBone : "right_hand";
            var (_, tip) = Anchors(bone);
            return tip != null ? tip.position : transform.position + (Vector3.up * BodyHeight * 0.7f);
        }

        private void EnsureLight(Vector3 at) {
            if (_light == null) {
                var lightObject = new GameObject("ChargeLight");
                lightObject.transform.SetParent(transform, false);
                _light = lightObject.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.shadows = LightShadows.None;
            }
            // The light is parented to the body but placed in world space every frame, so it
            // follows the charge point.
            _light.transform.position = at;
            _light.enabled = true;
        }

        // Anchor resolution is memoised per instance: the authored bone plus two tip children, or —
        // when a rig's bone ships no blade marker — two points derived once from the bone's own mesh
        // bounds, so every special still flashes at a plausible farthest reach.
        private readonly Dictionary<string, (Transform member, Transform tip)> _anchors = new Dictionary<string, (Transform, Transform)>();

        private (Transform member, Transform tip) Anchors(string boneName) {
            if (string.IsNullOrEmpty(boneName)) return (null, null);
            // Entries whose tip is missing or destroyed are resolved again, so a bone that was not
            // found is searched for on every call, and destroyed anchors are rebuilt.
            if (_anchors.TryGetValue(boneName, out var cached) && cached.tip != null) return cached;
            var bone = FindBone(boneName);
            if (bone == null) {
                _anchors[boneName] = (null, null);
                return (null, null);
            }
            // Authored markers first: a rig that ships `TrailBase`/`TrailTip` wins.
            Transform authoredBase = null, authoredTip = null;
            // The search includes the bone itself and inactive children. If a name repeats, the
            // last match wins.
            foreach (var transform in bone.GetComponentsInChildren<Transform>(true)) {
                if (transform.name == "TrailBase") authoredBase = transform;
                else if (transform.name == "TrailTip") authoredTip = transform;
            }
            if (authoredBase != null && authoredTip != null) {
                _anchors[boneName] = (authoredBase, authoredTip);
                return (authoredBase, authoredTip);
            }
            // Derived: the farthest extent of the bone's meshes along the bone's own frame, in the
            // bone's local space so later scale does not drift the anchors.
            var reach = Vector3.zero;
            float farthest = 0f;
            foreach (var mesh in bone.GetComponentsInChildren<MeshFilter>(true)) {
                if (mesh.sharedMesh == null) continue;
                var bounds = mesh.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++) {
                    // Bits 0, 1 and 2 of the corner index pick the sign on x, y and z, which
                    // visits all eight corners of the bounds.
                    var point = bounds.center + Vector3.Scale(bounds.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    // Mesh-local to world to bone-local, so meshes nested under scaled or rotated
                    // children measure in the same frame.
                    var inBone = bone.InverseTransformPoint(mesh.transform.TransformPoint(point));
                    float distance = inBone.magnitude;
                    if (distance > farthest) { farthest = distance; reach = inBone; }
                }
            }
            // With no mesh, or only meshes within 1 cm, the tip falls back to 0.3 m down the bone.
            if (farthest < 0.01f) reach = Vector3.down * 0.3f;
            var baseAnchor = new GameObject("FxTrailBase");
            baseAnchor.transform.SetParent(bone, false);
            // The base sits at 30% of the reach. A 1 m reach puts the base 0.3 m out and the tip
            // at 1 m.
            baseAnchor.transform.localPosition = reach * 0.3f;
            var tipAnchor = new GameObject("FxTrailTip");
            tipAnchor.transform.SetParent(bone, false);
            tipAnchor.transform.localPosition = reach;
            var resolved = (baseAnchor.transform, tipAnchor.transform);
            _anchors[boneName] = resolved;
            return resolved;
        }

        private Transform FindBone(string boneName) {
            // Returns the first match in hierarchy order, including the root and inactive objects.
            foreach (var transform in GetComponentsInChildren<Transform>(true)) {
                if (transform.name == boneName) return transform;
            }
            return null;
        }

        private void OnDisable() {
            // Unlike End, disabling also drops the aura.
            End();
            if (_auraLight != null) _auraLight.enabled = false;
            _aura = false;
        }
    }
}
