/*
 * Supplies stateless easing functions over a normalized time t, plus a fixed set of timing marks
 * for one scripted descent. Each function pins its value outside the 0 to 1 range, so callers can
 * pass raw elapsed-over-duration without clamping first.
 */
using UnityEngine;

namespace Assets.Project.Core.Scripts.Animation
{
    /// <summary>
    /// 程序化动画用的过渡曲线。
    /// </summary>
    public static class MotionCurves
    {
        public const float Tau = 2f * Mathf.PI;

        /// <summary>
        /// 首尾速度为零的平滑步（smoothstep）。
        /// </summary>
        public static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Computes 3t² − 2t³: t = 0.25 gives 0.15625 and t = 0.5 gives 0.5.
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// 0→1→0 的单拱，中点最大，首尾为零。
        /// </summary>
        public static float Hop(float t)
        {
            // Computes 4t(1 − t), which peaks at 1 when t = 0.5; t = 0.25 gives 0.75.
            return t <= 0f || t >= 1f ? 0f : 4f * t * (1f - t);
        }

        /// <summary>
        /// 到位曲线：先越位再弹回。
        /// </summary>
        public static float Overshoot(float t)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            // A damped cosine around 1: it crosses 1 near t ≈ 0.17, peaks at about 1.15 near t ≈
            // 0.28, and is within about 0.01 of 1 by t = 0.5.
            return 1f - Mathf.Exp(-6f * t) * Mathf.Cos(9f * t);
        }
    }

    /// <summary>
    /// 守墓人退场动作的关键时刻（Leap、Apex、Impact 为归一化时间）与总时长。
    /// </summary>
    public static class GravekeeperDescendTimes
    {
        /// <summary>
        /// Leap &lt; Apex &lt; Impact. Scaled by Length, Impact falls at 0.95 × 1.5 = 1.425.
        /// </summary>
        public const float Leap = 0.42f;
        public const float Apex = 0.7f;
        public const float Impact = 0.95f;
        public const float Length = 1.5f;
    }
}
