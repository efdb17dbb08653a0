using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>
    /// Damage under aim: the big hit, the DPS the hits make, and a combo run that ends
    /// when nothing lands for a while. A 'combo' is a run of hits, like the counter in a
    /// fighting game.
    ///
    /// DPS is total damage over the span of the run, stretched by one average interval
    /// so that the time up to the next hit counts too.
    /// </summary>
    public sealed class TrainingStats
    {
        /// <summary>How long with nothing landing before the run is over.</summary>
        public const float SeriesTimeout = 4f;

        /// <summary>A run of one hit is not an average and has no rate.</summary>
        public const float MinWindow = 1f;

        public int Hits { get; private set; }
        public float Total { get; private set; }
        public float Last { get; private set; }
        public float Best { get; private set; }
        public int Bullseyes { get; private set; }
        public float FirstHitTime { get; private set; }
        public float LastHitTime { get; private set; }

        public bool HasSeries => Hits > 0;

        /// <summary>
        /// A gap of exactly SeriesTimeout counts as over. With no hits there is no run to end.
        /// </summary>
        public bool IsOver(float now) =>
            Hits > 0 && now - LastHitTime >= SeriesTimeout;

        public float DamagePerSecond
        {
            get
            {
                if (Hits == 0) return 0f;
                // n hits span n - 1 intervals; the span is scaled to n intervals so the
                // rate matches the pace the hits came at.
                float span = Hits > 1
                    ? (LastHitTime - FirstHitTime) * Hits / (Hits - 1)
                    : 0f;
                // Three hits at 0, 1 and 2 s with 30 total span 3 s, giving 10 per second. A
                // single hit, or hits at the same instant, fall back to the one-second floor.
                return Total / Mathf.Max(MinWindow, span);
            }
        }

        public void Register(float damage, float time, bool bullseye = false)
        {
            // Non-positive, NaN or infinite damage, and a NaN or infinite time, are ignored.
            if (damage <= 0f || float.IsNaN(damage) || float.IsInfinity(damage) ||
                float.IsNaN(time) || float.IsInfinity(time)) return;
            // A timed-out run, or a hit earlier than the last one, starts a new run before this
            // hit is counted.
            if (IsOver(time) || (HasSeries && time < LastHitTime)) Reset();
            if (Hits == 0) FirstHitTime = time;

            Hits++;
            Total += damage;
            Last = damage;
            Best = Mathf.Max(Best, damage);
            LastHitTime = time;
            if (bullseye) Bullseyes++;
        }

        public void Reset()
        {
            Hits = 0;
            Total = Last = Best = 0f;
            Bullseyes = 0;
            FirstHitTime = LastHitTime = 0f;
        }
    }
}
