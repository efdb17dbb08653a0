using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    /// <summary>Something a ladder entrance can put on the ladder.</summary>
    public interface ILadderClimber
    {
        bool CanClimb { get; }
        bool BeginClimb(Transform lower, Transform upper, Transform lowerLanding, Transform upperLanding,
                        float rungSpacing, float rungForwardOffset, bool descending);
    }
}
