/*
 * Draws the player's combat visuals: weapon swing trails while an attack runs, and short-lived
 * glowing shapes and particles when a hit lands, a parry connects or a dodge is perfect. Begin and
 * End bracket an attack's trails, FollowWeapon moves them onto a thrown weapon and back, and
 * Impact picks one effect routine from the attack's effect kind, the hit index and whether the hit
 * is a slam. Each routine takes slots round-robin from a fixed pool of 48 mesh pulses, poses them,
 * sets them going through Launch and emits particles into one shared world-space particle system.
 * LateUpdate then ages every live pulse each frame, scaling, moving, spinning and fading it, and
 * also advances the flying katana slashes and the dodge afterimages and samples the hips' turn and
 * the blade tip's motion that the routines read. Every mesh is built in code in Awake, which does
 * nothing without a glow material, and each public entry point checks for that before drawing.
 */
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Fx;
using Assets.Project.Enemies.Scripts.Fx;
using Assets.Project.Player.Scripts.Equipment;
using UnityEngine;
using UnityEngine.Rendering;

namespace Assets.Project.Player.Scripts.Combat
{
    /// <summary>
    /// Awake parents pooled pulse objects, trails and a particle system under this object, so a
    /// second copy on the same object would duplicate all of them.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CombatComboEffects : MonoBehaviour
    {
        /// <summary>
        /// Pool of eight flying katana slashes for KatanaWave. Slots are created on first use and
        /// then reused in turn through nextKatanaSlash, so a ninth slash restarts the slot first
        /// used eight slashes earlier, even if that slash is still flying.
        /// </summary>
        private readonly FlyingKatana[] katanaSlashes = new FlyingKatana[8];
        private int nextKatanaSlash;

        // ---- Dodge ----
        // Fading copies of the body left behind by a perfect dodge. Three
        // slots are reused, oldest first.
        public const float AfterimageLifetime = 0.45f;
        /// <summary>
        /// Tints the dodge ring and sparks and is the base colour of every afterimage.
        /// TickAfterimages scales its 0.8 alpha down as the image ages.
        /// </summary>
        public static readonly Color DodgeColor = new Color(0.55f, 0.92f, 1f, 0.8f);

        /// <summary>
        /// SpawnAfterimage creates a slot's object on first use. A slot's Root stays active until
        /// TickAfterimages hides it after AfterimageLifetime, and ActiveAfterimages counts the
        /// active ones.
        /// </summary>
        private readonly Afterimage[] _afterimages = new Afterimage[3];
        private int _nextAfterimage;
        /// <summary>
        /// Filled once, on the first afterimage, from the Animator's object downward or from this
        /// object if there is no Animator, inactive children included. Renderers added to the body
        /// after that are not picked up.
        /// </summary>
        private Renderer[] _bodyRenderers;
        /// <summary>
        /// Frame of the last hips sample. LateUpdate also runs straight after every effect, so this
        /// keeps TrackHipsTurn to one sample per frame.
        /// </summary>
        private int _hipsFrame = -1;
        /// <summary>
        /// White copies of static body meshes, one per source mesh. They are reused on every dodge
        /// and destroyed in DestroyAfterimages.
        /// </summary>
        private readonly Dictionary<Mesh, Mesh> _whiteMeshes = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Vertex colour buffer shared by every whitened mesh. It only grows, to the largest vertex
        /// count seen, and Whiten passes an explicit count, so one larger buffer also serves
        /// smaller meshes.
        /// </summary>
        private Color[] _whiteColors = new Color[0];

        // ---- Rend (axe) ----
        // The cut is a crescent ribbon spun along the blade's plane.
        public const float RendDegrees = 150f;
        /// <summary>
        /// The ember crescent lives this long. The hot seam lives 65% of it (0.195 s), and ember
        /// sparks use it as their shortest lifetime.
        /// </summary>
        public const float RendLifetime = 0.3f;
        public const float RendTwirl = 220f;
        /// <summary>
        /// Built in SetupRend: a 150° crescent with 0.3 thickness for the smoke and ember cuts, and
        /// a narrower 132° one with 0.12 thickness for the bright seam.
        /// </summary>
        private Mesh _rend;
        private Mesh _rendThin;
        // Cracks run along the ground at FissureSpeed metres per second.
        public const float FissureSpeed = 12f;
        /// <summary>
        /// A slam cut leaves a forward crack of FissureLength, or of FissureLengthBig when
        /// landShake is at least 0.4. With a 0.4 m segment step, 1.6 m gives 4 segments and 2.6 m
        /// gives 7.
        /// </summary>
        public const float FissureLength = 1.6f;
        public const float FissureLengthBig = 2.6f;
        /// <summary>
        /// Short radial cracks around a slam cut: four normally, six for a big slam.
        /// </summary>
        public const int FissureSpokes = 4;
        public const int FissureSpokesBig = 6;
        /// <summary>
        /// EmberColumn stacks this many rings from 0.2 m up to 0.2 + EmberColumnHeight = 1.9 m
        /// above the ground.
        /// </summary>
        public const int EmberColumnRings = 5;
        public const float EmberColumnHeight = 1.7f;
        /// <summary>
        /// One tapered rift strip one metre long on +Z. Fissure and RunCrack scale it to each
        /// crack's length.
        /// </summary>
        private Mesh _crack;
        /// <summary>
        /// Fallback seam and spark colour when the weapon style has no core colour.
        /// </summary>
        private static readonly Color EmberCore = new Color(1f, 0.93f, 0.6f, 0.95f);
        /// <summary>
        /// Fallback smoke colour when the weapon style has no ink colour.
        /// </summary>
        private static readonly Color RendSmokeColor = new Color(0.13f, 0.09f, 0.08f, 0.72f);
        /// <summary>
        /// Colour of the stone shards set along a running crack.
        /// </summary>
        private static readonly Color RockColor = new Color(0.32f, 0.22f, 0.16f, 0.92f);
        /// <summary>
        /// Base colour of wood chips. WoodChips varies it by ±15-20% per chip.
        /// </summary>
        private static readonly Color WoodChipColor = new Color(0.64f, 0.44f, 0.24f, 1f);

        /// <summary>
        /// Trail lifetimes per effect. Effects with no entry keep 0.16s.
        /// </summary>
        public static float TrailLifetime(AttackEffect effect)
        {
            // Quake trails reuse the thrown-weapon lifetime (0.22 s). Every effect without a case
            // gets the short default.
            switch (effect)
            {
                case AttackEffect.Blossom: return 0.4f;
                case AttackEffect.Quake: return ThrownTrailLifetime;
                case AttackEffect.Arc: return 0.34f;
                default: return 0.16f;
            }
        }

        /// <summary>Anchor markers on a weapon model, at the base and the tip
        /// of the blade.</summary>
        public const string TrailBaseName = "TrailBase";
        /// <summary>
        /// FindAnchor looks for these names directly under the weapon model, or else under its
        /// "Grip" child.
        /// </summary>
        public const string TrailTipName = "TrailTip";

        /// <summary>Yaw and centre of the wheel effect's upright ring.</summary>
        public const float WheelTilt = 30f;
        /// <summary>
        /// For the Arc effect this offset is turned by the hero's rotation plus WheelTilt of yaw
        /// and added to the root, putting the upright wheel 0.8 m up and slightly to one side.
        /// </summary>
        public static readonly Vector3 WheelCenter = new Vector3(0.17f, 0.8f, 0f);

        /// <summary>
        /// Each pulse's colour and fade go through a property block under this id, so all pulses
        /// and afterimages share one material and still draw in different colours.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Fallback bright colour for the frost effects when the style has no core colour.
        /// </summary>
        private static readonly Color IceCore = new Color(0.92f, 0.98f, 1f, 0.95f);
        /// <summary>
        /// Fallback bright colour for the Lumen effects when the style has no core colour.
        /// </summary>
        private static readonly Color LunariaCore = new Color(0.9f, 1f, 0.96f, 0.95f);

        /// <summary>
        /// Required. Without it Awake builds nothing, _ring stays null, and every effect entry
        /// point returns at once.
        /// </summary>
        [SerializeField]
        private Material glowMaterial;

        /// <summary>
        /// Trail between the main weapon's base and tip anchors. BeginWide starts and stops it.
        /// </summary>
        private WeaponSwingTrail _bladeTrail;
        /// <summary>
        /// Trail for the left-hand weapon, shown only when that model has both anchors and the
        /// attack glows.
        /// </summary>
        private WeaponSwingTrail _offHandTrail;
        /// <summary>A smear in the weapon style's ink colour behind the blade
        /// trail.</summary>
        private WeaponSwingTrail _inkTrail;
        /// <summary>
        /// Weapon style found under the main weapon model in Begin. When its Has flags are set, its
        /// colours replace the attack's colours throughout.
        /// </summary>
        private WeaponTrailStyle _style;
        /// <summary>
        /// The attack whose wide trail is running. It is set only when both blade anchors exist,
        /// cleared by End, and FollowWeapon does nothing while it is null.
        /// </summary>
        private AttackData _active;

        /// <summary>
        /// The player's equipment, read for the main, off-hand, paired-left and shield models.
        /// </summary>
        private PlayerEquipment _equipment;
        /// <summary>
        /// The "body_bottom" bone, found in Awake. It sets effect heights and is sampled for turn
        /// speed.
        /// </summary>
        private Transform _hips;
        /// <summary>
        /// Signed, smoothed yaw speed of the hips in degrees per second. The sign picks the spin
        /// direction of EmberRing and, above SpinningSpeed, of Reap.
        /// </summary>
        private float _hipsTurnSpeed;
        /// <summary>
        /// Hips rotation at the previous sample, used to take the per-frame rotation delta.
        /// </summary>
        private Quaternion _lastHips;
        /// <summary>
        /// Leg bones found by name in KickingFoot on first use. The search is repeated only while a
        /// thigh is still missing.
        /// </summary>
        private Transform _thighL;
        private Transform _shinL;
        private Transform _thighR;
        private Transform _shinR;

        // Where the main blade is, tracked every frame so the effects know
        // where the blade is and how fast its tip moves.
        private Transform _bladeBase;
        private Transform _bladeTip;
        /// <summary>
        /// Tip position at the last sample, used to turn movement into velocity.
        /// </summary>
        private Vector3 _lastTip;
        /// <summary>
        /// Smoothed tip velocity in metres per second. Begin resets it to zero, so the first frames
        /// of a swing report little speed.
        /// </summary>
        private Vector3 _tipVelocity;

        // A short history of the main blade's tip, stamped every frame it's
        // tracked with Time.time. BladeSweep(window) reads it back to tell how
        // far the tip travelled over the last moment of the swing.
        private readonly Vector3[] _tipTrail = new Vector3[16];
        private readonly float[] _tipTrailTime = new float[16];
        /// <summary>
        /// Next write slot of the ring buffer. The newest sample sits one slot behind it.
        /// </summary>
        private int _tipTrailNext;
        /// <summary>
        /// Number of valid samples, at most 16. Begin resets it so one swing's history never mixes
        /// with the last.
        /// </summary>
        private int _tipTrailCount;

        /// <summary>
        /// Frame of the last tip sample, or -1 after Begin. It keeps TrackTip to one sample per
        /// frame and skips the velocity update on the first sample.
        /// </summary>
        private int _tipFrame = -1;
        /// <summary>
        /// One property block reused for every renderer. It is refilled with a colour just before
        /// each SetPropertyBlock call.
        /// </summary>
        private MaterialPropertyBlock _properties;
        /// <summary>
        /// Full 360° band, used for most rings, waves and flashes.
        /// </summary>
        private Mesh _ring;
        /// <summary>
        /// 150° band used for plain swing arcs, slash waves and claw marks.
        /// </summary>
        private Mesh _arc;
        // Crescents for the reaping sweep.
        private Mesh _crescent;
        private Mesh _crescentThin;
        // Ice needle and ice crystal meshes.
        private Mesh _needle;
        /// <summary>
        /// Four-sided crystal one unit tall, used for ice shards and the rocks beside cracks.
        /// </summary>
        private Mesh _shard;
        /// <summary>
        /// Four-pointed star whose points fade to clear, used for glints, sparkles and scorch
        /// marks.
        /// </summary>
        private Mesh _star;
        /// <summary>
        /// Crescents for the Glint cut: 110° wide, plus a thinner 93.5° edge.
        /// </summary>
        private Mesh _glint;
        private Mesh _glintThin;
        /// <summary>
        /// Fallback trail on the right hand. It emits only when the weapon has no trail anchors.
        /// </summary>
        private TrailRenderer _trail;

        /// <summary>
        /// Shared world-space particle system. Every routine emits into it by hand with Emit; its
        /// own emission is switched off.
        /// </summary>
        private ParticleSystem _sparks;
        /// <summary>
        /// Fixed pool of pulse slots taken in turn. With more than 48 in use, the oldest slot is
        /// taken over and its effect ends early.
        /// </summary>
        private readonly Pulse[] _pulses = new Pulse[48];
        /// <summary>
        /// Running counter; modulo 48 gives the next pulse slot.
        /// </summary>
        private int _next;

        // Reap: the crescent's span, height and spin.
        public const float ThrownTrailLifetime = 0.22f;
        /// <summary>
        /// Span of the Reap crescent in degrees. Petals also spread their particles over this span.
        /// </summary>
        public const float ReapDegrees = 220f;
        public const float ReapHeight = 0.42f;
        /// <summary>
        /// Degrees per second the Reap crescents spin, with the sign set by the turn direction.
        /// </summary>
        public const float ReapTwirl = 300f;

        // Hips turning faster than this (degrees per second) count as spinning.
        private const float SpinningSpeed = 240f;
        /// <summary>
        /// Height above the root used as the chest for fists, kicks and dodge flashes.
        /// </summary>
        public const float ChestHeight = 0.35f;

        /// <summary>
        /// Number of delayed echo rings along the Orb's flight.
        /// </summary>
        public const int OrbTrail = 5;
        public const int DragonRings = 6;
        public const float DragonColumn = 1.6f;
        public const float GlintLifetime = 0.24f;
        public const float GlintTwirl = 260f;
        public const float GlintDegrees = 110f;
        /// <summary>
        /// Metres per second for slash waves and flying katana slashes. At 22 m/s a 6 m wave lasts
        /// about 0.27 s.
        /// </summary>
        public const float SlashWaveSpeed = 22f;
        /// <summary>
        /// Number of delayed echo rings along the PunchWave's path.
        /// </summary>
        public const int PunchWaveEchoes = 4;
        /// <summary>
        /// Number of lightning meshes built in Awake, each from its own seed. NextBolt cycles
        /// through them so neighbouring bolts differ.
        /// </summary>
        public const int BoltVariants = 4;
        /// <summary>
        /// Radial cracks in a Quake crater: seven normally, eleven when big.
        /// </summary>
        public const int QuakeCracks = 7;
        public const int QuakeCracksBig = 11;
        /// <summary>
        /// Bolts stacked in a ThunderPillar, each 0.05 s after the one below.
        /// </summary>
        public const int ThunderBolts = 5;
        public const float ThunderColumn = 1.9f;
        /// <summary>
        /// Running counter for NextBolt.
        /// </summary>
        private int _bolt;
        private readonly Mesh[] _bolts = new Mesh[BoltVariants];
        /// <summary>
        /// IceBloom places nine shards 40° apart, which fills the full circle.
        /// </summary>
        public const int IceBloomShards = 9;
        /// <summary>
        /// LightPillar places five ground stars 72° apart.
        /// </summary>
        public const int LumenStars = 5;

        /// <summary>
        /// Lets other effect components reuse the same glow material.
        /// </summary>
        public Material GlowMaterial => glowMaterial;

        /// <summary>
        /// Hands out the four bolt meshes round-robin. Callers only read the shared mesh and never
        /// change it.
        /// </summary>
        private Mesh NextBolt()
        {
            Mesh bolt = _bolts[_bolt++ % _bolts.Length];
            return bolt;
        }

        /// <summary>
        /// Unit vector from a point to the main camera. With no camera, or with the camera on the
        /// point, it falls back to the hero's back direction.
        /// </summary>
        private Vector3 CameraDirection(Vector3 at)
        {
            Camera camera = Camera.main;
            Vector3 toCamera = camera != null
                ? camera.transform.position - at
                : -transform.forward;
            return toCamera.sqrMagnitude < 0.0001f ? -transform.forward : toCamera.normalized;
        }

        private void Frost(AttackData attack, float radius, Vector3 ground, bool slam)
        {
            // A slam, or a radial hit that is not the final shockwave, becomes an ice bloom. A
            // radial final shockwave gets a ring at hip height, and any other hit gets needles
            // along the blade.
            if (slam || (attack.radial && !attack.finalShockwave))
            {
                // Radial attacks bloom around the hero's own feet. Others use the impact's ground
                // point.
                IceBloom(attack.radial ? transform.position : ground, radius, EffectColor(attack), slam);
                return;
            }

            if (attack.radial)
            {
                // Ring height is the hips' height above the root plus 0.1 m, but never under 0.2
                // m. Without a hips bone it is 0.45 m.
                float height = _hips != null ? Mathf.Max(0.2f, _hips.position.y - transform.position.y + 0.1f) : 0.45f;
                Pulse pulse = _pulses[_next++ % _pulses.Length];
                pulse.Filter.sharedMesh = _ring;
                pulse.Transform.SetPositionAndRotation(transform.position + Vector3.up * height, transform.rotation);
                Launch(pulse, radius, 0.26f, EffectColor(attack));
                IceSparks(pulse.Transform.position, radius * 0.8f, EffectColor(attack), 10, false);
                // Launch only enables the renderer. Running LateUpdate now gives the new pulses
                // their first scale and colour before this frame is drawn, instead of one frame of
                // the slot's old state.
                LateUpdate();
                return;
            }

            // Plain non-radial hits draw the needle pair along the weapon.
            BladeGlint(attack);
        }

        /// <summary>
        /// Ice needles laid along the blade, reaching further when the blade
        /// points forward.
        /// </summary>
        private void BladeGlint(AttackData attack)
        {
            Transform model = _equipment != null && _equipment.PrimaryModel != null ? _equipment.PrimaryModel.transform : null;
            Transform baseAnchor = FindAnchor(model, TrailBaseName);
            Transform tipAnchor = FindAnchor(model, TrailTipName);
            Vector3 from;
            Vector3 to;
            if (baseAnchor != null && tipAnchor != null)
            {
                from = baseAnchor.position;
                to = tipAnchor.position;
            }
            else
            {
                from = transform.position + Vector3.up * 0.35f + transform.forward * 0.25f;
                to = from + transform.forward * 0.5f;
            }

            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Blades shorter than 5 cm give no usable direction, so the hero's forward is used.
            // The length is then raised to at least 0.4 m so the needles stay visible.
            Vector3 axis = length > 0.05f ? delta / length : transform.forward;
            length = Mathf.Max(length, 0.4f);
            // A dot product above 0.7 means the blade is within about 45° of the hero's facing.
            // That thrust case gets longer, quicker needles and sparks thrown forward.
            bool forward = Vector3.Dot(axis, transform.forward) > 0.7f;
            // The needle mesh points along +Z, so this turns it onto the blade. The up hint
            // switches to forward when the blade is nearly vertical, where world up would be
            // parallel to it.
            Quaternion rotation = Quaternion.LookRotation(
                axis, Mathf.Abs(axis.y) > 0.95f ? transform.forward : Vector3.up);
            Color core = _style != null && _style.HasCore ? _style.core : IceCore;
            Pulse line = _pulses[_next++ % _pulses.Length];
            line.Filter.sharedMesh = _needle;
            // The main needle starts 10% of the blade length behind the base. Its scale is a world
            // length because the mesh is one unit long: 1.9 times the blade for a thrust, 1.3
            // otherwise.
            line.Transform.SetPositionAndRotation(from - axis * (length * 0.1f), rotation);
            Launch(line, length * (forward ? 1.9f : 1.3f),
                forward ? 0.2f : 0.24f, EffectColor(attack));
            // A shorter, faster needle in the core colour, layered over the main one.
            Pulse sheen = _pulses[_next++ % _pulses.Length];
            sheen.Filter.sharedMesh = _needle;
            sheen.Transform.SetPositionAndRotation(from, rotation);
            Launch(sheen, length * (forward ? 1.5f : 1.1f),
                0.12f, core);
            IceSparks(to, 0.25f, EffectColor(attack),
                forward ? 8 : 6, forward);
            LateUpdate();
        }

        /// <summary>
        /// Ice needles flying forward over the slash wave's range, with a burst
        /// where they stop.
        /// </summary>
        private void NeedleWave(AttackData attack)
        {
            // Three needles fly from 0.4 m ahead of the hero to the wave range less 0.6 m, at
            // least 1.2 m out. Along that line one needle stretches the whole way and a ring
            // bursts at the far end.
            Vector3 forward = transform.forward;
            Vector3 right = transform.right;
            Vector3 start = transform.position + Vector3.up * 0.35f + forward * 0.4f;
            Vector3 end = transform.position + Vector3.up * 0.35f +
                forward * Mathf.Max(1.2f, attack.slashWaveRange - 0.6f);
            // Flight time is range over SlashWaveSpeed, clamped to 0.18–0.45 s. A 6 m range gives
            // 6 / 22 ≈ 0.27 s.
            float travel = Mathf.Clamp(attack.slashWaveRange / SlashWaveSpeed, 0.18f, 0.45f);
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            Color core = _style != null && _style.HasCore ? _style.core : IceCore;

            for (int i = 0; i < 3; i++)
            {
                // The middle needle flies straight. The other two are offset 0.2 m to either side,
                // one slightly up and one slightly down.
                Vector3 lateral = i == 0 ? Vector3.zero
                    : right * (i == 1 ? 0.2f : -0.2f) + Vector3.up * (i == 1 ? 0.08f : -0.06f);
                Pulse pulse = _pulses[_next++ % _pulses.Length];
                pulse.Filter.sharedMesh = _needle;
                pulse.Transform.SetPositionAndRotation(start + lateral, rotation);
                // Each needle lives 0.06 s longer than the flight. LateUpdate moves travelling
                // pulses over their whole lifetime, so each one reaches the end exactly as it
                // fades.
                Launch(pulse, i == 0 ? 1.6f : 1f,
                    travel + 0.06f, i == 0 ? core : EffectColor(attack));
                pulse.Travels = true;
                pulse.From = start + lateral;
                pulse.To = end + lateral;
                // The side needles start 0.035 s and 0.07 s late. Zero scale hides them until
                // LateUpdate sees their start time pass.
                pulse.Started += i * 0.035f;
                if (i > 0) pulse.Transform.localScale = Vector3.zero;
            }

            Pulse body = _pulses[_next++ % _pulses.Length];
            body.Filter.sharedMesh = _needle;
            body.Transform.SetPositionAndRotation(start, rotation);
            // The stretched body is 5% longer than the start-to-end distance so it reaches the
            // burst point.
            Launch(body, Vector3.Distance(start, end) * 1.05f,
                travel + 0.14f, EffectColor(attack));
            Pulse burst = _pulses[_next++ % _pulses.Length];
            burst.Filter.sharedMesh = _ring;
            // Pitching by 90° turns the ring's face to point along the throw, so it reads as a
            // flat burst facing the hero's forward.
            burst.Transform.SetPositionAndRotation(end, rotation * Quaternion.Euler(90f, 0f, 0f));
            Launch(burst, 0.8f, 0.28f, core, true);
            // The burst waits for the needles to arrive.
            burst.Started += travel;
            burst.Transform.localScale = Vector3.zero;
            IceSparks(start, 0.2f, EffectColor(attack), 10, true);
            LateUpdate();
        }

        /// <summary>
        /// Ice crystals spread outward from the strike, with loose snow around
        /// them.
        /// </summary>
        private void IceBloom(Vector3 center, float radius, Color color, bool big)
        {
            Shockwave(center, radius, color);
            Color sheen = Color.Lerp(color, IceCore, 0.35f);
            float scale = big ? 1.25f : 1f;
            for (int shard = 0; shard < IceBloomShards; shard++)
            {
                // Each shard sits 40° further round, plus a small fixed skew from (shard·37 mod
                // 17) − 8, between −8° and +8°. Shard 1, for example, lands at 40 + (3 − 8) = 35°.
                float angle = shard * 40f + (shard * 37 % 17 - 8);
                Vector3 outward = Quaternion.Euler(0, angle, 0) * transform.forward;
                // Distances cycle through 0.28, 0.40 and 0.52 of the radius, and lifting them 1 cm
                // keeps them off the ground.
                Vector3 position = center + outward * radius * (0.28f + 0.12f * (shard % 3)) +
                    Vector3.up * 0.01f;
                // Each shard leans 22°, 34° or 46° about a horizontal axis across its outward
                // direction and is spun 40° per index. The crystals splay out rather than standing
                // straight.
                Quaternion tilt = Quaternion.AngleAxis(22f + 12f * (shard % 3),
                    Vector3.Cross(Vector3.up, outward)) * Quaternion.Euler(0, shard * 40f, 0);
                Pulse pulse = _pulses[_next++ % _pulses.Length];
                pulse.Filter.sharedMesh = _shard;
                pulse.Transform.SetPositionAndRotation(position, tilt);
                // Shard heights cycle through 0.34, 0.44 and 0.54 of the radius, by (shard·5 mod
                // 3). A big bloom makes them 25% taller.
                Launch(pulse, radius * (0.34f + 0.1f * (shard * 5 % 3)) * scale, 0.7f, sheen, true);
            }
            if (big)
            {
                // Big blooms add one larger bright crystal in the centre.
                Pulse core = _pulses[_next++ % _pulses.Length];
                core.Filter.sharedMesh = _shard;
                core.Transform.SetPositionAndRotation(center, Quaternion.Euler(0, 20, 0));
                Launch(core, radius * 0.7f, 0.8f, IceCore, true);
            }
            IceSparks(center + Vector3.up * 0.1f, radius, color, big ? 22 : 14, false);
            LateUpdate();
        }

        /// <summary>Loose fading snow behind the bright crystals.</summary>
        private void IceSparks(Vector3 center, float radius, Color color, int count, bool ahead)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 random = Random.insideUnitSphere;
                // With ahead set, the snow flies forward at 2.5–5 m/s with some spread. Otherwise
                // it fountains up at 1.4–3 m/s and drifts sideways.
                Vector3 velocity = ahead
                    ? (transform.forward + random * 0.5f).normalized * Random.Range(2.5f, 5f)
                    : new Vector3(random.x * 1.2f, Random.Range(1.4f, 3f), random.z * 1.2f);
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = center + random * radius * 0.4f,
                    velocity = velocity,
                    startLifetime = Random.Range(0.25f, 0.55f),
                    startSize = Random.Range(0.025f, 0.06f),
                    startColor = i % 2 == 0 ? IceCore : color
                }, 1);
            }
        }

        /// <summary>
        /// Radial hits keep a rising ring, a normal hit puts a star at the blade
        /// tip, and a slam or a single radial hit becomes a pillar of light.
        /// </summary>
        private void Lumen(AttackData attack, float radius, int hit, Vector3 ground, bool slam)
        {
            // A slam, or a radial attack with at most one hit, becomes a pillar. A radial attack
            // with several hits gets a rising ring per hit, and anything else puts a star on the
            // blade tip.
            if (slam || (attack.radial && attack.hitCount <= 1))
            {
                LightPillar(attack.radial ? transform.position : ground, radius, EffectColor(attack));
                return;
            }

            if (attack.radial)
            {
                float height = _hips != null ? Mathf.Max(0.2f, _hips.position.y - transform.position.y + 0.1f) : 0.45f;
                Pulse pulse = _pulses[_next++ % _pulses.Length];
                pulse.Filter.sharedMesh = _ring;
                pulse.Transform.SetPositionAndRotation(transform.position + Vector3.up * height, transform.rotation);
                Launch(pulse, radius, 0.3f, EffectColor(attack));
                // The ring climbs 0.4 m per second over its 0.3 s life.
                pulse.Rise = 0.4f;
                Motes(pulse.Transform.position, radius * 0.8f, EffectColor(attack), 8);
                LateUpdate();
                return;
            }

            TipStar(attack, hit);
        }

        private void TipStar(AttackData attack, int hit)
        {
            Transform model = _equipment != null && _equipment.PrimaryModel != null ? _equipment.PrimaryModel.transform : null;
            Transform tip = FindAnchor(model, TrailTipName);
            // Without a tip anchor the star sits 0.75 m ahead of the chest height.
            Vector3 at = tip != null ? tip.position
                : transform.position + Vector3.up * 0.35f + transform.forward * 0.75f;
            Color core = _style != null && _style.HasCore ? _style.core : LunariaCore;
            Pulse star = _pulses[_next++ % _pulses.Length];
            star.Filter.sharedMesh = _star;
            // FacingCamera turns the flat star toward the camera. The extra 31° per hit keeps the
            // stars of a combo from lining up.
            star.Transform.SetPositionAndRotation(at, FacingCamera(at) * Quaternion.Euler(0, hit * 31f, 0));
            Launch(star, 0.3f, 0.32f, EffectColor(attack), true);
            star.Twirl = 90f;
            // A smaller star in the core colour, turned a further 45° and spinning the other way,
            // lights up the centre.
            Pulse brightness = _pulses[_next++ % _pulses.Length];
            brightness.Filter.sharedMesh = _star;
            brightness.Transform.SetPositionAndRotation(at,
                FacingCamera(at) * Quaternion.Euler(0, hit * 31f + 45f, 0));
            Launch(brightness, 0.16f, 0.2f, core, true);
            brightness.Twirl = -140f;
            Motes(at, 0.2f, EffectColor(attack), 7);
            LateUpdate();
        }

        /// <summary>
        /// A tall needle of light at the landing, crossed by a second one, with
        /// stars blooming on the ground around it.
        /// </summary>
        private void LightPillar(Vector3 center, float radius, Color color)
        {
            Shockwave(center, radius, color);
            Color core = _style != null && _style.HasCore ? _style.core : LunariaCore;
            // The needle mesh points along +Z, so looking at world up stands it vertically as a
            // shaft. The second needle is rolled 90° about that shaft.
            Quaternion spine = Quaternion.LookRotation(Vector3.up, transform.forward);
            Pulse shaft = _pulses[_next++ % _pulses.Length];
            shaft.Filter.sharedMesh = _needle;
            shaft.Transform.SetPositionAndRotation(center, spine);
            // The shaft is 2.6 m tall plus half the radius, and the crossing one 2.2 m plus 0.4 of
            // it.
            Launch(shaft, 2.6f + radius * 0.5f, 0.55f, color);
            Pulse shimmer = _pulses[_next++ % _pulses.Length];
            shimmer.Filter.sharedMesh = _needle;
            shimmer.Transform.SetPositionAndRotation(center, spine * Quaternion.Euler(0, 0, 90f));
            Launch(shimmer, 2.2f + radius * 0.4f, 0.4f, core);
            for (int i = 0; i < LumenStars; i++)
            {
                // Stars sit every 72°, starting 18° off the hero's facing, at 62% of the radius.
                Vector3 side = Quaternion.Euler(0, i * 72f + 18f, 0) * transform.forward;
                Vector3 at = center + side * radius * 0.62f + Vector3.up * 0.06f;
                Pulse sparkle = _pulses[_next++ % _pulses.Length];
                sparkle.Filter.sharedMesh = _star;
                sparkle.Transform.SetPositionAndRotation(
                    at, transform.rotation * Quaternion.Euler(0, i * 72f, 0));
                Launch(sparkle, radius * 0.22f, 0.6f,
                    i % 2 == 0 ? core : color, expands: true);
                sparkle.Twirl = i % 2 == 0 ? 60f : -60f;
                // Each star starts 0.03 s after the one before. Zero scale hides it until then.
                sparkle.Started += 0.03f * i;
                sparkle.Transform.localScale = Vector3.zero;
            }
            Motes(center + Vector3.up * 0.1f, radius, color, 24);
            LateUpdate();
        }

        /// <summary>Soft loose specks for the lighter Lunária impacts.</summary>
        private void Motes(Vector3 center, float radius, Color color, int count)
        {
            // Alternate motes use the style's core colour or the Lunária default, so each burst
            // has a pale tone.
            Color moon = _style != null && _style.HasCore ? _style.core : LunariaCore;
            for (int i = 0; i < count; i++)
            {
                Vector3 random = Random.insideUnitSphere;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = center + random * radius * 0.45f,
                    velocity = new Vector3(random.x * 0.5f, Random.Range(0.5f, 1.4f), random.z * 0.5f),
                    startLifetime = Random.Range(0.5f, 0.9f),
                    startSize = Random.Range(0.02f, 0.05f),
                    startColor = i % 2 == 0 ? moon : color
                }, 1);
            }
        }

        /// <summary>
        /// Earth-coloured chunks thrown up from the ground at the strike.
        /// </summary>
        private void Debris(Vector3 center, float radius, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Chunks start within 45% of the radius on the ground and are thrown 1.6–3.4 m/s
                // upward.
                Vector2 random = Random.insideUnitCircle;
                float shade = Random.Range(0.28f, 0.5f);
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = center + new Vector3(random.x, 0.02f, random.y) * radius * 0.45f,
                    velocity = new Vector3(random.x * 1.2f, Random.Range(1.6f, 3.4f), random.y * 1.2f),
                    startLifetime = Random.Range(0.45f, 0.8f),
                    startSize = Random.Range(0.04f, 0.09f),
                    startColor = new Color(shade * 1.1f, shade * 0.9f, shade * 0.7f, 1f)
                }, 1);
            }
        }

        /// <summary>
        /// Called once from Awake after the shared meshes are built.
        /// </summary>
        private void SetupRend()
        {
            _rend = Crescent(RendDegrees, 0.3f, 0.45f);
            _rendThin = Crescent(132f, 0.12f, 0.78f);
            _crack = Crack();
        }

        /// <summary>
        /// Called from OnDestroy. Each mesh is checked because Awake may have returned before
        /// building them.
        /// </summary>
        private void DestroyRendMeshes()
        {
            if (_rend != null) Destroy(_rend);
            if (_rendThin != null) Destroy(_rendThin);
            if (_crack != null) Destroy(_crack);
        }

        /// <summary>
        /// Each of these falls back to the axe's own fire palette when the weapon style has no
        /// matching colour.
        /// </summary>
        private Color RendCore => _style != null && _style.HasCore ? _style.core : EmberCore;
        private Color RendSmoke => _style != null && _style.HasInk ? _style.ink : RendSmokeColor;
        private Color RendEmbers(AttackData attack) =>
            _style != null && _style.HasPetals ? _style.petals : EffectColor(attack);

        /// <summary>
        /// Same round-robin as the inline _pulses[_next++ % _pulses.Length] used elsewhere.
        /// </summary>
        private Pulse NextPulse()
        {
            return _pulses[_next++ % _pulses.Length];
        }

        private void Rend(AttackData attack, float radius, int hit, Vector3 ground, bool slam)
        {
            // The launch hit gets the cut plus a column of fire, and the juggle hit gets the cut
            // plus the fire wheel. A slam always falls through to the cracks.
            if (attack.IsLaunchHit(hit) && !slam)
            {
                EmberCut(attack, radius, hit);
                EmberColumn(attack, radius);
                return;
            }

            if (attack.IsJuggleHit(hit) && !slam)
            {
                EmberCut(attack, radius, hit);
                GolemWhirlAxe(attack, radius, hit);
                return;
            }

            EmberCut(attack, radius, hit);
            if (slam)
            {
                bool big = attack.landShake >= 0.4f;
                // Impact has already drawn a running crack through RendWave for a slash-wave hit.
                // Here such a hit gets length 0, so only the radial cracks are added.
                float length = attack.IsSlashWave(hit) ? 0f : big ? FissureLengthBig : FissureLength;
                // Cracks start where the blade came down if the tip is within 2 m of the hero,
                // else at the impact ground point.
                Fissure(BladeGround(ground), length, radius, EffectColor(attack), big);
                return;
            }

            if (attack.radial)
            {
                // Radial non-slam hits add a spinning ring of embers around the hero.
                EmberRing(attack, radius, hit);
            }
            LateUpdate();
        }

        /// <summary>The middle of the weapon, or a point ahead of the chest
        /// when the blade anchors are missing.</summary>
        private Vector3 HammerHead()
        {
            // Used as the Quake hammer's head. Without both blade anchors it is a point 0.35 m up
            // and 0.6 m ahead.
            if (_bladeBase == null || _bladeTip == null)
            {
                return transform.position + Vector3.up * 0.35f + transform.forward * 0.6f;
            }

            return Vector3.Lerp(_bladeBase.position, _bladeTip.position, 0.5f);
        }

        /// <summary>The blade tip dropped to the hero's ground level, so the
        /// cracks start where the edge came down. Without a tracked tip, or
        /// when the tip is two metres or more away, the caller's point is
        /// used.</summary>
        private Vector3 BladeGround(Vector3 fallback)
        {
            if (_bladeTip == null)
            {
                return fallback;
            }
            // The tip is kept in x and z but set to the hero's root height.
            Vector3 tip = _bladeTip.position;
            Vector3 onGround = new Vector3(tip.x, transform.position.y, tip.z);
            // The squared distance is compared to 4, which is 2 m.
            return (onGround - transform.position).sqrMagnitude < 4.0f ? onGround : fallback;
        }

        /// <summary>
        /// The axe's cut in fire: a smoky crescent, a bright ember crescent and
        /// a thin hot seam laid on the blade's plane, embers streaming off the
        /// edge and wood chips where it bit.
        /// </summary>
        private void EmberCut(AttackData attack, float radius, int hit)
        {
            // Samples the tip first, so _tipVelocity is current even if this runs before
            // LateUpdate this frame.
            TrackTip();
            Transform stop;
            Vector3 from;
            Vector3 to;
            Vector3 motion;

            if (_bladeBase != null && _bladeTip != null)
            {
                // The burn is pinned to the blade's own pommel-to-tip axis.
                stop = _bladeBase.parent;
                // The burn starts at the base anchor's parent when there is one, so the cut spans
                // more of the weapon than the trail anchors alone.
                from = stop != null ? stop.position : _bladeBase.position;
                to = _bladeTip.position;
                motion = _tipVelocity;
            }
            else
            {
                from = transform.position + Vector3.up * 0.45f + transform.right * 0.12f;
                to = from + transform.forward * 0.8f;
                motion = transform.right * (hit % 2 == 0 ? 1f : -1f);
            }

            Vector3 along = to - from;
            float bladeLength = Mathf.Max(0.4f, along.magnitude);
            // Dividing by the already clamped length gives a unit vector when the blade is at
            // least 0.4 m. A shorter blade gives a vector shorter than one.
            along /= bladeLength;

            // The cut's plane comes from the tip's motion against the blade,
            // so it tilts whichever way the cut carried the tip.
            Vector3 spine = Vector3.Cross(along, motion);
            // When the tip is still or moving along the blade, there is no plane to take from the
            // motion. The normal is then world up tilted 25° one way or the other by hit parity,
            // or the hero's right when that tilt still lies along the blade.
            if (spine.sqrMagnitude < 0.0001f)
            {
                spine = Quaternion.AngleAxis(hit % 2 == 0 ? 25f : -25f, transform.forward) * Vector3.up;
                if (Mathf.Abs(Vector3.Dot(spine, along)) > 0.95f) spine = transform.right;
            }
            spine.Normalize();
            // The crescent meshes lie flat with their normal on local Y and their middle on +Z.
            // This lays each crescent across the blade's plane, centred on the blade.
            Quaternion axis = Quaternion.LookRotation(along, spine);
            // Ribbons reach 0.18 m past the blade, and at least 0.7 m.
            float length = Mathf.Max(0.7f, bladeLength + 0.18f);

            // Flat ribbons on the blade's plane, a thicker smoke one underneath.
            Pulse cut = NextPulse();
            cut.Filter.sharedMesh = _rend;
            // The smoke ribbon sits 1 cm below the plane and the seam 6 mm above it, so the three
            // layers don't flicker against each other.
            cut.Transform.SetPositionAndRotation(from - spine * 0.010f, axis * Quaternion.Euler(0f, -62f, 0f));
            // Smoke starts yawed −62° and turns at 132°/s over its 0.54 s life, about 71° in all,
            // so it trails behind the brighter ribbons.
            Launch(cut, length * 1.14f, 0.54f, RendSmoke);
            cut.Twirl = 132f;

            Pulse ember = NextPulse();
            ember.Filter.sharedMesh = _rend;
            ember.Transform.SetPositionAndRotation(from, axis * Quaternion.Euler(0f, -50f, 0f));
            // The ember ribbon starts at −50° and turns 220°/s over 0.3 s, ending near +16°. The
            // thin seam starts at −44° and fades in 0.195 s.
            Launch(ember, length, RendLifetime, EffectColor(attack));
            ember.Twirl = 220f;

            Pulse seam = NextPulse();
            seam.Filter.sharedMesh = _rendThin;
            seam.Transform.SetPositionAndRotation(from + spine * 0.006f, axis * Quaternion.Euler(0f, -44f, 0f));
            Launch(seam, length * 0.95f, RendLifetime * 0.65f, RendCore);
            seam.Twirl = 220f;

            // The direction of tip travel, or the hero's forward when the tip is still. Embers and
            // chips are thrown along it.
            Vector3 opposite = motion.sqrMagnitude > 0.0001f ? motion.normalized : transform.forward;

            Color embers = RendEmbers(attack);
            Color core = RendCore;
            for (int i = 0; i < 14; i++)
            {
                Vector3 random = Random.insideUnitSphere * 0.6f;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = Vector3.Lerp(from, to, Random.Range(0.6f, 1.05f)),
                    velocity = (opposite + random).normalized * Random.Range(1.8f, 4.2f)
                        + Vector3.up * Random.Range(0.6f, 1.8f),
                    startLifetime = Random.Range(RendLifetime, 0.65f),
                    startSize = Random.Range(0.025f, 0.055f),
                    startColor = i % 3 == 0 ? core : embers
                }, 1);
            }

            // The wood bites: a scatter of chips off the tip, thrown with the
            // blade's own motion.
            WoodChips(to, opposite, 5);
            LateUpdate();
        }

        private void WoodChips(Vector3 at, Vector3 along, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 random = Random.insideUnitSphere * 0.7f;
                // Each chip's brown is scaled by 0.8–1.15. Red is capped at 1, and green and blue
                // stay under 1 because their base values are lower.
                float warmth = Random.Range(0.8f, 1.15f);
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = at + random * 0.08f,
                    velocity = (along + random).normalized * Random.Range(1.4f, 3f)
                        + Vector3.up * Random.Range(1f, 2.2f),
                    startLifetime = Random.Range(0.45f, 0.8f),
                    startSize = Random.Range(0.035f, 0.065f),
                    startColor = new Color(
                        Mathf.Min(1f, WoodChipColor.r * warmth),
                        WoodChipColor.g * warmth,
                        WoodChipColor.b * warmth, 1f)
                }, 1);
            }
        }

        private void EmberRing(AttackData attack, float radius, int hit)
        {
            // The ring is centred at hip height plus 0.1 m, at least 0.2 m, or 0.45 m without a
            // hips bone.
            float height = _hips != null ? Mathf.Max(0.2f, _hips.position.y - transform.position.y + 0.1f) : 0.45f;
            Vector3 center = transform.position + Vector3.up * height;

            Pulse smoke = NextPulse();
            smoke.Filter.sharedMesh = _ring;
            // The smoke ring is 4 cm lower, yawed 41° per hit and tipped 5° by hit parity, so
            // repeated spins don't stack exactly.
            smoke.Transform.SetPositionAndRotation(center + Vector3.down * 0.04f,
                transform.rotation * Quaternion.Euler(0f, hit * 41f, hit % 2 == 0 ? 5f : -5f));
            Launch(smoke, radius, 0.45f, RendSmoke, true);

            Pulse ring = NextPulse();
            ring.Filter.sharedMesh = _ring;
            ring.Transform.SetPositionAndRotation(center, transform.rotation * Quaternion.Euler(0f, hit * 67f, 0f));
            Launch(ring, radius * 0.8f, 0.26f, EffectColor(attack));
            // The ring spins with the hips: at +600°/s while they turn one way and −600°/s
            // otherwise, including when they are still.
            ring.Twirl = _hipsTurnSpeed > 0f ? 600f : -600f;

            Color embers = RendEmbers(attack);
            float spin = _hipsTurnSpeed > 0f ? 1f : -1f;
            for (int i = 0; i < 16; i++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = center + outward * radius * 0.7f,
                    velocity = Vector3.Cross(Vector3.up, outward) * spin * Random.Range(3f, 5.5f)
                        + outward * 1.4f + Vector3.up * Random.Range(0.4f, 1.6f),
                    startLifetime = Random.Range(0.3f, 0.6f),
                    startSize = Random.Range(0.025f, 0.05f),
                    startColor = i % 3 == 0 ? RendCore : embers
                }, 1);
            }
        }

        /// <summary>
        /// A spinning upright wheel of fire in front of the hero for the
        /// juggle cut.
        /// </summary>
        private void GolemWhirlAxe(AttackData attack, float radius, int hit)
        {
            // The wheel's centre is 0.15 m above the hips and at least 0.25 m up, or 0.5 m without
            // a hips bone.
            float height = _hips != null ? Mathf.Max(0.25f, _hips.position.y - transform.position.y + 0.15f) : 0.5f;
            Vector3 center = transform.position + Vector3.up * height;
            // Rolling the hero's rotation by 90° stands the flat ring upright, facing sideways, so
            // the wheel turns in the hero's forward and up plane.
            Quaternion plane = transform.rotation * Quaternion.Euler(0, 0, 90f);
            // The wheel is 70% of the radius, at least 0.8 m.
            float outer = Mathf.Max(0.8f, radius * 0.7f);

            Pulse sweep = NextPulse();
            sweep.Filter.sharedMesh = _ring;
            sweep.Transform.SetPositionAndRotation(center, plane);
            Launch(sweep, outer, 0.34f, EffectColor(attack));
            sweep.Twirl = -900f;

            Pulse blades = NextPulse();
            blades.Filter.sharedMesh = _rend;
            // The smoke crescent turns a further 90° per hit, so each juggle hit starts it at a
            // new angle.
            blades.Transform.SetPositionAndRotation(center, plane * Quaternion.Euler(0f, hit * 90f, 0f));
            Launch(blades, outer * 1.1f, 0.45f, RendSmoke);
            blades.Twirl = -700f;

            Pulse core = NextPulse();
            core.Filter.sharedMesh = _ring;
            core.Transform.SetPositionAndRotation(center, plane * Quaternion.Euler(0f, 45f, 0f));
            Launch(core, outer * 0.6f, 0.2f, RendCore);
            core.Twirl = -1200f;

            Color embers = RendEmbers(attack);
            Vector3 spinAxis = transform.right;
            for (int i = 0; i < 16; i++)
            {
                // Each ember starts on the wheel's rim at a random angle around the hero's right
                // axis. The cross product throws it along the rim.
                Vector3 radial = Quaternion.AngleAxis(Random.Range(0f, 360f), spinAxis) * Vector3.up;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = center + radial * outer * 0.9f,
                    velocity = Vector3.Cross(spinAxis, radial) * Random.Range(3f, 5.5f) + radial * 0.8f,
                    startLifetime = Random.Range(0.25f, 0.5f),
                    startSize = Random.Range(0.025f, 0.055f),
                    startColor = i % 3 == 0 ? RendCore : embers
                }, 1);
            }
            LateUpdate();
        }

        private void EmberColumn(AttackData attack, float radius)
        {
            // The column rises 0.35 m ahead of the hero's feet.
            Vector3 at = transform.position + transform.forward * 0.35f;

            Pulse ground = NextPulse();
            ground.Filter.sharedMesh = _ring;
            ground.Transform.SetPositionAndRotation(at + Vector3.up * 0.04f, transform.rotation);
            Launch(ground, Mathf.Max(0.7f, radius * 0.75f), 0.4f, EffectColor(attack), true);
            ground.Twirl = 80f;

            Pulse scorch = NextPulse();
            scorch.Filter.sharedMesh = _star;
            scorch.Transform.SetPositionAndRotation(at + Vector3.up * 0.03f, transform.rotation * Quaternion.Euler(0f, 30f, 0f));
            Launch(scorch, Mathf.Max(0.6f, radius * 0.6f), 0.7f, RendSmoke, true);

            Debris(at, radius * 0.6f, 12);
            WoodChips(at + Vector3.up * 0.2f, Vector3.up, 8);

            Color core = RendCore;
            for (int i = 0; i < EmberColumnRings; i++)
            {
                // A height fraction from 0 for the bottom ring to 1 for the top one. It sets each
                // ring's height, size and delay.
                float height = i / (EmberColumnRings - 1f);
                Pulse ring = NextPulse();
                // Even rings use the full ring in the effect colour, odd ones the ember crescent
                // in the core colour.
                ring.Filter.sharedMesh = i % 2 == 0 ? _ring : _rend;
                ring.Transform.SetPositionAndRotation(at + Vector3.up * (0.2f + height * EmberColumnHeight),
                    transform.rotation * Quaternion.Euler(0f, i * 50f, i % 2 == 0 ? 8f : -8f));
                Launch(ring, Mathf.Lerp(0.5f, 0.25f, height), 0.45f, i % 2 == 0 ? EffectColor(attack) : core);
                // The delay follows 1 − √(1 − 0.9·h), so the column seems to shoot up fast and
                // slow near the top. The middle ring (h = 0.5) waits about 0.077 s and the top one
                // about 0.205 s.
                ring.Started += 0.3f * (1f - Mathf.Sqrt(1f - height * 0.9f));
                ring.Transform.localScale = Vector3.zero;
                ring.Rise = 0.6f;
                // Neighbouring rings spin in opposite directions at 640°/s and rise 0.6 m/s.
                ring.Twirl = i % 2 == 0 ? 640f : -640f;
            }

            Color embers = RendEmbers(attack);
            for (int i = 0; i < 28; i++)
            {
                // Angles step by 0.85 rad rather than an even fraction of the circle, so 28 embers
                // spread unevenly all the way round.
                float angle = i * 0.85f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = at + outward * 0.25f + Vector3.up * Random.Range(0.05f, 0.5f),
                    velocity = Vector3.up * Random.Range(4.5f, 8.5f)
                        + Vector3.Cross(Vector3.up, outward) * 1.5f + outward * 0.5f,
                    startLifetime = Random.Range(0.3f, 0.6f),
                    startSize = Random.Range(0.025f, 0.06f),
                    startColor = i % 3 == 0 ? core : embers
                }, 1);
            }
            LateUpdate();
        }

        private void Fissure(Vector3 at, float length, float radius, Color color, bool big)
        {
            // A big slam uses 90% of the radius for the shockwave and a normal one 70%.
            Shockwave(at, radius * (big ? 0.9f : 0.7f), color);

            Pulse scorch = NextPulse();
            scorch.Filter.sharedMesh = _star;
            scorch.Transform.SetPositionAndRotation(at + Vector3.up * 0.03f,
                transform.rotation * Quaternion.Euler(0f, Random.Range(0f, 90f), 0f));
            Launch(scorch, radius * (big ? 0.75f : 0.55f), 0.8f, RendSmoke, true);

            int spokes = big ? FissureSpokesBig : FissureSpokes;
            for (int i = 0; i < spokes; i++)
            {
                // Spokes are spread evenly, each skewed by (i·53 mod 29) − 14, between −14° and
                // +14°. With four spokes, spoke 1 sits at 90 + (24 − 14) = 100°.
                float angle = i * (360f / spokes) + (i * 53 % 29 - 14f);
                Pulse crack = NextPulse();
                crack.Filter.sharedMesh = _crack;
                crack.Transform.SetPositionAndRotation(at + Vector3.up * 0.035f,
                    transform.rotation * Quaternion.Euler(0f, angle, 0f));
                // Spoke lengths cycle through 0.35, 0.47 and 0.59 of the radius, 20% longer when
                // big. Even spokes use the effect colour and odd ones the core colour.
                Launch(crack, radius * (0.35f + 0.12f * (i % 3)) * (big ? 1.2f : 1f), 0.7f,
                    i % 2 == 0 ? color : RendCore);
            }

            // A zero length skips the forward crack, as Rend does for slash-wave hits.
            if (length > 0f)
            {
                RunCrack(at, transform.forward, length, color, big);
            }
            Debris(at, radius, big ? 24 : 14);
            LateUpdate();
        }

        private void RunCrack(Vector3 start, Vector3 direction, float length, Color color, bool big)
        {
            // Only the horizontal part of the direction is kept. A vertical direction falls back
            // to the hero's forward.
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : transform.forward;
            // About one segment per 0.4 m, clamped to 3–8, or 3–12 when big. A 1.6 m crack gives 4
            // segments of 0.4 m, and 0.8 m still gives 3 segments of about 0.27 m.
            int segments = Mathf.Clamp(Mathf.RoundToInt(length / 0.4f), 3, big ? 12 : 8);
            float step = length / segments;
            Vector3 at = start;

            for (int i = 0; i < segments; i++)
            {
                // Segments zig-zag ±16° around the direction, plus a fixed skew from ((i·37 mod
                // 11) − 5)·2 of −10° to +10°. Segment 1, for example, heads −16 + (4 − 5)·2 =
                // −18°.
                Vector3 heading = Quaternion.AngleAxis(
                    (i % 2 == 0 ? 16f : -16f) + (i * 37 % 11 - 5f) * 2f, Vector3.up) * direction;
                // Delay is the straight distance from the start over FissureSpeed. A segment 1.2 m
                // out opens 0.1 s after the first, so the crack seems to run.
                float delay = (at - start).magnitude / FissureSpeed;

                Pulse crack = NextPulse();
                crack.Filter.sharedMesh = _crack;
                crack.Transform.SetPositionAndRotation(at + Vector3.up * 0.035f,
                    Quaternion.LookRotation(heading, Vector3.up));
                // The crack mesh is one unit long. Scaling it to 1.2 steps overlaps neighbouring
                // segments and hides the joints.
                Launch(crack, step * 1.2f, 0.75f, i % 3 == 1 ? RendCore : color);
                crack.Started += delay;
                crack.Transform.localScale = Vector3.zero;

                // Every odd segment gets a rock tipped 28° toward alternating sides, halfway along
                // it and opening with it.
                if (i % 2 == 1)
                {
                    Vector3 side = Vector3.Cross(Vector3.up, heading) * (i % 4 == 1 ? 1f : -1f);
                    Pulse rock = NextPulse();
                    rock.Filter.sharedMesh = _shard;
                    rock.Transform.SetPositionAndRotation(at + heading * step * 0.5f,
                        Quaternion.AngleAxis(28f, Vector3.Cross(Vector3.up, side)) * Quaternion.Euler(0f, i * 40f, 0f));
                    Launch(rock, step * (big ? 0.9f : 0.7f), 0.6f, RockColor, true);
                    rock.Started += delay;
                    rock.Transform.localScale = Vector3.zero;
                }

                // The next segment starts at the end of this one, so the run follows the zig-zag.
                at += heading * step;
            }

            Vector3 end = at;
            int count = big ? 18 : 12;
            for (int i = 0; i < count; i++)
            {
                // Dust and hot specks fly up along the straight line from the start to where the
                // run ended. One in three is a larger, slower stone chip.
                Vector3 point = Vector3.Lerp(start, end, Random.Range(0f, 1f));
                Vector2 random = Random.insideUnitCircle;
                bool stone = i % 3 == 0;
                float shade = Random.Range(0.3f, 0.5f);
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = point + new Vector3(random.x, 0.03f, random.y) * 0.12f,
                    velocity = new Vector3(random.x * 0.8f, Random.Range(1.2f, stone ? 2.6f : 3.4f), random.y * 0.8f),
                    startLifetime = Random.Range(0.4f, 0.75f),
                    startSize = Random.Range(0.03f, stone ? 0.08f : 0.05f),
                    startColor = stone
                        ? new Color(shade * 1.1f, shade * 0.9f, shade * 0.7f, 1f)
                        : i % 2 == 0 ? RendCore : color
                }, 1);
            }
        }

        private void RendWave(AttackData attack, float radius)
        {
            // The run starts where the blade touched down, or 0.7 m ahead if the tip is missing or
            // over 2 m away.
            Vector3 start = BladeGround(transform.position + transform.forward * 0.7f);
            float ahead = Vector3.Dot(start - transform.position, transform.forward);
            // The crack covers only what is left of the wave range past the start. With a 4 m
            // range and a start 0.7 m ahead it runs 3.3 m, and never less than 1 m.
            float length = Mathf.Max(1f, attack.slashWaveRange - Mathf.Max(0f, ahead));
            bool big = attack.landShake >= 0.4f;
            RunCrack(start, transform.forward, length, EffectColor(attack), big);

            Vector3 end = start + transform.forward * length;
            Pulse burst = NextPulse();
            burst.Filter.sharedMesh = _ring;
            burst.Transform.SetPositionAndRotation(new Vector3(end.x, transform.position.y + 0.04f, end.z), transform.rotation);
            Launch(burst, Mathf.Max(0.8f, radius * 0.7f), 0.4f, EffectColor(attack), true);
            // The end burst waits for the crack's front to arrive, which takes length over
            // FissureSpeed.
            burst.Started += length / FissureSpeed;
            burst.Transform.localScale = Vector3.zero;
            LateUpdate();
        }

        private static Mesh Crack()
        {
            // Eight steps give nine rows of three vertices: left edge, centre and right edge along
            // +Z from 0 to 1.
            const int steps = 8;
            Vector3[] vertices = new Vector3[(steps + 1) * 3];
            Color[] colors = new Color[vertices.Length];
            List<int> triangles = new List<int>();
            for (int i = 0; i <= steps; i++)
            {
                float t = i / (float)steps;
                // The half width shrinks from 0.11 to 0.015 toward the tip, and every odd row is
                // pinched to 60%, so the edges look ragged.
                float half = Mathf.Lerp(0.11f, 0.015f, t) * (i % 2 == 0 ? 1f : 0.6f);
                // A fixed sideways wobble, ((i·29 mod 7) − 3) × 0.008, of up to 2.4 cm bends the
                // whole row.
                float wobble = (i * 29 % 7 - 3f) * 0.008f;
                vertices[i * 3] = new Vector3(-half + wobble, 0f, t);
                vertices[i * 3 + 1] = new Vector3(wobble, 0f, t);
                vertices[i * 3 + 2] = new Vector3(half + wobble, 0f, t);
                // The centre is opaque and the edges 25% opaque. The last row is fully clear, so
                // the crack fades out at its tip.
                float alpha = i == steps ? 0f : 1f;
                colors[i * 3] = colors[i * 3 + 2] = new Color(1f, 1f, 1f, 0.25f * alpha);
                colors[i * 3 + 1] = new Color(1f, 1f, 1f, alpha);
                if (i == steps) continue;
                for (int side = 0; side < 2; side++)
                {
                    int a = i * 3 + side;
                    int b = a + 1;
                    int c = a + 3;
                    int d = a + 4;
                    // Each quad is listed with both windings, so the crack can be seen from above
                    // and below.
                    triangles.AddRange(new[] { a, c, b, b, c, d, a, b, c, b, d, c });
                }
            }

            Mesh mesh = new Mesh { name = "Axe rift" };
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        private void Flare(AttackData attack, float radius, int hit, Vector3 ground, bool slam)
        {
            Vector3 chest = transform.position + Vector3.up * ChestHeight;
            // A kick centres the Smash on the leg reaching furthest forward instead of on a fist.
            Vector3? foot = attack.kick ? KickingFoot(chest) : (Vector3?)null;

            if (attack.IsLaunchHit(hit) && !slam)
            {
                // On the launch hit, an attack that lifts the hero gets the rising dragon.
                // Otherwise the hit stays grounded and gets a blast plus a thunder pillar.
                if (attack.riseHeight > 0f)
                {
                    RisingDragon(attack, radius);
                    return;
                }
                Smash(attack, radius, false, foot);
                ThunderPillar(attack, radius);
                return;
            }

            if (attack.IsJuggleHit(hit) && attack.riseHeight > 0f)
            {
                Hurricane(attack, radius, hit);
                return;
            }

            // On slash-wave hits Impact has already sent the Orb, so nothing more is drawn.
            if (attack.IsSlashWave(hit) && !slam)
            {
                return;
            }

            Smash(attack, radius, slam, foot);
            // Ordinary hits end with the blast at the fist or foot. Slams add a shockwave, a
            // ground crest and, when landShake is at least 0.3, debris.
            if (!slam)
            {
                return;
            }

            Vector3 center = attack.radial ? transform.position : ground;
            Shockwave(center, radius, EffectColor(attack));
            Crest(center, radius * 1.2f, EffectColor(attack));
            if (attack.landShake >= 0.3f)
            {
                Debris(center, radius, 20);
            }
        }

        private void Orb(AttackData attack, float radius)
        {
            Vector3 chest = transform.position + Vector3.up * ChestHeight;
            Vector3 forward = transform.forward;
            Vector3 palms = Palms(chest);
            // The orb leaves from between the palms at chest height, 0.1 m ahead, and flies the
            // wave range less 0.3 m, at least 1 m.
            Vector3 from = new Vector3(palms.x, chest.y, palms.z) + forward * 0.1f;
            Vector3 to = from + forward * Mathf.Max(1f, attack.slashWaveRange - 0.3f);

            // Each flying shape starts at the palms and travels to the end point with the given
            // spin. Launch clears Travels, From, To and Twirl, so they are set again after it.
            Pulse Fly(Mesh mesh, Quaternion rotation, float scale, Color color, float twirl, float lifetime)
            {
                Pulse pulse = NextPulse();
                pulse.Filter.sharedMesh = mesh;
                pulse.Transform.SetPositionAndRotation(from, rotation);
                Launch(pulse, scale, lifetime, color);
                pulse.Travels = true;
                pulse.From = from;
                pulse.To = to;
                pulse.Twirl = twirl;
                return pulse;
            }

            // Flight time is range / 12.1, clamped to 0.3–0.75 s. A 6 m range gives about 0.5 s.
            float travel = Mathf.Clamp(attack.slashWaveRange / 12.1f, 0.3f, 0.75f);
            // Orb size is 30% of the radius, kept between 0.26 and 0.45.
            float size = Mathf.Clamp(radius * 0.3f, 0.26f, 0.45f);
            // Pitching by 90° turns the flat rings and stars to face along the flight.
            Quaternion facing = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
            Color core = _style != null && _style.HasCore ? _style.core : new Color(1f, 1f, 1f, 0.95f);
            Color petals = _style != null && _style.HasPetals ? _style.petals : EffectColor(attack);

            // When the magic effect pool hands back a projectile it carries the orb. When it
            // returns null, two counter-spinning stars fly instead.
            MagicProjectileFx projectile = MagicFxPool.Flight(MagicProjectileStyle.Orb, from, forward, size * 1.5f, Color.white);
            if (projectile != null)
            {
                projectile.TravelTo(to, travel);
            }
            else
            {
                Fly(_star, facing, size * 1.25f, core, 540f, travel);
                Fly(_star, facing * Quaternion.Euler(0f, 45f, 0f), size * 0.9f, EffectColor(attack), -380f, travel);
            }
            // Two crossed rings at right angles and a small core ring fly with the orb as its
            // shell, whichever visual carries it.
            Fly(_ring, transform.rotation, size, EffectColor(attack), 0f, travel);
            Fly(_ring, transform.rotation * Quaternion.Euler(0f, 0f, 90f), size, EffectColor(attack), 0f, travel);
            Fly(_ring, facing, size * 0.5f, core, 0f, travel * 0.9f);

            Pulse launch = NextPulse();
            launch.Filter.sharedMesh = _ring;
            launch.Transform.SetPositionAndRotation(from, facing);
            Launch(launch, size * 1.4f, 0.22f, core, true);

            for (int i = 1; i <= OrbTrail; i++)
            {
                float along = i / (OrbTrail + 1f);
                // Travelling pulses follow 1 − (1 − t)², so this delay, travel·(1 − √(1 − along)),
                // is the moment the orb passes each echo's spot. With travel 0.5 s, the echo
                // halfway along appears after about 0.146 s.
                float delay = travel * (1f - Mathf.Sqrt(1f - along));
                Pulse echo = NextPulse();
                echo.Filter.sharedMesh = _ring;
                echo.Transform.SetPositionAndRotation(Vector3.Lerp(from, to, along), facing);
                Launch(echo, size * Mathf.Lerp(0.7f, 1.1f, along), 0.26f, i % 2 == 0 ? core : EffectColor(attack), true);
                echo.Started += delay;
                echo.Transform.localScale = Vector3.zero;
            }

            Pulse burst = NextPulse();
            burst.Filter.sharedMesh = _ring;
            burst.Transform.SetPositionAndRotation(to, facing);
            Launch(burst, size * 2.6f, 0.32f, EffectColor(attack), true);
            // The end burst and flash wait the full flight time, so they go off where the orb
            // lands.
            burst.Started += travel;
            burst.Transform.localScale = Vector3.zero;

            Pulse flash = NextPulse();
            flash.Filter.sharedMesh = _star;
            flash.Transform.SetPositionAndRotation(to, facing);
            Launch(flash, size * 2f, 0.24f, core, true);
            flash.Started += travel;
            flash.Transform.localScale = Vector3.zero;

            for (int i = 0; i < 16; i++)
            {
                Vector3 random = Random.insideUnitSphere * 0.5f;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = Vector3.Lerp(from, to, Random.Range(0f, 0.5f)) + random * 0.15f,
                    velocity = forward * Random.Range(3f, 7f) + random * 2f,
                    startLifetime = Random.Range(0.2f, 0.45f),
                    startSize = Random.Range(0.02f, 0.05f),
                    startColor = i % 3 == 0 ? core : petals
                }, 1);
            }
            LateUpdate();
        }

        /// <summary>
        /// The palms are the midpoint of both hands' knuckle points when both models exist, else
        /// the one hand's point, else 0.3 m ahead of the chest.
        /// </summary>
        private Vector3 Palms(Vector3 chest)
        {
            Transform right = _equipment != null && _equipment.PrimaryModel != null ? Knuckles(_equipment.PrimaryModel.transform) : null;
            Transform left = Knuckles(LeftHandModel());
            if (right != null && left != null)
            {
                return (right.position + left.position) * 0.5f;
            }
            if (right != null || left != null)
            {
                return (right != null ? right : left).position;
            }
            return chest + transform.forward * 0.3f;
        }

        private Vector3 KickingFoot(Vector3 chest)
        {
            // The foot is estimated by continuing the thigh-to-shin line one more bone length past
            // the shin.
            Vector3 Foot(Transform thigh, Transform shin) => shin.position + (shin.position - thigh.position);
            // Reach scores how far a foot is ahead of the chest, plus half its height above the
            // root, so a raised kicking foot beats the planted one.
            float Reach(Vector3 foot) =>
                Vector3.Dot(foot - chest, transform.forward) + 0.5f * (foot.y - transform.position.y);

            if (_thighL == null || _thighR == null)
            {
                // Bones are searched only while a thigh is missing. Once both thighs are found, a
                // missing shin is not searched for again.
                foreach (Transform bone in GetComponentsInChildren<Transform>(true))
                {
                    if (bone.name == "left_leg") _thighL = bone;
                    else if (bone.name == "right_leg") _thighR = bone;
                    else if (bone.name == "left_leg_bottom") _shinL = bone;
                    else if (bone.name == "right_leg_bottom") _shinR = bone;
                }
            }

            if (_thighL == null || _thighR == null || _shinL == null || _shinR == null)
            {
                // Without all four leg bones the kick lands 0.35 m ahead and 0.25 m up.
                return transform.position + transform.forward * 0.35f + Vector3.up * 0.25f;
            }

            Vector3 left = Foot(_thighL, _shinL);
            Vector3 right = Foot(_thighR, _shinR);
            // Ties go to the right foot.
            return Reach(right) >= Reach(left) ? right : left;
        }

        private void Claws(AttackData attack, float radius, int hit, Vector3 ground, bool slam)
        {
            Vector3 fist = PunchingFist(transform.position + Vector3.up * ChestHeight);
            // Claw size is 30% of the radius, kept between 0.2 and 0.55.
            float size = Mathf.Clamp(radius * 0.3f, 0.2f, 0.55f);
            for (int i = 0; i < 3; i++)
            {
                Pulse claw = NextPulse();
                claw.Filter.sharedMesh = _arc;
                // The arcs are pitched 70° and rolled ±35° by hit parity, so alternate swipes rake
                // in opposite diagonals.
                Quaternion rotation = transform.rotation * Quaternion.Euler(70f, 0f, hit % 2 == 0 ? -35f : 35f);
                claw.Transform.SetPositionAndRotation(
                    fist + transform.right * ((i - 1) * 0.055f) + transform.forward * 0.05f, rotation);
                Launch(claw, size, 0.2f, i == 1 ? new Color(1f, 0.95f, 0.76f, 0.95f) : EffectColor(attack));
                claw.Twirl = hit % 2 == 0 ? -100f : 100f;
            }
            Sparks(fist, size, EffectColor(attack), 7);
            if (slam)
            {
                // A slam adds a shockwave and debris at the hero's feet for radial attacks, or at
                // the ground point.
                Shockwave(attack.radial ? transform.position : ground, radius, EffectColor(attack));
                Debris(attack.radial ? transform.position : ground, radius, 12);
            }
            LateUpdate();
        }

        private void KatanaWave(AttackData attack, float radius)
        {
            int index = nextKatanaSlash++ % katanaSlashes.Length;
            FlyingKatana slash = katanaSlashes[index];
            if (slash == null)
            {
                // A slot's visual is made on first use as a child of the hero. It takes the enemy
                // glow material when that effect exists, else this component's own.
                GameObject go = new GameObject("Hero katana flying slash");
                go.transform.SetParent(transform, false);
                KatanaSlashVisual visual = go.AddComponent<KatanaSlashVisual>();
                visual.Setup(EnemyFx.Instance != null ? EnemyFx.Instance.GlowMaterial : glowMaterial);
                slash = new FlyingKatana { Visual = visual };
                katanaSlashes[index] = slash;
            }

            slash.Started = Time.time;
            slash.Direction = transform.forward;
            slash.From = transform.position + Vector3.up * 0.55f + slash.Direction * 0.6f;
            // The slash starts 0.6 m ahead at 0.55 m height and covers the wave range less 0.6 m,
            // at least 0.6 m.
            slash.Range = Mathf.Max(0.6f, attack.slashWaveRange - 0.6f);
            slash.Radius = radius;
            // Lifetime is range over SlashWaveSpeed. A 5 m wave range gives 4.4 m and 0.2 s.
            slash.Lifetime = slash.Range / SlashWaveSpeed;
            slash.Visual.gameObject.SetActive(true);
            // The first sample at age 0 shows the slash at its start point this frame.
            slash.Visual.Sample(slash.From, slash.Direction, radius, 0f);
        }

        private void TickKatanaSlashes()
        {
            // Called from every LateUpdate. It moves each active slash forward at SlashWaveSpeed
            // from where it was launched and hides it once its lifetime has passed.
            foreach (FlyingKatana slash in katanaSlashes)
            {
                if (slash == null || slash.Visual == null || !slash.Visual.gameObject.activeSelf)
                {
                    continue;
                }

                // Age comes from Time.time, so extra calls in the same frame give the same
                // position.
                float age = Time.time - slash.Started;
                if (age >= slash.Lifetime)
                {
                    slash.Visual.gameObject.SetActive(false);
                }
                else
                {
                    slash.Visual.Sample(slash.From + slash.Direction * (age * SlashWaveSpeed), slash.Direction, slash.Radius, age);
                }
            }
        }

        public void Parry(Vector3 sourcePosition, bool perfect)
        {
            // Does nothing when Awake skipped setup for lack of a glow material.
            if (_ring == null)
            {
                return;
            }

            // Direction to the blocked attacker, flattened to the ground. When the source is on
            // top of the hero it falls back to forward.
            Vector3 toSource = sourcePosition - transform.position;
            toSource.y = 0f;
            toSource = toSource.sqrMagnitude > 0.001f ? toSource.normalized : transform.forward;
            // Without a shield the flash sits 0.55 m up and 0.3 m toward the attacker. A shield
            // renderer moves it to the shield's bounds centre, nudged 4 cm toward the attacker.
            Vector3 at = transform.position + Vector3.up * 0.55f + toSource * 0.3f;
            if (_equipment != null && _equipment.ShieldModel != null)
            {
                Renderer shield = _equipment.ShieldModel.GetComponentInChildren<Renderer>();
                if (shield != null)
                {
                    at = shield.bounds.center + toSource * 0.04f;
                }
            }

            // A perfect parry is gold and larger, with a ring and 18 sparks. A plain parry is
            // orange, with a small, brief star and 8 sparks.
            Color color = perfect ? new Color(1f, 0.76f, 0.22f, 0.9f) : new Color(1f, 0.48f, 0.16f, 0.8f);
            Color flash = new Color(1f, 0.96f, 0.76f, 0.9f);
            Quaternion facing = FacingCamera(at);

            Pulse star = NextPulse();
            star.Filter.sharedMesh = _star;
            star.Transform.SetPositionAndRotation(at, facing * Quaternion.Euler(0f, 45f, 0f));
            Launch(star, perfect ? 0.32f : 0.13f, perfect ? 0.24f : 0.12f, perfect ? flash : color, true);

            if (perfect)
            {
                Pulse ring = NextPulse();
                ring.Filter.sharedMesh = _ring;
                ring.Transform.SetPositionAndRotation(at, facing);
                Launch(ring, 0.48f, 0.34f, color, true);
            }

            int count = perfect ? 18 : 8;
            for (int i = 0; i < count; i++)
            {
                // Sparks fan out at even angles in the camera-facing plane and also drift 0.4 m/s
                // toward the attacker.
                Vector3 spoke = facing * (Quaternion.AngleAxis(i * 360f / count, Vector3.up) * Vector3.forward);
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = spoke * Random.Range(perfect ? 1.3f : 0.7f, perfect ? 2.5f : 1.5f) + toSource * 0.4f,
                    startLifetime = Random.Range(0.14f, perfect ? 0.38f : 0.23f),
                    startSize = Random.Range(0.018f, 0.035f),
                    startColor = perfect && i % 3 == 0 ? flash : color
                }, 1);
            }
            LateUpdate();
        }

        internal int ActiveAfterimages
        {
            // Counts afterimage slots whose root is still shown.
            get
            {
                int count = 0;
                foreach (Afterimage image in _afterimages)
                {
                    if (image != null && image.Root != null && image.Root.activeSelf)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public void PerfectDodge()
        {
            // Does nothing when Awake skipped setup for lack of a glow material.
            if (_ring == null)
            {
                return;
            }

            Vector3 feet = transform.position + Vector3.up * 0.03f;
            Vector3 chest = transform.position + Vector3.up * ChestHeight;
            Color white = new Color(1f, 1f, 1f, 0.95f);

            Pulse wave = NextPulse();
            wave.Filter.sharedMesh = _ring;
            wave.Transform.SetPositionAndRotation(feet, Quaternion.identity);
            // A cyan ground ring 1.5 m across with a quicker white one inside, both lying flat at
            // the feet.
            Launch(wave, 1.5f, 0.42f, DodgeColor, true);

            Pulse inner = NextPulse();
            inner.Filter.sharedMesh = _ring;
            inner.Transform.SetPositionAndRotation(feet + Vector3.up * 0.01f, Quaternion.identity);
            Launch(inner, 0.85f, 0.26f, white, true);

            Pulse star = NextPulse();
            star.Filter.sharedMesh = _star;
            // The white star at chest height is turned to face the camera.
            star.Transform.SetPositionAndRotation(chest, FacingCamera(chest) * Quaternion.Euler(0f, 45f, 0f));
            Launch(star, 0.6f, 0.24f, white, true);

            for (int i = 0; i < 20; i++)
            {
                // Twenty sparks rise from a disc 0.35 m across around the feet, each starting 5–60
                // cm up.
                Vector2 random = Random.insideUnitCircle;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = feet + new Vector3(random.x, 0f, random.y) * 0.35f + Vector3.up * Random.Range(0.05f, 0.6f),
                    velocity = new Vector3(random.x * 0.6f, Random.Range(2.2f, 4f), random.y * 0.6f),
                    startLifetime = Random.Range(0.35f, 0.6f),
                    startSize = Random.Range(0.025f, 0.055f),
                    startColor = i % 3 == 0 ? white : DodgeColor
                }, 1);
            }

            // The body copy is made last, then LateUpdate gives the new pulses their first scale
            // and colour.
            SpawnAfterimage();
            LateUpdate();
        }

        private void SpawnAfterimage()
        {
            if (_bodyRenderers == null)
            {
                Animator animator = GetComponentInChildren<Animator>();
                // Inactive children are included so the cache holds every renderer. The per-frame
                // filter below skips hidden ones.
                _bodyRenderers = (animator != null ? animator.transform : transform).GetComponentsInChildren<Renderer>(true);
            }

            // Three slots in turn. A fourth dodge within AfterimageLifetime restarts the oldest
            // image.
            int slot = _nextAfterimage++ % _afterimages.Length;
            Afterimage image = _afterimages[slot] ?? (_afterimages[slot] = new Afterimage());
            if (image.Root == null)
            {
                // The root has no parent, so the copy stays where the dodge happened while the
                // hero moves away.
                image.Root = new GameObject("Dodge afterimage");
            }
            image.Root.SetActive(true);

            int used = 0;
            foreach (Renderer body in _bodyRenderers)
            {
                // Skips disabled or hidden renderers and any using the glow material. That covers
                // this component's own pulses when the body is searched from this object.
                if (body == null || !body.enabled || !body.gameObject.activeInHierarchy || body.sharedMaterial == glowMaterial)
                {
                    continue;
                }

                bool skinned = body is SkinnedMeshRenderer;
                // A part is added only when this image needs more parts than it has. Later dodges
                // reuse them.
                if (used >= image.Parts.Count)
                {
                    image.Parts.Add(NewAfterimagePart(image.Root.transform));
                }
                (Transform Transform, MeshFilter Filter, MeshRenderer Renderer, Mesh Mesh) part = image.Parts[used];

                Mesh mesh;
                if (body is SkinnedMeshRenderer skin)
                {
                    if (skin.sharedMesh == null)
                    {
                        continue;
                    }
                    // Bakes the current pose into this part's own mesh with the renderer's scale
                    // applied. That is why skinned parts keep unit scale below.
                    skin.BakeMesh(part.Mesh, true);
                    // The baked mesh is tinted white so the glow colour from the property block
                    // shows evenly.
                    Whiten(part.Mesh);
                    mesh = part.Mesh;
                }
                else
                {
                    // Only MeshRenderers with a MeshFilter and a mesh are copied. Other renderer
                    // types are skipped.
                    if (!(body is MeshRenderer) || !body.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null)
                    {
                        continue;
                    }
                    // Static meshes share one cached white copy per source mesh rather than a new
                    // copy per dodge.
                    mesh = WhiteCopy(filter.sharedMesh);
                }

                part.Filter.sharedMesh = mesh;
                part.Transform.SetPositionAndRotation(body.transform.position, body.transform.rotation);
                // Static parts copy the world scale because their mesh is the unscaled source.
                part.Transform.localScale = skinned ? Vector3.one : body.transform.lossyScale;
                part.Renderer.enabled = true;
                used++;
            }

            // Parts left over from an earlier, larger body are hidden.
            for (int i = used; i < image.Parts.Count; i++)
            {
                image.Parts[i].Renderer.enabled = false;
            }
            // Starts the fade, which TickAfterimages reads.
            image.Started = Time.time;
        }

        private (Transform Transform, MeshFilter Filter, MeshRenderer Renderer, Mesh Mesh) NewAfterimagePart(Transform parent)
        {
            // Each part is a child of the image root with its own renderer on the glow material,
            // shadows off, and its own mesh ready for baking.
            GameObject go = new GameObject("Part");
            go.transform.SetParent(parent, false);
            MeshFilter filter = go.AddComponent<MeshFilter>();
            MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = glowMaterial;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            Mesh baked = new Mesh { name = "Dodge afterimage" };
            return (go.transform, filter, meshRenderer, baked);
        }

        private void Whiten(Mesh mesh)
        {
            int count = mesh.vertexCount;
            // The buffer is replaced only when too small. Every slot up to count is white either
            // way, because the buffer is only ever filled with white.
            if (_whiteColors.Length < count)
            {
                _whiteColors = new Color[count];
                for (int i = 0; i < count; i++)
                {
                    _whiteColors[i] = Color.white;
                }
            }
            // Sets colours on the first count vertices only, so a larger buffer still fits this
            // mesh.
            mesh.SetColors(_whiteColors, 0, count);
        }

        private Mesh WhiteCopy(Mesh source)
        {
            // A cached copy is reused unless it has been destroyed.
            if (_whiteMeshes.TryGetValue(source, out Mesh copy) && copy != null)
            {
                return copy;
            }

            copy = Instantiate(source);
            copy.name = source.name + " (dodge)";
            // Vertex colours can only be written on a readable mesh. An unreadable copy is used
            // with its own colours.
            if (copy.isReadable)
            {
                Whiten(copy);
            }
            _whiteMeshes[source] = copy;
            return copy;
        }

        private void TickAfterimages()
        {
            foreach (Afterimage image in _afterimages)
            {
                if (image == null || image.Root == null || !image.Root.activeSelf)
                {
                    continue;
                }

                // Fraction of the lifetime passed. A negative value, from a start time ahead of
                // now, hides the image too.
                float t = (Time.time - image.Started) / AfterimageLifetime;
                if (t >= 1f || t < 0f)
                {
                    image.Root.SetActive(false);
                    continue;
                }

                Color color = DodgeColor;
                // Alpha falls with the square of the time left. At halfway it is 0.8 × 0.75 × 0.25
                // = 0.15.
                color.a *= 0.75f * (1f - t) * (1f - t);
                // The property block is refilled with this image's colour before it is applied to
                // its visible parts.
                _properties.SetColor(BaseColor, color);
                foreach ((Transform Transform, MeshFilter Filter, MeshRenderer Renderer, Mesh Mesh) part in image.Parts)
                {
                    if (part.Renderer.enabled)
                    {
                        part.Renderer.SetPropertyBlock(_properties);
                    }
                }
            }
        }

        /// <summary>
        /// Called from OnDestroy. It frees baked part meshes, image roots and the cached white
        /// copies, all of which live outside the normal object hierarchy.
        /// </summary>
        private void DestroyAfterimages()
        {
            foreach (Afterimage image in _afterimages)
            {
                if (image == null)
                {
                    continue;
                }
                foreach ((Transform Transform, MeshFilter Filter, MeshRenderer Renderer, Mesh Mesh) part in image.Parts)
                {
                    if (part.Mesh != null) Destroy(part.Mesh);
                }
                if (image.Root != null) Destroy(image.Root);
            }

            foreach (Mesh mesh in _whiteMeshes.Values)
            {
                if (mesh != null) Destroy(mesh);
            }
            _whiteMeshes.Clear();
        }

        private void Awake()
        {
            // Without the glow material nothing is built. Effect methods then see _ring as null
            // and return.
            if (glowMaterial == null)
            {
                return;
            }

            _properties = new MaterialPropertyBlock();
            // Ring, arc, crescents, needle, shard, star and glints are built once here and shared
            // by every pulse that uses them.
            _ring = Ribbon(360f);
            _arc = Ribbon(150f);
            _crescent = Crescent(ReapDegrees, 0.34f, 0.45f);
            _crescentThin = Crescent(198f, 0.16f, 0.7f);
            _needle = Needle();
            _shard = Shard();
            _star = Star(4, 0.2f);
            _glint = Crescent(GlintDegrees, 0.22f, 0.5f);
            _glintThin = Crescent(93.5f, 0.1f, 0.8f);

            // Four lightning shapes from fixed, distinct seeds, so they look the same on every
            // run.
            for (int i = 0; i < _bolts.Length; i++)
            {
                _bolts[i] = Bolt(17 + i * 31);
            }

            // Creates the 48 pulse objects up front, hidden and without shadows. Effects only ever
            // reuse them.
            for (int i = 0; i < _pulses.Length; i++)
            {
                GameObject go = new GameObject("Combo arc");
                go.transform.SetParent(transform, false);
                MeshFilter filter = go.AddComponent<MeshFilter>();
                MeshRenderer meshRenderer = go.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = glowMaterial;
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
                meshRenderer.enabled = false;
                _pulses[i] = new Pulse { Transform = go.transform, Renderer = meshRenderer, Filter = filter };
            }

            Transform handle = null;
            // Looks for the "RightHandle" bone to hold the fallback trail. Without it the trail
            // hangs 0.5 m above the root.
            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                if (child.name == "RightHandle")
                {
                    handle = child;
                    break;
                }
            }

            GameObject trail = new GameObject("Combo trail");
            trail.transform.SetParent(handle != null ? handle : transform, false);
            trail.transform.localPosition = handle != null ? new Vector3(0f, 0.28f, 0f) : Vector3.up * 0.5f;
            _trail = trail.AddComponent<TrailRenderer>();
            _trail.sharedMaterial = glowMaterial;
            // A 0.13 s trail, 13 cm wide tapering to nothing, that stays off until Begin enables
            // it for anchorless weapons.
            _trail.time = 0.13f;
            _trail.minVertexDistance = 0.025f;
            _trail.startWidth = 0.13f;
            _trail.endWidth = 0f;
            _trail.shadowCastingMode = ShadowCastingMode.Off;
            _trail.emitting = false;

            GameObject sparks = new GameObject("Combo sparks");
            sparks.transform.SetParent(transform, false);
            _sparks = sparks.AddComponent<ParticleSystem>();
            // Clears the new system at once, so it does nothing until effects call Emit.
            _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _sparks.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = 160;
            // World space keeps emitted particles where they were thrown while the hero moves.
            // Gravity 1.5 pulls chips and embers down quickly.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 1.5f;
            ParticleSystem.EmissionModule emission = _sparks.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = _sparks.shape;
            shape.enabled = false;
            _sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = glowMaterial;

            GameObject blade = new GameObject("Blade trail");
            blade.transform.SetParent(transform, false);
            _bladeTrail = blade.AddComponent<WeaponSwingTrail>();
            _bladeTrail.Setup(glowMaterial);

            GameObject offHand = new GameObject("Left blade trail");
            offHand.transform.SetParent(transform, false);
            _offHandTrail = offHand.AddComponent<WeaponSwingTrail>();
            _offHandTrail.Setup(glowMaterial);

            GameObject ink = new GameObject("Blade ink smear");
            ink.transform.SetParent(transform, false);
            _inkTrail = ink.AddComponent<WeaponSwingTrail>();
            _inkTrail.Setup(glowMaterial);
            // Sorting order −1 draws the ink smear behind the blade trail.
            _inkTrail.SortingOrder = -1;

            _equipment = GetComponent<PlayerEquipment>();

            // Reuses these effect components if the object already has them, else adds them, and
            // hands them the same glow material.
            if (!TryGetComponent(out WeaponGroundDrag drag))
            {
                drag = gameObject.AddComponent<WeaponGroundDrag>();
            }
            drag.Setup(glowMaterial);

            if (!TryGetComponent(out BearClawRunEffects claws))
            {
                claws = gameObject.AddComponent<BearClawRunEffects>();
            }
            claws.Setup(glowMaterial, null, null, false);

            foreach (Transform child in GetComponentsInChildren<Transform>(true))
            {
                // The hips bone sets the heights of body-centred rings and is sampled for turn
                // speed.
                if (child.name == "body_bottom")
                {
                    _hips = child;
                    break;
                }
            }

            // The axe meshes are built last, after the shared ones.
            SetupRend();
        }

        public void Begin(AttackData attack)
        {
            if (_trail == null)
            {
                // Does nothing when Awake skipped setup for lack of a glow material.
                return;
            }

            // Clears the fallback trail so the new attack doesn't join the old swing's points.
            _trail.Clear();
            _trail.startColor = EffectColor(attack);
            _trail.endColor = new Color(EffectColor(attack).r, EffectColor(attack).g, EffectColor(attack).b, 0f);

            // Attacks with effect None draw no trails at all.
            bool glows = attack.effect != AttackEffect.None;
            Transform model = _equipment != null && _equipment.PrimaryModel != null ? _equipment.PrimaryModel.transform : null;
            Transform baseAnchor = FindAnchor(model, TrailBaseName);
            Transform tipAnchor = FindAnchor(model, TrailTipName);
            // The wide trails need both anchors on the main weapon. Without them the right-hand
            // TrailRenderer is used instead.
            bool wide = glows && baseAnchor != null && tipAnchor != null;
            float lifetime = TrailLifetime(attack.effect);

            // The style must be set before BeginWide, which reads its core and ink colours.
            _style = model != null ? model.GetComponentInChildren<WeaponTrailStyle>(true) : null;
            _active = wide ? attack : null;
            _bladeBase = baseAnchor;
            _bladeTip = tipAnchor;
            // Tip history is reset so velocity and sweep start fresh for this swing.
            _tipFrame = -1;
            _tipVelocity = Vector3.zero;
            _tipTrailCount = 0;
            BeginWide(baseAnchor, tipAnchor, attack, lifetime);
            // Emits only when the attack glows and there are no anchors.
            _trail.emitting = glows && !wide;

            Transform leftModel = LeftHandModel();
            Transform leftBase = FindAnchor(leftModel, TrailBaseName);
            Transform leftTip = FindAnchor(leftModel, TrailTipName);
            // The left weapon gets its own trail when it has both anchors, and any earlier one is
            // stopped otherwise.
            if (glows && leftBase != null && leftTip != null)
            {
                _offHandTrail.Begin(leftBase, leftTip, EffectColor(attack), lifetime);
                return;
            }
            _offHandTrail.End();
        }

        private void BeginWide(Transform from, Transform to, AttackData attack, float lifetime)
        {
            bool show = from != null && to != null && attack != null && attack.effect != AttackEffect.None;
            if (show)
            {
                // The blade trail's second colour is the style's core, or clear when there is no
                // style.
                _bladeTrail.Begin(from, to, EffectColor(attack), lifetime, _style != null ? _style.core : Color.clear, 1f);
            }
            else
            {
                _bladeTrail.End();
            }

            // The ink smear runs only with a style that has ink. It is drawn at 55% of the ink
            // alpha for its second colour, and its lifetime and reach are scaled by the style.
            if (show && _style != null && _style.HasInk)
            {
                Color ink = _style.ink;
                _inkTrail.Begin(from, to, ink, lifetime * _style.inkLifetime,
                    new Color(ink.r, ink.g, ink.b, ink.a * 0.55f), _style.inkReach);
                return;
            }
            _inkTrail.End();
        }

        public void FollowWeapon(Transform flying)
        {
            if (_active == null || _bladeTrail == null)
            {
                return;
            }

            // A thrown weapon takes over the trail anchors with the short thrown lifetime. Passing
            // null goes back to the main weapon model.
            Transform model = flying != null
                ? flying
                : _equipment != null && _equipment.PrimaryModel != null ? _equipment.PrimaryModel.transform : null;
            float lifetime = flying != null ? ThrownTrailLifetime : TrailLifetime(_active.effect);
            BeginWide(FindAnchor(model, TrailBaseName), FindAnchor(model, TrailTipName), _active, lifetime);
        }

        public static Transform FindAnchor(Transform model, string name)
        {
            if (model == null)
            {
                return null;
            }

            // Looks for a child by name, then for the same name under a "Grip" child. Returns null
            // when the model is null or neither exists.
            Transform anchor = model.Find(name);
            if (anchor != null)
            {
                return anchor;
            }

            Transform grip = model.Find("Grip");
            return grip != null ? grip.Find(name) : null;
        }

        private Transform LeftHandModel()
        {
            // The left hand's model is the off-hand item if present, else the paired left weapon,
            // else null.
            if (_equipment == null)
            {
                return null;
            }
            if (_equipment.OffHandModel != null)
            {
                return _equipment.OffHandModel.transform;
            }
            return _equipment.PairedLeftModel != null ? _equipment.PairedLeftModel.transform : null;
        }

        public void End()
        {
            // Clearing _active also stops FollowWeapon until the next Begin.
            _active = null;
            if (_trail != null) _trail.emitting = false;
            if (_bladeTrail != null) _bladeTrail.End();
            if (_offHandTrail != null) _offHandTrail.End();
            if (_inkTrail != null) _inkTrail.End();
        }

        public void Impact(AttackData attack, float radius, int hit)
        {
            // Plain overload: impact at the hero's own position and not a slam.
            Impact(attack, radius, hit, transform.position, false);
        }

        public void Impact(AttackData attack, float radius, int hit, Vector3 ground, bool slam)
        {
            // Does nothing when Awake skipped setup for lack of a glow material.
            if (_ring == null)
            {
                return;
            }

            // Slash-wave hits first send a projectile suited to the effect, then fall through so
            // the effect's own hit is drawn as well.
            if (attack.IsSlashWave(hit))
            {
                if (attack.effect == AttackEffect.Fist)
                {
                    PunchWave(attack, radius);
                }
                else if (attack.effect == AttackEffect.Flare)
                {
                    Orb(attack, radius);
                }
                else if ((attack.effect == AttackEffect.Frost || attack.effect == AttackEffect.Lumen)
                    && Mathf.Abs(attack.slashWaveTilt) < 0.01f)
                {
                    // Only level waves become needle waves. Tilted frost or Lumen waves fall
                    // through to the usual slash wave.
                    NeedleWave(attack);
                }
                else if (attack.effect == AttackEffect.Rend)
                {
                    RendWave(attack, radius);
                }
                else
                {
                    SlashWave(attack, radius, hit);
                }
            }

            if (attack.effect == AttackEffect.None)
            {
                return;
            }
            if (attack.effect == AttackEffect.Claws)
            {
                Claws(attack, radius, hit, ground, slam);
                return;
            }
            if (attack.effect == AttackEffect.Rend)
            {
                Rend(attack, radius, hit, ground, slam);
                return;
            }
            if (attack.effect == AttackEffect.Frost)
            {
                Frost(attack, radius, ground, slam);
                return;
            }
            if (attack.effect == AttackEffect.Quake)
            {
                Quake(attack, radius, hit, ground, slam);
                return;
            }
            if (attack.effect == AttackEffect.Lumen)
            {
                Lumen(attack, radius, hit, ground, slam);
                return;
            }
            if (attack.effect == AttackEffect.Flare)
            {
                Flare(attack, radius, hit, ground, slam);
                return;
            }

            // Fists choose by hit: rising dragon on the launch, hurricane on the juggle, a blast
            // otherwise. Only a slam goes on to the shockwave below.
            if (attack.effect == AttackEffect.Fist)
            {
                if (attack.IsLaunchHit(hit))
                {
                    RisingDragon(attack, radius);
                }
                else if (attack.IsJuggleHit(hit))
                {
                    Hurricane(attack, radius, hit);
                }
                else
                {
                    Smash(attack, radius, slam);
                }
                if (!slam)
                {
                    return;
                }
            }

            // Blossom and Reap slams skip their swirl and use the shockwave below.
            if (attack.effect == AttackEffect.Blossom && !slam)
            {
                Vortex(attack, radius, hit);
                return;
            }
            if (attack.effect == AttackEffect.Reap && !slam)
            {
                Reap(attack, radius, hit);
                return;
            }
            // A Glint slam draws its cut and a ground crest, then falls through to the shockwave.
            if (attack.effect == AttackEffect.Glint)
            {
                Glint(attack, radius, hit);
                if (!slam)
                {
                    return;
                }
                Crest(attack.radial ? transform.position : ground, radius, EffectColor(attack));
            }

            // Slams, and the Slam and Stomp effects, always end in a shockwave, with debris when
            // landShake is at least 0.3.
            if (slam || attack.effect == AttackEffect.Slam || attack.effect == AttackEffect.Stomp)
            {
                Vector3 center = attack.radial ? transform.position : ground;
                Shockwave(center, radius, EffectColor(attack));
                if (attack.landShake >= 0.3f)
                {
                    Debris(center, radius, 20);
                }
                return;
            }

            if (attack.effect == AttackEffect.Spark)
            {
                // Spark hits get only a few sparks, 0.35 m above the ground point.
                Sparks(ground + Vector3.up * 0.35f, radius * 0.5f, EffectColor(attack), 6);
                return;
            }

            // Default look: Spin and Arc use the full ring, every other effect a 150° arc.
            bool ring = attack.effect == AttackEffect.Spin || attack.effect == AttackEffect.Arc;
            Pulse pulse = _pulses[_next++ % _pulses.Length];
            pulse.Filter.sharedMesh = ring ? _ring : _arc;
            if (attack.effect == AttackEffect.Arc)
            {
                Quaternion tilt = transform.rotation * Quaternion.Euler(0f, WheelTilt, 0f);
                // Arc stands the ring upright as a wheel, yawed by WheelTilt and centred at
                // WheelCenter.
                pulse.Transform.SetPositionAndRotation(transform.position + tilt * WheelCenter, tilt * Quaternion.Euler(0f, 0f, 90f));
            }
            else
            {
                // Other arcs sit 0.45 m up. Non-ring arcs pitch −30° on even hits and +30° on odd
                // ones, so a combo alternates its angle.
                pulse.Transform.SetPositionAndRotation(transform.position + Vector3.up * 0.45f,
                    transform.rotation * Quaternion.Euler(ring ? 0f : hit % 2 == 0 ? -30f : 30f, 0f, 0f));
            }
            Launch(pulse, radius, attack.effect == AttackEffect.Arc ? 0.3f : 0.22f, EffectColor(attack));
            // Sparks take the pulse's stored colour, which Launch has just set to the effect
            // colour.
            Sparks(pulse.Transform.position, radius, pulse.Color, 8);
            LateUpdate();
        }

        private Pulse Launch(Pulse p, float radius, float lifetime, Color color, bool expands = false)
        {
            // Launch records the transform's current pose as the base for Rise, Twirl and travel.
            // Callers pose the transform first, then set Twirl, Rise, Travels, From, To or a later
            // Started afterwards, because Launch resets them.
            p.Started = Time.time;
            p.Radius = radius;
            p.Lifetime = lifetime;
            p.Expands = expands;
            p.Color = color;
            p.Rise = p.Twirl = 0f;
            p.Travels = false;
            p.Rotation = p.Transform.rotation;
            p.From = p.Transform.position;
            // Enabling the renderer puts the slot in play. LateUpdate disables it again when its
            // time runs out.
            p.Renderer.enabled = true;
            return p;
        }

        private void Vortex(AttackData attack, float radius, int hit)
        {
            float height = _hips != null ? Mathf.Max(0.2f, _hips.position.y - transform.position.y + 0.15f) : 0.45f;
            Vector3 center = transform.position + Vector3.up * height;
            // The swirl is yawed 47° per hit and tipped ±6° by parity, so each hit's vortex sits
            // at a new angle.
            Quaternion plane = transform.rotation * Quaternion.Euler(0f, hit * 47f, hit % 2 == 0 ? 6f : -6f);

            Pulse swirl = _pulses[_next++ % _pulses.Length];
            swirl.Filter.sharedMesh = _ring;
            swirl.Transform.SetPositionAndRotation(center, plane);
            Launch(swirl, radius * 0.62f, 0.5f, EffectColor(attack));
            swirl.Rise = 0.8f;
            swirl.Twirl = -540f;

            Pulse shadow = _pulses[_next++ % _pulses.Length];
            shadow.Filter.sharedMesh = _ring;
            shadow.Transform.SetPositionAndRotation(center + Vector3.down * 0.08f, plane * Quaternion.Euler(0f, 90f, 0f));
            // The shadow ring is the effect colour at 45% brightness with 80% of its alpha. It
            // sits 8 cm lower and spins more slowly.
            Color dim = EffectColor(attack) * 0.45f;
            dim.a = EffectColor(attack).a * 0.8f;
            Launch(shadow, radius * 0.9f, 0.4f, dim);
            shadow.Rise = 0.5f;
            shadow.Twirl = -360f;

            Sparks(center, radius * 0.7f, EffectColor(attack), 7);
            LateUpdate();
        }

        private Color EffectColor(AttackData attack)
        {
            // The weapon style's effect colour, when it has one, replaces the attack's own colour
            // in every effect.
            return _style != null && _style.HasEffect ? _style.effect : attack.effectColor;
        }

        private void Reap(AttackData attack, float radius, int hit)
        {
            // While the hips turn faster than 240°/s the crescent follows their direction.
            // Otherwise it alternates by hit parity.
            bool clockwise = Mathf.Abs(_hipsTurnSpeed) > SpinningSpeed ? _hipsTurnSpeed > 0f : hit % 2 == 0;
            float side = clockwise ? -1f : 1f;
            float size = Mathf.Max(0.8f, radius * 1.05f);
            Vector3 center = transform.position + Vector3.up * ReapHeight;
            // The plane tips −10° in pitch and 16° in roll, with the signs set by direction, so
            // the sweep leans into the turn.
            Quaternion plane = transform.rotation * Quaternion.Euler(-10f * side, 0f, 16f * side);
            float twirl = ReapTwirl * (clockwise ? 1f : -1f);
            Color ink = _style != null && _style.HasInk ? _style.ink : new Color(0.08f, 0.05f, 0.09f, 0.8f);
            Color core = _style != null && _style.HasCore ? _style.core : new Color(1f, 1f, 1f, 0.95f);

            Pulse shadow = _pulses[_next++ % _pulses.Length];
            shadow.Filter.sharedMesh = _crescent;
            // The shadow crescent is 3 cm lower, 12% larger, turned back 14° and spinning at 70%
            // speed, so it trails the bright sweep.
            shadow.Transform.SetPositionAndRotation(center + Vector3.down * 0.03f, plane * Quaternion.Euler(0f, -14f * side, 0f));
            Launch(shadow, size * 1.12f, 0.5f, ink);
            shadow.Twirl = twirl * 0.7f;

            Pulse sweep = _pulses[_next++ % _pulses.Length];
            sweep.Filter.sharedMesh = _crescent;
            sweep.Transform.SetPositionAndRotation(center, plane);
            Launch(sweep, size, 0.32f, EffectColor(attack));
            sweep.Twirl = twirl;

            Pulse edge = _pulses[_next++ % _pulses.Length];
            edge.Filter.sharedMesh = _crescentThin;
            // The thin bright edge sits 1 cm above the sweep at 93% of its size.
            edge.Transform.SetPositionAndRotation(center + Vector3.up * 0.01f, plane);
            Launch(edge, size * 0.93f, 0.2f, core);
            edge.Twirl = twirl;

            Color petals = _style != null && _style.HasPetals ? _style.petals : EffectColor(attack);
            // Fourteen petals in the petal colour, then six dark ones in the ink colour.
            Petals(center, plane, size, side, petals, 14);
            Petals(center, plane, size, side, ink, 6);
            LateUpdate();
        }

        private void TrackHipsTurn()
        {
            // Skips when there is no hips bone, no frame time, or a sample already taken this
            // frame.
            if (_hips == null || Time.deltaTime <= 0f || _hipsFrame == Time.frameCount)
            {
                return;
            }

            _hipsFrame = Time.frameCount;
            Quaternion hips = _hips.rotation;
            (hips * Quaternion.Inverse(_lastHips)).ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f)
            {
                angle -= 360f;
            }
            // Multiplying by the axis's y keeps only the turn about world up. A 10° yaw over 1/60
            // s is 600°/s.
            float speed = angle * axis.y / Time.deltaTime;
            // Each sample moves 60% of the way to the new speed, which smooths single-frame
            // spikes.
            _hipsTurnSpeed = Mathf.Lerp(_hipsTurnSpeed, speed, 0.6f);
            _lastHips = hips;
        }

        private void Petals(Vector3 center, Quaternion plane, float radius, float side, Color color, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Each petal starts at a random angle within the ReapDegrees span of the crescent,
                // at 80–105% of its radius.
                float angle = Random.Range(-0.5f, 0.5f) * ReapDegrees * Mathf.Deg2Rad;
                Vector3 outward = plane * new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // The tangent along the crescent is flipped by side, so petals are flung in the
                // sweep's direction.
                Vector3 along = plane * new Vector3(Mathf.Cos(angle), 0f, -Mathf.Sin(angle)) * -side;
                float shade = Random.Range(0.8f, 1.1f);
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = center + outward * radius * Random.Range(0.8f, 1.05f),
                    velocity = along * Random.Range(1.6f, 3.4f) + outward * Random.Range(0.4f, 1.2f)
                        + Vector3.up * Random.Range(0.6f, 1.8f),
                    startLifetime = Random.Range(0.45f, 0.8f),
                    startSize = Random.Range(0.035f, 0.075f),
                    startColor = new Color(
                        Mathf.Min(1f, color.r * shade),
                        Mathf.Min(1f, color.g * shade),
                        Mathf.Min(1f, color.b * shade), color.a)
                }, 1);
            }
        }

        private void Smash(AttackData attack, float radius, bool slam, Vector3? at = null)
        {
            Vector3 chest = transform.position + Vector3.up * ChestHeight;
            // Blasts at the given point, a kicking foot for example, or else at the fist reaching
            // furthest forward.
            Vector3 fist = at ?? PunchingFist(chest);
            Vector3 reach = fist - chest;
            // The blast points halfway between the hero's facing and the chest-to-fist line. Under
            // 2 cm of reach it uses facing alone.
            Vector3 direction = reach.sqrMagnitude > 0.0004f
                ? Vector3.Slerp(transform.forward, reach.normalized, 0.5f).normalized
                : transform.forward;
            Quaternion facing = Quaternion.LookRotation(direction, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
            // Size is 45% of the radius, kept between 0.3 and 0.9, and 30% larger on a slam. A 1.5
            // m radius gives 0.675.
            float size = Mathf.Clamp(radius * 0.45f, 0.3f, 0.9f) * (slam ? 1.3f : 1f);
            Color core = _style != null && _style.HasCore ? _style.core : new Color(1f, 1f, 1f, 0.95f);
            Color petals = _style != null && _style.HasPetals ? _style.petals : EffectColor(attack);

            Pulse flash = _pulses[_next++ % _pulses.Length];
            flash.Filter.sharedMesh = _ring;
            flash.Transform.SetPositionAndRotation(fist, facing);
            Launch(flash, size, 0.24f, EffectColor(attack), true);

            Pulse inner = _pulses[_next++ % _pulses.Length];
            inner.Filter.sharedMesh = _ring;
            inner.Transform.SetPositionAndRotation(fist + direction * 0.02f, facing);
            Launch(inner, size * 0.55f, 0.14f, core, true);

            // A third ring flies out from the fist along the blast, 70% of the radius, kept
            // between 0.5 and 1.4 m.
            Pulse push = _pulses[_next++ % _pulses.Length];
            push.Filter.sharedMesh = _ring;
            push.Transform.SetPositionAndRotation(fist, facing);
            Launch(push, size * 0.5f, 0.2f, EffectColor(attack));
            push.Travels = true;
            push.From = fist;
            push.To = fist + direction * Mathf.Clamp(radius * 0.7f, 0.5f, 1.4f);

            int count = slam ? 22 : 14;
            for (int i = 0; i < count; i++)
            {
                Vector3 random = Random.insideUnitSphere * 0.55f;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = fist + random * 0.1f,
                    velocity = (direction + random).normalized * Random.Range(3f, 6.5f) + Vector3.up * Random.Range(0f, 1f),
                    startLifetime = Random.Range(0.12f, 0.3f),
                    startSize = Random.Range(0.02f, 0.05f),
                    startColor = i % 3 == 0 ? core : petals
                }, 1);
            }
            LateUpdate();
        }

        private void RisingDragon(AttackData attack, float radius)
        {
            // Starts with a fist blast, then adds a ground ring, debris and a column of rings.
            Smash(attack, radius, false);
            Color core = _style != null && _style.HasCore ? _style.core : new Color(1f, 1f, 1f, 0.95f);
            Color petals = _style != null && _style.HasPetals ? _style.petals : EffectColor(attack);
            Vector3 feet = transform.position;

            Pulse ground = _pulses[_next++ % _pulses.Length];
            ground.Filter.sharedMesh = _ring;
            ground.Transform.SetPositionAndRotation(feet + Vector3.up * 0.04f, transform.rotation);
            Launch(ground, Mathf.Max(0.6f, radius * 0.7f), 0.36f, EffectColor(attack), true);
            ground.Twirl = 90f;
            Debris(feet, radius * 0.6f, 10);

            for (int i = 0; i < DragonRings; i++)
            {
                // Same height fraction as EmberColumn: six rings from 0.15 m to 1.75 m, shrinking
                // from 0.42 to 0.22.
                float height = i / (DragonRings - 1f);
                Pulse ring = _pulses[_next++ % _pulses.Length];
                ring.Filter.sharedMesh = _ring;
                ring.Transform.SetPositionAndRotation(
                    feet + Vector3.up * (0.15f + height * DragonColumn) + transform.forward * 0.08f,
                    transform.rotation * Quaternion.Euler(0f, i * 40f, i % 2 == 0 ? 7f : -7f));
                Launch(ring, Mathf.Lerp(0.42f, 0.22f, height), 0.42f, i % 2 == 0 ? EffectColor(attack) : core);
                // The delay follows 1 − √(1 − 0.9·h): about 0.22 s for the top ring, so the column
                // climbs quickly and slows near the top.
                ring.Started += 0.32f * (1f - Mathf.Sqrt(1f - height * 0.9f));
                ring.Transform.localScale = Vector3.zero;
                ring.Rise = 0.5f;
                ring.Twirl = i % 2 == 0 ? 720f : -720f;
            }

            for (int i = 0; i < 26; i++)
            {
                // Angles step by 0.9 rad, so 26 sparks spread unevenly all the way round the feet
                // and shoot up 5–9 m/s with a little swirl.
                float angle = i * 0.9f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = feet + outward * 0.22f + Vector3.up * Random.Range(0.05f, 0.5f),
                    velocity = Vector3.up * Random.Range(5f, 9f) + Vector3.Cross(Vector3.up, outward) * 1.6f + outward * 0.4f,
                    startLifetime = Random.Range(0.25f, 0.5f),
                    startSize = Random.Range(0.025f, 0.06f),
                    startColor = i % 3 == 0 ? core : petals
                }, 1);
            }
            LateUpdate();
        }

        private void Hurricane(AttackData attack, float radius, int hit)
        {
            // The hurricane sits at hip height, at least 0.2 m, or 0.35 m without a hips bone.
            float height = _hips != null ? Mathf.Max(0.2f, _hips.position.y - transform.position.y) : 0.35f;
            Vector3 center = transform.position + Vector3.up * height;
            Color core = _style != null && _style.HasCore ? _style.core : new Color(1f, 1f, 1f, 0.95f);
            Color petals = _style != null && _style.HasPetals ? _style.petals : EffectColor(attack);
            // Yawed 53° per hit and tipped ±8° by parity, so juggle hits vary.
            Quaternion plane = transform.rotation * Quaternion.Euler(0f, hit * 53f, hit % 2 == 0 ? 8f : -8f);

            Pulse outer = _pulses[_next++ % _pulses.Length];
            outer.Filter.sharedMesh = _ring;
            outer.Transform.SetPositionAndRotation(center, plane);
            Launch(outer, radius * 0.75f, 0.3f, EffectColor(attack));
            outer.Twirl = -900f;

            Pulse inner = _pulses[_next++ % _pulses.Length];
            inner.Filter.sharedMesh = _ring;
            inner.Transform.SetPositionAndRotation(center + Vector3.up * 0.03f, plane * Quaternion.Euler(0f, 90f, 0f));
            Launch(inner, radius * 0.42f, 0.2f, core);
            // The inner ring spins against the outer one and faster.
            inner.Twirl = 1200f;

            for (int i = 0; i < 14; i++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = center + outward * radius * 0.6f,
                    velocity = Vector3.Cross(outward, Vector3.up) * Random.Range(3f, 5.5f) + outward * 1.2f
                        + Vector3.up * Random.Range(0f, 1f),
                    startLifetime = Random.Range(0.15f, 0.32f),
                    startSize = Random.Range(0.02f, 0.05f),
                    startColor = i % 3 == 0 ? core : petals
                }, 1);
            }
            LateUpdate();
        }

        private Vector3 PunchingFist(Vector3 chest)
        {
            // Each hand's point is its Knuckles anchor, or the model's own position.
            Transform right = _equipment != null && _equipment.PrimaryModel != null ? Knuckles(_equipment.PrimaryModel.transform) : null;
            Transform left = Knuckles(LeftHandModel());
            Vector3 fallback = chest + transform.forward * 0.3f;
            if (right == null && left == null)
            {
                return fallback;
            }
            if (right == null || left == null)
            {
                return (right != null ? right : left).position;
            }
            // With both hands, the one further ahead along the hero's facing wins. Ties go to the
            // right hand.
            return Vector3.Dot(right.position - chest, transform.forward) >= Vector3.Dot(left.position - chest, transform.forward)
                ? right.position
                : left.position;
        }

        private static Transform Knuckles(Transform model)
        {
            if (model == null)
            {
                return null;
            }
            Transform knuckles = FindAnchor(model, "Knuckles");
            // Models without a Knuckles anchor use their root.
            return knuckles != null ? knuckles : model;
        }

        private void Glint(AttackData attack, float radius, int hit)
        {
            // Samples the tip so the cut's plane uses this frame's motion.
            TrackTip();
            Vector3 from;
            Vector3 to;
            Vector3 motion;
            if (_bladeBase != null && _bladeTip != null)
            {
                from = _bladeBase.position;
                to = _bladeTip.position;
                motion = _tipVelocity;
            }
            else
            {
                from = transform.position + Vector3.up * 0.45f + transform.right * 0.12f;
                to = from + transform.forward * 0.6f;
                motion = transform.right * (hit % 2 == 0 ? 1f : -1f);
            }

            Vector3 along = to - from;
            float bladeLength = Mathf.Max(0.3f, along.magnitude);
            along /= bladeLength;
            // Same plane rule as EmberCut, with a 20° fallback tilt and a 0.3 m minimum blade.
            Vector3 spine = Vector3.Cross(along, motion);
            if (spine.sqrMagnitude < 0.0001f)
            {
                spine = Quaternion.AngleAxis(hit % 2 == 0 ? 20f : -20f, transform.forward) * Vector3.up;
                if (Mathf.Abs(Vector3.Dot(spine, along)) > 0.95f) spine = transform.right;
            }
            Quaternion axis = Quaternion.LookRotation(along, spine.normalized);
            float length = Mathf.Max(0.55f, bladeLength + 0.12f);
            Color core = _style != null && _style.HasCore ? _style.core : new Color(1f, 0.98f, 0.9f, 0.95f);

            Pulse glint = _pulses[_next++ % _pulses.Length];
            glint.Filter.sharedMesh = _glint;
            // The crescent starts yawed −38° and turns 260°/s over its 0.24 s life, about 62°,
            // ending just past the blade. The edge starts at −32° and lasts 0.168 s.
            glint.Transform.SetPositionAndRotation(from, axis * Quaternion.Euler(0f, -38f, 0f));
            Launch(glint, length, GlintLifetime, EffectColor(attack));
            glint.Twirl = GlintTwirl;

            Pulse edge = _pulses[_next++ % _pulses.Length];
            edge.Filter.sharedMesh = _glintThin;
            edge.Transform.SetPositionAndRotation(from + spine.normalized * 0.005f, axis * Quaternion.Euler(0f, -32f, 0f));
            Launch(edge, length * 0.96f, 0.168f, core);
            edge.Twirl = GlintTwirl;

            Pulse star = _pulses[_next++ % _pulses.Length];
            star.Filter.sharedMesh = _star;
            // The tip star faces the camera, turned 23° more per hit.
            star.Transform.SetPositionAndRotation(to, FacingCamera(to) * Quaternion.Euler(0f, hit * 23f, 0f));
            // The star is 20% of the radius, kept between 0.18 and 0.32.
            Launch(star, Mathf.Clamp(radius * 0.2f, 0.18f, 0.32f), 0.18f, core, true);
            star.Twirl = 120f;

            Vector3 opposite = motion.sqrMagnitude > 0.0001f ? motion.normalized : transform.forward;
            Color petals = _style != null && _style.HasPetals ? _style.petals : EffectColor(attack);
            for (int i = 0; i < 9; i++)
            {
                Vector3 random = Random.insideUnitSphere * 0.5f;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = Vector3.Lerp(from, to, Random.Range(0.55f, 1f)),
                    velocity = (opposite + random).normalized * Random.Range(1.5f, 3.5f) + Vector3.up * Random.Range(0.3f, 1.2f),
                    startLifetime = Random.Range(0.25f, 0.5f),
                    startSize = Random.Range(0.025f, 0.05f),
                    startColor = i % 3 == 0 ? core : petals
                }, 1);
            }
            LateUpdate();
        }

        private void Crest(Vector3 at, float radius, Color color)
        {
            Pulse outer = _pulses[_next++ % _pulses.Length];
            outer.Filter.sharedMesh = _star;
            // The outer star is turned 45° and sits 1 cm below the inner one, which is smaller,
            // quicker and spins the other way.
            outer.Transform.SetPositionAndRotation(at + Vector3.up * 0.05f, transform.rotation * Quaternion.Euler(0f, 45f, 0f));
            Launch(outer, radius * 0.8f, 0.5f, color, true);
            outer.Twirl = 40f;

            Pulse inner = _pulses[_next++ % _pulses.Length];
            inner.Filter.sharedMesh = _star;
            inner.Transform.SetPositionAndRotation(at + Vector3.up * 0.06f, transform.rotation);
            Color core = _style != null && _style.HasCore ? _style.core : new Color(1f, 0.98f, 0.9f, 0.95f);
            Launch(inner, radius * 0.45f, 0.32f, core, true);
            inner.Twirl = -60f;
        }

        private Quaternion FacingCamera(Vector3 at)
        {
            Camera camera = Camera.main;
            // The star meshes lie flat with their normal on local Y. This rotation's up is the
            // direction to the camera, so they face it.
            Vector3 toCamera = camera != null ? camera.transform.position - at : -transform.forward;
            if (toCamera.sqrMagnitude < 0.0001f)
            {
                toCamera = -transform.forward;
            }
            // Forward is world up projected onto the camera plane, which keeps the star upright on
            // screen. When that is too small, as with the camera straight overhead, the hero's
            // forward is used.
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, toCamera);
            if (up.sqrMagnitude < 0.0001f)
            {
                up = transform.forward;
            }
            return Quaternion.LookRotation(up, toCamera);
        }

        public Vector3 BladeTipVelocity
        {
            get
            {
                // Samples first so the velocity is current even before this frame's LateUpdate. It
                // is zero without a tracked tip.
                TrackTip();
                return _bladeTip != null ? _tipVelocity : Vector3.zero;
            }
        }

        /// <summary>
        /// Returns the tip's movement from the oldest sample within window seconds of the newest to
        /// the newest. At 60 fps a 0.15 s window spans about 9 samples and 0.15 s, and with fewer
        /// than two samples it returns zero.
        /// </summary>
        public Vector3 BladeSweep(float window = 0.15f)
        {
            TrackTip();
            if (_bladeTip == null || _tipTrailCount < 2)
            {
                return Vector3.zero;
            }

            // The newest sample is one slot before the write index, wrapping round the 16 slots.
            int newest = (_tipTrailNext + _tipTrail.Length - 1) % _tipTrail.Length;
            int oldest = newest;
            // Walks back one sample at a time and stops at the first older than the window. The
            // last sample accepted becomes the start point.
            for (int i = 1; i < _tipTrailCount; i++)
            {
                int index = (newest - i + _tipTrail.Length) % _tipTrail.Length;
                if (_tipTrailTime[newest] - _tipTrailTime[index] > window)
                {
                    break;
                }
                oldest = index;
            }
            return _tipTrail[newest] - _tipTrail[oldest];
        }

        private void TrackTip()
        {
            // Runs once per frame at most, and only while a tip anchor is set.
            if (_bladeTip == null || _tipFrame == Time.frameCount)
            {
                return;
            }

            Vector3 tip = _bladeTip.position;
            // Velocity is updated from the second sample on. Each sample moves it 70% of the way
            // to the raw speed, so it follows quickly but ignores single-frame jumps.
            if (_tipFrame >= 0 && Time.deltaTime > 0f)
            {
                _tipVelocity = Vector3.Lerp(_tipVelocity, (tip - _lastTip) / Time.deltaTime, 0.7f);
            }
            _tipFrame = Time.frameCount;
            _lastTip = tip;
            _tipTrail[_tipTrailNext] = tip;
            _tipTrailTime[_tipTrailNext] = Time.time;
            // The ring buffer overwrites its oldest slot, and the count stops at 16.
            _tipTrailNext = (_tipTrailNext + 1) % _tipTrail.Length;
            _tipTrailCount = Mathf.Min(_tipTrailCount + 1, _tipTrail.Length);
        }

        private void SlashWave(AttackData attack, float radius, int hit)
        {
            // Attacks whose animator state starts with "KT_" or "NT_" send a flying katana slash
            // instead of the arc wave.
            if (attack.animatorState.StartsWith("KT_") || attack.animatorState.StartsWith("NT_"))
            {
                KatanaWave(attack, radius);
                return;
            }

            // Wave size is 1.1 times the radius, at least 0.9.
            float size = Mathf.Max(0.9f, radius * 1.1f);
            // The tilt's sign flips by hit parity, so waves alternate their slant.
            float tilt = attack.slashWaveTilt * (hit % 2 == 0 ? -1f : 1f);
            Quaternion rotation = transform.rotation * Quaternion.Euler(0f, 0f, tilt);
            Vector3 lift = Vector3.up * 0.45f;
            // The arc's outer edge lies one unit ahead of its pivot on +Z. Placing the pivot size
            // metres back puts the leading edge 0.6 m ahead at the start and at the wave range at
            // the end, at unit scale.
            Vector3 from = transform.position + lift + transform.forward * (0.6f - size);
            Vector3 to = transform.position + lift + transform.forward * (attack.slashWaveRange - size);

            Pulse wave = _pulses[_next++ % _pulses.Length];
            wave.Filter.sharedMesh = _arc;
            wave.Transform.SetPositionAndRotation(from, rotation);
            // Lifetime is range over SlashWaveSpeed, clamped to 0.2–0.5 s. A 6 m range gives about
            // 0.27 s.
            Launch(wave, size, Mathf.Clamp(attack.slashWaveRange / SlashWaveSpeed, 0.2f, 0.5f), EffectColor(attack));
            wave.Travels = true;
            wave.From = from;
            wave.To = to;
            // Sparks burst at the arc's starting leading edge.
            Sparks(from + transform.forward * size, size * 0.4f, EffectColor(attack), 10);
            LateUpdate();
        }

        private void PunchWave(AttackData attack, float radius)
        {
            Vector3 chest = transform.position + Vector3.up * ChestHeight;
            Vector3 fist = PunchingFist(chest);
            Vector3 forward = transform.forward;
            // The wave leaves from the fist's position at chest height and flies the range less
            // 0.3 m, at least 1 m.
            Vector3 from = new Vector3(fist.x, chest.y, fist.z);
            Vector3 to = from + forward * Mathf.Max(1f, attack.slashWaveRange - 0.3f);
            float travel = Mathf.Clamp(attack.slashWaveRange / SlashWaveSpeed, 0.2f, 0.5f);
            // Size is 35% of the radius, kept between 0.3 and 0.55.
            float size = Mathf.Clamp(radius * 0.35f, 0.3f, 0.55f);
            Quaternion facing = Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
            Color core = _style != null && _style.HasCore ? _style.core : new Color(1f, 1f, 1f, 0.95f);
            Color petals = _style != null && _style.HasPetals ? _style.petals : EffectColor(attack);

            Pulse wave = _pulses[_next++ % _pulses.Length];
            wave.Filter.sharedMesh = _ring;
            wave.Transform.SetPositionAndRotation(from, facing);
            Launch(wave, size, travel, EffectColor(attack));
            wave.Travels = true;
            wave.From = from;
            wave.To = to;

            Pulse inner = _pulses[_next++ % _pulses.Length];
            inner.Filter.sharedMesh = _ring;
            inner.Transform.SetPositionAndRotation(from, facing);
            Launch(inner, size * 0.45f, travel * 0.9f, core);
            inner.Travels = true;
            inner.From = from;
            inner.To = to;

            for (int i = 1; i <= PunchWaveEchoes; i++)
            {
                float along = i / (PunchWaveEchoes + 1f);
                // Same inverse of the ease-out as the Orb's echoes, so each echo ring appears as
                // the wave passes it. With 4 echoes they sit at 20%, 40%, 60% and 80% of the path.
                float delay = travel * (1f - Mathf.Sqrt(1f - along));
                Pulse echo = _pulses[_next++ % _pulses.Length];
                echo.Filter.sharedMesh = _ring;
                echo.Transform.SetPositionAndRotation(Vector3.Lerp(from, to, along), facing);
                Launch(echo, size * Mathf.Lerp(0.9f, 1.25f, along), 0.22f, EffectColor(attack), true);
                echo.Started += delay;
                echo.Transform.localScale = Vector3.zero;
            }

            Pulse burst = _pulses[_next++ % _pulses.Length];
            burst.Filter.sharedMesh = _ring;
            burst.Transform.SetPositionAndRotation(to, facing);
            Launch(burst, size * 2.2f, 0.28f, core, true);
            burst.Started += travel;
            burst.Transform.localScale = Vector3.zero;

            // An offset that drops points on the path to 3 cm above the hero's feet. Dust kicks up
            // along the ground beneath the wave.
            Vector3 toGround = new Vector3(0f, transform.position.y + 0.03f - from.y, 0f);
            for (int i = 0; i < 12; i++)
            {
                Vector3 point = Vector3.Lerp(from, to, Random.Range(0f, 1f)) + toGround;
                Vector2 random = Random.insideUnitCircle;
                float shade = Random.Range(0.55f, 0.75f);
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = point + new Vector3(random.x, 0f, random.y) * 0.15f,
                    velocity = forward * Random.Range(1f, 2.5f) + new Vector3(random.x, Random.Range(0.6f, 1.4f), random.y),
                    startLifetime = Random.Range(0.3f, 0.55f),
                    startSize = Random.Range(0.04f, 0.08f),
                    startColor = new Color(shade, shade * 0.92f, shade * 0.82f, 0.8f)
                }, 1);
            }

            Sparks(from, size, petals, 10);
            LateUpdate();
        }

        private void Quake(AttackData attack, float radius, int hit, Vector3 ground, bool slam)
        {
            // The launch hit gets an upward blast and a thunder pillar. Slams get a crater, plus a
            // pillar if it is also the launch hit, and anything else gets a blast along the
            // hammer's swing.
            if (attack.IsLaunchHit(hit) && !slam)
            {
                Discharge(attack, radius, true);
                ThunderPillar(attack, radius);
                return;
            }

            if (slam)
            {
                Vector3 center = attack.radial ? transform.position : ground;
                Crater(center, radius, EffectColor(attack), attack.landShake >= 0.4f);
                if (attack.IsLaunchHit(hit))
                {
                    ThunderPillar(attack, radius);
                }
                return;
            }

            Discharge(attack, radius, false);
        }

        private void Discharge(AttackData attack, float radius, bool upward)
        {
            TrackTip();
            Vector3 head = HammerHead();
            // The blast points up for a launch, along the tip's motion when the tip moves faster
            // than 0.5 m/s, and forward otherwise.
            Vector3 direction = upward
                ? Vector3.up
                : _tipVelocity.sqrMagnitude > 0.25f ? _tipVelocity.normalized : transform.forward;
            // Pitching by 90° turns the flat rings to face along the blast. The up hint switches
            // to forward when the blast is nearly vertical.
            Quaternion facing = Quaternion.LookRotation(direction,
                Mathf.Abs(direction.y) > 0.95f ? transform.forward : Vector3.up) * Quaternion.Euler(90f, 0f, 0f);
            Color core = _style != null && _style.HasCore ? _style.core : new Color(0.9f, 1f, 1f, 0.95f);
            Color petals = _style != null && _style.HasPetals ? _style.petals : EffectColor(attack);
            // Size is 40% of the radius, kept between 0.35 and 0.85, and 25% larger upward.
            float size = Mathf.Clamp(radius * 0.4f, 0.35f, 0.85f) * (upward ? 1.25f : 1f);

            Pulse ring = NextPulse();
            ring.Filter.sharedMesh = _ring;
            ring.Transform.SetPositionAndRotation(head, facing);
            Launch(ring, size, 0.26f, EffectColor(attack), true);

            Pulse inner = NextPulse();
            inner.Filter.sharedMesh = _ring;
            inner.Transform.SetPositionAndRotation(head + direction * 0.02f, facing);
            Launch(inner, size * 0.5f, 0.14f, core, true);

            Pulse star = NextPulse();
            star.Filter.sharedMesh = _star;
            star.Transform.SetPositionAndRotation(head, FacingCamera(head) * Quaternion.Euler(0f, Random.Range(0f, 90f), 0f));
            Launch(star, size * 0.7f, 0.16f, core, true);

            Vector3 toCamera = CameraDirection(head);
            for (int i = 0; i < 4; i++)
            {
                // Four bolts fan out about 90° apart, each with up to ±30° of random offset, in
                // the plane facing the camera.
                Quaternion spin = Quaternion.AngleAxis(i * 90f + Random.Range(-30f, 30f), toCamera);
                Vector3 spoke = spin * Vector3.ProjectOnPlane(Vector3.up, toCamera).normalized;
                if (spoke.sqrMagnitude < 0.0001f)
                {
                    spoke = transform.right;
                }
                Pulse bolt = NextPulse();
                bolt.Filter.sharedMesh = NextBolt();
                // The bolt mesh lies flat along +Z. This points it along its spoke with its face
                // toward the camera.
                bolt.Transform.SetPositionAndRotation(head + spoke * 0.05f, Quaternion.LookRotation(spoke, toCamera));
                Launch(bolt, Random.Range(0.35f, 0.6f) * (upward ? 1.3f : 1f), Random.Range(0.1f, 0.16f),
                    i % 2 == 0 ? core : EffectColor(attack));
            }

            int count = upward ? 22 : 14;
            for (int i = 0; i < count; i++)
            {
                Vector3 random = Random.insideUnitSphere * 0.6f;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = head + random * 0.12f,
                    velocity = (direction + random).normalized * Random.Range(2.5f, 5.5f) + Vector3.up * Random.Range(0.4f, 1.6f),
                    startLifetime = Random.Range(0.2f, 0.45f),
                    startSize = Random.Range(0.025f, 0.06f),
                    startColor = i % 3 == 0 ? core : petals
                }, 1);
            }
            LateUpdate();
        }

        private void ThunderPillar(AttackData attack, float radius)
        {
            Color core = _style != null && _style.HasCore ? _style.core : new Color(0.9f, 1f, 1f, 0.95f);
            // The pillar stands ahead of the hero at half the radius, kept between 0.4 and 0.9 m.
            Vector3 at = transform.position + transform.forward * Mathf.Clamp(radius * 0.5f, 0.4f, 0.9f);

            Pulse ground = NextPulse();
            ground.Filter.sharedMesh = _ring;
            ground.Transform.SetPositionAndRotation(at + Vector3.up * 0.04f, transform.rotation);
            Launch(ground, Mathf.Max(0.7f, radius * 0.65f), 0.4f, EffectColor(attack), true);
            Debris(at, radius * 0.5f, 10);

            Vector3 toCamera = CameraDirection(at + Vector3.up);
            for (int i = 0; i < ThunderBolts; i++)
            {
                float height = i / (ThunderBolts - 1f);
                // Bolts alternate sides across the camera's view, from 8 cm out at the bottom to
                // 18 cm at the top.
                Vector3 offset = Vector3.ProjectOnPlane(transform.right, toCamera).normalized
                    * ((i % 2 == 0 ? 1f : -1f) * (0.08f + 0.1f * height));
                // Bases climb to 55% of ThunderColumn (about 1.05 m) while lengths shrink from
                // about 1.05 m to 0.57 m. Each starts 0.05 s after the one below and rises 0.6
                // m/s.
                Vector3 position = at + offset + Vector3.up * (height * ThunderColumn * 0.55f);
                // Alternate bolts lean 8° either way in the camera plane for a jagged column.
                Vector3 up = Quaternion.AngleAxis(i % 2 == 0 ? -8f : 8f, toCamera) * Vector3.up;
                Pulse bolt = NextPulse();
                bolt.Filter.sharedMesh = NextBolt();
                bolt.Transform.SetPositionAndRotation(position, Quaternion.LookRotation(up, toCamera));
                Launch(bolt, ThunderColumn * (0.55f - 0.25f * height), 0.22f, i % 2 == 0 ? core : EffectColor(attack));
                bolt.Started += 0.05f * i;
                bolt.Rise = 0.6f;
                bolt.Transform.localScale = Vector3.zero;
            }

            for (int i = 0; i < 20; i++)
            {
                float angle = i * 1.1f;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = at + outward * 0.2f + Vector3.up * Random.Range(0.05f, 0.4f),
                    velocity = Vector3.up * Random.Range(4.5f, 8f) + outward * 0.6f,
                    startLifetime = Random.Range(0.25f, 0.5f),
                    startSize = Random.Range(0.025f, 0.06f),
                    startColor = i % 3 == 0 ? core : EffectColor(attack)
                }, 1);
            }
            LateUpdate();
        }

        private void Crater(Vector3 at, float radius, Color color, bool big)
        {
            Shockwave(at, radius, color);
            Color core = _style != null && _style.HasCore ? _style.core : new Color(0.9f, 1f, 1f, 0.95f);

            Pulse flash = NextPulse();
            flash.Filter.sharedMesh = _ring;
            flash.Transform.SetPositionAndRotation(at + Vector3.up * 0.05f, transform.rotation);
            Launch(flash, radius * 0.45f, 0.22f, core, true);

            int cracks = big ? QuakeCracksBig : QuakeCracks;
            float offset = Random.Range(0f, 360f);
            for (int i = 0; i < cracks; i++)
            {
                // Cracks are spread evenly from a random start angle, each jittered by up to ±12°.
                Vector3 outward = Quaternion.Euler(0f, offset + i * (360f / cracks) + Random.Range(-12f, 12f), 0f) * Vector3.forward;
                float length = radius * Random.Range(0.55f, 0.95f) * (big ? 1.15f : 1f);
                Pulse crack = NextPulse();
                // Bolt meshes laid flat on the ground serve as the crater's cracks, at 55–95% of
                // the radius.
                crack.Filter.sharedMesh = NextBolt();
                crack.Transform.SetPositionAndRotation(at + outward * 0.08f + Vector3.up * 0.03f,
                    Quaternion.LookRotation(outward, Vector3.up));
                Launch(crack, length, big ? 0.7f : 0.5f, i % 3 == 0 ? core : color);

                // Every third crack on a big crater, every fourth otherwise, gets a standing bolt
                // near its end, 0.04 s late.
                if (i % (big ? 3 : 4) == 0)
                {
                    Vector3 end = at + outward * (length * 0.9f);
                    Vector3 toCamera = CameraDirection(end);
                    Pulse spark = NextPulse();
                    spark.Filter.sharedMesh = NextBolt();
                    spark.Transform.SetPositionAndRotation(end, Quaternion.LookRotation(Vector3.up, toCamera));
                    Launch(spark, Random.Range(0.5f, 0.9f) * (big ? 1.3f : 1f), 0.16f, core);
                    spark.Started += 0.04f;
                    spark.Transform.localScale = Vector3.zero;
                }
            }

            Pulse star = NextPulse();
            star.Filter.sharedMesh = _star;
            star.Transform.SetPositionAndRotation(at + Vector3.up * 0.25f, FacingCamera(at + Vector3.up * 0.25f));
            // A bright star 25 cm above the centre, turned to the camera.
            Launch(star, radius * (big ? 0.55f : 0.4f), 0.18f, core, true);

            Debris(at, radius, big ? 30 : 16);
            int count = big ? 18 : 10;
            for (int i = 0; i < count; i++)
            {
                Vector2 random = Random.insideUnitCircle;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = at + new Vector3(random.x, 0.05f, random.y) * radius * 0.5f,
                    velocity = new Vector3(random.x * 0.8f, Random.Range(2.5f, 5f), random.y * 0.8f),
                    startLifetime = Random.Range(0.3f, 0.6f),
                    startSize = Random.Range(0.03f, 0.07f),
                    startColor = i % 2 == 0 ? core : color
                }, 1);
            }
            LateUpdate();
        }

        /// <summary>
        /// Public so other components can draw a ground wave in the same style. It does nothing
        /// without setup.
        /// </summary>
        public void Shockwave(Vector3 position, float radius, Color color)
        {
            if (_ring == null)
            {
                return;
            }

            Pulse wave = _pulses[_next++ % _pulses.Length];
            wave.Filter.sharedMesh = _ring;
            wave.Transform.SetPositionAndRotation(position + Vector3.up * 0.04f, transform.rotation);
            Launch(wave, radius, 0.42f, color, true);

            Pulse echo = _pulses[_next++ % _pulses.Length];
            echo.Filter.sharedMesh = _ring;
            echo.Transform.SetPositionAndRotation(wave.Transform.position + Vector3.up * 0.01f, transform.rotation);
            Launch(echo, radius * 0.7f, 0.5f, color, true);
            // The echo ring is started 0.07 s in the past, so it appears already partly grown and
            // fading beside the main wave.
            echo.Started = wave.Started - 0.07f;

            Sparks(wave.Transform.position, radius, color, 24);
            LateUpdate();
        }

        private void Sparks(Vector3 center, float radius, Color color, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Vector2 random = Random.insideUnitCircle;
                _sparks.Emit(new ParticleSystem.EmitParams
                {
                    position = center + new Vector3(random.x, 0f, random.y) * radius * 0.6f,
                    velocity = new Vector3(random.x * 1.5f, Random.Range(0.7f, 2f), random.y * 1.5f),
                    startLifetime = Random.Range(0.2f, 0.45f),
                    startSize = Random.Range(0.025f, 0.055f),
                    startColor = color
                }, 1);
            }
        }

        /// <summary>
        /// Runs each frame and also straight after each effect so new pulses get their first scale
        /// and colour. Repeat calls are safe because the hips and tip samples run once per frame
        /// and the rest depends only on time.
        /// </summary>
        private void LateUpdate()
        {
            if (_ring == null)
            {
                return;
            }

            TickKatanaSlashes();
            TickAfterimages();
            TrackHipsTurn();
            TrackTip();

            foreach (Pulse pulse in _pulses)
            {
                if (!pulse.Renderer.enabled)
                {
                    continue;
                }

                float age = Time.time - pulse.Started;
                // A start time still ahead, from delayed echoes, bursts and cracks, keeps the
                // pulse at zero scale.
                if (age < 0f)
                {
                    pulse.Transform.localScale = Vector3.zero;
                    continue;
                }

                float t = age / pulse.Lifetime;
                // Expired pulses are disabled, which frees their slot in practice. Slots are still
                // taken in strict turn, not by looking for a free one.
                if (t >= 1f)
                {
                    pulse.Renderer.enabled = false;
                    continue;
                }

                // Expanding pulses grow from 0.2 to 1.2 times their radius, travelling ones from
                // 0.8 to 1.3, and the rest from 0.85 to 1.05. An expanding ring of radius 1 at t =
                // 0.5 has scale 0.7.
                float scale = pulse.Radius * (pulse.Expands
                    ? Mathf.Lerp(0.2f, 1.2f, t)
                    : pulse.Travels ? Mathf.Lerp(0.8f, 1.3f, t) : Mathf.Lerp(0.85f, 1.05f, t));
                if (pulse.Travels)
                {
                    // Travel eases out as 1 − (1 − t)²: a quarter of the way through it has
                    // covered 44% of the path, and at halfway 75%.
                    pulse.Transform.position = Vector3.Lerp(pulse.From, pulse.To, 1f - (1f - t) * (1f - t));
                    if (pulse.Twirl != 0f)
                    {
                        pulse.Transform.rotation = pulse.Rotation * Quaternion.Euler(0f, pulse.Twirl * age, 0f);
                    }
                }
                else if (pulse.Rise != 0f || pulse.Twirl != 0f)
                {
                    // Non-travelling pulses rise Rise metres per second from their launch point
                    // and turn Twirl degrees per second about their own up axis.
                    pulse.Transform.SetPositionAndRotation(
                        pulse.From + Vector3.up * (pulse.Rise * age),
                        pulse.Rotation * Quaternion.Euler(0f, pulse.Twirl * age, 0f));
                }

                pulse.Transform.localScale = Vector3.one * scale;
                Color color = pulse.Color;
                // Alpha fades linearly to zero over the lifetime.
                color.a *= 1f - t;
                _properties.SetColor(BaseColor, color);
                pulse.Renderer.SetPropertyBlock(_properties);
            }
        }

        /// <summary>
        /// Builds a flat arc in the XZ plane with outer radius 1, centred on +Z and spanning the
        /// given degrees. Its inner edge bulges inward by up to thickness and tapers to nothing at
        /// both ends.
        /// </summary>
        private static Mesh Crescent(float degrees, float thickness, float inner)
        {
            const int segments = 56;
            Vector3[] vertices = new Vector3[(segments + 1) * 2];
            Color[] colors = new Color[vertices.Length];
            int[] triangles = new int[segments * 6];
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                float angle = (t - 0.5f) * degrees * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // The bulge peaks where t^0.8 = 0.5, at t ≈ 0.42, a little before the middle. At t
                // = 0.5 the swell is about 0.97, so a 0.3 thickness puts the inner edge near
                // radius 0.71.
                float swell = Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.8f)), 1.3f);
                vertices[i * 2] = direction * (1f - thickness * swell);
                vertices[i * 2 + 1] = direction;
                // Opacity follows the swell, reaching full once the swell passes 0.625. The ends
                // fade out, and the inner edge is scaled by the inner fraction.
                float alpha = Mathf.Clamp01(swell * 1.6f);
                colors[i * 2] = new Color(1f, 1f, 1f, inner * alpha);
                colors[i * 2 + 1] = new Color(1f, 1f, 1f, alpha);
                if (i == segments) continue;
                int v = i * 2;
                int k = i * 6;
                triangles[k] = v;
                triangles[k + 1] = v + 2;
                triangles[k + 2] = v + 1;
                triangles[k + 3] = v + 1;
                triangles[k + 4] = v + 2;
                triangles[k + 5] = v + 3;
            }

            Mesh mesh = new Mesh { name = "Reaping crescent" };
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Bolt(int seed)
        {
            // A seeded generator makes each variant's shape the same on every run.
            System.Random random = new System.Random(seed);
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> triangles = new List<int>();

            // Random offset between −amount and +amount.
            float Jitter(float amount) => ((float)random.NextDouble() * 2f - 1f) * amount;

            // Turns a polyline into a flat strip. The width narrows to 25% and the alpha falls to
            // 30% along it, and each quad is listed with both windings so it can be seen from
            // either side.
            void Strip(List<Vector3> points, float width, float start)
            {
                int first = vertices.Count;
                for (int i = 0; i < points.Count; i++)
                {
                    Vector3 direction = (points[Mathf.Min(i + 1, points.Count - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;
                    // The sideways direction is the horizontal perpendicular of the local path
                    // direction, which keeps the strip flat in the XZ plane.
                    Vector3 side = new Vector3(direction.z, 0f, -direction.x);
                    float t = i / (points.Count - 1f);
                    float half = width * (1f - 0.75f * t);
                    float alpha = start * (1f - 0.7f * t);
                    vertices.Add(points[i] - side * half);
                    vertices.Add(points[i] + side * half);
                    colors.Add(new Color(1f, 1f, 1f, alpha));
                    colors.Add(new Color(1f, 1f, 1f, alpha));
                    if (i == points.Count - 1) continue;
                    int v = first + i * 2;
                    triangles.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3, v, v + 1, v + 2, v + 1, v + 3, v + 2 });
                }
            }

            List<Vector3> trunk = new List<Vector3>();
            for (int i = 0; i <= 7; i++)
            {
                float along = i / 7f;
                // The trunk runs from 0 to 1 on +Z in seven steps. The ends stay on the axis so
                // bolts join their anchor points, and the inner points jitter up to ±9 cm.
                float offset = i == 0 || i == 7 ? 0f : Jitter(0.09f);
                trunk.Add(new Vector3(offset, 0f, along));
            }

            // A branch leaves the fourth trunk point and bends to a random side over three steps.
            int fork = 3;
            List<Vector3> branch = new List<Vector3> { trunk[fork] };
            float direction = random.NextDouble() < 0.5 ? -1f : 1f;
            for (int i = 1; i <= 3; i++)
            {
                branch.Add(trunk[fork] + new Vector3(direction * (0.07f * i + Jitter(0.02f)), 0f, 0.09f * i));
            }

            Strip(trunk, 0.045f, 1f);
            Strip(branch, 0.025f, 0.8f);

            Mesh mesh = new Mesh { name = "Lunária bolt" };
            mesh.vertices = vertices.ToArray();
            mesh.colors = colors.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Needle()
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> triangles = new List<int>();
            // Two diamonds, one in the XZ plane and one in the YZ plane, cross along +Z. Each is
            // widest (±3 cm) at 0.3 and ends at 1, with a faint base and a bright body.
            foreach (Vector3 side in new[] { Vector3.right, Vector3.up })
            {
                int v = vertices.Count;
                vertices.Add(Vector3.zero);
                vertices.Add(side * 0.03f + Vector3.forward * 0.3f);
                vertices.Add(-side * 0.03f + Vector3.forward * 0.3f);
                vertices.Add(Vector3.forward);
                colors.Add(new Color(1f, 1f, 1f, 0.15f));
                colors.Add(Color.white);
                colors.Add(Color.white);
                colors.Add(new Color(1f, 1f, 1f, 0.9f));
                // Both windings are listed so each fin shows from either side.
                triangles.AddRange(new[] { v, v + 1, v + 2, v + 2, v + 1, v + 3, v, v + 2, v + 1, v + 2, v + 3, v + 1 });
            }

            Mesh mesh = new Mesh { name = "Ice needle" };
            mesh.vertices = vertices.ToArray();
            mesh.colors = colors.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Shard()
        {
            // Bottom point at the origin and apex one unit up, with four corners at 0.28 height
            // and 0.16 radius between them.
            List<Vector3> vertices = new List<Vector3> { Vector3.zero, Vector3.up };
            List<Color> colors = new List<Color> { new Color(1f, 1f, 1f, 0.6f), new Color(1f, 1f, 1f, 0.85f) };
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * 0.5f;
                vertices.Add(new Vector3(Mathf.Cos(angle) * 0.16f, 0.28f, Mathf.Sin(angle) * 0.16f));
                colors.Add(Color.white);
            }

            List<int> triangles = new List<int>();
            for (int i = 0; i < 4; i++)
            {
                int a = 2 + i;
                int b = 2 + (i + 1) % 4;
                // Each side face is listed twice with opposite windings, for the bottom and top
                // halves.
                triangles.AddRange(new[] { 0, a, b, 0, b, a, 1, b, a, 1, a, b });
            }

            Mesh mesh = new Mesh { name = "Ice crystal" };
            mesh.vertices = vertices.ToArray();
            mesh.colors = colors.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Star(int points, float waist)
        {
            // A star with n points has 2n rim corners, alternating between tips at radius 1 and
            // waist points at the waist fraction.
            int corners = points * 2;
            Vector3[] vertices = new Vector3[corners + 1];
            Color[] colors = new Color[vertices.Length];
            int[] triangles = new int[corners * 3];
            vertices[0] = Vector3.zero;
            colors[0] = Color.white;
            for (int i = 0; i < corners; i++)
            {
                float angle = i * Mathf.PI * 2f / corners;
                bool tip = i % 2 == 0;
                vertices[i + 1] = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (tip ? 1f : waist);
                // Tips are fully clear and waist points 70% opaque around a white centre, so the
                // points fade out.
                colors[i + 1] = new Color(1f, 1f, 1f, tip ? 0f : 0.7f);
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = i + 1;
                // A fan from the centre. The last triangle wraps back to the first rim vertex.
                triangles[i * 3 + 2] = (i + 1) % corners + 1;
            }

            Mesh mesh = new Mesh { name = "Glint star" };
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh Ribbon(float degrees)
        {
            const int segments = 48;
            Vector3[] vertices = new Vector3[(segments + 1) * 2];
            Color[] colors = new Color[vertices.Length];
            int[] triangles = new int[segments * 6];
            for (int i = 0; i <= segments; i++)
            {
                float angle = (i / (float)segments - 0.5f) * degrees * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // The inner edge sits at 0.88, so the band is 12% of the radius wide. For 360° the
                // first and last rows meet and close the ring.
                vertices[i * 2] = direction * 0.88f;
                vertices[i * 2 + 1] = direction;
                colors[i * 2] = colors[i * 2 + 1] = Color.white;
                if (i == segments) continue;
                int v = i * 2;
                int k = i * 6;
                triangles[k] = v;
                triangles[k + 1] = v + 2;
                triangles[k + 2] = v + 1;
                triangles[k + 3] = v + 1;
                triangles[k + 4] = v + 2;
                triangles[k + 5] = v + 3;
            }

            Mesh mesh = new Mesh { name = "Combo band" };
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        private void OnDisable()
        {
            // Stops trails and hides every katana slash, pulse and afterimage and clears all
            // particles, so nothing is left frozen on screen while disabled.
            End();
            foreach (FlyingKatana slash in katanaSlashes)
            {
                if (slash != null && slash.Visual != null)
                {
                    slash.Visual.gameObject.SetActive(false);
                }
            }
            foreach (Pulse pulse in _pulses)
            {
                // Slots are checked for null because Awake may have returned before filling the
                // pool.
                if (pulse != null)
                {
                    pulse.Renderer.enabled = false;
                }
            }
            foreach (Afterimage image in _afterimages)
            {
                if (image != null && image.Root != null)
                {
                    image.Root.SetActive(false);
                }
            }
            if (_sparks != null)
            {
                _sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private void OnDestroy()
        {
            // Frees every mesh built in code. Each is checked because Awake may not have built
            // them.
            DestroyRendMeshes();
            DestroyAfterimages();
            if (_ring != null) Destroy(_ring);
            if (_arc != null) Destroy(_arc);
            if (_crescent != null) Destroy(_crescent);
            if (_crescentThin != null) Destroy(_crescentThin);
            if (_needle != null) Destroy(_needle);
            if (_shard != null) Destroy(_shard);
            if (_star != null) Destroy(_star);
            if (_glint != null) Destroy(_glint);
            if (_glintThin != null) Destroy(_glintThin);
            foreach (Mesh bolt in _bolts)
            {
                if (bolt != null) Destroy(bolt);
            }
        }

        /// <summary>
        /// State for one flying katana slash: its visual, start point, direction, start time,
        /// lifetime, width and range.
        /// </summary>
        private sealed class FlyingKatana
        {
            public KatanaSlashVisual Visual;
            public Vector3 From;
            public Vector3 Direction;
            public float Started;
            public float Lifetime;
            public float Radius;
            public float Range;
        }

        /// <summary>
        /// One dodge copy: a root object with one child part per body renderer, each holding its
        /// own bake mesh, and the time it was made.
        /// </summary>
        private sealed class Afterimage
        {
            public GameObject Root;
            public readonly List<(Transform Transform, MeshFilter Filter, MeshRenderer Renderer, Mesh Mesh)> Parts =
                new List<(Transform Transform, MeshFilter Filter, MeshRenderer Renderer, Mesh Mesh)>();
            /// <summary>
            /// −1 until the first spawn, so an unused image would count as expired.
            /// </summary>
            public float Started = -1f;
        }

        /// <summary>
        /// One pooled effect shape. Started may be ahead of now for a delayed pulse. Radius is the
        /// world scale, and Rise (m/s) and Twirl (°/s) move it from its launch pose. When Travels
        /// is set, it moves from From to To over its lifetime.
        /// </summary>
        private sealed class Pulse
        {
            public Transform Transform;
            public MeshRenderer Renderer;
            public MeshFilter Filter;
            public float Started;
            public float Radius;
            public float Lifetime;
            public bool Expands;
            public Color Color;
            public float Rise;
            public float Twirl;
            public bool Travels;
            public Vector3 From;
            public Vector3 To;
            public Quaternion Rotation;
        }
    }
}
