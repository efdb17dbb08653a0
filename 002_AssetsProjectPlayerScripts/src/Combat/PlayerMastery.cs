using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Combat.Interfaces;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Items.Scripts;

namespace Assets.Project.Player.Scripts.Combat
{
	/// <summary>
	/// Owns the hero's weapon-mastery progression and the attribution of its practice: which weapon
	/// family is in hand, what that weapon has been taught, and which kills count as having taught it.
	/// The progression is saved; the per-target credit ledger is live session state and is not.
	/// </summary>
	[DisallowMultipleComponent]
	public sealed class PlayerMastery : MonoBehaviour, ISaveSection
	{
		/// <summary>The family's progression. Public so inspection and tests read one shared instance.</summary>
		public WeaponMastery Progress { get; } = new WeaponMastery();

		/// <summary>
		/// Keys are Unity objects: a destroyed target compares equal to null, which is how the
		/// sweep finds it.
		/// </summary>
		private readonly Dictionary<GameObject, PracticeEncounter> damageCredit = new Dictionary<GameObject, PracticeEncounter>();
		private IDisposable kills;
		private IDisposable damage;

		public string Key => "core:weapon_mastery";

		public int RestoreOrder => 15;

		/// <summary>The weapon family currently in hand (empty hands are <c>core:unarmed</c>). Derived,
		/// never cached, so it can never name a family the equipment is not holding.</summary>
		public string CurrentWeaponId =>
			Profile(InventoryManager.Instance?.Equipment?.GetEquippedItem(EquipmentSlot.RightHand),
				InventoryManager.Instance?.Equipment?.OffHandWeapon);

		/// <summary>
		/// The family a wielding posture names, pure so the decision is tested without an inventory.
		/// A weapon answers to its own registered id and bare hands to <c>core:unarmed</c>; while the
		/// weapon's dual-wield moveset is the one in use, the weapon is answered as <c>id/dual</c>.
		/// </summary>
		public static string Profile(Item main, Item offHand)
		{
			// A missing item, missing data or empty id all read as bare hands.
			if (main?.data == null) return "core:unarmed";
			string id = main.data.Id;
			if (string.IsNullOrEmpty(id)) return "core:unarmed";
			// The "/dual" family applies only when the moveset for this exact main and off-hand
			// pairing is the weapon's dual-wield one.
			return main.data.dualWieldMoveset != null && CombatController.MovesetFor(main, offHand) == main.data.dualWieldMoveset
				? id + "/dual"
				: id;
		}

		private void Awake()
		{
			SaveService.Register(this);
		}

		private void Start()
		{
			// The unarmed family plus every catalogued weapon, so the card answers to the
			// whole roster from the first frame instead of only once each weapon has been drawn.
			Progress.RegisterFamily("core:unarmed", "Gauntlets");
			foreach (string id in ItemCatalog.KnownIds())
			{
				var data = ItemCatalog.Find(id);
				if (data == null) continue;
				// The family label is the weapon category; the dual branch gets the category with
				// "/dual".
				Progress.RegisterFamily(id, data.weaponCategory.ToString());
				// The dual-wield branch is its own family — register it so the card answers while it is drawn.
				if (data.dualWieldMoveset != null)
					Progress.RegisterFamily(id + "/dual", data.weaponCategory + "/dual");
			}
		}

		private void OnEnable()
		{
			kills = EventBus.Subscribe<EnemyKilledEvent>(OnKilled);
			damage = EventBus.Subscribe<PracticeDamageEvent>(OnDamage);
		}

		private void OnDamage(PracticeDamageEvent hit)
		{
			if (hit.Target == null) return;

			// Entries leave with their encounter on the killing blow (OnKilled). This sweep only
			// catches targets destroyed without a kill event; live entries are never trimmed.
			if (damageCredit.Count > 256)
			{
				var stale = new List<GameObject>();
				foreach (var kv in damageCredit)
					if (kv.Key == null) stale.Add(kv.Key);
				foreach (var dead in stale) damageCredit.Remove(dead);
			}

			if (!damageCredit.TryGetValue(hit.Target, out var encounter))
				damageCredit[hit.Target] = encounter = new PracticeEncounter();

			// Hits landed by anyone other than this hero are still recorded, but with no family.
			encounter.Record(hit.Owner == gameObject ? hit.Profile : null, hit.Damage, hit.MaxHealth);
		}

		private void OnDisable()
		{
			kills?.Dispose();
			kills = null;
			damage?.Dispose();
			damage = null;
			// Kill events are not heard while disabled, so credit gathered before cannot be closed
			// and is dropped.
			damageCredit.Clear();
		}

		private void OnDestroy()
		{
			SaveService.Unregister(this);
		}

		/// <summary>
		/// Whether the family in hand has learned <paramref name="combo"/> — delegated from the input
		/// selector and the hitbox so the one weapon-identity answer never drifts between them. The
		/// training toggle allows every move regardless.
		/// </summary>
		public bool CanUse(ComboDefinition combo) =>
			CombatTraining.AllTechniques || Progress.IsLearned(CurrentWeaponId, combo);

		/// <summary>
		/// Teaches <paramref name="combo"/> into the family <paramref name="profile"/>; the reason a
		/// move could not be taught comes back out.
		/// </summary>
		public bool TryLearn(string profile, ComboDefinition combo, ComboDefinition[] catalog, out string reason) =>
			Progress.TryLearn(profile, combo, catalog, out reason);

		/// <summary>
		/// Attributes a hit the hero just landed on <paramref name="target"/> to the weapon family
		/// <paramref name="profile"/>, once it normalises to a content id.
		/// </summary>
		public void Credit(IDamageable target, string profile)
		{
			// A profile that does not normalise to a content id leaves the hit uncredited; "core"
			// is the default namespace.
			if (ContentId.TryNormalize(profile, out var id, out _, "core")) DamageAttribution.Set(target, id, gameObject);
		}

		/// <summary>
		/// A credit closure pinned to today's weapon, for swings whose damageables resolve over frames:
		/// capturing the identity at launch keeps a later weapon change from tagging the hit with the
		/// wrong family. Inert once this component is destroyed.
		/// </summary>
		public Action<IDamageable> CreditForCurrentWeapon()
		{
			string id = CurrentWeaponId;
			// The id is read once here. The Unity null check makes the closure do nothing after
			// this component is destroyed.
			return target => { if (this != null) Credit(target, id); };
		}

		private void OnKilled(EnemyKilledEvent killed)
		{
			// A kill with no recorded hits awards nothing.
			if (killed.Enemy == null || !damageCredit.TryGetValue(killed.Enemy, out var encounter)) return;
			damageCredit.Remove(killed.Enemy); // the kill closes the encounter — nothing survives it

			// The encounter's practice is split among the families its hits were landed with.
			foreach (var award in encounter.Split(killed.Practice))
				Progress.Gain(award.Key, award.Value);
		}

		public JToken Capture() => Progress.Capture();

		public void Restore(JToken data)
		{
			// A restore IS a context change: hits credited in the old world must not be claimed by a
			// kill in the loaded one.
			damageCredit.Clear();
			Progress.Restore(data);
		}

		public void ResetToDefault()
		{
			damageCredit.Clear();
			Progress.Reset();
		}
	}
}
