using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>A friend of the hero (pet, guard) that enemy attacks can hit; see AllyTargets.</summary>
    public interface IAllyTarget
    {
        Transform Transform { get; }
        bool CanBeHit { get; }
        float HitRadius { get; }
        void TakeHit(float damage, Vector3 sourcePosition, float knockbackForce);
    }

    /// <summary>Something that flees or reacts near fire; see HeatReactiveTargets.</summary>
    public interface IHeatReactive
    {
        Transform HeatTransform { get; }
        void ReactToHeat(Vector3 source, float seconds);
    }
}
