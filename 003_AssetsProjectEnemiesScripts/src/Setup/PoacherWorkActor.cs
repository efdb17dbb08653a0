/*
 * Poses a humanoid rig by hand each frame while it greases a trap, then hands the rig back to its
 * Animator. Configure rebinds and disables the Animator, records every child's rest rotation,
 * finds the arm, torso and sling bones by name, and spawns the trap, pot and bench props under the
 * rig. LateUpdate feeds elapsed time to Sample, which resets the rest pose and runs two-bone IK
 * for both arms, using either an idle greasing loop or, after BeginWake, a startled reaction.
 * Release runs once, when the reaction ends, on death, or on a kill event for this object.
 * Configure must run before LateUpdate, since Sample uses rig and trap.
 */
using Assets.Project.Core.Scripts.Events;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts.Setup
{
    /// <summary>
    /// Makes the normal humanoid mesh perform a convincing grease-change by
    /// posing its real joints with IK rather than by animation-sample playback.
    /// </summary>
    public sealed class PoacherWorkActor : MonoBehaviour
    {
        /// <summary>
        /// Rest rotations are restored at the start of every Sample, so IK rotations never build up
        /// from frame to frame.
        /// </summary>
        private readonly Dictionary<Transform, Quaternion> rest = new();
        private readonly List<GameObject> props = new();
        private Animator animator;
        private Transform rig, leftUpper, leftLower, rightUpper, rightLower, upper, sling;
        private GameObject trap, pot, bench;
        /// <summary>
        /// Time.time stamps: t counts from wake once waking, otherwise from started.
        /// </summary>
        private float started, wake;
        private bool released, waking, leaveWorksite;
        private IDisposable killed;

        public bool WorkComplete => released;
        public bool TrapDropped { get; private set; }
        public float ContactError { get; private set; }

        public void Configure(Animator model, GameObject trapModel, GameObject greaseModel, GameObject benchModel)
        {
            animator = model;
            rig = animator.transform;
            // Rebind plus a zero-length Update puts the bones in their initial pose before it is
            // recorded; disabling the Animator keeps it from overwriting the IK pose.
            animator.Rebind();
            animator.Update(0f);
            animator.enabled = false;
            foreach (Transform transform in rig.GetComponentsInChildren<Transform>(true))
            {
                rest[transform] = transform.localRotation;
                if (transform.name == "left_arm") leftUpper = transform;
                else if (transform.name == "left_arm_bottom") leftLower = transform;
                else if (transform.name == "right_arm") rightUpper = transform;
                else if (transform.name == "right_arm_bottom") rightLower = transform;
                else if (transform.name == "body_top") upper = transform;
                else if (transform.name == "sling") sling = transform;
            }

            GameObject Make(GameObject prefab, string name)
            {
                var instance = Instantiate(prefab, rig);
                instance.name = name;
                foreach (var collider in instance.GetComponentsInChildren<Collider>()) collider.enabled = false;
                // Props move with the rig, so none of them may be static.
                foreach (var child in instance.GetComponentsInChildren<Transform>(true)) child.gameObject.isStatic = false;
                props.Add(instance);
                return instance;
            }
            trap = Make(trapModel, "TrapBeingGreased");
            // Keep the trap handheld against the working poacher rather than
            // as a dominating prop.
            trap.transform.localScale = Vector3.one * 0.45f;
            pot = Make(greaseModel, "GreasePot");
            bench = Make(benchModel, "TrapBench");
            pot.transform.localPosition = new Vector3(0.18f, 0.295f, 0.14f);
            bench.transform.localPosition = Vector3.zero;
            started = Time.time;
            // The handle is disposed in OnDestroy; only this event sets leaveWorksite, which keeps
            // the props after destruction.
            if (Application.isPlaying) killed = EventBus.Subscribe<EnemyKilledEvent>(e =>
            {
                if (e.Enemy == gameObject) { leaveWorksite = true; Release(); }
            });
            // Poses immediately so the idle pose is in place before the first LateUpdate.
            Sample(false, 0f);
        }

        /// <summary>
        /// A repeat call is ignored, so the wake timestamp is set only once.
        /// </summary>
        public void BeginWake() { if (!waking && !released) { waking = true; wake = Time.time; } }

        private void LateUpdate()
        {
            if (released) return;
            // Dying through health releases without setting leaveWorksite, so OnDestroy still
            // removes the props.
            var health = GetComponent<EnemyHealth>();
            if (health != null && health.CurrentHealth <= 0f) { Release(); return; }
            float t = waking ? Time.time - wake : Time.time - started;
            Sample(waking, t);
            // Every reaction curve has settled by 1 s, since the torso lean returns at t = 1.
            if (waking && t >= 1.1f) Release();
        }

        public void Sample(bool reacting, float t)
        {
            foreach (var kv in rest) if (kv.Key != null) kv.Key.localRotation = kv.Value;
            ContactError = 0f;
            // Set at 0.45 s, the same moment trapT reaches 1.
            TrapDropped = reacting && t >= 0.45f;
            if (sling != null) sling.gameObject.SetActive(reacting && t >= 0.6f);
            // Idle leans 9 degrees; reacting follows sin(t·π), so 9 at t = 0, -8 at t = 0.5, 9
            // again from t = 1.
            if (upper != null)
                upper.localRotation = rest[upper] * Quaternion.Euler(
                    reacting ? Mathf.Lerp(9f, -8f, Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI)) : 9f, 0f, 0f);

            float trapT = reacting ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.1f, 0.45f, t)) : 0f;
            trap.transform.localPosition = Vector3.Lerp(new Vector3(0f, .3f, .16f), new Vector3(.03f, .015f, .48f), trapT);
            trap.transform.localRotation = Quaternion.Euler(0f, trapT * 35f, 0f);
            // A period of about 1.26 s (2π/5) and an amplitude of 0.025 scrub the right hand in x
            // and z.
            float grease = Mathf.Sin(t * 5f);
            Vector3 leftTarget = new(-.08f, .33f, .16f), rightTarget = new(.06f + grease * .025f, .335f, .11f + grease * .025f);
            if (!reacting)
            {
                // Every 2.5 s the right hand eases toward the point above the pot for 0.45 s, back
                // for 0.45 s, then greases for 1.6 s; at loop 0.225, dip is 0.5.
                float loop = Mathf.Repeat(t, 2.5f);
                float dip = loop < .45f ? Mathf.SmoothStep(0f, 1f, loop / .45f)
                    : loop < .9f ? Mathf.SmoothStep(1f, 0f, (loop - .45f) / .45f) : 0f;
                rightTarget = Vector3.Lerp(rightTarget, new Vector3(.18f, .4f, .14f), dip);
            }
            if (reacting)
            {
                // A startled poacher brings both hands up guarding, then opens
                // out to a small fighting stance.
                leftTarget = Vector3.Lerp(leftTarget, new Vector3(-.13f, .29f, .02f), Mathf.Clamp01(t / .6f));
                // The right hand stays low at 0.22 until 0.6 s, then lifts to 0.30.
                rightTarget = Vector3.Lerp(rightTarget, new Vector3(.12f, t < .6f ? .22f : .30f, .02f), Mathf.Clamp01(t / .55f));
            }
            // side sets which way the pole pushes the elbow: -1 left, +1 right.
            Solve(leftUpper, leftLower, rig.TransformPoint(leftTarget), -1f);
            Solve(rightUpper, rightLower, rig.TransformPoint(rightTarget), 1f);
        }

        /// <summary>
        /// The end effector: 0.115 down the lower bone's local y axis.
        /// </summary>
        private static Vector3 Palm(Transform lower) => lower.TransformPoint(new Vector3(0f, -.115f, 0f));

        private void Solve(Transform top, Transform bottom, Vector3 target, float side)
        {
            if (top == null || bottom == null) return;
            // Bone lengths are measured from the current pose rather than fixed.
            float a = Vector3.Distance(top.position, bottom.position), b = Vector3.Distance(bottom.position, Palm(bottom));
            var delta = target - top.position;
            // Clamping keeps the target within reach, so y stays real and x never divides by zero;
            // with a = 0.3 and b = 0.25, d caps at 0.549.
            float d = Mathf.Clamp(delta.magnitude, .01f, a + b - .001f);
            Vector3 axis = delta.normalized;
            Vector3 pole = Vector3.ProjectOnPlane(rig.right * side * .4f - rig.up, axis).normalized;
            // Law of cosines: x is the elbow's distance along the shoulder-to-target axis, y its
            // offset along the pole; a = 0.3, b = 0.25, d = 0.4 gives x ≈ 0.234, y ≈ 0.187.
            float x = (a * a + d * d - b * b) / (2f * d);
            float y = Mathf.Sqrt(Mathf.Max(0f, a * a - x * x));
            Vector3 joint = top.position + axis * x + pole * y;
            // The upper bone turns first because that moves the elbow; the lower bone then aims
            // the palm from the elbow's new position.
            top.rotation = Quaternion.FromToRotation(bottom.position - top.position, joint - top.position) * top.rotation;
            bottom.rotation = Quaternion.FromToRotation(Palm(bottom) - bottom.position, target - bottom.position) * bottom.rotation;
            // Keeps the largest miss across both arms; it is nonzero when a target was out of
            // reach.
            ContactError = Mathf.Max(ContactError, Vector3.Distance(Palm(bottom), target));
        }

        private void Release()
        {
            if (released) return;
            released = true;
            foreach (var kv in rest) if (kv.Key != null) kv.Key.localRotation = kv.Value;
            if (sling != null) sling.gameObject.SetActive(true);
            // The poacher falls back to regular animation. The work props are
            // detached from the rig and left beside this actor.
            foreach (var item in props) if (item != null) item.transform.SetParent(transform.parent, true);
            if (animator != null) animator.enabled = true;
        }

        private void OnDestroy()
        {
            killed?.Dispose();
            // A killed poacher leaves its work props behind; otherwise this
            // actor must not leave a grease pot and bench behind.
            if (Application.isPlaying && leaveWorksite) return;
            foreach (var item in props)
            {
                if (item != null)
                {
                    if (Application.isPlaying) Destroy(item);
                    else DestroyImmediate(item);
                }
            }
        }
    }
}
