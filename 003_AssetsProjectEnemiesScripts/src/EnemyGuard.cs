/*
 * Gives an enemy a timed shield guard that opens while it chases an engaged target and filters
 * attacks before they reach EnemyHealth. Update opens each guard and refills its posture budget,
 * LateUpdate poses the left arm, and ReceiveAttack reads the same start time to choose parry,
 * block or pass-through. started marks the current guard (negative infinity means none); next is
 * the earliest time another may begin.
 */
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Audio;
using UnityEngine;

namespace Assets.Project.Enemies.Scripts {

[DisallowMultipleComponent]
public sealed class EnemyGuard : MonoBehaviour, IAttackReceiver
{
    public const float Preparation = .55f; public const float ParryWindow = .12f;
    public const float GuardEnd = 1.5f;    public const float Recovery = 2.4f;
    private EnemyBrain brain; private EnemyHealth health; private float started = float.NegativeInfinity, next = GuardEnd; private Transform arm, forearm; private float budget;
    public bool Holding => enabled && Time.time - started < GuardEnd;
    public bool Blocking => Holding && Time.time - started >= Preparation;
    private void Awake() { brain = GetComponent<EnemyBrain>(); health = GetComponent<EnemyHealth>(); }
    private void Update() {
        if (brain == null || !brain.IsEngaged || brain.currentState != EnemyBrain.State.Chase
            || brain.IsStaggered || health == null || !health.IsAlive) { started = float.NegativeInfinity; return; }
        if (Time.time < next) return;
        // A guard lasts 1.5 s and is followed by 2.4 s of recovery, so guards open every 3.9 s
        // during a steady chase.
        started = Time.time; next = Time.time + GuardEnd + Recovery; budget = 32f;
        Sfx.Play("core:shield_raise", transform.position);
    }
    private void LateUpdate() { if (Holding) SampleVisual(Time.time - started); }
    public void SampleVisual(float elapsed)
    {
        if (arm == null) { foreach (Transform t in GetComponentsInChildren<Transform>(true)) { if (t.name == "left_arm") arm = t; if (t.name == "left_arm_bottom") forearm = t; } }
        // W eases from 0 to 1 over the first 0.55 s, holds at 1, then eases back to 0 between 1.3
        // s and 1.5 s.
        float W = Mathf.SmoothStep(0, 1, elapsed / Preparation) * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(GuardEnd - 0.2f, GuardEnd, elapsed)));
        if (arm != null) arm.localRotation = Quaternion.Slerp(arm.localRotation, Quaternion.Euler(-65f, 0, 25), W);
        if (forearm != null) {
            Quaternion world = transform.rotation * Quaternion.Euler(0, 90, 0);
            forearm.localRotation = Quaternion.Slerp(forearm.localRotation, Quaternion.Inverse(forearm.parent.rotation) * world, W);
        }
    }
    public GuardResult ReceiveAttack(float damage, Vector3 sourcePosition, float knockbackForce, bool unblockable = false, float postureDamage = -1f)
    {
        // Heavier hits spend more of the guard before it fails.
        Vector3 d = sourcePosition - transform.position; d.y = 0;
        // A source at the enemy's own position never counts as frontal.
        bool frontal = d.sqrMagnitude > 0.001f && Vector3.Dot(transform.forward, d.normalized) > 0.35f;
        if (Blocking && frontal)
        {
            float e = Time.time - started;
            // Perfect parry: the first EnemyGuard.ParryWindow seconds of the block.
            if (!unblockable && e < Preparation + ParryWindow) { started = float.NegativeInfinity; Sfx.Play("core:parry_perfect", transform.position); return GuardResult.Parried; }
            // Example: 10-damage hits take the budget from 32 to 22, 12, 2, then -8, so the fourth
            // one breaks the guard. A zero-posture hit still costs 1.
            budget -= Mathf.Max(1, postureDamage < 0 ? damage : postureDamage);
            if (!unblockable && budget > 0) { Sfx.Play("core:shield_block", transform.position); return GuardResult.Blocked; }
            started = float.NegativeInfinity; next = Time.time + Recovery; brain?.OnParried(true, sourcePosition); Sfx.Play("core:guard_break", transform.position);
        }
        // Hits from behind, outside Blocking, unblockable hits and guard breaks all fall through
        // to health.
        health?.TakeDamage(damage, sourcePosition, knockbackForce);
        return GuardResult.None;
    }
}
}
