/*
 * Poses a humanoid rig from code instead of an Animator. Initialize disables child Animators and
 * records each descendant by name along with its rest rotation. Sample resets every joint to rest,
 * shows or hides the two swords, and then applies one motion's rotation offsets as a function of
 * time. For the crank motion it spins the wheel, takes palm targets on the rim from CrankPalm, and
 * has Reach solve a two-bone arm for each side. Bone names that are missing are skipped.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Assets.Project.NPCs.Scripts;
/// <summary>Code-driven humanoid actor posed procedurally, with a two-bone
/// reach that keeps the palms on the crank wheel.</summary>
public sealed class GuardChangeActor : MonoBehaviour
{
	public enum Motion { Idle, Walk, Strike, Crank, Hurt, Give, Rest }
	public Transform Wheel, Sword, HandSword, BackSword;
	/// <summary>
	/// In the wheel parent's local units, since the offset is added to Wheel.localPosition.
	/// </summary>
	public const float WheelRadius = 0.27f;
	/// <summary>
	/// Degrees per unit of time: at time 1.5 the wheel sits at -90 degrees.
	/// </summary>
	public const float WheelSpeed = 60f;
	public Motion Current { get; private set; }
	public float Phase { get; private set; }
	/// <summary>
	/// Only updated by the crank motion; other motions leave the last values in place.
	/// </summary>
	public Vector3 RightPalm { get; private set; }
	public Vector3 LeftPalm { get; private set; }
	public bool RightContact { get; private set; }
	public bool LeftContact { get; private set; }
	/// <summary>
	/// Keyed by name, so when two descendants share a name the last one found wins.
	/// </summary>
	private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
	private readonly Dictionary<Transform, Quaternion> rest = new Dictionary<Transform, Quaternion>();
	public void Initialize()
	{
		// A non-empty map means initialization has already run.
		if (bones.Count > 0) return;
		foreach (Animator playerRig in GetComponentsInChildren<Animator>()) playerRig.enabled = false;
		foreach (Transform t in GetComponentsInChildren<Transform>(true))
			if (t != transform) { bones[t.name] = t; rest[t] = t.localRotation; }
	}
	private void Rotate(string bone, Vector3 euler)
	{
		// The offset is composed with the rest rotation instead of being accumulated, which
		// depends on Sample resetting joints first.
		Transform t; if (bones.TryGetValue(bone, out t)) t.localRotation = rest[t] * Quaternion.Euler(euler);
	}
	public void Sample(Motion motion, float time)
	{
		Initialize(); Current = motion; Phase = time;
		// Without this reset, the previous motion's offsets would remain. The null test skips
		// destroyed bones.
		foreach (KeyValuePair<Transform, Quaternion> joint in rest) if (joint.Key != null) joint.Key.localRotation = joint.Value;
		// The sword is in hand for Idle, Walk, Strike and Give, on the back for Crank and Hurt,
		// and hidden in Rest.
		bool swordInHand = motion != Motion.Crank && motion != Motion.Rest && motion != Motion.Hurt;
		if (HandSword != null) HandSword.gameObject.SetActive(swordInHand);
		if (BackSword != null) BackSword.gameObject.SetActive(!swordInHand && motion != Motion.Rest);
		float wave = time * Mathf.PI * 2f;
		if (motion == Motion.Walk)
		{
			// The legs swing opposite each other, and each knee bends only in its own half of the
			// cycle.
			float step = Mathf.Sin(wave * 1.25f);
			Rotate("right_leg", new Vector3(step * 25f, 0f, 0f));
			Rotate("left_leg", new Vector3(-step * 25f, 0f, 0f));
			Rotate("right_leg_bottom", new Vector3(Mathf.Max(0f, -step) * 22f, 0f, 0f));
			Rotate("left_leg_bottom", new Vector3(Mathf.Max(0f, step) * 22f, 0f, 0f));
			Rotate("right_arm", new Vector3(-step * 12f, 0f, -6f));
			Rotate("left_arm", new Vector3(step * 18f, 0f, 6f));
		}
		else if (motion == Motion.Crank && Wheel != null)
		{
			Rotate("body_top", new Vector3(3f + Mathf.Sin(wave) * 1.2f, Mathf.Sin(wave) * 1.5f, 0f));
			Wheel.localRotation = Quaternion.Euler(0f, 0f, -time * WheelSpeed);
			bool rightContact; RightPalm = CrankPalm(true, time, out rightContact); RightContact = rightContact;
			bool leftContact; LeftPalm = CrankPalm(false, time, out leftContact); LeftContact = leftContact;
			Reach("right", RightPalm); Reach("left", LeftPalm);
		}
		else if (motion == Motion.Strike)
		{
			// Rise, whip forward, then recover.
			float upper, lower, body;
			// Phases: raise to -82 by 0.2, whip to 28 by 0.42, follow through to 38 by 0.55, then
			// recover to -8 by 0.8. SmoothStep clamps, so the pose holds after that.
			if (time < .2f) { float t = Mathf.SmoothStep(0f, 1f, time / .2f); upper = Mathf.Lerp(-8f, -82f, t); lower = Mathf.Lerp(-5f, -12f, t); body = -18f * t; }
			else if (time < .42f) { float t = Mathf.SmoothStep(0f, 1f, (time - .2f) / .22f); upper = Mathf.Lerp(-82f, 28f, t); lower = Mathf.Lerp(-12f, -20f, t); body = Mathf.Lerp(-18f, 12f, t); }
			else if (time < .55f) { float t = Mathf.SmoothStep(0f, 1f, (time - .42f) / .13f); upper = Mathf.Lerp(28f, 38f, t); lower = -20f; body = 12f; }
			else { float t = Mathf.SmoothStep(0f, 1f, (time - .55f) / .25f); upper = Mathf.Lerp(38f, -8f, t); lower = Mathf.Lerp(-20f, -5f, t); body = Mathf.Lerp(12f, 0f, t); }
			Rotate("body_top", new Vector3(4f, body, 0f));
			Rotate("right_arm", new Vector3(upper, 0f, -9f));
			Rotate("right_arm_bottom", new Vector3(lower, 0f, 0f));
		}
		else if (motion == Motion.Hurt)
		{
			// Leans back to a peak of -18 at time 0.325, is upright again by 0.65 and stays there.
			Rotate("body_top", new Vector3(-18f * Mathf.Sin(Mathf.Clamp01(time / .65f) * Mathf.PI), 0f, -8f));
		}
		else if (motion == Motion.Give)
		{
			float raise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(time / .7f));
			Rotate("right_arm", new Vector3(-65f * raise, 0f, -10f));
			Rotate("right_arm_bottom", new Vector3(-20f * raise, 0f, 0f));
		}
		else if (motion == Motion.Rest)
		{
			Rotate("body_top", new Vector3(18f, 0f, 0f));
			Rotate("head", new Vector3(22f, 0f, 0f));
		}
		else Rotate("body_top", new Vector3(3f + Mathf.Sin(wave * .35f), 0f, 0f));
	}
	public Vector3 CrankPalm(bool right, float time, out bool contact)
	{
		// Two-unit cycle, with the left hand one unit behind so the hands alternate. At time 0.5,
		// right p = 0.5 and gives 45 degrees in contact; left p = 1.5 and gives 135 degrees lifted
		// 0.075.
		float p = Mathf.Repeat(time + (right ? 0 : 1), 2f);
		contact = p <= 1f;
		// On the rim the angle moves with the wheel; off the rim it eases back to the start angle.
		float arc = p <= 1f ? p : 1f - Mathf.SmoothStep(0f, 1f, p - 1f);
		float degrees = Mathf.Lerp(right ? 75 : 165, right ? 15 : 105, arc) * Mathf.Deg2Rad;
		float lift = contact ? 0f : Mathf.Sin((p - 1f) * Mathf.PI) * .075f;
		Vector3 z = new Vector3(Mathf.Cos(degrees) * WheelRadius, Mathf.Sin(degrees) * WheelRadius, -.025f - lift);
		// Needs Wheel and its parent; Sample only calls this when Wheel is set.
		return Wheel.parent.TransformPoint(Wheel.localPosition + z);
	}
	private void Reach(string side, Vector3 target)
	{
		Transform shoulder, elbow, wrist;
		if (!bones.TryGetValue(side + "_arm", out shoulder) || !bones.TryGetValue(side + "_arm_bottom", out elbow) ||
			!bones.TryGetValue(side + "_hand", out wrist)) return;
		// Bone lengths come from the current pose; the forearm is extended to
		// the palm centre.
		float upper = Vector3.Distance(shoulder.position, elbow.position);
		float wristToPalm = Vector3.Distance(elbow.position, wrist.position) + .0352f;
		if (upper < .001f || wristToPalm < .001f) return;
		Vector3 toTarget = target - shoulder.position;
		// Kept just short of full length so a triangle exists. With upper 0.3, forearm 0.3 and a
		// target 0.8 away, reach is 0.599.
		float reach = Mathf.Clamp(toTarget.magnitude, .01f, upper + wristToPalm - .001f);
		Vector3 axis = toTarget.normalized;
		// Pole hint: the elbow goes outward to the actor's side and downward.
		Vector3 outward = Vector3.ProjectOnPlane(transform.right * (side == "right" ? .32f : -.32f) - transform.up, axis).normalized;
		// Law of cosines. With upper = forearm = 0.3 and reach 0.4, along = 0.2 and height ≈
		// 0.224.
		float along = (upper * upper + reach * reach - wristToPalm * wristToPalm) / (2f * reach);
		float height = Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));
		Vector3 elbowTarget = shoulder.position + axis * along + outward * height;
		Vector3 upperDir = (elbowTarget - shoulder.position).normalized;
		Vector3 foreDir = (target - elbowTarget).normalized;
		Vector3 bend = Vector3.Cross(upperDir, foreDir).normalized;
		// Flipped to agree with the actor's right, so both arms bend the same way.
		if (Vector3.Dot(bend, transform.right) < 0f) bend = -bend;
		// The bone's local up is set to -upperDir and the bend axis fixes its roll.
		shoulder.rotation = Quaternion.LookRotation(Vector3.Cross(bend, -upperDir), -upperDir);
		elbow.rotation = Quaternion.LookRotation(Vector3.Cross(bend, -foreDir), -foreDir);
		wrist.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, foreDir), -foreDir);
	}
}
