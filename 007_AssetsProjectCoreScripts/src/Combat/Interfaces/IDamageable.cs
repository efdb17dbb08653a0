using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat.Interfaces
{
    /// <summary>Anything that takes damage from a hit.</summary>
    public interface IDamageable
    {
        void TakeDamage(float amount, Vector3 sourcePosition, float knockbackForce = 0f);
    }

    /// <summary>A target whose guard resolves an attack before the damage lands.</summary>
    public interface IAttackReceiver
    {
        GuardResult ReceiveAttack(float amount, Vector3 sourcePosition, float knockbackForce, bool unblockable = false, float postureDamage = -1f);
    }

    public interface IHazardReceiver
    {
        void ReceiveHazard(float amount, Vector3 sourcePosition, float knockbackForce, bool ignoreInvulnerability = false);
    }

    /// <summary>A hazard hit that also sets the target burning or bleeding for some seconds.</summary>
    public interface IHazardEffectReceiver
    {
        void ReceiveHazardEffects(float amount, Vector3 sourcePosition, float knockbackForce, bool ignoreInvulnerability, float burnSeconds, float bleedSeconds);
    }

    public interface IEnvironmentalDamageReceiver
    {
        void ReceiveEnvironmentalDamage(float amount, Vector3 source);
    }

    /// <summary>Told where a hit landed on it.</summary>
    public interface IHitPointReceiver
    {
        void NoteHitPoint(Vector3 point);
    }
}
