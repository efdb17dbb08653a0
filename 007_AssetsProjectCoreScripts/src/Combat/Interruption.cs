using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// Interruption scales with the weapon's force, the attack's own multiplier, whether the attack
	/// is heavy, charged or a jump, and how many hits it spreads over.
	/// </summary>
	public static class Interruption
	{
		/// <summary>A heavy swing's extra stagger.</summary>
		public const float HeavyMultiplier = 1.5f;

		/// <summary>A fully charged swing's extra stagger.</summary>
		public const float ChargedMultiplier = 2f;

		/// <summary>A jump smash's extra stagger.</summary>
		public const float JumpMultiplier = 1.5f;

		/// <summary>The heavy/charged/jump factor alone.</summary>
		public static float KindMultiplier(bool heavy, bool charged, bool jump)
		{
			// Charged replaces heavy instead of stacking with it, while jump stacks on either. A
			// charged jump gives 3 and a heavy jump gives 2.25.
			float multiplier = charged ? ChargedMultiplier : heavy ? HeavyMultiplier : 1f;
			return jump ? multiplier * JumpMultiplier : multiplier;
		}

		/// <summary>
		/// weapon force * the attack's own interruptMultiplier * (heavy 1.5 / charged 2, jump 1.5),
		/// divided by sqrt(hitCount) so a multi-hit attack spreads its stagger over its hits.
		/// </summary>
		public static float Force(
			float weaponForce,
			AttackData attack,
			bool heavy,
			bool charged,
			bool jump)
		{
			float attackMultiplier = attack != null ? Mathf.Max(0f, attack.interruptMultiplier) : 1f;
			// A null attack counts as multiplier 1 with one hit, and a hitCount below 1 counts as
			// 1. Example: force 10, multiplier 1, heavy, 4 hits gives 10 × 1.5 / 2 = 7.5.
			float hits = attack != null ? Mathf.Max(1, attack.hitCount) : 1f;
			return Mathf.Max(0f, weaponForce) * attackMultiplier * KindMultiplier(heavy, charged, jump) / Mathf.Sqrt(hits);
		}
	}
}
