/*
 * Runs a scripted lever or gear interaction for the hero, started through the static
 * LeverGesture.Handler, which this component points at Begin while enabled. Begin checks reach and
 * player state and plans a walk to a stand point, using a WalkingPath for grounded requests. It
 * then freezes the Animator and captures the rig pose. Update moves the root, first along the
 * approach and then by elapsed gesture time, while LateUpdate poses the bones through LeverRig and
 * commits the gesture once the hand, and any carried repair part, reach the contact. Failed
 * checks, disruptive input, damage or a game load call Cancel, which restores the captured state
 * and invokes the request's Finished callback.
 */
using System;
using UnityEngine;
using Assets.Project.Core.Settings.InputSystem;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Player.Scripts.Equipment;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;

namespace Assets.Project.Player.Scripts.Interaction
{
    /// <summary>Operates a gear as the hero: an approach walk, then grip, pull and release. While the gesture runs the Animator is disabled and the body is posed from sampled clips.</summary>
    [DefaultExecutionOrder(180), DisallowMultipleComponent]
    public sealed class PlayerLeverGesture : MonoBehaviour
    {
        /// <summary>
        /// Default timeline marks in seconds: the hand reaches the grip at GrabAt and the gesture
        /// commits at CommitAt. GrabAt also serves as the forward/back stick threshold that cancels
        /// a continuous hold.
        /// </summary>
        public const float GrabAt = .65f, CommitAt = .85f;
        private LeverGesture.Request request;
        private LeverRig rig;
        private Animator animator;
        private CharacterController controller;
        private ThirdPersonController movement;
        private PlayerStats stats;
        private PlayerEquipment equipment;
        private GameAssetsInputs input;
        public bool IsActive { get; private set; }
        public bool Committed { get; private set; }
        public bool IsHolding { get { return IsActive && request != null && request.Continuous; } }
        public float Elapsed { get; private set; }
        public Vector3 HandPosition { get { return rig.HandPosition; } }
        /// <summary>
        /// Falls back to the hero's own position when no request is running.
        /// </summary>
        public Vector3 ContactPosition { get { return request == null ? transform.position : request.Grip(); } }
        /// <summary>
        /// Seconds from start to release: commit time plus pull time plus 0.1. With no request the
        /// defaults give 0.85 + 0.45 + 0.1 = 1.4.
        /// </summary>
        public float ReleaseAt { get { return (request != null ? request.CommitTime : CommitAt) + (request != null ? request.PullTime : .45f) + .1f; } }
        /// <summary>
        /// Run time of a one-shot gesture, after which Update cancels it; the defaults give 1.4 +
        /// 0.65 = 2.05 seconds.
        /// </summary>
        public float Length { get { return ReleaseAt + GrabAt; } }
        private Vector3 ground, initialGrip, destination;
        private Quaternion facing;
        /// <summary>
        /// health is the health at Begin, and any later drop below it cancels the gesture. approach
        /// counts the seconds spent walking in.
        /// </summary>
        private float approach, health;
        /// <summary>
        /// Keeps the Animator's state at Begin so Cancel puts that state back rather than forcing
        /// it on.
        /// </summary>
        private bool approaching, animatorEnabled;
        private GameObject repairProp;
        private AnimationClip walk;
        private IDisposable loaded;
        private WalkingPath navigation;
        private readonly System.Collections.Generic.List<Vector3> approachPath = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Index of the next approachPath point; it equals Count once every point is passed.
        /// </summary>
        private int waypoint;
        private void Awake()
        {
            rig = new LeverRig(transform);
            animator = GetComponentInChildren<Animator>();
            controller = GetComponent<CharacterController>();
            movement = GetComponent<ThirdPersonController>();
            stats = GetComponent<PlayerStats>();
            equipment = GetComponent<PlayerEquipment>();
            input = GetComponent<GameAssetsInputs>();
            // If this resource is missing, the pose samplers fall back or skip.
            walk = Resources.Load<AnimationClip>("HeroInteractions/bed_walk");
        }
        private void OnEnable()
        {
            // Whichever instance was enabled last receives the requests.
            LeverGesture.Handler = Begin;
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Cancel(), null);
        }
        private void OnDisable()
        {
            Cancel();
            if (loaded != null) loaded.Dispose();
            // Delegate equality compares target and method, so this clears the handler only while
            // it still belongs to this instance.
            if (LeverGesture.Handler == Begin) LeverGesture.Handler = null;
        }
        public bool Begin(LeverGesture.Request action)
        {
            // Rejects a second gesture, a request without target or grip function, an invalid rig
            // and an open UI window.
            if (IsActive || action?.Target == null || action.Grip == null || !rig.Valid || GameUi.IsWindowOpen) return false;
            if (movement != null && (movement.Downed || movement.IsIncapacitated || movement.IsRolling || movement.IsAirborne || movement.IsInWater)) return false;
            if (stats != null && stats.IsDead || GetComponent<CombatController>()?.IsAttacking == true) return false;
            initialGrip = action.Grip();
            // Reach test: target within 2.2 units of the hero and grip no more than 1.9 above the
            // feet.
            if (Vector3.Distance(transform.position, action.Target.position) > 2.2f || initialGrip.y - transform.position.y > 1.9f) return false;
            request = action;
            // Without an explicit facing, the hero faces opposite the target's local right axis.
            facing = action.Facing ?? Quaternion.LookRotation(-action.Target.right);
            ground = transform.position;
            destination = action.Stand ?? StandPoint(initialGrip, facing, ground.y);
            if (action.Grounded)
            {
                // Walker size comes from the CharacterController scaled by the transform, falling
                // back to radius 0.18, height 0.8 and step 0.25 when there is no controller.
                navigation = new WalkingPath(controller != null ? controller.radius * transform.lossyScale.x : .18f, controller != null ? controller.height * transform.lossyScale.y : .8f, controller != null ? controller.stepOffset : .25f, 0);
                if (!navigation.Find(transform.position, destination, approachPath, 6f))
                {
                    // Nothing else has changed yet, so clearing the request is enough to leave the
                    // component idle.
                    request = null;
                    return false;
                }
                waypoint = 0;
                // The walk ends where the path ends, which may differ from the requested stand
                // point.
                destination = approachPath[approachPath.Count - 1];
            }
            if (movement != null) movement.CancelIdle();
            SampleNeutralPose(transform, animator, walk);
            rig.Capture();
            animatorEnabled = animator != null && animator.enabled;
            // A disabled Animator stops writing bone transforms, so the poses sampled in
            // LateUpdate stay in place.
            if (animator != null) animator.enabled = false;
            if (equipment != null) equipment.RestHandModels();
            // When there is no stats component this is 0, and the damage check in Update is
            // skipped.
            health = stats != null ? stats.CurrentHealth : 0f;
            if (action.Repair)
            {
                repairProp = Instantiate(action.RepairModel);
                repairProp.name = "LeverArmInPaws";
            }
            Elapsed = approach = 0f;
            turnInput = 0;
            approaching = true;
            Committed = false;
            IsActive = true;
            return true;
        }
        /// <summary>Feet point 0.22 behind the grip along the facing, at the given ground height.</summary>
        public static Vector3 StandPoint(Vector3 grip, Quaternion rotation, float groundY)
        {
            // Example: facing world +Z with the grip at (0, 1.2, 1) and groundY 0 puts the feet at
            // (0, 0, 0.78).
            Vector3 p = grip - rotation * new Vector3(0f, 0f, .22f);
            p.y = groundY;
            return p;
        }
        private static float Flat(Vector3 a, Vector3 b)
        {
            // The parameters are value copies, so zeroing y gives a horizontal distance without
            // touching the caller's vectors.
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }
        private void Update()
        {
            if (!IsActive) return;
            // Cancels when the target is gone or inactive or Valid reports false. It also cancels
            // when the hero dies, loses health, is downed, staggered or in a cutscene, or jumps or
            // rolls. A one-shot gesture also ends on stick movement past 0.2; a continuous hold
            // ends only on forward/back input past 0.65.
            if (request.Target == null || !request.Target.gameObject.activeInHierarchy || request.Valid?.Invoke() == false || stats != null && (stats.IsDead || stats.CurrentHealth < health) || movement != null && (movement.Downed || movement.InCutscene || movement.IsStaggered) || input != null && (!request.Continuous && input.move.sqrMagnitude > .04f || input.jump || input.roll || request.Continuous && Mathf.Abs(input.move.y) > GrabAt)) { Cancel(); return; }
            // Hold the position while a window is open.
            if (GameUi.IsWindowOpen) return;
            float dt = Time.deltaTime;
            // Turns at up to 540 degrees per second in every phase.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, dt * 540f);
            Vector3 p;
            if (approaching)
            {
                approach += dt;
                // Grounded walks visit the path points in order and then the destination; other
                // requests head straight for the stand point.
                Vector3 target = request.Grounded && waypoint < approachPath.Count ? approachPath[waypoint] : destination;
                Move(Vector3.MoveTowards(transform.position, target, dt * 1.6f));
                // A path point counts as reached within 0.04 horizontally.
                if (request.Grounded && Flat(transform.position, target) < .04f && waypoint < approachPath.Count) waypoint++;
                // Arrival needs the position within 0.035 and the facing within 2 degrees, and the
                // arrival spot becomes the base for the root path. Otherwise the walk times out
                // after 6 seconds for grounded requests and 2 seconds for others.
                if ((request.Grounded ? Flat(transform.position, destination) : Vector3.Distance(transform.position, destination)) < .035f && Quaternion.Angle(transform.rotation, facing) < 2f) { approaching = false; ground = transform.position; }
                else if (approach > (request.Grounded ? 6f : 2f)) Cancel();
                return;
            }
            Elapsed += dt;
            if (request.Continuous && Committed)
            {
                // After commit, a continuous hold stops the timeline 0.15 past the commit time, so
                // the pose stays on the lever while sideways input drives turns.
                Elapsed = Mathf.Min(Elapsed, request.CommitTime + .15f);
                float move = input != null ? input.move.x : 0f;
                // A dead zone of 0.35 applies on the sideways stick; 1 means right and -1 means
                // left.
                int direction = Mathf.Abs(move) < .35f ? 0 : (move > 0f ? 1 : -1);
                // A held direction sends Turn once, and only when the target is not already
                // turning. Centring the stick resets the latch so the same direction can be sent
                // again.
                if (direction == 0) turnInput = 0;
                else if (direction != turnInput && request.IsTurning?.Invoke() != true) { request.Turn?.Invoke(direction); turnInput = direction; }
            }
            request.Sample?.Invoke(Elapsed, Committed);
            if (request.Grounded && Committed && request.FacingAt != null) facing = request.FacingAt();
            // Grounded gestures keep the feet at StandAt or at the arrival spot, at ground height.
            // Wall gestures follow RootPosition with the effective pull time, so its release lines
            // up with ReleaseAt.
            p = request.Grounded ? request.StandAt != null ? request.StandAt() : ground : RootPosition(ground, initialGrip, request.Grip(), facing, Elapsed, EffectivePullTime);
            if (request.Grounded) p.y = ground.y;
            Move(p);
            // If the controller ends more than 0.07 from the target, for example because a
            // collider blocks it, the gesture cancels instead of letting the body drift off the
            // lever.
            if (request.Grounded && Vector3.Distance(transform.position, p) > .07f) { Cancel(); return; }
            // Continuous holds run until cancelled; one-shot gestures end at Length.
            if (!request.Continuous && Elapsed >= Length) Cancel();
        }
        private void Move(Vector3 p)
        {
            // Moving through the controller keeps collisions; without an enabled controller the
            // hero is placed directly.
            if (controller != null && controller.enabled) controller.Move(p - transform.position);
            else transform.position = p;
        }
        private void LateUpdate()
        {
            if (!IsActive) return;
            if (approaching)
            {
                SampleApproachPose(transform, rig, walk, approach, repairProp != null ? repairProp.transform : null, request.Repair ? request.Axis() : Vector3.zero, request.Repair ? request.FitRotation() : Quaternion.identity);
                return;
            }
            if (request.Repair && !Committed && repairProp != null)
            {
                // The carried part swings onto the axle between 0.48 and GrabAt, and CoverStub is
                // told once the grab time is reached.
                SampleRepairProp(repairProp.transform, transform, request.Axis(), request.FitRotation(), approaching ? 0f : Elapsed);
                request.CoverStub?.Invoke(!approaching && Elapsed >= GrabAt);
                // The hand target is the part's local point 0.53 up its y axis, the same point
                // SampleRepairProp moves along its path.
                Vector3 contact = repairProp.transform.TransformPoint(new Vector3(0f, .53f, 0f));
                rig.Sample(approaching ? 0f : Elapsed, contact, EffectivePullTime, true, contact - transform.right * .025f);
            }
            else if (!approaching)
            {
                if (request.Grounded)
                {
                    // Stepping shows while the target reports turning during a continuous hold,
                    // or, for a one-shot gesture, from commit until commit plus pull time.
                    bool turning = Committed && ((request.Continuous && request.IsTurning?.Invoke() == true) || (!request.Continuous && Elapsed < request.CommitTime + request.PullTime));
                    // Plays the walk clip at 0.55 times the elapsed time so the feet step in
                    // place.
                    if (turning) SampleApproachPose(transform, rig, walk, Elapsed * .55f, null, default, default);
                    rig.SampleGroundedTurn(Elapsed, request.Grip(), EffectivePullTime, turning);
                }
                else rig.Sample(Elapsed, request.Grip(), EffectivePullTime, false);
            }
            if (approaching) return;
            // This check passes at most once, on the first frame at or past CommitTime.
            if (!Committed && Elapsed >= request.CommitTime)
            {
                Vector3 contact = request.Repair && repairProp != null ? repairProp.transform.TransformPoint(new Vector3(0f, .53f, 0f)) : request.Grip();
                // Only commit once the hand is on the contact and a repair part is
                // seated against its axle.
                bool seated = !request.Repair || repairProp != null && Vector3.Distance(repairProp.transform.TransformPoint(new Vector3(0f, .05f, -.01f)), request.Axis()) < .015f;
                // Hand tolerance is 0.08 for grounded gestures and 0.035 otherwise. The Commit
                // callback must also return true, and a missing callback counts as a refusal.
                if (!seated || Vector3.Distance(HandPosition, contact) > (request.Grounded ? .08f : .035f) || request.Commit?.Invoke() != true) { Cancel(); return; }
                Committed = true;
                // Snapping to CommitTime drops the frame's overshoot, so the post-commit timeline
                // starts exactly at the commit mark.
                Elapsed = request.CommitTime;
                // SetActive(false) hides the part at once, because Destroy takes effect only at
                // the end of the frame.
                if (repairProp != null) { repairProp.SetActive(false); Destroy(repairProp); repairProp = null; }
            }
        }
        public void Cancel()
        {
            // The guard makes repeated calls harmless, such as those from OnDisable and the load
            // event.
            if (!IsActive) return;
            IsActive = false;
            // Puts back the pose captured in Begin.
            rig.Restore();
            if (animator != null) animator.enabled = animatorEnabled;
            if (equipment != null) equipment.RestoreHandModels();
            if (repairProp != null) { repairProp.SetActive(false); Destroy(repairProp); repairProp = null; }
            // Finished is read before the request is cleared and invoked after, so the callback
            // sees the gesture already ended, and a gesture it begins keeps its repair part.
            Action finished = request?.Finished;
            request = null;
            finished?.Invoke();
        }

        // Poses a carried repair part: between 0.48 and the grab time it moves from
        // a hanging pose beside the hero onto its fitted pose on the axle.
        public static void SampleRepairProp(Transform prop, Transform hero, Vector3 axis, Quaternion fittedRotation, float time)
        {
            // Hanging pose: rolled 90 degrees about the hero's forward axis, with the part's 0.53
            // point held 0.43 up and 0.2 ahead in hero space.
            Quaternion hanging = hero.rotation * Quaternion.Euler(0f, 0f, -90f);
            Vector3 hangingPos = hero.TransformPoint(new Vector3(0f, .43f, .2f));
            // Centre of the part when it sits on the axle with the fit rotation.
            Vector3 fitted = axis - fittedRotation * new Vector3(0f, .05f, -.01f);
            // Example: time 0.565 is halfway from 0.48 to 0.65, and SmoothStep keeps it at 0.5.
            // Before 0.48 the part hangs, and from 0.65 on it is fitted.
            float tFit = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.48f, GrabAt, time));
            Quaternion held = Quaternion.Slerp(hanging, fittedRotation, tFit);
            Vector3 heldPos = fitted + fittedRotation * new Vector3(0f, .53f, 0f);
            // The Lerp places the part's local 0.53 point, and subtracting that point's rotated
            // offset gives the origin. The grip point therefore travels straight between the two
            // poses while the part rotates.
            prop.SetPositionAndRotation(Vector3.Lerp(hangingPos, heldPos, tFit) - held * new Vector3(0f, .53f, 0f), held);
        }

        // Samples the approach walk at the given time while keeping the hero's
        // position, rotation and scale; a carried repair part is posed in the hand.
        public static void SampleApproachPose(Transform hero, LeverRig rig, AnimationClip clip, float time, Transform prop = null, Vector3 axis = default, Quaternion fit = default)
        {
            Vector3 p = hero.position;
            Vector3 scale = hero.localScale;
            Quaternion r = hero.rotation;
            // The modulo loops the clip. SampleAnimation can move the root, which is why position,
            // rotation and scale are put back afterwards.
            if (clip != null) clip.SampleAnimation(hero.gameObject, time % clip.length);
            else rig.Restore();
            hero.SetPositionAndRotation(p, r);
            hero.localScale = scale;
            if (prop == null) return;
            // At time 0 the part is in its hanging pose.
            SampleRepairProp(prop, hero, axis, fit, 0f);
            Vector3 contact = prop.TransformPoint(new Vector3(0f, .53f, 0f));
            rig.Sample(0f, contact, .6f, true, contact - hero.right * .025f, true);
        }

        // Samples the first frame of the animator controller's idle clip, or of the
        // fallback clip when there is none.
        public static void SampleNeutralPose(Transform hero, Animator animator, AnimationClip fallback)
        {
            AnimationClip clip = fallback;
            RuntimeAnimatorController runtime = animator != null ? animator.runtimeAnimatorController : null;
            while (runtime is AnimatorOverrideController overrides) runtime = overrides.runtimeAnimatorController;
            if (runtime != null)
                foreach (AnimationClip candidate in runtime.animationClips)
                    if (string.Equals(candidate.name, "idle", StringComparison.OrdinalIgnoreCase)) { clip = candidate; break; }
            // With neither an idle clip nor a fallback, the pose is left unchanged.
            if (clip == null) return;
            // Position, rotation and scale are held fixed.
            Vector3 p = hero.position;
            Vector3 scale = hero.localScale;
            Quaternion rotation = hero.rotation;
            clip.SampleAnimation(hero.gameObject, 0f);
            hero.SetPositionAndRotation(p, rotation);
            hero.localScale = scale;
        }

        // Body path for a gear on the wall: rises toward the grip height until the
        // grab, then follows the grip's stand point and settles back after the release.
        public static Vector3 RootPosition(Vector3 ground, Vector3 initial, Vector3 current, Quaternion facing, float t, float pullTime)
        {
            // Gives the same release time as ReleaseAt when called with EffectivePullTime.
            float releaseAt = CommitAt + pullTime + .1f;
            // Lift that brings the body to 0.48 below the grip, or zero when the grip is lower
            // than that. Example: a grip 1.2 above ground gives 0.72.
            float descend = Mathf.Max(0f, initial.y - ground.y - .48f);
            Vector3 p = ground;
            // The body stays still for the first 0.22 seconds.
            if (t < .22f) return p;
            // Eases out on a sine curve: at t = 0.435, halfway through, a lift of 0.72 raises the
            // body by 0.72 × sin 45° ≈ 0.51.
            if (t < GrabAt) p.y += descend * Mathf.Sin(Mathf.InverseLerp(.22f, GrabAt, t) * Mathf.PI * .5f);
            else
            {
                Vector3 stand = StandPoint(current, facing, ground.y);
                // rise stays 1 until releaseAt, then eases to 0 over 0.45 seconds, returning the
                // body to the ground spot.
                float rise = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(releaseAt, releaseAt + .45f, t));
                p = Vector3.Lerp(ground, stand, rise);
                // Height follows the moving grip at 0.48 below it, scaled by rise.
                p.y = ground.y + Mathf.Max(0f, current.y - ground.y - .48f) * rise;
            }
            return p;
        }
        /// <summary>
        /// Last sideways direction sent to Turn, or 0 while the stick is centred.
        /// </summary>
        private int turnInput;
        /// <summary>
        /// Shifts the pull time by how much later the request commits than CommitAt, so CommitAt +
        /// EffectivePullTime equals CommitTime + PullTime. Example: CommitTime 1.0 and PullTime
        /// 0.45 give 0.6.
        /// </summary>
        private float EffectivePullTime { get { return request.PullTime + request.CommitTime - CommitAt; } }
    }
}
