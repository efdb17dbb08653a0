namespace Assets.Project.UI.Scripts.Windows.Common;

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Picks the panel a d-pad, arrow key, or stick tilt reaches from the current one: what lines up
/// with it first, falling back on whatever lies that way.
///
/// Generic over rects, so it serves any set of panels laid out in one space.
/// </summary>
public static class SpatialNavigation
{
    /// <summary>
    /// The smallest step along the direction a candidate must lie to count.
    /// </summary>
    private const float MinStep = 1f;

    /// <summary>
    /// How much an off-axis gap between the panels counts against a candidate.
    /// </summary>
    private const float OffAxisGapWeight = 3f;

    /// <summary>
    /// How much a candidate's off-axis centre offset counts against it.
    /// </summary>
    private const float CenterOffsetWeight = 0.35f;

    /// <summary>
    /// The panel the step reaches, or -1 when none lies that way.
    ///
    /// Prefers what lines up with the direction rather than what is also close sideways, so the
    /// walk holds a row or column instead of climbing along the neighbours diagonal to it. Only
    /// with no panel in line does it take the nearest across; ties go to the lower index.
    /// </summary>
    public static int FindNeighbor(Rect from, IReadOnlyList<Rect> candidates, Vector2Int direction)
    {
        // A zero direction has no axis to step along.
        if (candidates == null || direction == Vector2Int.zero)
        {
            return -1;
        }

        // With both x and y set, x wins and y is ignored.
        bool horizontal = direction.x != 0;

        float side = horizontal ? Mathf.Sign(direction.x) : Mathf.Sign(direction.y);

        int best = -1;
        float bestScore = float.MaxValue;
        bool found = false;

        for (int i = 0; i < candidates.Count; i++)
        {
            Rect rect = candidates[i];

            // Zero-sized rects, such as collapsed panels, are never chosen.
            if (rect.width <= 0f || rect.height <= 0f)
            {
                continue;
            }

            Vector2 delta = rect.center - from.center;

            // Centres must be at least MinStep (1) ahead, which drops panels behind or directly
            // alongside.
            float step = (horizontal ? delta.x : delta.y) * side;

            if (step < MinStep)
            {
                continue;
            }

            // The space between the two rects across the direction; zero when they overlap.
            float gap = horizontal ? IntervalGap(from.yMin, from.yMax, rect.yMin, rect.yMax) : IntervalGap(from.xMin, from.xMax, rect.xMin, rect.xMax);

            float offset = Mathf.Abs(horizontal ? delta.y : delta.x);

            // Overlapping on the off axis counts as in line and wins outright, so rows of
            // unequal height still line up.
            bool inLine = gap <= 0f;

            // Once an in-line panel is found, panels out of line are never considered.
            if (found && !inLine)
            {
                continue;
            }

            // For example, step 100, gap 0, offset 20 scores 107; step 60, gap 10, offset 50
            // scores 107.5.
            float score = step + (gap * OffAxisGapWeight) + (offset * CenterOffsetWeight);

            // The first in-line panel replaces an out-of-line best whatever its score; a strict
            // less-than keeps the earlier index on ties.
            if ((inLine && !found) || score < bestScore)
            {
                bestScore = score;
                best = i;
                found = inLine;
            }
        }

        return best;
    }

    private static float IntervalGap(float aMin, float aMax, float bMin, float bMax)
    {
        // Touching edges count as overlapping and give 0.
        if (bMax < aMin)
        {
            return aMin - bMax;
        }

        if (bMin > aMax)
        {
            return bMin - aMax;
        }

        return 0f;
    }

    /// <summary>The grid direction a stick leans: whichever of x and y is larger, as one step, or zero at rest.</summary>
    public static Vector2Int DirectionOf(Vector2 stick, float threshold = 0.5f)
    {
        // Compared squared, so the default needs a stick length of at least 0.5: (0.3, 0.3) is
        // about 0.42 and gives zero.
        if (stick.sqrMagnitude < threshold * threshold)
        {
            return Vector2Int.zero;
        }

        // An exact diagonal goes horizontal.
        if (Mathf.Abs(stick.x) >= Mathf.Abs(stick.y))
        {
            return new Vector2Int(stick.x > 0f ? 1 : -1, 0);
        }

        // Screen y grows down, and a panel's grid y with it: leaning up is -1.
        return new Vector2Int(0, stick.y > 0f ? -1 : 1);
    }

    /// <summary>
    /// The panel whose centre is nearest a point, or -1 with none.
    /// </summary>
    public static int Nearest(Vector2 point, IReadOnlyList<Rect> candidates)
    {
        int best = -1;
        float bestDistance = float.MaxValue;

        for (int i = 0; i < candidates.Count; i++)
        {
            if (candidates[i].width <= 0f || candidates[i].height <= 0f)
            {
                continue;
            }

            // Squared distance ranks the same without a square root; ties keep the lower index.
            float distance = (candidates[i].center - point).sqrMagnitude;

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }

        return best;
    }
}
