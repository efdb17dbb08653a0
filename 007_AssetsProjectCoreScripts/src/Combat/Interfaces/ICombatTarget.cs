using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat.Interfaces
{
    /// <summary>Something the hero can aim at and lock on to.</summary>
    public interface ICombatTarget
    {
        Transform transform { get; }
        bool IsAlive { get; }
    }

    /// <summary>Whether enemies may pick it as a target right now.</summary>
    public interface ITargetable
    {
        bool IsTargetable { get; }
    }

    /// <summary>Scales how far enemies see it (crouching hides it).</summary>
    public interface IStealthTarget
    {
        float VisibilityMultiplier { get; }
    }
}
