/*
 * Drives a focus crystal through its research stages. It starts trapped in amber until the linked
 * resin knot breaks. A hanging crystal is then pulled down from its root by a timed lever gesture,
 * and the loose crystal is carried and dropped through the carry system until it is fitted at its
 * aligned position. Progress lives only in player storage flags, so ApplyStable rebuilds the
 * crystal, handle and tether from those flags on Configure, Start, game loads and disable, and
 * again after a drop. SampleMove is the single pose function for the root pull, and
 * RefreshNavigation re-marks grid cells after each change of position.
 */
using System;
using System.Collections;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Environment.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// A research focus crystal: either hanging from a root that is pulled
    /// down, or a loose fragment held by amber. Once free it is carried and
    /// fitted into its aligned place.
    /// </summary>
    public sealed class ResearchFocusCrystal : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Raw flag. StateKey reads it directly, while Suspended also requires the crystal not to
        /// be a fallen fragment, so a fragment marked as hanging keeps the hanging key but behaves
        /// as loose.
        /// </summary>
        [SerializeField] private bool suspended;
        [SerializeField] private bool fallenFragment;
        [SerializeField] private Transform crystal;
        [SerializeField] private Transform handle;
        [SerializeField] private Vector3 initial;
        [SerializeField] private Vector3 aligned;
        /// <summary>
        /// World position of the handle, captured by Configure; the pull offsets and the stand
        /// point are measured from it.
        /// </summary>
        [SerializeField] private Vector3 handleRest;
        [SerializeField] private ResearchBeam beam;
        [SerializeField] private ResearchResinKnot knot;
        [SerializeField] private ResearchCrystalSocket socket;

        /// <summary>
        /// The interaction point is the root handle until the crystal is lowered, then the crystal
        /// itself.
        /// </summary>
        public Transform Transform => Suspended && !Lowered ? handle : crystal;
        public float InteractionRadius => Suspended ? 1.7f : 1.65f;
        public bool Suspended => suspended && !fallenFragment;
        public Transform Crystal => crystal;
        public Transform Handle => handle;
        public ResearchBeam Beam => beam;
        public ResearchResinKnot Knot => knot;
        public bool Moving => moving;
        /// <summary>
        /// Ready is also true once the experiment stage or the whole research is done. That in turn
        /// makes Lowered true and puts the crystal at its aligned spot.
        /// </summary>
        public bool Ready => ArcaneResearch.Done(StateKey)
            || ArcaneResearch.Done("core:request/crypt_watch/research/experiment") || ArcaneResearch.Complete;
        public string StateKey => suspended ? "core:request/crypt_watch/research/hanging_crystal" : "core:request/crypt_watch/research/broken_crystal";
        public bool Released => Suspended || knot == null || knot.Broken;
        public bool Lowered => fallenFragment || ArcaneResearch.Done("core:request/crypt_watch/research/hanging_lowered") || Ready;
        /// <summary>
        /// Where the pull ends for a hanging crystal: aligned shifted by (-1, -0.5, -0.1), so
        /// aligned (4, 2, 0) gives (3, 1.5, -0.1). A loose crystal rests at initial.
        /// </summary>
        public Vector3 GroundRest => Suspended
            ? new Vector3(aligned.x - 1f, aligned.y - 0.5f, aligned.z - 0.1f) : initial;
        public ResearchCrystalSocket Socket { get => socket; set => socket = value; }
        public Vector3 Initial => initial;
        public Vector3 Aligned => aligned;

        public void Configure(bool hanging, Transform stone, Transform grip, Vector3 from, Vector3 to,
            ResearchBeam output, ResearchResinKnot resin = null, bool fallen = false)
        {
            suspended = hanging; fallenFragment = fallen; crystal = stone; handle = grip; initial = from; aligned = to;
            beam = output; knot = resin;
            handleRest = handle.position;
            ApplyStable();
        }

        private void OnEnable()
        {
            // Loads replace the storage flags, so the pose is rebuilt and a held crystal
            // re-attached each time.
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => { ApplyStable(); StartCoroutine(ResumeHeld()); });
        }
        private void Start() { ApplyStable(); StartCoroutine(ResumeHeld()); }

        // Hold follows the hand after a stage/save load.
        private IEnumerator ResumeHeld()
        {
            // Waits one frame before asking the carry system. The hold is resumed only if the
            // saved carried id matches this crystal's key.
            yield return null;
            if (!Ready && Storage.Player.GetText("core:request/crypt_watch/research/carried_crystal", "") == StateKey)
                CrystalCarry.PickUp?.Invoke(CarryRequest(true));
        }

        private void OnDisable()
        {
            loaded?.Dispose(); loaded = null;
            moving = false; ApplyStable();
        }

        /// <summary>
        /// Interaction is open only between the gallery and experiment stages, and never while a
        /// pull runs or while the carry system already holds this key.
        /// </summary>
        public bool CanInteract() => !moving && !Ready
            && CrystalCarry.IsHolding?.Invoke(StateKey) != true
            && ArcaneResearch.Done("core:request/crypt_watch/research/gallery")
            && !ArcaneResearch.Done("core:request/crypt_watch/research/experiment");

        public string GetPromptText()
        {
            if (Suspended && !Lowered) return "Pull the hanging root";
            return Released ? "Lift the loose crystal" : "Examine the trapped crystal";
        }

        public Vector3 GripPosition => Suspended
            ? handle.position + Vector3.right * 0.13f
            : crystal.position + Vector3.right * 0.29f - Vector3.up * 0.22f;
        public Quaternion Facing {
            get => Suspended ? Quaternion.LookRotation(Vector3.forward) : Quaternion.LookRotation(Vector3.left);
        }
        public Vector3 StandPosition {
            get {
                var stand = Suspended ? handleRest + Vector3.back * 0.18f : crystal.position + Vector3.right * 0.7f;
                stand.y = aligned.y - 0.85f + 0.02f;
                return stand;
            }
        }

        public bool Interact()
        {
            if (!CanInteract() || GameUi.IsWindowOpen) return false;
            // A crystal still held by amber only posts a notice; returning true reports the
            // interaction as handled without changing any state.
            if (!Released) { EventBus.Publish(new NoticeEvent("Brittle amber grips the crystal's base.", crystal.position)); return true; }
            // Loose crystals, and hanging ones already lowered, go straight to the carry system; a
            // missing handler yields false.
            if (!Suspended || Lowered) return CrystalCarry.PickUp?.Invoke(CarryRequest(false)) ?? false;
            // Otherwise a root pull starts, with the flags reset so this gesture can commit and
            // complete once.
            moving = true; committed = completed = false; motion = 0f;
            var started = LeverGesture.Handler?.Invoke(new LeverGesture.Request
            {
                Target = handle, Grounded = true, Stand = StandPosition, Facing = Facing,
                StandAt = () => StandPosition, FacingAt = () => Facing, Grip = () => GripPosition,
                PullTime = 1.25f,
                Commit = () => {
                    // Commit re-checks state at the moment of the pull, since the crystal may have
                    // become ready in between.
                    if (!moving || Ready || !Released) return false;
                    committed = true;
                    Sfx.Play(Suspended ? "core:research_root_pull" : "core:research_crystal_slide", crystal.position);
                    return true;
                },
                Sample = (time, hasContact) => {
                    // Gesture time 0.85 to 2.1 maps to motion 0 to 1; time 1.475, for example,
                    // gives 0.5. Samples taken before commit or without hand contact leave the
                    // crystal where it is.
                    if (moving && committed && hasContact) SampleMove(Mathf.InverseLerp(0.85f, 2.1f, time));
                },
                Finished = () => { moving = false; ApplyStable(); }
            }) ?? false;
            // With no handler, or one that declines, the pose is restored at once.
            if (!started) { moving = false; ApplyStable(); }
            return started;
        }

        public void SampleMove(float normalized)
        {
            if (crystal == null) return;
            motion = Mathf.Clamp01(normalized);
            var eased = Mathf.SmoothStep(0, 1, motion);
            crystal.position = Vector3.Lerp(initial, GroundRest, eased);
            if (Suspended)
            {
                // Sideways sway of three half-cycles whose amplitude falls with (1 - eased), so
                // the crystal lands exactly on GroundRest.
                crystal.position += Vector3.right * (Mathf.Sin(eased * Mathf.PI * 3) * 0.12f * (1 - eased));
                crystal.localRotation = Quaternion.Euler(0, 15f, Mathf.Sin(eased * Mathf.PI * 3) * 8f * (1 - eased));
                handle.position = handleRest + new Vector3(0, -0.12f * eased, -0.08f * eased);
            }
            else crystal.localRotation = Quaternion.Euler(0, 15f, 0);
            // Colliders are synced straight away so physics queries later in the same frame see
            // the new pose.
            Physics.SyncTransforms();
            // Completion needs moving, which ApplyStable clears before calling this, so only a
            // live pull writes the lowered flag; completed limits that to once.
            if (motion >= 1 && moving && !completed)
            {
                completed = true;
                Storage.Player.Set("core:request/crypt_watch/research/hanging_lowered", 1);
                RefreshNavigation();
                ResearchFxHub.Burst(ResearchFxHub.Kind.Solve, crystal.position);
                Sfx.Play("core:research_focus_ring", crystal.position);
            }
        }

        public void ApplyStable()
        {
            if (crystal == null || handle == null) return;
            moving = committed = false;
            // completed mirrors Lowered so that a later sample at 1 does not replay the flag and
            // effects.
            completed = Lowered; motion = Lowered ? 1 : 0;
            if (Ready) crystal.position = aligned;
            else
            {
                // A loose crystal samples at 0, which places it at initial; a hanging one goes to
                // initial or GroundRest depending on Lowered.
                SampleMove(Suspended && Lowered ? 1 : 0);
                // A saved drop point overrides that pose. Text that makes the parse throw
                // ArgumentException, or coordinates that are not finite, leave the sampled
                // position in place.
                var dropping = Storage.Player.GetText(StateKey + "_drop", "");
                if (!string.IsNullOrEmpty(dropping))
                {
                    try
                    {
                        var point = JsonUtility.FromJson<DropPoint>(dropping);
                        if (point != null && Finite(point.position)) crystal.position = point.position;
                    }
                    catch (ArgumentException) { }
                }
            }
            var tether = GetComponent<ResearchRootTether>();
            // The root tether runs only while the raw hanging flag is set and the crystal is still
            // up.
            if (tether != null) tether.enabled = suspended && !Lowered;
            Physics.SyncTransforms();
            RefreshNavigation();
        }

        /// <summary>
        /// Resume is true only when the request comes from ResumeHeld after a start or load.
        /// </summary>
        private CrystalCarry.Request CarryRequest(bool resume) => new()
        {
            Id = StateKey, Stone = crystal, Resume = resume,
            Valid = () => !Ready && Released && (!Suspended || Lowered),
            PickedUp = () => { var tether = GetComponent<ResearchRootTether>(); if (tether != null) tether.enabled = false; RefreshNavigation(); },
            Dropped = at => {
                // Drops at non-finite points are ignored.
                if (!Finite(at)) return;
                var bottom = Quaternion.Euler(0, 15f, 0);
                // A box with half extents (0.2, 0.27, 0.14), yawed 15°, is tested against Obstacle
                // and Barrier colliders, ignoring triggers. Any hit outside the crystal's own
                // hierarchy cancels the drop, so nothing is saved and ApplyStable is not run.
                foreach (var hit in Physics.OverlapBox(at, new Vector3(0.2f, 0.27f, 0.14f), bottom,
                    LayerMask.GetMask("Obstacle", "Barrier"), QueryTriggerInteraction.Ignore))
                    if (!hit.transform.IsChildOf(crystal)) return;
                // The accepted point is stored as JSON under the key plus _drop, and ApplyStable
                // then moves the crystal there.
                Storage.Player.SetText(StateKey + "_drop", JsonUtility.ToJson(new DropPoint { position = at }));
                ApplyStable();
            }
        };

        private static bool Finite(Vector3 at)
            => float.IsFinite(at.x) && float.IsFinite(at.y) && float.IsFinite(at.z);

        public void Fit()
        {
            // Fitting needs the crystal to be held and within 0.03 units of aligned.
            if (CrystalCarry.IsHolding?.Invoke(StateKey) != true || Vector3.Distance(crystal.position, aligned) > 0.03f) return;
            // Setting the key makes Ready true; the drop point is cleared so later rebuilds place
            // the crystal at aligned.
            Storage.Player.Set(StateKey, 1);
            Storage.Player.SetText(StateKey + "_drop", null);
            crystal.SetPositionAndRotation(aligned, Quaternion.Euler(0, 15f, 0));
            ResearchFxHub.Burst(ResearchFxHub.Kind.Solve, aligned);
            Sfx.Play("core:research_focus_ring", aligned);
            RefreshNavigation();
        }

        private void RefreshNavigation()
        {
            // Calls outside play mode, such as Configure in the editor, skip grid updates. The
            // grid is looked up once and then kept.
            if (!Application.isPlaying) return;
            if (grid == null) grid = FindAnyObjectByType<GridSystem>();
            grid?.RefreshCells(new Bounds(crystal.position, Vector3.one * 1.1f));
            grid?.RefreshCells(new Bounds(initial, Vector3.one * 1.1f));
            grid?.RefreshCells(new Bounds(aligned, Vector3.one * 1.1f));
        }

        public void SetIlluminated(bool lit)
        {
            var level = lit ? 1f : 0;
            // illumination starts as NaN, which never compares equal, so the first call always
            // writes the tint; repeated calls with the same state do nothing.
            if (Mathf.Approximately(illumination, level)) return;
            illumination = level;
            // Renderers are collected on first use only; children added later are not tinted.
            surfaces ??= crystal.GetComponentsInChildren<Renderer>();
            tint ??= new MaterialPropertyBlock();
            foreach (var surface in surfaces)
            {
                surface.GetPropertyBlock(tint);
                // Lit and unlit differ only in emission strength, 1.25 versus 0.12 times the same
                // base color.
                tint.SetColor("_EmissionColor", new Color(0.12f, 0.45f, 0.33f) * (lit ? 1.25f : 0.12f));
                surface.SetPropertyBlock(tint);
            }
        }

        [Serializable] private sealed class DropPoint { public Vector3 position; }
        private IDisposable loaded;
        private bool moving, committed, completed;
        private float motion;
        private float illumination = float.NaN;
        private GridSystem grid;
        private MaterialPropertyBlock tint;
        private Renderer[] surfaces;
    }
}
