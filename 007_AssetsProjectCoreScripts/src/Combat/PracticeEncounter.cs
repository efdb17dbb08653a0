using System;
using System.Collections.Generic;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// Tallies damage per profile during one practice fight, capped at the target's health, and
	/// splits a reward budget in proportion to it.
	/// </summary>
	public sealed class PracticeEncounter
	{
		private readonly Dictionary<string, double> damage = new Dictionary<string, double>(StringComparer.Ordinal);
		private double total;

		/// <summary>Counts damage up to the health still left; unattributed damage only fills the total.</summary>
		public void Record(string profile, float effectiveDamage, float maxHealth)
		{
			// NaN, infinite or non-positive damage or health is dropped without touching the
			// total.
			if (float.IsNaN(effectiveDamage) || float.IsInfinity(effectiveDamage) || effectiveDamage <= 0f ||
			    maxHealth <= 0f || float.IsNaN(maxHealth) || float.IsInfinity(maxHealth))
			{
				return;
			}

			// The total never passes maxHealth. For example, with max 100 and total 90, a hit of
			// 25 counts 10, and every later hit counts 0.
			double counted = Math.Min(effectiveDamage, Math.Max(0d, maxHealth - total));
			total += counted;
			// Unattributed damage still fills the total, which shrinks every profile's share.
			if (string.IsNullOrEmpty(profile) || counted <= 0d)
			{
				return;
			}

			damage.TryGetValue(profile, out double previous);
			damage[profile] = previous + counted;
		}

		/// <summary>
		/// Whole shares of <paramref name="budget"/> per profile; leftover units go to the largest
		/// remainders, ties broken by profile name.
		/// </summary>
		public Dictionary<string, int> Split(int budget)
		{
			Dictionary<string, int> shares = new Dictionary<string, int>(StringComparer.Ordinal);
			if (budget <= 0 || total <= 0d)
			{
				return shares;
			}

			double attributed = 0d;
			List<(string profile, double fraction)> remainders = new List<(string profile, double fraction)>();
			int given = 0;
			foreach (KeyValuePair<string, double> entry in damage)
			{
				attributed += entry.Value;
				double exact = budget * entry.Value / total;
				int whole = (int)Math.Floor(exact);
				shares[entry.Key] = whole;
				given += whole;
				remainders.Add((entry.Key, exact - whole));
			}

			// Only the attributed part of the budget is handed out. The 1e-06 keeps rounding just
			// below a whole number from losing a unit. Example: budget 10 with A 35 and B 35 of
			// total 100 gives A 3 and B 3 with target 7. The extra unit goes to A, because ties on
			// the remainder sort by ordinal name.
			int target = (int)Math.Floor(budget * attributed / total + 1e-06);
			remainders.Sort((a, b) =>
			{
				int byFraction = b.fraction.CompareTo(a.fraction);
				return byFraction != 0 ? byFraction : StringComparer.Ordinal.Compare(a.profile, b.profile);
			});
			for (int i = 0; given < target && i < remainders.Count; i++, given++)
			{
				shares[remainders[i].profile]++;
			}

			return shares;
		}
	}
}
