using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// Node names and the rest offset for a pair of gauntlets, shared so every caller reads the
	/// same constants instead of repeating values.
	/// </summary>
	public static class GauntletPair
	{
		/// <summary>The right gauntlet's node name.</summary>
		public const string RightNodeName = "GauntletRight";

		/// <summary>The left gauntlet's node name.</summary>
		public const string LeftNodeName = "GauntletLeft";

		/// <summary>The knuckles node name.</summary>
		public const string KnuckleNodeName = "Knuckles";

		/// <summary>
		/// The spare gauntlet rests 13 cm behind the worn one.
		/// </summary>
		public static readonly Vector3 RestOffset = new Vector3(0f, 0f, -0.13f);

		/// <summary>The left gauntlet's transform inside a model hierarchy, or null.</summary>
		public static Transform FindLeft(Transform model)
		{
			// Transform.Find searches direct children only, so the node must sit right under
			// model.
			return model != null ? model.Find(LeftNodeName) : null;
		}
	}
}
