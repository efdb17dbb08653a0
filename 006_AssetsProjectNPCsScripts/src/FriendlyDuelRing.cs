/*
 * Runs a timed, gloves-only sparring match against a spawned opponent. Interact opens a
 * conversation whose choices call StartMatch with an enemy id and a world-storage key. StartMatch
 * snapshots the hero, spawns the opponent, sets a deadline and routes both sides' training defeats
 * into Finish. Update ends the bout if the gloves come off, time runs out, the hero is gone or the
 * hero strays more than 6 units. Finish restores the snapshot, removes the opponent and, on a win,
 * stores 1 under the key and grants a reward. Winning all three ordinary keys makes
 * ChampionWaiting true.
 */
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Enemies.Scripts;
using Assets.Project.Enemies.Scripts.Setup;
using Assets.Project.Items.Scripts;
using Assets.Project.Items.Scripts.Equipment;
using Assets.Project.Player.Scripts.Movement;
using Assets.Project.Player.Scripts.Stats;
using System.Collections.Generic;
using UnityEngine;
namespace Assets.Project.NPCs.Scripts;
/// <summary>
/// A safe, scripted melee yard for trying equipment. Victory is recorded and
/// rewarded; when a bout ends, the hero's resources are restored to what they
/// were before it began.
/// </summary>
public sealed class FriendlyDuelRing : MonoBehaviour, IInteractable
{
	/// <summary>
	/// World-storage keys. A win stores 1 under the active key, and the three non-champion keys
	/// together gate ChampionWaiting.
	/// </summary>
	public const string Blade = "core:duel/blade";
	public const string Heavy = "core:duel/heavy";
	public const string Ranged = "core:duel/ranged";
	public const string Champion = "core:duel/champion";
	/// <summary>
	/// Durations in seconds, added to Time.time to give the deadline.
	/// </summary>
	public const float MatchTime = 90f;
	public const float ChampionMatchTime = 180f;
	[SerializeField] private GameObject enemyPrefab;
	/// <summary>
	/// A non-null opponent means a match is running. CanInteract, MatchActive, Update and Finish
	/// all test it.
	/// </summary>
	private EnemyIdentity opponent;
	private PlayerStats hero;
	/// <summary>
	/// Taken in StartMatch and read back by Finish.
	/// </summary>
	private PlayerStats.State before;
	private string activeKey;
	private float until;
	public Transform Transform { get { return transform; } }
	public float InteractionRadius { get { return 2f; } }
	public void Configure(GameObject prefab)
	{
		enemyPrefab = prefab;
	}
	public bool CanInteract()
	{
		// Only at stage 7 and only while no opponent exists, so a second match cannot start over a
		// running one.
		return UmaMesaParaDoisPovos.Stage == 7 && opponent == null;
	}
	public string GetPromptText() { return "Arrange a friendly duel"; }
	public static bool ChampionWaiting
	{
		get
		{
			// A default of -1 means a key that was never set counts as not won.
			return Storage.World.Get(Blade, -1) == 1 && Storage.World.Get(Heavy, -1) == 1 &&
				Storage.World.Get(Ranged, -1) == 1;
		}
	}
	public bool FightingChampion { get { return opponent != null && activeKey == Champion; } }
	public bool MatchActive { get { return opponent != null; } }
	/// <summary>
	/// Does nothing unless all three ordinary bouts are won; StartMatch still applies its own
	/// checks.
	/// </summary>
	public void ChallengeChampion() { if (ChampionWaiting) StartMatch("core:ring_champion", Champion); }
	public bool Interact()
	{
		// Every path returns false; any match starts later from a choice callback.
		if (!CanInteract() || GameUi.IsWindowOpen) return false;
		List<Conversation.Choice> choices = new List<Conversation.Choice>
		{
			new Conversation.Choice("Spar with the quick boxer.", () => StartMatch("core:ring_quick", Blade)),
			new Conversation.Choice("Spar with the heavy boxer.", () => StartMatch("core:ring_heavy", Heavy)),
			new Conversation.Choice("Spar with the footwork boxer.", () => StartMatch("core:ring_footwork", Ranged))
		};
		List<string> response = new List<string>
		{
			"Gloves only, no shield or pets. Stay inside the circle. Yielding ends the bout; wounds are tended and your strength is restored afterwards."
		};
		if (ChampionWaiting) response.Add("Cascalho is ready for your challenge. Speak to him beside the post.");
		choices.Add(new Conversation.Choice("Later.", null));
		Conversation.Open?.Invoke(Conversation.Inspection("The practice circle", transform, InteractionRadius,
			response.ToArray(), choices.ToArray()));
		return false;
	}
	public static bool AllowsEquipment(ItemData mainHand, ItemData offHand)
	{
		// A gloves main-hand with an empty off-hand passes. An empty main hand, any other weapon,
		// or any off-hand item fails.
		return mainHand != null && mainHand.weaponCategory == WeaponCategory.Gloves && offHand == null;
	}
	private static bool HasGloves()
	{
		// A missing inventory or an empty slot yields null data, which AllowsEquipment rejects.
		EquipmentContainer gear = InventoryManager.Instance?.Equipment;
		return AllowsEquipment(gear?.GetEquippedItem(EquipmentSlot.MainHand)?.data,
			gear?.GetEquippedItem(EquipmentSlot.OffHand)?.data);
	}
	private void StartMatch(string id, string key)
	{
		hero = PlayerStats.Active;
		// Checks again because the choice runs after the conversation opened. Refuses a dead hero,
		// a missing prefab, or a hero already in combat.
		if (!CanInteract() || hero == null || hero.IsDead || enemyPrefab == null ||
			hero.GetComponent<ThirdPersonController>()?.InCombat == true) return;
		if (!HasGloves())
		{
			EventBus.Publish(new NoticeEvent("The ring is for gloves only. Equip a pair and leave your shield outside.", transform.position + Vector3.up));
			return;
		}
		// Captured before spawning so Finish can put back the values from before the bout.
		before = hero.CaptureState();
		opponent = EnemyIdentity.Spawn(enemyPrefab, id, transform.position + transform.forward * 0.9f,
			Quaternion.LookRotation(-transform.forward), transform);
		if (opponent == null) return;
		activeKey = key;
		// A champion bout started at Time.time 10 gives until = 190.
		until = Time.time + (key == Champion ? ChampionMatchTime : MatchTime);
		EnemyHealth health = opponent.GetComponent<EnemyHealth>();
		health.TrainingOwner = hero.gameObject;
		// Defeating the opponent counts as a win; the hero's training defeat on the next line
		// counts as a loss.
		health.TrainingDefeated = () => Finish(true);
		hero.TrainingDefeated = () => Finish(false);
		StartCoroutine(Alert());
	}
	private System.Collections.IEnumerator Alert()
	{
		yield return null;
		// Runs one frame after the spawn and skips the alert if either side is already gone.
		if (opponent != null && hero != null) opponent.GetComponent<EnemyBrain>()?.OnAlerted(hero.transform.position);
	}
	private void Update()
	{
		if (opponent == null) return;
		// Checked every frame, so unequipping the gloves mid-bout ends it.
		if (!HasGloves()) { Finish(false, "Gloves only. The match ends safely; equip your gloves to try again."); return; }
		// Running out of time or leaving the yard ends the match safely.
		if (hero == null || Time.time >= until ||
			Vector3.Distance(hero.transform.position, transform.position) > 6f) Finish(false);
	}
	private void Finish(bool won, string reason = null)
	{
		// This guard makes repeat calls harmless, for example OnDisable after a bout has already
		// ended.
		if (opponent == null) return;
		EnemyIdentity defeated = opponent;
		// Cleared before cleanup, so any Finish reached again during teardown returns at the
		// guard.
		opponent = null;
		if (hero != null)
		{
			hero.TrainingDefeated = null;
			// Health is restored to at least 1: a stored 0.5 becomes 1. A stored value above a
			// lowered maximum drops to that maximum.
			hero.currentHealth = Mathf.Clamp(before.health, 1f, hero.MaxHealth);
			hero.currentMana = Mathf.Clamp(before.mana, 0f, hero.MaxMana);
			hero.currentStamina = Mathf.Clamp(before.stamina, 0f, hero.MaxStamina);
		}
		// Protected and deactivated right away, because Destroy only takes effect at the end of
		// the frame.
		defeated.GetComponent<EnemyHealth>().EncounterProtected = true;
		defeated.gameObject.SetActive(false);
		Destroy(defeated.gameObject);
		if (won) { Storage.World.Set(activeKey, 1); Core.Scripts.GameState.CampaignProgress.Reward(activeKey, 150); }
		EventBus.Publish(new NoticeEvent(reason ?? (!won ? "The match ends safely. You can try again." : activeKey == Champion ?
			"Cascalho yields. Speak to him beside the post." : "A friendly victory. The visitor yields."), transform.position + Vector3.up));
	}
	/// <summary>
	/// Disabling the ring ends a running bout as a loss and restores the hero; with no bout it does
	/// nothing.
	/// </summary>
	private void OnDisable() { Finish(false); }
}
