/*
 * Plays a scripted door gesture in which the hero walks up to a door, optionally turns a key, and
 * pushes. Enabling the component registers Begin as the shared DoorGesture.Handler. Begin checks
 * the request, records the neutral pose, disables the Animator and can spawn a key model. Update
 * first walks the character to a stand point and then drives the root along a timeline measured by
 * Elapsed. LateUpdate poses the bones through DoorRig, checks that the hand and key reached their
 * targets, and calls Commit at CommitAt. Cancel undoes all of this and invokes the request's
 * Finished callback.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Settings.InputSystem;
using Assets.Project.Player.Scripts.Combat;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Equipment;
using Assets.Project.Player.Scripts.Stats;

namespace Assets.Project.Player.Scripts.Interaction
{
	[DisallowMultipleComponent, DefaultExecutionOrder(180)]
	public sealed class PlayerDoorGesture : MonoBehaviour
	{
		/// <summary>
		/// ground is the floor point the timeline starts from, and it is reset when the approach
		/// ends. health is a snapshot taken so that any damage cancels the gesture. unlocked starts
		/// true for a plain push.
		/// </summary>
		DoorGesture.Request request; DoorRig rig; Animator animator; CharacterController controller; ThirdPersonController movement
		; PlayerStats stats; PlayerEquipment equipment; GameAssetsInputs input; AnimationClip walk; GameObject key
		; Vector3 ground, destination, initialPush, normal, keyRing, keyTip
		; Quaternion facing; bool approaching, animatorEnabled, unlocked; float approach, health; IDisposable loaded;

		public bool IsActive { get; private set; }
		public bool Committed { get; private set; }
		public float Elapsed { get; private set; }
		/// <summary>
		/// These values must match the duration used in RootPosition and DoorRig.Sample: 1.75 s
		/// with a key and 0.65 s without.
		/// </summary>
		public float CommitAt => request?.Unlock == true ? 1.75f : 0.65f;
		public Vector3 HandPosition => rig.HandPosition;
		public Vector3 ContactPosition => request.PushPoint();

		void Awake()
		{
			rig = new DoorRig(transform); animator = GetComponentInChildren<Animator>(); controller = GetComponent<CharacterController>()
			; movement = GetComponent<ThirdPersonController>(); stats = GetComponent<PlayerStats>(); equipment = GetComponent<PlayerEquipment>()
			; input = GetComponent<GameAssetsInputs>(); walk = Resources.Load<AnimationClip>("HeroInteractions/bed_walk");
		}

		void OnEnable()
		{
			// OnDisable clears the handler only while it still points at this instance's Begin, so
			// a registration made by another component survives.
			DoorGesture.Handler = Begin
			; loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Cancel(), null);
		}
		void OnDisable()
		{
			Cancel()
			; loaded?.Dispose()
			; if (DoorGesture.Handler == (Func<DoorGesture.Request, bool>)Begin) DoorGesture.Handler = null
			;
		}

		public bool Begin(DoorGesture.Request action)
		{
			// Each guard returns false without changing any state, so a refused request leaves the
			// hero untouched.
			if (IsActive || action?.Target == null || !rig.Valid || GameUi.IsWindowOpen || action.PushPoint == null || action.Normal == null) return false
			; if (movement && (movement.IsIncapacitated || movement.IsRolling || movement.IsAirborne || movement.Downed || movement.IsInWater)) return false
			; if (stats && stats.IsDead || GetComponent<CombatController>()?.IsAttacking == true || action.Valid?.Invoke() == false) return false
			; initialPush = action.PushPoint(); normal = action.Normal().normalized
			; if (Vector3.Distance(transform.position, initialPush) > action.Radius + .5f) return false
			; request = action; ground = transform.position; facing = Quaternion.LookRotation(-normal); destination = StandPoint(action.Unlock ? action.LockPoint : initialPush, normal, ground.y, action.Unlock ? .36f : .22f); movement?.CancelIdle()
			; PlayerLeverGesture.SampleNeutralPose(transform, animator, walk); rig.Capture()
			; animatorEnabled = animator && animator.enabled; if (animator) animator.enabled = false; equipment?.RestHandModels()
			; health = stats ? stats.CurrentHealth : 0f
			; if (action.Unlock && action.KeyModel)
			{
				// KeyGeometry measures the ring and tip points in the key model's own space, and
				// SampleKey uses them on every frame.
				key = Instantiate(action.KeyModel); key.name = "DoorKeyInPaw"
				; KeyGeometry(key.transform, out keyRing, out keyTip);
			}
			Elapsed = approach = 0f; approaching = true; unlocked = !action.Unlock; Committed = false; return IsActive = true;
		}

		void Update()
		{
			// Once the gesture is committed, Valid is no longer checked and only hard
			// interruptions cancel it. A move input above 0.2 in magnitude (0.04 squared) counts
			// as one.
			if (!IsActive) return
			; if (request.Target == null || !request.Target.gameObject.activeInHierarchy || !Committed && request.Valid?.Invoke() == false
				|| stats && (stats.IsDead || stats.CurrentHealth < health) || movement && (movement.Downed || movement.InCutscene || movement.IsStaggered)
				|| input && (input.move.sqrMagnitude > .04f || input.jump || input.roll))
			{
				Cancel();
				return;
			}
			// An open window freezes the gesture: time does not advance and nothing is moved.
			if (GameUi.IsWindowOpen) return; float delta = Time.deltaTime
			; if (approaching)
			{
				// The approach turns the hero at 540°/s and moves at 1.6 m/s. It ends within 3.5
				// cm and 2°, or cancels after 2.5 s.
				approach += delta
				; transform.rotation = Quaternion.RotateTowards(transform.rotation, facing, delta * 540f)
				; Move(Vector3.MoveTowards(transform.position, destination, delta * 1.6f))
				; if (Vector3.Distance(transform.position, destination) < .035f && Quaternion.Angle(transform.rotation, facing) < 2f)
				{
					approaching = false; ground = transform.position;
				}
				else if (approach > 2.5f) Cancel();
				return;
			}
			Elapsed += delta
			; Vector3 traveling = Committed && Elapsed < CommitAt + .55f ? request.Normal() : normal
			; Vector3 root = RootPosition(ground, request.LockPoint, initialPush, request.PushPoint(), normal, traveling, Elapsed, request.Unlock)
			; if (Elapsed < CommitAt + .55f) Move(root)
			; if (Elapsed < CommitAt + .55f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(-traveling), delta * 360f)
			; if (Elapsed >= CommitAt + 1f) Cancel();
		}

		void Move(Vector3 p)
		{
			// When the CharacterController is enabled, it moves the hero with collision, and
			// otherwise the hero is placed directly.
			if (controller && controller.enabled) controller.Move(p - transform.position); else transform.position = p;
		}

		void LateUpdate()
		{
			// The bones are posed here, after Update has moved the root, so the hand targets are
			// taken from the final root position for the frame.
			if (!IsActive || GameUi.IsWindowOpen) return; if (approaching)
			{
				SampleWalk(transform, walk, approach)
				; if (key)
				{
					SampleKey(key.transform, transform, request.LockPoint, keyRing, keyTip, 0f); rig.Sample(0f, key.transform.TransformPoint(keyRing), true, true, true);
				}
				return;
			}
			if (key)
			{
				// The key is shown only for the first 1.1 s, which is the key-turning phase.
				key.SetActive(Elapsed < 1.1f)
				; if (key.activeSelf) SampleKey(key.transform, transform, request.LockPoint, keyRing, keyTip, Elapsed);
			}
			bool useKey = request.Unlock && Elapsed < 1.1f
			; Vector3 target = useKey ? key ? key.transform.TransformPoint(keyRing) : request.LockPoint - transform.forward * .15f : request.PushPoint()
			; if (!useKey && Committed && Elapsed < CommitAt + .55f) SampleWalk(transform, walk, Elapsed * .65f)
			; rig.Sample(Elapsed, target, request.Unlock, useKey, Committed && Elapsed < CommitAt + .55f)
			; if (!unlocked && Elapsed >= .65f)
			{
				if ((key && Vector3.Distance(key.transform.TransformPoint(keyTip), request.LockPoint) > .025f) || Vector3.Distance(rig.HandPosition, target) > .035f)
				{
					Cancel(); return;
				}
				unlocked = true;
			}
			if (!Committed && Elapsed >= CommitAt)
			{
				// A commit needs the unlock to be done, the hand within 3.5 cm of the push point,
				// and Commit returning true.
				if (!unlocked || Vector3.Distance(rig.HandPosition, request.PushPoint()) > .035f || request.Commit?.Invoke() != true)
				{
					Cancel(); return;
				}
				// Elapsed is snapped back to CommitAt so the frame's overshoot does not shorten
				// the timeline after the commit.
				Committed = true; Elapsed = CommitAt;
			}
		}

		public void Cancel()
		{
			if (!IsActive) return
			; IsActive = false; rig.Restore(); if (animator) animator.enabled = animatorEnabled; equipment?.RestoreHandModels()
			; if (key) { key.SetActive(false); Destroy(key); key = null; }
			// The request is cleared before Finished runs, so the callback sees an idle component
			// and can begin a new gesture.
			; Action finished = request?.Finished; request = null; finished?.Invoke();
		}

		/// <summary>
		/// This offsets the contact point along the normal and drops it to the floor. For example,
		/// contact (0,1,0), normal (0,0,1), floor 0 and distance 0.22 give (0,0,0.22).
		/// </summary>
		public static Vector3 StandPoint(Vector3 contact, Vector3 normal, float floor, float distance = .22f)
		{
			Vector3 p = contact + normal * distance; p.y = floor; return p;
		}

		public static Vector3 RootPosition(Vector3 ground, Vector3 keyhole, Vector3 initial, Vector3 current, Vector3 normal, Vector3 movingNormal, float t, bool unlock)
		{
			const float validation = .65f
			; float duration = unlock ? 1.75f : validation
			; Vector3 keySetup;
			if (unlock && t < 1.55f)
			{
				// halfArc rises along a sine from 0.2 s to 0.65 s, holds at 1, then eases to 0
				// between 1.1 s and 1.5 s. The root rises only by the height of the keyhole above
				// 0.48 m: a keyhole 1.0 m above the ground lifts the root 0.52 m at the peak.
				float halfArc = t < validation ? Mathf.Sin(Mathf.InverseLerp(.20f, validation, t) * Mathf.PI * .5f) : 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.1f, 1.5f, t))
				; keySetup = Vector3.Lerp(ground, StandPoint(initial, normal, ground.y), Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.15f, 1.55f, t)))
				; keySetup.y += Mathf.Max(0, keyhole.y - ground.y - .48f) * halfArc
				; return keySetup;
			}
			// The root holds the first push stand until the duration ends, and after that it
			// follows the current push point and moving normal.
			Vector3 safetyStand = StandPoint(initial, normal, ground.y), pushStand = StandPoint(current, movingNormal, ground.y)
			; return t < duration ? safetyStand : pushStand;
		}

		public static void SampleWalk(Transform hero, AnimationClip clip, float time)
		{
			// The root position, rotation and scale are restored after sampling, so the clip moves
			// only child bones. Time wraps by the clip length.
			if (!clip) return; Vector3 pos = hero.position; Vector3 scale = hero.localScale; Quaternion rot = hero.rotation
			; clip.SampleAnimation(hero.gameObject, time % clip.length); hero.SetPositionAndRotation(pos, rot); hero.localScale = scale;
		}

		public static void KeyGeometry(Transform model, out Vector3 ring, out Vector3 tip)
		{
			// Bounds are collected in the model's local space from all eight corners of each
			// mesh's bounds. With no mesh, they stay zero-sized at the origin.
			bool first = false; Bounds b = new Bounds(); foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>())
			{
				if (!filter.sharedMesh) continue
				; Bounds m = filter.sharedMesh.bounds; for (int i = 0; i < 8; i++)
				{
					Vector3 corner = m.center + Vector3.Scale(m.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) ==0 ? -1 : 1))
					; Vector3 p = model.InverseTransformPoint(filter.transform.TransformPoint(corner))
					; if (!first) { b = new Bounds(p, Vector3.zero); first = true; } else b.Encapsulate(p);
				}
			}
			// The ring lies at 74% of the height and the tip 1.5 cm above the bottom, both on the
			// centre line of the key.
			ring = new Vector3(0, b.min.y + b.size.y * .74f, b.center.z); tip = new Vector3(0, b.min.y + .015f, b.center.z);
		}

		public static void SampleKey(Transform prop, Transform hero, Vector3 keyhole, Vector3 ring, Vector3 tip, float t)
		{
			// The key twists up to 65° about its axis, peaking near 0.875 s between 0.65 s and 1.1
			// s.
			Quaternion carry = hero.rotation * Quaternion.Euler(-90, 0, 0) * Quaternion.AngleAxis(65 * Mathf.Sin(Mathf.InverseLerp(.65f,1.1f,t) * Mathf.PI), Vector3.up)
			; Quaternion rotation = Quaternion.Slerp(hero.rotation, carry, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.20f,.65f,t)))
			; Vector3 startRing = hero.TransformPoint(new Vector3(.06f,.34f + .10f * Mathf.SmoothStep(0,1,t / .2f),.16f))
			; Vector3 finalRing = keyhole + carry * (ring - tip)
			; Vector3 ringPosition = Vector3.Lerp(startRing, finalRing, Mathf.SmoothStep(0,1,Mathf.InverseLerp(.2f,.65f,t)))
			; prop.SetPositionAndRotation(ringPosition - rotation * ring, rotation);
		}
	}

	public sealed class DoorRig
	{
		readonly Transform root, torso, head, arm, forearm, left, leftForearm, hips, upper, legL, kneeL, legR, kneeR
		; readonly List<(Transform part, Vector3 position, Quaternion rotation)> rest = new()
		; readonly Vector3 paw = new Vector3(0, -.155f, .01f);
		public bool Valid => arm && forearm; public Vector3 HandPosition => forearm.TransformPoint(paw)
		; public Vector3 LeftHandPosition => leftForearm.TransformPoint(paw);

		public DoorRig(Transform hero)
		{
			// Bones are found by exact name among all children, inactive ones included, and the
			// first match wins.
			root = hero; Transform c(string n) { foreach (Transform t in hero.GetComponentsInChildren<Transform>(true)) if (t.name == n) return t; return null; }
			; torso = c("torso"); head = c("head"); arm = c("right_arm"); forearm = c("right_arm_bottom"); left = c("left_arm"); leftForearm = c("left_arm_bottom")
			; hips = c("body_bottom"); upper = c("body_top"); legL = c("left_leg"); kneeL = c("left_leg_bottom"); legR = c("right_leg"); kneeR = c("right_leg_bottom"); Capture();
		}
		public void Capture()
		{
			// Missing bones are skipped, so Restore touches only the bones found in the rig.
			rest.Clear(); foreach (Transform t in new[] { torso, head, arm, forearm, left, leftForearm, hips, upper, legL, kneeL, legR, kneeR })
				if (t) rest.Add((t, t.localPosition, t.localRotation));
		}
		public void Restore() { foreach (var (t, p, r) in rest) if (t) { t.localPosition = p; t.localRotation = r; } }

		public void Sample(float t, Vector3 target, bool unlock, bool key, bool walking = false)
		{
			// The leg pose sampled from the walk clip is saved before Restore and reapplied
			// afterwards, so walking legs survive the reset to rest.
			var walkPose = walking ? new[] { (hips, hips.localPosition, hips.localRotation), (legL, legL.localPosition, legL.localRotation), (kneeL, kneeL.localPosition, kneeL.localRotation), (legR, legR.localPosition, legR.localRotation), (kneeR, kneeR.localPosition, kneeR.localRotation) } : null
			; Restore(); if (!Valid) return; float duration = unlock ? 1.75f : .65f
			; float commit = key ? 1 : Mathf.SmoothStep(0, 1, Mathf.InverseLerp(unlock ? 1.1f : .12f, duration, t)) * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(duration + .55f, duration + .85f, t)))
			; torso.localRotation = Quaternion.Euler(key ? 16 : 28 * commit, 0, 0) * torso.localRotation; head.localPosition += Vector3.back * .15f * commit
			; head.localRotation = Quaternion.Euler(-10 * commit, key ? -8 : 0, 0) * head.localRotation
			; if (key && t > .2f)
			{
				// The left leg lifts up to 30° at about 0.775 s, and the knee bends 1.5 times as
				// far.
				float lift = Mathf.Sin(Mathf.InverseLerp(.2f, 1.35f, t) * Mathf.PI) * 30
				; legL.localRotation *= Quaternion.Euler(-lift, 0, 0); kneeL.localRotation *= Quaternion.Euler(lift * 1.5f, 0, 0);
			}
			if (walkPose != null) foreach (var pose in walkPose) { pose.Item1.localPosition = pose.Item2; pose.Item1.localRotation = pose.Item3; }
			Aim(arm, forearm, target, root.right - root.forward * .3f, commit)
			; Aim(left, leftForearm, key ? root.TransformPoint(new Vector3(-.12f,.44f,.18f)) : target - root.right * .18f, -root.right - root.forward * .3f, commit);
		}

		void Aim(Transform a, Transform b, Vector3 target, Vector3 hint, float weight)
		{
			// The solved rotations are blended from the previous ones by weight, so a weight of 0
			// leaves the arm as it was.
			if (!a || !b) return; var old = a.localRotation; var old2 = b.localRotation
			; PettingRig.Solve(a, b, b.TransformPoint(paw), target, hint); a.localRotation = Quaternion.Slerp(old, a.localRotation, weight)
			; b.localRotation = Quaternion.Slerp(old2, b.localRotation, weight);
		}
	}
}
