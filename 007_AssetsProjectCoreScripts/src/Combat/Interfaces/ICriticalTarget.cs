using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat.Interfaces
{
    /// <summary>A target that can take a critical (riposte) once its posture is broken.</summary>
    public interface ICriticalTarget
    {
        Transform transform { get; }
        bool IsStaggered { get; }
        bool IsOpenToCritical { get; }
        void BeginCritical();
        void ReceiveCritical(float damage, Vector3 sourcePosition, float knockbackForce);
    }

    /// <summary>A target that plays its own reaction to the critical being executed on it.</summary>
    public interface ICriticalExecutionTarget
    {
        void BeginExecution(CriticalReactionKind reaction, float releaseAfter, Vector3 attacker);
        void EndExecution();
    }

    /// <summary>How a critical's victim reacts. The attacker picks it from the weapon.</summary>
    public enum CriticalReactionKind
    {
        None,
        Knockback,
        Blast,
        Impaled,
        ThreeImpacts,
        Anticipation,
        // The bare-handed, claw and bow criticals push the victim back.
        Push = Knockback
    }
}
