using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
	/// <summary>Damage dealt to a practice target, with the profile and owner credited for it.</summary>
	public readonly struct PracticeDamageEvent
	{
		public readonly GameObject Target;
		public readonly GameObject Owner;
		public readonly string Profile;
		public readonly float Damage;
		public readonly float MaxHealth;

		/// <summary>
		/// Arguments come as target, damage, maxHealth, profile, owner, which is not the field
		/// declaration order.
		/// </summary>
		public PracticeDamageEvent(GameObject target, float damage, float maxHealth, string profile, GameObject owner)
		{
			Target = target;
			Damage = damage;
			MaxHealth = maxHealth;
			Profile = profile;
			Owner = owner;
		}
	}
}
