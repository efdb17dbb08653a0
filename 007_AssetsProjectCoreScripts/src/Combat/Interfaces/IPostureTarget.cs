/*
 * Splits the combat reactions a target can offer into separate interfaces: posture, interruption,
 * parry response, launch or juggle, and knockback. A target implements only the ones that apply to
 * it, and callers can check each one on its own.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat.Interfaces
{
    public interface IPostureTarget
    {
        float PostureFraction { get; }
        bool IsPostureBroken { get; }
        bool TakePostureDamage(float amount, Vector3 sourcePosition);
    }

    /// <summary>A target that can be interrupted, and countered while it attacks.</summary>
    public interface IInterruptTarget
    {
        bool IsCounterable { get; }
        bool TakePoiseDamage(float force, Vector3 sourcePosition);
    }

    public interface IParryable
    {
        void OnParried(bool perfect, Vector3 parrierPosition);
    }

    public interface ILaunchReceiver
    {
        bool CanBeLaunched { get; }
        bool IsJuggled { get; }
        bool Launch(float height, float hang, Vector3 sourcePosition);
        void Spike(float speed);
    }

    public interface IKnockbackReceiver
    {
        bool IsInvulnerable { get; }
        void ApplyKnockback(Vector3 force);
    }
}
