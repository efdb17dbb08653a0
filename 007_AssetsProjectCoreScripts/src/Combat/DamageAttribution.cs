/*
 * Holds ambient static state that says which damageable is being hit and which profile and owner
 * get the credit. Begin saves the current state in a scope, points Target at the new damageable
 * and clears Profile and Owner. It then runs the callback, which may call Set. Disposing the scope
 * restores the outer state, so nested attributions unwind in order.
 */
using System;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	public static class DamageAttribution
	{
		private sealed class Scope : IDisposable
		{
			private readonly IDamageable target;
			private readonly string profile;
			private readonly GameObject owner;
			private bool disposed;

			public Scope(IDamageable target, string profile, GameObject owner)
			{
				this.target = target;
				this.profile = profile;
				this.owner = owner;
			}

			public void Dispose()
			{
				if (disposed)
				{
					return;
				}
				// Dispose runs only once, so disposing a scope twice cannot restore stale state
				// over a newer one.
				disposed = true;
				Target = target;
				Profile = profile;
				Owner = owner;
			}
		}

		public static IDamageable Target { get; private set; }

		public static string Profile { get; private set; }

		public static GameObject Owner { get; private set; }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void Reset()
		{
			Target = null;
			Profile = null;
			Owner = null;
		}

		public static IDisposable Begin(IDamageable target, Action<IDamageable> credit)
		{
			Scope previous = new Scope(Target, Profile, Owner);
			Target = target;
			Profile = null;
			Owner = null;
			try
			{
				credit?.Invoke(target);
			}
			catch
			{
				// If the callback throws, the previous state is restored before the exception goes
				// on.
				previous.Dispose();
				throw;
			}
			return previous;
		}

		public static void Set(IDamageable target, string profile, GameObject owner)
		{
			// Credit for any damageable other than the current Target is ignored.
			if (ReferenceEquals(Target, target))
			{
				Profile = profile;
				Owner = owner;
			}
		}
	}
}
