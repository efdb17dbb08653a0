using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// Poison buildup for one character, kept separately from cold. It never touches health or
	/// game state.
	/// </summary>
	[Serializable]
	public sealed class PoisonMeter
	{
		/// <summary>Buildup that poisons.</summary>
		[Tooltip("Acúmulo que envenena.")]
		[Min(1f)] public float Capacity = 100f;

		/// <summary>Seconds of no exposure before the bar drains.</summary>
		[Tooltip("Segundos sem exposição até a barra começar a esvaziar.")]
		[Min(0f)] public float DecayDelay = 1.5f;

		/// <summary>How fast the bar drains per second once the delay passed.</summary>
		[Tooltip("Quanto a barra esvazia por segundo, depois da espera.")]
		[Min(0f)] public float DecayPerSecond = 14f;

		/// <summary>Poison length in seconds.</summary>
		[Tooltip("Quanto tempo dura o envenenamento (s).")]
		[Min(0.1f)] public float Duration = 22f;

		/// <summary>Flat damage per poisoned second.</summary>
		[Tooltip("Dano fixo por segundo envenenado.")]
		[Min(0f)] public float FlatDamagePerSecond = 1.2f;

		/// <summary>Max-health fraction lost per poisoned second.</summary>
		[Tooltip("Fração da vida máxima perdida por segundo envenenado.")]
		[Range(0f, 0.1f)] public float MaxHealthFractionPerSecond = 0.006f;

		/// <summary>Seconds between damage ticks.</summary>
		[Tooltip("De quanto em quanto tempo o veneno morde (s).")]
		[Min(0.1f)] public float TickInterval = 1f;

		/// <summary>Elapsed time since the last tick, frame-rate independent.</summary>
		private float _tickTimer;

		/// <summary>
		/// This starts infinitely far back, so decay is never held up before the first exposure.
		/// </summary>
		private float _lastExposure = float.NegativeInfinity;

		public float Buildup { get; private set; }
		public float Remaining { get; private set; }

		public bool IsPoisoned => Remaining > 0f;

		/// <summary>0..1 for the buildup bar; respects an authored Capacity.</summary>
		public float BuildupFraction => Mathf.Clamp01(Buildup / Mathf.Max(1f, Capacity));

		/// <summary>0..1 for the remaining-poison bar; respects an authored Duration.</summary>
		public float RemainingFraction => Mathf.Clamp01(Remaining / Mathf.Max(0.1f, Duration));

		/// <summary>Per-second damage from this meter's own values.</summary>
		public float DamagePerSecond(float maxHealth)
		{
			return FlatDamagePerSecond + MaxHealthFractionPerSecond * Mathf.Max(0f, maxHealth);
		}

		/// <summary>Poison hits while exposed build the bar; returns true the moment poison sets.</summary>
		public bool Add(float amount, float now)
		{
			// Exposure while poisoned is ignored. It neither stacks nor restarts the decay delay.
			if (amount <= 0f || float.IsNaN(amount) || IsPoisoned)
			{
				return false;
			}

			_lastExposure = now;
			Buildup += amount;
			if (Buildup < Capacity)
			{
				return false;
			}

			Buildup = 0f;
			Remaining = Duration;
			// The tick timer restarts, so the first bite lands one TickInterval after poison sets.
			_tickTimer = 0f;
			return true;
		}

		/// <summary>
		/// Damage this frame is the caller's problem to apply. Returns the damage dealt (0 if nothing
		/// happened).
		/// </summary>
		public float Tick(float dt, float now, float maxHealth)
		{
			if (dt <= 0f)
			{
				return 0f;
			}

			if (IsPoisoned)
			{
				// Only time that was still poisoned feeds the ticks. For example, 0.3 s remaining
				// with dt 0.5 adds 0.3.
				float tickedTime = Mathf.Min(dt, Remaining);
				Remaining = Mathf.Max(0f, Remaining - dt);
				_tickTimer += tickedTime;
				float dealt = 0f;
				// A long frame can produce several ticks, and each one deals a full interval's
				// damage. With the defaults and maxHealth 200, each 1-second tick deals 1.2 +
				// 0.006 × 200 = 2.4.
				while (_tickTimer >= TickInterval)
				{
					_tickTimer -= TickInterval;
					dealt += DamagePerSecond(maxHealth) * TickInterval;
				}
				return dealt;
			}

			// With the defaults, drain starts 1.5 s after the last exposure and runs at 14 per
			// second.
			if (Buildup > 0f && now - _lastExposure >= DecayDelay)
			{
				Buildup = Mathf.Max(0f, Buildup - DecayPerSecond * dt);
			}
			return 0f;
		}

		/// <summary>Cleanses poison and buildup; returns true if either was present.</summary>
		public bool Cure()
		{
			bool wasAfflicted = IsPoisoned || Buildup > 0f;
			Remaining = 0f;
			Buildup = 0f;
			// The leftover tick time is cleared too, so a later poisoning starts its interval
			// fresh.
			_tickTimer = 0f;
			return wasAfflicted;
		}
	}
}
