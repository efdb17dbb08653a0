using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// Hidden stagger meter.
	///
	/// Every hit adds its force to the current damage, divided by any hyper armor. When the total
	/// reaches <see cref="Max"/>, the character is interrupted once and the meter starts over.
	/// While damage keeps arriving, the meter does not decay; after <see cref="ResetDelay"/>
	/// seconds without a hit it returns to zero.
	/// </summary>
	public sealed class PoiseMeter
	{
		/// <summary>Damage needed for one interruption.</summary>
		public float Max = 12f;

		/// <summary>Seconds without a hit before damage disappears.</summary>
		public float ResetDelay = 2f;

		private float _damage;
		private float _lastHitTime = float.NegativeInfinity;

		/// <summary>Current damage after any delayed reset at <paramref name="now"/>.</summary>
		public float Damage(float now)
		{
			// The reset is worked out from the last hit time on each read, with no tick needed.
			return now - _lastHitTime >= ResetDelay ? 0f : _damage;
		}

		/// <summary>Damage remaining before the next interruption.</summary>
		public float Remaining(float now)
		{
			return Mathf.Max(0f, Max - Damage(now));
		}

		/// <summary>Adds damage. True when it reached <see cref="Max"/>.</summary>
		public bool Hit(float force, float now, float hyperArmor = 1f)
		{
			if (Max <= 0f || force <= 0f || float.IsNaN(force))
			{
				return false;
			}

			// hyperArmor below 1 counts as 1, so it can only soften a hit. For example, force 6
			// with hyperArmor 2 adds 3.
			_damage = Damage(now) + force / Mathf.Max(1f, hyperArmor);
			_lastHitTime = now;
			// The small tolerance lets a sum that lands just under Max through float rounding
			// still interrupt.
			if (_damage < Max - 0.0001f)
			{
				return false;
			}

			// Overflow past Max is discarded, and the next hit starts from zero.
			Refill();
			return true;
		}

		/// <summary>Clears any accumulated damage.</summary>
		public void Refill()
		{
			_damage = 0f;
			_lastHitTime = float.NegativeInfinity;
		}
	}
}
