using Assets.Project.Core.Scripts.Combat.Interfaces;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// A counter-hit window. Gameplay code opens it around a counter attack; the defender applies
	/// the damage + stagger bonus ONLY to the exact target being countered — so an unrelated hit in
	/// a multi-hit attack is never boosted by a leak.
	///
	/// Bonus: damage ×<see cref="DamageMultiplier"/>, posture ×<see cref="PostureMultiplier"/>.
	/// </summary>
	public static class CounterHit
	{
		/// <summary>Damage multiplier applied to a counter hit.</summary>
		public const float DamageMultiplier = 1.25f;

		/// <summary>Posture-damage multiplier (extended stagger) applied to a counter hit.</summary>
		public const float PostureMultiplier = 1.5f;

		/// <summary>The damageable a counter window is open for, or null. Static so the gameplay owner and the defender don't need a shared dependency.</summary>
		public static IDamageable Target { get; private set; }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void Reset()
		{
			Target = null; // Enter Play Mode no-domain-reload: don't keep a dead counter window open
		}

		/// <summary>Opens a counter-hit window toward <paramref name="target"/>; dispose to restore the previous target.</summary>
		public static System.IDisposable Begin(IDamageable target)
		{
			// The scope captures the current target before replacing it, so disposing it brings
			// that target back.
			Scope scope = new Scope(Target);
			Target = target;
			return scope;
		}

		/// <summary>True if <paramref name="target"/> is the one being countered this hit.</summary>
		public static bool Is(IDamageable target) => target != null && ReferenceEquals(Target, target);

		private sealed class Scope : System.IDisposable
		{
			private readonly IDamageable _previous;
			private bool _disposed;

			public Scope(IDamageable previous) { _previous = previous; }

			public void Dispose()
			{
				// A second Dispose does nothing, so it cannot undo a window that opened after it.
				// Scopes disposed out of order each restore whatever they captured.
				if (_disposed)
				{
					return;
				}
				_disposed = true;
				Target = _previous; // restore (nested/contained counters keep the outer target)
			}
		}
	}
}
