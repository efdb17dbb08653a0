using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// The stagger bar. Hits push it up; it ticks back down after a quiet delay. A full bar breaks
	/// the guard. Plain data, so the same code serves every character.
	/// </summary>
	public sealed class Posture
	{
		private float _lastDamageTime = float.NegativeInfinity;

		/// <summary>Posture capacity.</summary>
		public float Max = 50f;

		/// <summary>Seconds without taking damage before the bar starts to drain.</summary>
		public float RecoveryDelay = 1.5f;

		/// <summary>Points drained per second after the delay.</summary>
		public float RecoveryRate = 10f;

		/// <summary>Current stagger amount in [0, Max].</summary>
		public float Value { get; private set; }
		public bool IsBroken { get; private set; }

		/// <summary>
		/// A broken bar reads full whatever Value holds. Max of 0 or less reads empty.
		/// </summary>
		public float Fraction => IsBroken ? 1f : Max > 0f ? Mathf.Clamp01(Value / Max) : 0f;

		/// <summary>Adds stagger; returns true the moment it breaks the guard.</summary>
		public bool Add(float amount, float now)
		{
			// Stagger is ignored while broken until Recover runs. Max of 0 or less disables the
			// bar.
			if (IsBroken || amount <= 0f || Max <= 0f)
			{
				return false;
			}

			_lastDamageTime = now;
			// Value is capped at Max, so the excess from the breaking hit is dropped.
			Value = Mathf.Min(Max, Value + amount);
			if (Value < Max)
			{
				return false;
			}

			IsBroken = true;
			return true;
		}

		/// <summary>Drains the bar once the recovery delay has passed.</summary>
		public void Tick(float now, float deltaTime)
		{
			if (IsBroken || Value <= 0f)
			{
				return;
			}
			// Every hit restarts the wait. With the defaults, 30 points are gone 4.5 s after the
			// last hit: 1.5 s of delay, then 3 s at 10 per second.
			if (now - _lastDamageTime < RecoveryDelay)
			{
				return;
			}

			// A negative RecoveryRate is treated as 0, so the bar never climbs on its own.
			Value = Mathf.Max(0f, Value - Mathf.Max(0f, RecoveryRate) * deltaTime);
		}

		/// <summary>Clears the broken state as the victim comes out of stagger.</summary>
		public void Recover()
		{
			IsBroken = false;
			Value = 0f;
			_lastDamageTime = float.NegativeInfinity;
		}
	}
}
