using System;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>When an NPC sleeps and when they are out. Hours run 0..24 and the intervals may cross midnight,
    /// which is why there is no plain "hour >= wake" test anywhere.</summary>
    [Serializable]
    public struct NpcHours
    {
        [Tooltip("Sai do posto e vai para casa.")]
        public float leave;

        [Tooltip("Vai para a cama.")]
        public float bed;

        [Tooltip("Acorda.")]
        public float wake;

        [Tooltip("Sai de casa de volta para o posto.")]
        public float depart;

        public NpcHours(float leave, float bed, float wake, float depart)
        {
            this.leave = leave;
            this.bed = bed;
            this.wake = wake;
            this.depart = depart;
        }
    }

    /// <summary>A routine's intervals.</summary>
    public static class NpcSchedule
    {
        /// <summary>What an NPC is doing at a given hour.</summary>
        public static NpcActivity At(float hour, NpcHours hours)
        {
            // Checked in the order evening, sleep, morning; whatever is left is work, which runs
            // from depart to leave. If intervals overlap, the earlier check wins.
            hour = Wrap(hour);
            if (Between(hour, hours.leave, hours.bed)) return NpcActivity.Evening;
            if (Between(hour, hours.bed, hours.wake)) return NpcActivity.Sleep;
            if (Between(hour, hours.wake, hours.depart)) return NpcActivity.Morning;
            return NpcActivity.Work;
        }

        /// <summary>Whether the intervals form a day.</summary>
        public static bool IsValid(NpcHours hours)
        {
            float leave = Wrap(hours.leave);
            float bed = Wrap(hours.bed);
            float wake = Wrap(hours.wake);
            float depart = Wrap(hours.depart);
            // Each gap is wrapped, so one that crosses midnight is still positive. With leave 18,
            // bed 22, wake 6 and depart 8 the gaps are 4, 8, 2 and 10, which sum to 24. Hours out
            // of order add up to 48 instead.
            float evening = Wrap(bed - leave);
            float night = Wrap(wake - bed);
            float morning = Wrap(depart - wake);
            float work = Wrap(leave - depart);
            return evening > 0f && night > 0f && morning > 0f && work > 0f
                && Mathf.Abs(evening + night + morning + work - 24f) < 1e-2f;
        }

        /// <summary>Whether a moment falls in the interval, midnight crossings included.</summary>
        public static bool Between(float hour, float from, float to)
        {
            hour = Wrap(hour);
            from = Wrap(from);
            to = Wrap(to);
            // Equal ends make an empty interval, because the hour cannot be both at least from and
            // below to.
            if (from <= to) return hour >= from && hour < to;
            return hour >= from || hour < to;
        }

        public static float Wrap(float hour)
        {
            hour %= 24f;
            if (hour < 0f) hour += 24f;
            // Adding 24 to a tiny negative value can round to exactly 24 in float, so that case
            // maps to 0. The result always lies in [0, 24).
            return hour >= 24f ? 0f : hour;
        }
    }
}
