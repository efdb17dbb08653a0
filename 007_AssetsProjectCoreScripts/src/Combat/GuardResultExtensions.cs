/*
 * IsParry is true for either parry grade; Negated is true for every guard result except
 * NoGuardApplied.
 */
namespace Assets.Project.Core.Scripts.Combat
{
	public static class GuardResultExtensions
	{
		public static bool IsParry(this GuardResult result)
		{
			return result == GuardResult.PartialParry || result == GuardResult.PerfectParry;
		}

		public static bool Negated(this GuardResult result)
		{
			return result != GuardResult.NoGuardApplied;
		}
	}
}
