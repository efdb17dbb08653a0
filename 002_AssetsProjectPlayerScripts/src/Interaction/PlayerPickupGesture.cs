/*
 * Runs a scripted pick-up for the player. A request arrives through PickupGesture.Handler and is
 * checked. The animator is switched off and the player walks a planned path to a stand point
 * facing the contact. After that, Update moves the root along RootPosition by Elapsed, while
 * LateUpdate poses the bones through PickupRig, raises the body so the soles clear the floor, and
 * at TouchAt checks the hand against the contact before calling Commit. Cancel ends every run,
 * whether it succeeds, aborts, the game loads or the component is disabled: it restores the
 * captured pose and the animator, then invokes Finished.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Equipment;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;
using Assets.Project.Core.Settings.InputSystem;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Interaction
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(180)]
    public sealed class PlayerPickupGesture : MonoBehaviour
    {
        /// <summary>
        /// Times in seconds of Elapsed: the pose blends in up to TouchAt, holds there until the
        /// touch is confirmed, then retracts and ends at Length.
        /// </summary>
        public const float TouchAt = 0.36f, Length = 0.72f;
        /// <summary>
        /// Seconds without at least 2 cm of progress toward the current waypoint before a re-plan.
        /// </summary>
        const float StuckTimeout = 0.7f;
        PickupGesture.Request request; PickupRig rig;
        Animator animator; CharacterController controller; ThirdPersonController movement; PlayerStats stats; PlayerEquipment equipment; GameAssetsInputs input;
        AnimationClip walk;
        /// <summary>
        /// health is a snapshot taken in Begin, and any later drop cancels. ground is the root
        /// floor position, reset when the approach ends. approach counts walking seconds.
        /// </summary>
        Vector3 ground, contact; Quaternion facing; float health, approach, stuckTime, bestDistance;
        bool approaching, animatorEnabled;
        WalkingPath navigation;
        readonly List<Vector3> approachPath = new List<Vector3>();
        /// <summary>
        /// replans counts re-plans within one gesture; a third stall calls Blocked.
        /// </summary>
        int waypoint, replans; float approachDeadline;
        public bool IsActive { get; private set; }
        public bool Collected { get; private set; }
        public float Elapsed { get; private set; }
        public float LastTouchError { get; private set; }
        public Vector3 HandPosition => rig.HandPosition;
        public Vector3 ContactPosition => contact;
        void Awake()
        {
            rig = new PickupRig(transform);
            animator = GetComponentInChildren<Animator>(); controller = GetComponent<CharacterController>();
            movement = GetComponent<ThirdPersonController>(); stats = GetComponent<PlayerStats>();
            equipment = GetComponent<PlayerEquipment>(); input = GetComponent<GameAssetsInputs>();
            walk = Resources.Load<AnimationClip>("HeroInteractions/bed_walk");
            navigation = new WalkingPath(controller ? controller.radius : .2f, controller ? controller.height : .8f, controller ? controller.stepOffset : .25f, 0);
        }
        void OnEnable()
        {
            // Handler holds a single delegate, so the last enabled component wins; OnDisable
            // clears it only if it still points here.
            PickupGesture.Handler = Begin;
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Cancel());
        }
        IDisposable loaded;
        void OnDisable() { Cancel(); loaded?.Dispose(); if (PickupGesture.Handler == Begin) PickupGesture.Handler = null; }
        public bool Begin(PickupGesture.Request action)
        {
            // Each rejection returns false before any state changes. A null Valid delegate counts
            // as valid.
            if (IsActive || action?.Target == null || action.Contact == null || !rig.Valid || GameUi.IsWindowOpen || action.Valid?.Invoke() == false) return false;
            if (movement) { if (movement.IsIncapacitated || movement.Downed || movement.IsRolling || movement.IsAirborne || movement.IsInWater) return false; }
            if (stats && stats.IsDead || GetComponent<CombatController>()?.IsAttacking == true) return false;
            contact = action.Contact();
            // Example: with Radius 1, the target must be within 1.2 m of the root, and the contact
            // no more than 1.5 m above the feet.
            if (Vector3.Distance(transform.position, action.Target.position) > action.Radius + .2f || contact.y - transform.position.y > 1.5f) return false;
            // Targets moving faster than 2 m/s (squared speed 4) are refused.
            var body = action.Target.GetComponent<Rigidbody>(); if (body && body.linearVelocity.sqrMagnitude > 4f) return false;
            var dir = contact - transform.position; dir.y = 0f;
            // Keeps the current rotation when the contact is almost straight above the root.
            facing = dir.sqrMagnitude > .001f ? Quaternion.LookRotation(dir) : transform.rotation;
            if (action.Facing.HasValue) facing = action.Facing.Value; request = action; ground = transform.position;
            movement?.CancelIdle(); PlayerLeverGesture.SampleNeutralPose(transform, animator, walk);
            // Capture runs after the neutral pose is sampled, so Restore in Cancel and in every
            // Sample returns to that pose.
            rig.Capture(); animatorEnabled = animator && animator.enabled; if (animator) animator.enabled = false;
            equipment?.RestHandModels(); health = stats ? stats.CurrentHealth : 0f;
            Elapsed = approach = stuckTime = 0f; bestDistance = float.PositiveInfinity; LastTouchError = 0f; approaching = true; Collected = false; IsActive = true;
            replans = 0;
            // Begin still returns true when planning fails; by then Blocked has published the
            // notice and Cancel has invoked Finished.
            if (!PlanApproach()) Blocked();
            return true;
        }
        bool PlanApproach()
        {
            var saved = facing;
            // A fixed Facing allows one try. Otherwise angles alternate around it: i=1 gives 15,
            // i=2 gives -15, i=3 gives 30, and so on up to i=23 giving 180.
            int attempts = request.Facing.HasValue ? 1 : 24;
            for (int i = 0; i < attempts; i++)
            {
                float angle = i == 0 ? 0f : ((i + 1) / 2 * 15f * (i % 2 == 1 ? 1f : -1f));
                var f = Quaternion.Euler(0f, angle, 0f) * saved;
                var stand = StandPoint(contact, f, transform.position.y);
                // Drops candidates that can't be grounded, that leave the contact more than 1.5 m
                // above the stand, or that put it over 2 cm below it.
                if (!navigation.Ground(stand, out stand) || contact.y - stand.y > 1.5f || contact.y < stand.y - .02f) continue;
                // Sight line starts at the contact's height above the stand, clamped to 0.2–0.75
                // m, and ignores triggers.
                if (Physics.Linecast(stand + Vector3.up * Mathf.Clamp(contact.y - stand.y, .2f, .75f), contact,
                    LayerMask.GetMask("Obstacle", "Barrier"), QueryTriggerInteraction.Ignore)) continue;
                if (!navigation.Find(transform.position, stand, approachPath, 6f)) continue;
                facing = f; waypoint = 0; stuckTime = 0f; bestDistance = float.PositiveInfinity;
                float length = 0f; var at = transform.position;
                foreach (var p in approachPath) { length += Vector3.Distance(at, p); at = p; }
                // Walking speed is 2 m/s, so length/2 is the walk time. The deadline adds 1.5 s
                // with a 2 s minimum; a 5 m path gets 4 s beyond the current approach time.
                approachDeadline = approach + Mathf.Max(2f, length / 2f + 1.5f);
                return true;
            }
            return false;
        }
        public static Vector3 StandPoint(Vector3 point, Quaternion facing, float floor)
        {
            // chair ramps from 0 to 1 as the contact rises from 0.4 to 0.65 m above the floor;
            // standing is 1 below 0.05 m and 0 above 0.25 m.
            float chair = Mathf.InverseLerp(.4f, .65f, point.y - floor);
            float standing = 1f - Mathf.InverseLerp(.05f, .25f, point.y - floor);
            // Example: a contact at floor level gives the offset (0.15, 0, 0.14), so the feet
            // stand 0.14 m back along facing and 0.15 m to its left, with the contact on the right
            // side.
            var standingStance = new Vector3(Mathf.Lerp(.25f, .3f, chair) - .1f * standing,
                0f, Mathf.Lerp(.24f, .1f, chair) - .1f * standing);
            var stand = point - facing * standingStance; stand.y = floor; return stand;
        }
        void Move(Vector3 p)
        {
            // Going through the controller keeps collisions; without one the root is placed
            // directly.
            if (controller && controller.enabled) controller.Move(p - transform.position);
            else transform.position = p;
        }
        void Blocked()
        {
            EventBus.Publish(new NoticeEvent("Something is in the way.", transform.position + Vector3.up));
            Cancel();
        }
        void Update()
        {
            if (!IsActive) return;
            // Cancels when the target is gone or invalid before collection, on death, on any
            // health loss, when downed, in a cutscene or staggered, or on player input (move
            // magnitude over 0.2, jump, roll).
            if (!Collected && (request.Target == null || !request.Target.gameObject.activeInHierarchy || request.Valid?.Invoke() == false)
                || stats && (stats.IsDead || stats.CurrentHealth < health) || movement && (movement.Downed || movement.InCutscene || movement.IsStaggered)
                || input && (input.move.sqrMagnitude > .04f || input.jump || input.roll)) { Cancel(); return; }
            // An open window freezes the gesture without cancelling; LateUpdate skips too.
            if (GameUi.IsWindowOpen) return;
            // The contact is tracked each frame until collection, then stays fixed.
            if (!Collected) contact = request.Contact();
            float dt = Time.deltaTime;
            if (approaching)
            {
                approach += dt;
                var goal = approachPath[waypoint];
                var id = Vector3.ProjectOnPlane(goal - transform.position, Vector3.up);
                var want = id.sqrMagnitude > .01f ? Quaternion.LookRotation(id) : facing;
                transform.rotation = Quaternion.RotateTowards(transform.rotation, want, dt * 600f);
                // Horizontal step is capped at 2 m/s. A 2 m/s downward push keeps the controller
                // on the ground.
                var step = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(goal - transform.position, Vector3.up), dt * 2f);
                if (controller && controller.enabled) step += Vector3.down * (2f * dt);
                Move(transform.position + step);
                float distance = Vector3.ProjectOnPlane(transform.position - goal, Vector3.up).magnitude;
                // Within 2.5 cm the next waypoint is taken. At the last one, the body turns toward
                // facing, and only under 2° does the gesture start from the reached spot.
                if (distance < .025f)
                {
                    if (waypoint + 1 < approachPath.Count) { waypoint++; bestDistance = float.PositiveInfinity; stuckTime = 0f; }
                    else
                    {
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, dt * 600f);
                        if (Quaternion.Angle(transform.rotation, facing) < 2f) { approaching = false; ground = transform.position; }
                    }
                }
                else
                {
                    // Only a gain of more than 2 cm resets the stall timer.
                    if (distance < bestDistance - .02f) { bestDistance = distance; stuckTime = 0f; }
                    else stuckTime += dt;
                    // Either a stall or an overrun deadline triggers the re-plan.
                    if (stuckTime > StuckTimeout || approach > approachDeadline)
                    {
                        // Re-plan around the blockage the player just walked into.
                        if (++replans > 2 || !PlanApproach()) Blocked();
                    }
                }
                return;
            }
            transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, dt * 600f);
            // Until Collected, Elapsed is held at TouchAt, so the hand stays on the contact until
            // LateUpdate confirms the touch.
            Elapsed = Collected ? Elapsed + dt : Mathf.Min(TouchAt, Elapsed + dt);
            Move(RootPosition(ground, contact, Elapsed));
            // Reaching Length finishes through Cancel as well; Collected tells success from
            // failure inside Finished.
            if (Elapsed >= Length) Cancel();
        }
        void LateUpdate()
        {
            if (!IsActive || GameUi.IsWindowOpen) return;
            // During the approach only the walk clip is sampled, at the approach time.
            if (approaching) { PlayerDoorGesture.SampleWalk(transform, walk, approach); return; }
            rig.Sample(Elapsed, contact, ground.y);
            float lift = rig.SoleLift(ground.y);
            // The lift moves the root, so the pose is sampled again from the new height.
            if (lift > .001f) { Move(transform.position + Vector3.up * lift); rig.Sample(Elapsed, contact, ground.y); }
            if (!Collected && Elapsed >= TouchAt)
            {
                // The touch passes only within 3.5 cm and when Commit returns true.
                LastTouchError = Vector3.Distance(rig.HandPosition, contact);
                // No proximity fallback: a missed touch fails.
                if (LastTouchError > .035f || request.Valid?.Invoke() == false || request.Commit?.Invoke() != true)
                { Cancel(); return; }
                Collected = true; Elapsed = TouchAt;
            }
        }
        public void Cancel()
        {
            if (!IsActive) return;

            // IsActive is cleared first, so a Cancel reached again from Finished returns at once.
            IsActive = false; rig.Restore(); if (animator) animator.enabled = animatorEnabled;
            equipment?.RestoreHandModels();
            // request is cleared before Finished runs, so a Begin called from Finished starts from
            // a clean state.
            var done = request?.Finished; request = null; done?.Invoke();
        }
        public static Vector3 RootPosition(Vector3 ground, Vector3 point, float t)
        {
            // lift rises 0 to 1 over [0, TouchAt], holds until 0.4, then falls to 0 by Length.
            float lift = t < TouchAt ? Mathf.SmoothStep(0f, 1f, t / TouchAt)
                : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.4f, Length, t));
            // The root rises only for contacts more than 0.55 m above ground; a contact 1 m up
            // lifts it 0.45 m at the peak.
            return ground + Vector3.up * Mathf.Max(0f, point.y - ground.y - .55f) * lift;
        }
        /// <summary>
        /// Repeats the runtime order (root, sample, sole lift, resample) for a given time, without
        /// touching any component state.
        /// </summary>
        public static void SamplePreview(Transform hero, PickupRig rig, Vector3 ground, Vector3 point, Quaternion facing, float t)
        {
            hero.SetPositionAndRotation(RootPosition(ground, point, t), facing);
            rig.Sample(t, point, ground.y); hero.position += Vector3.up * rig.SoleLift(ground.y); rig.Sample(t, point, ground.y);
        }
    }

    /// <summary>
    /// Procedural pose for the pick-up, built by name lookup of bones under the hero. Every Sample
    /// restores the captured rest pose, then applies crouch, bow, leg IK and right-arm aim from
    /// that pose.
    /// </summary>
    public sealed class PickupRig
    {
        readonly Transform root, hips, upper, head, arm, forearm, left, leftForearm, legL, kneeL, legR, kneeR;
        /// <summary>
        /// Local position and rotation of each bone found, recorded by Capture.
        /// </summary>
        readonly List<(Transform t, Vector3 p, Quaternion r)> rest = new List<(Transform, Vector3, Quaternion)>();
        /// <summary>
        /// Hand point in forearm space, used both as the IK end and for HandPosition.
        /// </summary>
        readonly Vector3 paw = new Vector3(0, -.155f, .01f);
        /// <summary>
        /// Foot points in root space at capture; leg IK pulls the feet back to them so they stay
        /// planted while the hips drop.
        /// </summary>
        Vector3 footL, footR;

        /// <summary>
        /// Sample does nothing beyond Restore unless every bone was found.
        /// </summary>
        public bool Valid => arm && forearm && hips && upper && head && left && leftForearm
            && legL && legR && kneeL && kneeR;
        public Vector3 HandPosition => forearm.TransformPoint(paw);

        public PickupRig(Transform hero)
        {
            root = hero; hips = Find("body_bottom"); upper = Find("body_top"); head = Find("head");
            arm = Find("right_arm"); forearm = Find("right_arm_bottom"); left = Find("left_arm"); leftForearm = Find("left_arm_bottom");
            legL = Find("left_leg"); kneeL = Find("left_leg_bottom"); legR = Find("right_leg"); kneeR = Find("right_leg_bottom");
            Capture();
        }
        public void Capture()
        {
            rest.Clear();
            foreach (var t in new[] { hips, upper, head, arm, forearm, left, leftForearm, legL, kneeL, legR, kneeR })
                if (t) rest.Add((t, t.localPosition, t.localRotation));
            // The foot point sits 0.12 m below and 0.025 m ahead of the knee bone.
            if (kneeL) footL = root.InverseTransformPoint(kneeL.TransformPoint(new Vector3(0, -.12f, .025f)));
            if (kneeR) footR = root.InverseTransformPoint(kneeR.TransformPoint(new Vector3(0, -.12f, .025f)));
        }
        public void Restore() { foreach (var entry in rest) if (entry.t) { entry.t.localPosition = entry.p; entry.t.localRotation = entry.r; } }
        public float SoleLift(float floor)
        {
            float lowest = float.PositiveInfinity;
            // Takes the lowest world height over the 8 bounding-box corners of every mesh under
            // both knees.
            foreach (var knee in new[] { kneeL, kneeR }) foreach (var f in knee.GetComponentsInChildren<MeshFilter>())
            {
                var b = f.sharedMesh.bounds;
                for (int i = 0; i < 8; i++) lowest = Mathf.Min(lowest,
                    f.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).y);
            }
            // Returns the rise that puts that lowest corner 3 mm above the floor, or 0 if it
            // already is.
            return Mathf.Max(0f, floor + .003f - lowest);
        }
        public void Sample(float t, Vector3 point, float floor, float minimumCrouch = 0f)
        {
            // Restoring first keeps the relative rotations below from stacking up across frames.
            Restore(); if (!Valid) return;
            float known = t < PlayerPickupGesture.TouchAt
                ? Mathf.SmoothStep(0f, 1f, t / PlayerPickupGesture.TouchAt)
                : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.4f, PlayerPickupGesture.Length, t));
            float difference = point.y - floor;
            // crouch is 1 at or below 0.25 m and 0 at 0.6 m, never below minimumCrouch; low adds
            // bow for very low contacts.
            float crouch = Mathf.Max(minimumCrouch, 1f - Mathf.InverseLerp(.25f, .6f, difference));
            float low = 1f - Mathf.InverseLerp(.05f, .25f, point.y - floor);
            hips.localPosition += Vector3.down * .1f * crouch * known; upper.localPosition += Vector3.down * .1f * crouch * known;
            // Example: a contact 0.1 m up gives crouch 1 and low 0.75, so bow is 32 + 22.5 = 54.5
            // degrees at full weight.
            float bow = Mathf.Lerp(12f, 32f, crouch) + 30f * low;
            upper.localRotation = Quaternion.Euler(bow * known, 0f, 0f) * upper.localRotation;
            head.localRotation = Quaternion.Euler((-18f - 20f * low) * known, 0f, 0f) * head.localRotation;
            PettingRig.Solve(legL, kneeL, kneeL.TransformPoint(new Vector3(0, -.12f, .025f)), root.TransformPoint(footL), root.forward);
            PettingRig.Solve(legR, kneeR, kneeR.TransformPoint(new Vector3(0, -.12f, .025f)), root.TransformPoint(footR), root.forward);
            // After t 0.4 the hand target blends from the contact to a point near the right
            // shoulder, reaching it at 0.72.
            var above = t <= .4f ? point : Vector3.Lerp(point, root.TransformPoint(new Vector3(.1f, .42f, .12f)),
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.4f, .72f, t)));
            // The bend hint points right and slightly back.
            Aim(arm, forearm, above, root.right - root.forward * .2f, known);
            // The left arm counter-rotates against the bow.
            left.localRotation = Quaternion.Euler(-bow * known, 0f, 0f) * left.localRotation;
            leftForearm.localRotation = Quaternion.Euler(-15f * known, 0f, 0f) * leftForearm.localRotation;
        }
        /// <summary>
        /// Solves fully, then slerps each bone from its prior rotation by weight, so weight 0
        /// leaves the arm unchanged.
        /// </summary>
        void Aim(Transform a, Transform b, Vector3 target, Vector3 hint, float weight)
        {
            var oa = a.localRotation; var ob = b.localRotation;
            PettingRig.Solve(a, b, b.TransformPoint(paw), target, hint);
            a.localRotation = Quaternion.Slerp(oa, a.localRotation, weight); b.localRotation = Quaternion.Slerp(ob, b.localRotation, weight);
        }
        /// <summary>
        /// Returns the first name match in GetComponentsInChildren order, inactive bones and the
        /// root included, or null.
        /// </summary>
        Transform Find(string n) { foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (t.name == n) return t; return null; }
    }
}
