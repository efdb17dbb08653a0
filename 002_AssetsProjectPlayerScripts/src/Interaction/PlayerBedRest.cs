/*
 * Drives the hero through a scripted bed rest. He walks round the bed, optionally by way of a
 * nearby armor stand to take his gear off, then plays a timed enter, sleep and exit sequence
 * sampled from clips each frame, applies the rest callback, and walks back to put his gear on.
 * Begin checks the hero and the bed, captures body-part poses, animator, controller and bed-cloth
 * states, then starts a walking leg. Update advances a phase machine, and LateUpdate poses the
 * hero from the current phase and timer. Cancel and Finish both end in Cleanup, which puts the
 * captured state back. When a wake hour is given, the rest is applied during a time-lapse that
 * holds Time.timeScale at zero until it finishes.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.WorldTime;
using Assets.Project.Core.Settings.InputSystem;
using Assets.Project.Player.Scripts.Equipment;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Interaction
{
    /// <summary>Hero rests in a bed using the bed_enter/bed_sleep/bed_exit clips,
    /// which are loaded at runtime.</summary>
    [DefaultExecutionOrder(180), DisallowMultipleComponent]
    public sealed class PlayerBedRest : MonoBehaviour
    {
        /// <summary>
        /// Marks on the bed phase's Elapsed clock, in seconds. He sits by SitAt and lies by LieAt,
        /// the enter clip plays up to TuckAt and the sleep clip loops until WakeAt, the rest
        /// applies at RestAt, the covers are thrown off by ThrowAt, he sits up by WakeSitAt and
        /// stands at Length. FoldFrom, FoldTo and PullTo bound the cloth motion, and Folded is the
        /// z scale a folded cloth keeps.
        /// </summary>
        public const float SitAt = .65f, LieAt = 1.45f, TuckAt = 2.05f, RestAt = 2.4f,
            WakeAt = 3f, ThrowAt = 3.3f, WakeSitAt = 3.95f, Length = 4.65f,
            FoldFrom = .5f, FoldTo = 1.2f, PullTo = 1.85f, Folded = .28f;

        // Foot offsets of the made bed and the covers, and the mattress height
        // they rest on.
        public const float MadeFootZ = -.53f, CoversFootZ = -.55f, MattressTop = .24f;
        Animator animator;
        CharacterController controller;
        ThirdPersonController movement;
        PlayerEquipment equipment;
        PlayerStats stats;
        GameAssetsInputs input;
        Transform bed, slot, rig;
        GameObject covers;
        GameObject made;
        /// <summary>
        /// Enabled and active states captured in Begin so Cleanup can restore them exactly.
        /// </summary>
        bool controllerEnabled, animatorEnabled, coversActive, madeActive;
        /// <summary>
        /// Local position, rotation and scale of each matched body part, captured in Begin before
        /// any clip is sampled.
        /// </summary>
        readonly List<(Transform T, Vector3 P, Quaternion R, Vector3 S)> saved = new List<(Transform, Vector3, Quaternion, Vector3)>();
        /// <summary>
        /// Floor spot beside the bed on the chosen side, at the hero's height; it is the walk
        /// target and where he stands after the rest.
        /// </summary>
        Vector3 landing;
        /// <summary>
        /// Hour at which the time-lapse ends; a negative value applies the rest at RestAt with no
        /// time-lapse.
        /// </summary>
        float wakeHour = -1f;
        Quaternion sideRotation, entranceRotation;
        Quaternion standStart;
        /// <summary>
        /// -1 or 1: which side along bed.right he gets in and out on.
        /// </summary>
        float side;
        Phase phase;
        /// <summary>
        /// Walking time summed over all legs, used to loop the walk clip without restarting it each
        /// leg.
        /// </summary>
        float approachTime;
        /// <summary>
        /// Health at Begin; any drop below it cancels the rest in Update.
        /// </summary>
        float initialHealth;
        /// <summary>
        /// Margin added round the bed's half extents for routing and waypoints.
        /// </summary>
        const float Clearance = .22f;

        // An armor stand is home furniture. When one is at the bed his gear comes
        // off and goes back on around the same route; otherwise he lies down at
        // once. The stand is found by the bed so the two always belong together.
        HomeArmorStand stand;
        ArmorStandStow stow;
        /// <summary>
        /// Called once when the rest applies; returning false cancels the rest.
        /// </summary>
        Func<bool> applyRest;
        /// <summary>
        /// Time scale to put back when the time-lapse ends.
        /// </summary>
        float previousTimeScale;
        RestTimeLapse timeLapse;
        /// <summary>
        /// Waypoints of the current leg; the last entry is always the leg's target.
        /// </summary>
        readonly List<Vector3> route = new List<Vector3>();
        /// <summary>
        /// Subscription handle for GameLoadedEvent, disposed in OnDisable.
        /// </summary>
        IDisposable loaded;
        AnimationClip enter, sleep, exit, walk, standClip;
        /// <summary>
        /// Seconds without progress, and total seconds for one leg, before a walk is abandoned.
        /// </summary>
        const float StuckTime = .7f, LegTimeout = 6f;
        float legTime, stuckTime, bestDistance;

        /// <summary>
        /// Sibling components may be missing; each use below checks for null first.
        /// </summary>
        void Awake()
        {
            animator   = GetComponentInChildren<Animator>();
            controller = GetComponent<CharacterController>();
            movement   = GetComponent<ThirdPersonController>();
            equipment  = GetComponent<PlayerEquipment>();
            stats      = GetComponent<PlayerStats>();
            input      = GetComponent<GameAssetsInputs>();
        }

        void OnEnable()
        {
            // A game load ends the rest with land false, so the hero is not moved off the loaded
            // position.
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Cancel(false), null);
        }

        void OnDisable()
        {
            // Cancel does nothing when no rest is active, so disabling an idle component only
            // drops the subscription.
            Cancel();
            loaded?.Dispose();
            loaded = null;
        }

        public bool IsActive { get; private set; }
        /// <summary>The rest has been applied.</summary>
        public bool Rested { get; private set; }
        /// <summary>
        /// True while any leg is being walked; LateUpdate then plays the walk clip.
        /// </summary>
        public bool Approaching => IsActive && (phase == Phase.ToStand || phase == Phase.ToBed || phase == Phase.BackToStand);
        public bool AtStand => IsActive && (phase == Phase.Stowing || phase == Phase.Wearing);
        public bool InBed => IsActive && phase == Phase.Bed;
        /// <summary>
        /// phase &gt;= Phase.Stowing relies on the enum's declaration order, so this covers Stowing
        /// through Wearing.
        /// </summary>
        public bool Stowed => IsActive && stow != null && stow.Any && phase >= Phase.Stowing;
        public float Elapsed { get; private set; }
        public float StandElapsed { get; private set; }
        /// <summary>The rest has reached its wake time and the time-lapse is running.</summary>
        public bool PresentingTime => timeLapse != null;

        // Where a save should put the hero while he is in bed.
        public Vector3 SafeSavePosition => InBed ? landing : transform.position;
        /// <summary>
        /// The yaw of sideRotation faces outward from the bed on the chosen side.
        /// </summary>
        public float SafeSaveYaw => InBed ? sideRotation.eulerAngles.y : transform.eulerAngles.y;

        /// <summary>
        /// Returns false without starting when the hero is dead, busy or in a window, the bed has
        /// no Slot_0, he is more than 2.2 units away, a required clip is missing, or neither side
        /// is clear. Otherwise it captures state, turns the animator off and starts the first leg.
        /// onRest is called once at RestAt, and a negative untilHour skips the time-lapse.
        /// </summary>
        public bool Begin(Transform target, Func<bool> onRest, float untilHour = -1f)
        {
            if (IsActive || target == null || GameUi.IsWindowOpen || (stats != null && stats.IsDead)) return false;
            if (movement != null && (movement.IsIncapacitated || movement.Downed || movement.IsRolling ||
                movement.IsAirborne || movement.IsInWater || movement.InCombat)) return false;
            slot = target.Find("Slot_0");
            if (slot == null || Vector3.Distance(transform.position, target.position) > 2.2f) return false;
            enter = Resources.Load<AnimationClip>("HeroInteractions/bed_enter");
            sleep = Resources.Load<AnimationClip>("HeroInteractions/bed_sleep");
            exit = Resources.Load<AnimationClip>("HeroInteractions/bed_exit");
            walk = Resources.Load<AnimationClip>("HeroInteractions/bed_walk");
            standClip = Resources.Load<AnimationClip>("HeroInteractions/stand_stow");
            // standClip is left out of this check; only the stand route needs it, and that route
            // is tested below.
            if (enter == null || sleep == null || exit == null || walk == null) return false;
            bed = target;
            // Prefer the side he stands on; fall back to the other one when it is blocked.
            float preferred = Vector3.Dot(transform.position - bed.position, bed.right) < 0f ? -1f : 1f;
            // Example: a dot product of -0.3 puts him on the bed's -right side, so preferred is -1
            // and the landing is tested at local x -0.55 first.
            if (Clear(Landing(preferred))) { side = preferred; }
            else if (Clear(Landing(-preferred))) { side = -preferred; }
            else
            {
                bed = null;
                EventBus.Publish(new NoticeEvent("There is no room to get into bed.", target.position + Vector3.up));
                return false;
            }
            landing = Landing(side);
            landing.y = transform.position.y;
            // Faces along bed.right times side, which points away from the bed on the landing
            // side.
            sideRotation = Quaternion.LookRotation(bed.right * side, Vector3.up);
            movement?.CancelIdle();
            // The camera component is added only when a time-lapse will run, and only once.
            if (untilHour >= 0f && GetComponent<RestTimeLapseCamera>() == null)
                gameObject.AddComponent<RestTimeLapseCamera>();
            saved.Clear();
            // Remember the body parts' local poses so sampling the clips can be undone.
            foreach (var t in GetComponentsInChildren<Transform>())
                if (t != transform && (t.name == "body_bottom" || t.name == "body_top" ||
                    t.name == "torso" || t.name == "head" || t.name.EndsWith("_arm") ||
                    t.name.EndsWith("_arm_bottom") || t.name.EndsWith("_leg") ||
                    t.name.EndsWith("_leg_bottom") || t.name.EndsWith("_ear") ||
                    t.name.EndsWith("_hand")))
                    saved.Add((t, t.localPosition, t.localRotation, t.localScale));
            animatorEnabled = animator != null && animator.enabled;
            controllerEnabled = controller != null && controller.enabled;
            covers = bed.Find("Covers_0")?.gameObject;
            made = bed.Find("MadeBed")?.gameObject;
            coversActive = covers != null && covers.activeSelf;
            madeActive = made != null && made.activeSelf;
            stand = HomeArmorStand.Near(bed);
            // Without a stand, its clip, equipment or a front spot he lies down at once.
            stow = null;
            // Child named Urso first, then the animator's transform, then the hero himself.
            rig = transform.Find("Urso") ?? (animator != null ? animator.transform : transform);
            if (stand != null && standClip != null && equipment != null && stand.Front != null)
            {
                stow = ArmorStandStow.ForHero(equipment, stand, FindRig(), enter);
                // A stow with nothing to take off is treated as having no stand.
                if (!stow.Any) stow = null;
            }
            // The animator stays off for the whole rest because LateUpdate samples clips directly;
            // Cleanup restores the captured enabled state.
            if (animator != null) animator.enabled = false;
            Elapsed = StandElapsed = approachTime = 0f;
            Rested = false;
            initialHealth = stats != null ? stats.CurrentHealth : 0f;
            applyRest = onRest;
            wakeHour = untilHour;
            IsActive = true;
            // With a stow he walks to the stand first and the hand models are rested after
            // stowing; otherwise they are rested here.
            if (stow != null) StartLeg(Phase.ToStand, StandSpot());
            else { equipment?.RestHandModels(); StartLeg(Phase.ToBed, landing); }
            return true;
        }

        // The first child holding both body halves is the visible rig; the stored
        // rig is the fallback.
        Transform FindRig()
        {
            foreach (Transform c in transform)
                if (c.Find("body_bottom") != null && c.Find("body_top") != null) return c;
            return rig;
        }

        /// <summary>
        /// Point 0.55 to side s of the bed's centreline and 0.12 along its -z axis in bed space, at
        /// the hero's current height.
        /// </summary>
        Vector3 Landing(float s)
        {
            Vector3 p = bed.TransformPoint(new Vector3(s * .55f, 0f, -.12f));
            p.y = transform.position.y;
            return p;
        }

        Vector3 StandSpot()
        {
            // The stand's Front position, brought to the hero's height so the walk stays level.
            Vector3 p = stand.Front.position;
            p.y = transform.position.y;
            return p;
        }

        // A capsule of the controller's size at the spot must touch nothing but
        // the hero himself.
        bool Clear(Vector3 at)
        {
            // Fallback size when there is no controller.
            float r = controller != null ? controller.radius : 0.2f;
            float h = controller != null ? controller.height : .8f;
            // The bottom sphere's centre is at r + 0.04 and its radius is 0.9r, so the capsule
            // starts above the floor. Example: radius 0.2 and height 0.8 give centres at 0.24 and
            // 0.6 with radius 0.18, spanning 0.06 to 0.78. Every layer is tested and triggers are
            // ignored.
            var hits = Physics.OverlapCapsule(at + Vector3.up * (r + .04f), at + Vector3.up * Mathf.Max(r + .05f, h - r),
                r * .9f, ~0, QueryTriggerInteraction.Ignore);
            foreach (var c in hits)
                if (!c.transform.IsChildOf(transform)) return false;
            return true;
        }

        /// <summary>
        /// Starts a walking leg. It resets the stuck timers, turns the controller back on if the
        /// bed turned it off, and fills route with up to two foot-corner waypoints ahead of the
        /// target.
        /// </summary>
        void StartLeg(Phase next, Vector3 target)
        {
            phase = next;
            route.Clear();
            legTime = stuckTime = 0f;
            bestDistance = float.MaxValue;
            // Coming out of bed the controller is off; give it back its original state.
            if (controller != null && !controller.enabled)
            {
                // Pushes transform changes made while the controller was off to physics before it
                // resumes.
                Physics.SyncTransforms();
                controller.enabled = controllerEnabled;
            }
            // There is no navmesh under this scene, so the way round the bed is
            // computed from the bed itself: when the straight line crosses it,
            // he goes round its foot corners.
            Vector3 at = bed.InverseTransformPoint(transform.position);
            Vector3 goal = bed.InverseTransformPoint(target);
            var boxes = bed.GetComponents<BoxCollider>();
            // Half width and +z extent in bed space, at least 0.31 and 0.56, grown to cover every
            // BoxCollider on the bed. The rectangle uses hl for both ends.
            float hw = .31f, hl = .56f;
            foreach (var b in boxes)
            {
                hw = Mathf.Max(hw, b.size.x * .5f);
                hl = Mathf.Max(hl, b.center.z + b.size.z * .5f);
            }
            // Example: hw 0.31 and hl 0.56 test the straight line against a rectangle of half
            // sizes 0.53 by 0.78.
            if (SegmentHitsRect(new Vector2(at.x, at.z), new Vector2(goal.x, goal.z), hw + Clearance, hl + Clearance))
            {
                // Side to pass on: the goal's side, or his current side when the goal is within
                // 0.05 of the centreline.
                float clear = Mathf.Abs(goal.x) > .05f ? Mathf.Sign(goal.x) : Mathf.Sign(at.x);
                // Starting on the other side and outside the bed's width, he first rounds the near
                // foot corner, then the far one.
                if (Mathf.Sign(at.x) != clear && Mathf.Abs(at.x) > hw)
                    route.Add(Waypoint(-clear, hw, hl));
                route.Add(Waypoint(clear, hw, hl));
            }
            route.Add(target);
        }

        Vector3 Waypoint(float s, float hw, float hl)
        {
            // Example: hw 0.31 and hl 0.56 put the waypoint at local (±0.63, -0.88).
            Vector3 p = bed.TransformPoint(new Vector3(s * (hw + Clearance + .1f), 0f, -(hl + Clearance + .1f)));
            p.y = transform.position.y;
            return p;
        }

        // Clips the segment against the rectangle centred on the origin.
        internal static bool SegmentHitsRect(Vector2 a, Vector2 b, float hx, float hz)
        {
            // Liang–Barsky clipping: each Clip narrows the range [t0, t1] of the segment a to b
            // that lies inside one edge. An edge the segment runs parallel to rejects it when q is
            // negative, meaning it starts outside.
            float t0 = 0f, t1 = 1f;
            bool Clip(float p, float q)
            {
                if (Mathf.Abs(p) < 1e-6f) return q >= 0f;
                float r = q / p;
                if (p < 0f) { if (r > t1) return false; if (r > t0) t0 = r; }
                else { if (r < t0) return false; if (r < t1) t1 = r; }
                return true;
            }
            Vector2 d = b - a;
            // Example: a (-1,0) to b (1,0) against half sizes 0.5 and 0.5 narrows to t0 0.25 and
            // t1 0.75, so it hits.
            return Clip(-d.x, a.x + hx) && Clip(d.x, hx - a.x) && Clip(-d.y, a.y + hz) && Clip(d.y, hz - a.y) && t0 < t1;
        }

        /// <summary>
        /// Moves one frame toward route[0] at up to 1.4 units per second. Returns true only when
        /// the last waypoint is within 0.04, and returns false both while walking and after a
        /// cancel.
        /// </summary>
        bool Walk(float dt)
        {
            approachTime += dt;
            legTime += dt;
            var d = route[0] - transform.position;
            d.y = 0f;
            if (d.magnitude <= .04f)
            {
                route.RemoveAt(0);
                bestDistance = float.MaxValue;
                stuckTime = 0f;
                return route.Count == 0;
            }
            // Give up when he stops getting closer or the leg takes too long.
            if (d.magnitude < bestDistance - .03f) { bestDistance = d.magnitude; stuckTime = 0f; }
            else if ((stuckTime += dt) > StuckTime || legTime > LegTimeout)
            {
                EventBus.Publish(new NoticeEvent("Something is in the way.", transform.position + Vector3.up));
                Cancel();
                return false;
            }
            // Turns at most 540 degrees per second toward the flat direction; d is non-zero here
            // because arrival was handled above.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(d), dt * 540f);
            var step = Vector3.ClampMagnitude(d, 1.4f * dt);
            // With the controller on, collisions apply; with it off, he is moved directly.
            if (controller != null && controller.enabled) controller.Move(step);
            else transform.position += step;
            return false;
        }

        void Update()
        {
            if (!IsActive) return;
            // Any of these ends the rest, including health falling below its value at Begin.
            if (bed == null || !bed.gameObject.activeInHierarchy ||
                (stats != null && (stats.IsDead || stats.CurrentHealth < initialHealth)) ||
                (movement != null && (movement.Downed || movement.InCombat ||
                movement.InCutscene || movement.IsStaggered)))
            { Cancel(); return; }
            if (timeLapse != null)
            {
                // Another time-lapse took over; give up.
                if (RestTimeLapse.Current != timeLapse) { Cancel(); return; }
                // Uses unscaled time because the time scale is zero during the lapse, capped at
                // 0.05 s so a long frame can't jump ahead.
                timeLapse.Advance(Mathf.Min(Time.unscaledDeltaTime, .05f));
                // Rested guards applyRest so it runs only once.
                if (timeLapse.ReadyToCommit && !Rested)
                {
                    if (applyRest != null && !applyRest()) { Cancel(); return; }
                    Rested = true;
                }
                if (timeLapse.Finished) EndTimeLapse();
                return;
            }
            // Skips when the game is paused at time scale zero outside a time-lapse.
            if (Time.deltaTime <= 0f) return;
            // Any movement input cancels the rest.
            if (input != null && (input.move.sqrMagnitude > .04f || input.jump || input.roll || input.crouch))
            { Cancel(); return; }
            // Nothing advances while a window is open.
            if (GameUi.IsWindowOpen) return;
            float dt = Time.deltaTime;
            switch (phase)
            {
                case Phase.ToStand:
                    // standStart keeps his arrival rotation for LateUpdate's turn toward the
                    // stand.
                    if (Walk(dt)) { phase = Phase.Stowing; StandElapsed = 0f; standStart = transform.rotation; }
                    break;
                case Phase.Stowing:
                    StandElapsed += dt;
                    if (StandElapsed >= stow.Length)
                    {
                        // Gear is off; the hand models go to rest before he heads to bed.
                        StandElapsed = stow.Length;
                        // The final stow pose is applied before he leaves the stand.
                        stow.Apply(StandElapsed, false);
                        equipment?.RestHandModels();
                        StartLeg(Phase.ToBed, landing);
                    }
                    break;
                case Phase.ToBed:
                    if (!Walk(dt)) break;
                    phase = Phase.Bed;
                    entranceRotation = transform.rotation;
                    // The controller stays off through the bed phase; StartLeg or Cleanup turns it
                    // back on.
                    if (controller != null) controller.enabled = false;
                    break;
                case Phase.BackToStand:
                    if (Walk(dt)) { phase = Phase.Wearing; StandElapsed = 0f; standStart = transform.rotation; }
                    break;
                case Phase.Wearing:
                    StandElapsed += dt;
                    if (StandElapsed >= stow.Length) Finish();
                    break;
                default:
                    Elapsed += dt;
                    // At RestAt the rest is applied, through the time-lapse when a wake
                    // hour was given.
                    if (Elapsed >= RestAt && !Rested)
                    {
                        // Clamped to RestAt; while a time-lapse runs, Update returns above, so the
                        // timeline holds here.
                        Elapsed = RestAt;
                        if (wakeHour >= 0f && WorldClock.Current != null)
                        {
                            timeLapse = RestTimeLapse.Begin(WorldClock.Current.Hour, wakeHour);
                            if (timeLapse == null) { Cancel(); break; }
                            previousTimeScale = Time.timeScale;
                            // From the next frame, Update takes the time-lapse branch until
                            // EndTimeLapse restores the scale.
                            Time.timeScale = 0f;
                            GameUi.HoldMovement(this, true);
                            break;
                        }
                        // No wake hour or no clock: the rest applies at once.
                        if (applyRest != null && !applyRest()) { Cancel(); break; }
                        Rested = true;
                    }
                    if (Elapsed < Length) break;
                    Elapsed = Length;
                    // Without a stand he simply gets up.
                    if (stow == null) { Finish(); break; }
                    // Back on his feet beside the bed: the bed is made again and he
                    // walks to the stand to put his gear back on.
                    transform.SetPositionAndRotation(landing, sideRotation);
                    if (covers != null) covers.SetActive(coversActive);
                    if (made != null) made.SetActive(madeActive);
                    // Cloths go back to full size; their visibility was just restored above.
                    ResetCovers();
                    StartLeg(Phase.BackToStand, StandSpot());
                    break;
            }
        }

        void LateUpdate()
        {
            // Poses after Update; sampling a clip moves the root, so the root values for each
            // phase are written back afterwards.
            if (!IsActive || bed == null || slot == null) return;
            // Sampling the clips moves the root; keep the root where the rest put it.
            Vector3 at = transform.position;
            Vector3 ls = transform.localScale;
            Quaternion range = transform.rotation;
            if (Approaching)
            {
                // The walk loops on the summed approach time.
                walk.SampleAnimation(gameObject, approachTime % walk.length);
                transform.SetPositionAndRotation(at, range);
                transform.localScale = ls;
                return;
            }
            if (AtStand)
            {
                bool wearing = phase == Phase.Wearing;
                Quaternion facing = stand.Front.rotation;
                // Turns from standStart to the stand's facing over the first 0.3 s of stand time.
                range = Quaternion.Slerp(standStart, facing, Mathf.SmoothStep(0f, 1f, StandElapsed / 0.3f));
                // The stand clip plays while the stow reports a pose; otherwise he
                // holds the neutral first frame of the walk.
                if (stow.At(StandElapsed, wearing, out var group, out _, out float at2))
                    standClip.SampleAnimation(gameObject, at2);
                else walk.SampleAnimation(gameObject, 0f);
                transform.SetPositionAndRotation(at, range);
                transform.localScale = ls;
                // The stow's gear pose is applied after the clip so the clip does not overwrite
                // it.
                stow.Apply(StandElapsed, wearing);
                return;
            }
            // Covers every bed-phase pose; the phase is Bed whenever the hero is neither
            // approaching nor at the stand.
            SamplePose(gameObject, bed, slot, landing, side, Elapsed, enter, sleep, exit, entranceRotation);
            PoseCovers(made, covers, Elapsed);
        }

        /// <summary>
        /// Drives the cloths from the bed timeline t. The made bed folds toward its foot from
        /// FoldFrom to FoldTo and unfolds from 4.1 to Length. The covers pull up from LieAt to
        /// PullTo and are thrown off between WakeAt and ThrowAt with a cubic ease-out. Only one is
        /// shown at a time: the covers from LieAt until ThrowAt, the made bed otherwise.
        /// </summary>
        public static void PoseCovers(GameObject made, GameObject covers, float t)
        {
            float S(float from, float to) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, t));
            bool down = t >= LieAt && t < ThrowAt;
            float made1 = t < WakeAt ? Mathf.Lerp(1f, Folded, S(FoldFrom, FoldTo)) : Mathf.Lerp(Folded, 1f, S(4.1f, Length));
            // Example: at t 3.15, halfway from WakeAt to ThrowAt, the throw is 1 − 0.5³ = 0.875
            // done, so the covers' scale is about 1 − 0.875 × 0.72 ≈ 0.37.
            float covers1 = t < WakeAt ? Mathf.Lerp(Folded, 1f, S(LieAt, PullTo))
                : Mathf.Lerp(1f, Folded, 1f - Mathf.Pow(1f - Mathf.InverseLerp(WakeAt, ThrowAt, t), 3f));
            if (made != null) { made.SetActive(!down); Fold(made.transform, made1, MadeFootZ); }
            if (covers != null)
            {
                covers.SetActive(down);
                // Covers flatten to 0.2 height when folded and reach full height when fully pulled
                // up.
                Fold(covers.transform, covers1, CoversFootZ, Mathf.Lerp(.2f, 1f, Mathf.InverseLerp(Folded, 1f, covers1)));
            }
        }
        // Shrinks the cloth along z toward its foot end and lowers it with its height.
        static void Fold(Transform cloth, float scale, float foot, float height = 1f)
        {
            cloth.localScale = new Vector3(1f, height, scale);
            // Example: scale 0.28, foot -0.53 and full height give z ≈ -0.38 and y ≈ 0.0086.
            cloth.localPosition = new Vector3(0f, .012f * (1f - scale) + MattressTop * (1f - height), foot * (1f - scale));
        }
        void ResetCovers()
        {
            // Full size at the foot offsets; visibility is restored separately.
            if (made != null) Fold(made.transform, 1f, MadeFootZ);
            if (covers != null) Fold(covers.transform, 1f, CoversFootZ);
        }

        /// <summary>Ends the rest; with land set and the hero in bed he is put back
        /// on his feet beside it.</summary>
        public void Cancel(bool land = true)
        {
            if (!IsActive) return;
            // Ending the time-lapse first restores the time scale and releases the movement hold.
            EndTimeLapse();
            bool wasBed = phase == Phase.Bed;
            IsActive = false;
            // Only the bed phase moves him; on the walk or at the stand he stays where he is.
            if (land && wasBed) transform.SetPositionAndRotation(landing, sideRotation);
            Cleanup();
        }

        void Finish()
        {
            // The normal end does not reposition him: after the bed with no stand, SamplePose has
            // already placed him at landing at t = Length.
            if (!IsActive) return;
            IsActive = false;
            Cleanup();
        }

        /// <summary>
        /// Undoes Begin: body-part poses, cloth size and visibility, animator and controller
        /// states, stowed gear and hand models, then clears the references for the next Begin.
        /// </summary>
        void Cleanup()
        {
            foreach (var (t, p, r, s) in saved)
                if (t != null) { t.localPosition = p; t.localRotation = r; t.localScale = s; }
            ResetCovers();
            if (covers != null) covers.SetActive(coversActive);
            if (made != null) made.SetActive(madeActive);
            if (animator != null) animator.enabled = animatorEnabled;
            if (controller != null)
            {
                Physics.SyncTransforms();
                controller.enabled = controllerEnabled;
            }
            stow?.Restore();
            stow = null;
            equipment?.RestoreHandModels();
            bed = slot = null;
            applyRest = null;
            route.Clear();
        }

        void EndTimeLapse()
        {
            // Returns at once when no time-lapse is running, so both Cancel and Update can call
            // it.
            if (timeLapse == null) return;
            timeLapse.End();
            timeLapse = null;
            Time.timeScale = previousTimeScale;
            GameUi.HoldMovement(this, false);
            // Input gathered during the hold must not carry over.
            if (input != null) { input.move = Vector2.zero; input.jump = input.roll = input.crouch = false; }
        }

        // Public so other drivers produce the same pose as this component.
        public static void SamplePose(GameObject hero, Transform bed, Transform slot,
            Vector3 landing, float side, float t, AnimationClip enter, AnimationClip sleep,
            AnimationClip exit, Quaternion? entrance = null)
        {
            // Picks the clip by t: enter up to TuckAt, sleep looped until WakeAt, then exit, each
            // clamped or wrapped to its length. It then restores the scale the clip may change and
            // places the root on five segments: landing to seat with a 0.06 hop by SitAt, seat to
            // slot by LieAt, held at slot until ThrowAt, back to seat by WakeSitAt, and out to
            // landing by Length.
            float S(float from, float to) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, t));
            // Seat is 0.25 out on his side at mattress height.
            Vector3 seat = bed.TransformPoint(new Vector3(side * .25f, MattressTop, -.12f));
            Quaternion seatRotation = Quaternion.LookRotation(bed.right * side, Vector3.up);
            var scale = hero.transform.localScale;
            if (t <= TuckAt) enter.SampleAnimation(hero, Mathf.Min(t, enter.length));
            else if (t < WakeAt) sleep.SampleAnimation(hero, (t - TuckAt) % sleep.length);
            else exit.SampleAnimation(hero, Mathf.Min(t - WakeAt, exit.length));
            hero.transform.localScale = scale;
            if (t <= SitAt)
            {
                // Example: at t = SitAt / 2 the eased fraction is 0.5, so he is midway with the
                // full 0.06 lift.
                hero.transform.SetPositionAndRotation(Vector3.Lerp(landing, seat, S(0f, SitAt)) + Vector3.up *
                    (.06f * Mathf.Sin(Mathf.PI * S(0f, SitAt))),
                    Quaternion.Slerp(entrance ?? seatRotation, seatRotation, S(0f, .3f)));
            }
            else if (t <= LieAt)
            {
                hero.transform.SetPositionAndRotation(Vector3.Lerp(seat, slot.position, S(SitAt, LieAt)),
                    Quaternion.Slerp(seatRotation, slot.rotation, S(SitAt, LieAt)));
            }
            else if (t < ThrowAt) hero.transform.SetPositionAndRotation(slot.position, slot.rotation);
            else if (t <= WakeSitAt)
            {
                hero.transform.SetPositionAndRotation(Vector3.Lerp(slot.position, seat, S(ThrowAt, WakeSitAt)),
                    Quaternion.Slerp(slot.rotation, seatRotation, S(ThrowAt, WakeSitAt)));
            }
            else hero.transform.SetPositionAndRotation(Vector3.Lerp(seat, landing, S(WakeSitAt, Length)), seatRotation);
        }
        /// <summary>
        /// Bed is reached through Update's default case; the stand phases are entered only when a
        /// stow exists.
        /// </summary>
        enum Phase { ToStand, Stowing, ToBed, Bed, BackToStand, Wearing }
    }
}
