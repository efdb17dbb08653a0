using System;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>
	/// Cold buildup for one character, kept separately from poison. It never touches health or
	/// game state.
	/// </summary>
	[Serializable]
	public sealed class FrostMeter
	{
		/// <summary>Buildup that freezes.</summary>
		[Tooltip("Acúmulo que congela.")]
		[Min(1f)] public float Capacity = 100f;

		/// <summary>Seconds of no exposure before the bar drains.</summary>
		[Tooltip("Segundos sem exposição até a barra começar a esvaziar.")]
		[Min(0f)] public float DecayDelay = 2.0f;

		/// <summary>How fast the bar drains per second once the delay passed.</summary>
		[Tooltip("Quanto a barra esvazia por segundo, depois da espera.")]
		[Min(0f)] public float DecayPerSecond = 10f;

		/// <summary>Freeze length in seconds.</summary>
		[Tooltip("Quanto tempo dura o congelamento (s).")]
		[Min(0.1f)] public float Duration = 15f;

		/// <summary>Flat damage applied the moment frost sets.</summary>
		[Tooltip("Dano fixo no instante em que congela.")]
		[Min(0f)] public float FlatBurst = 12f;

		/// <summary>Max-health fraction lost when frost sets.</summary>
		[Tooltip("Fração da vida máxima perdida no instante em que congela.")]
		[Range(0f, 0.5f)] public float MaxHealthBurst = 0.08f;

		/// <summary>Movement multiplier while frozen.</summary>
		[Tooltip("Velocidade de andar/correr congelado (fração).")]
		[Range(0.1f, 1f)] public float SpeedFactor = 0.75f;

		/// <summary>Stamina regen multiplier while frozen.</summary>
		[Tooltip("Recuperação de vigor congelado (fração).")]
		[Range(0f, 1f)] public float StaminaRegenFactor = 0.6f;

		/// <summary>Damage-taken multiplier while frozen.</summary>
		[Tooltip("Dano levado congelado (multiplica).")]
		[Range(1f, 2f)] public float DamageTakenFactor = 1.15f;

		/// <summary>
		/// How much faster frost thaws when near a heat source (see <see cref="Warm"/>). 1 disables.
		/// </summary>
		[Tooltip("Perto do fogo: quantas vezes mais rápido o congelamento passa.")]
		[Min(1f)] public float WarmThaw = 4f;

		/// <summary>
		/// This starts infinitely far back, so the decay delay counts as already passed before the
		/// first exposure.
		/// </summary>
		private float _lastExposure = float.NegativeInfinity;

		public float Buildup { get; private set; }
		public float Remaining { get; private set; }

		/// <summary>
		/// Buildup is held at zero for the whole freeze.
		/// </summary>
		public bool IsFrozen => Remaining > 0f;

		/// <summary>0..1 for the buildup bar; respects an authored Capacity.</summary>
		public float BuildupFraction => Mathf.Clamp01(Buildup / Mathf.Max(1f, Capacity));

		/// <summary>0..1 for the remaining-freeze bar; respects an authored Duration.</summary>
		public float RemainingFraction => Mathf.Clamp01(Remaining / Mathf.Max(0.1f, Duration));

		/// <summary>Damage from the flat + max-health burst; use when frost sets.</summary>
		public float BurstDamage(float maxHealth) => FlatBurst + MaxHealthBurst * Mathf.Max(0f, maxHealth);

		/// <summary>
		/// These multipliers are 1 outside a freeze, so callers can apply them unconditionally.
		/// </summary>
		public float Speed => IsFrozen ? SpeedFactor : 1f;
		public float StaminaRegen => IsFrozen ? StaminaRegenFactor : 1f;
		public float DamageTaken => IsFrozen ? DamageTakenFactor : 1f;

		/// <summary>Cold hits while exposed build the bar; returns true the moment frost sets.</summary>
		public bool Add(float amount, float now)
		{
			// Exposure during a freeze is ignored. It neither stacks buildup nor restarts the
			// decay delay.
			if (amount <= 0f || float.IsNaN(amount) || IsFrozen)
			{
				return false;
			}

			_lastExposure = now;
			Buildup += amount;
			// Reaching Capacity discards any overflow. For example, 90 plus 30 freezes for the
			// full Duration and leaves Buildup at 0.
			if (Buildup < Capacity)
			{
				return false;
			}

			Buildup = 0f;
			Remaining = Duration;
			return true;
		}

		/// <summary>
		/// Heat works the bar the other way: it thaws. Call every Update while the character is near
		/// a heat source. Outside a freeze it melts the bar straight away, without waiting for the
		/// decay delay; while frozen, heat shortens the freeze instead. Returns true the moment a
		/// freeze ends.
		/// </summary>
		public bool Warm(float perSecond, float dt)
		{
			if (dt <= 0f || perSecond <= 0f)
			{
				return false;
			}

			if (IsFrozen)
			{
				// Tick already removes dt from the freeze, and this adds WarmThaw - 1 more. With
				// the default 4, warming and ticking together thaw 4 seconds per second. perSecond
				// has no effect here, and a WarmThaw of 1 adds nothing.
				Remaining = Mathf.Max(0f, Remaining - dt * (WarmThaw - 1f));
				return !IsFrozen;
			}

			// Outside a freeze, heat melts the bar at perSecond straight away and leaves the decay
			// delay untouched.
			Buildup = Mathf.Max(0f, Buildup - perSecond * dt);
			return false;
		}

		/// <summary>True the moment a freeze ends.</summary>
		public bool Tick(float dt, float now)
		{
			if (dt <= 0f)
			{
				return false;
			}

			if (IsFrozen)
			{
				Remaining = Mathf.Max(0f, Remaining - dt);
				return !IsFrozen;
			}

			// Drain waits DecayDelay after the last Add. With the defaults, 50 buildup is gone 7 s
			// after the last hit: 2 s of delay, then 5 s at 10 per second.
			if (Buildup > 0f && now - _lastExposure >= DecayDelay)
			{
				Buildup = Mathf.Max(0f, Buildup - DecayPerSecond * dt);
			}

			return false;
		}

		/// <summary>Cleanses frost and buildup; returns true if either was present.</summary>
		public bool Cure()
		{
			// Cure does not reset the last exposure time.
			bool wasAfflicted = IsFrozen || Buildup > 0f;
			Remaining = 0f;
			Buildup = 0f;
			return wasAfflicted;
		}
	}
}
