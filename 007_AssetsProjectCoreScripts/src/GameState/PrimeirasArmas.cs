using System;
using UnityEngine;
using Assets.Project.Core.Scripts.Events;

namespace Assets.Project.Core.Scripts.GameState
{
	/// <summary>
	/// "First Weapons": Quirino lends basic weapons to try on the training dummies; once at least one has been
	/// tried, the player keeps the one they choose and the quest is complete.
	/// </summary>
	public static class PrimeirasArmas
	{
		public const string Id = "core:primeiras_armas";
		public const string Title = "First Weapons";
		public const string Region = "Valedouro · Training";
		public const string Giver = "Quirino";

		public const string Met        = Id + ".met";        // set once Quirino has been talked to
		/// <summary>
		/// Lent and Chosen store index + 1, so the unset default of 0 means nothing. Reordering
		/// Options changes which weapon saved games point to.
		/// </summary>
		public const string Lent       = Id + ".lent";       // kind of set lent: index + 1, 0 = nothing lent yet
		public const string LentItems  = Id + ".lent_items"; // instance ids of the loan, separated by "|"
		public const string Chosen     = Id + ".chosen";     // index + 1 of the weapon the player kept, 0 = not yet
		public const string Completed  = Id + ".completed";  // set once a weapon has been chosen

		// Per-weapon practice progress as bits (light, heavy, combo); stored with the player's save.
		public const string TriedPrefix = Id + ".tried.";
		/// <summary>
		/// Bits combine: light plus heavy stores 3. WasTried never looks at ComboBit.
		/// </summary>
		public const int LightBit = 1;
		public const int HeavyBit = 2;
		public const int ComboBit = 4;

		/// <summary>
		/// Ascending order is relied on by the comparisons in Info.
		/// </summary>
		public const int Meet   = 0;
		public const int Try    = 1;
		public const int Done   = 2;

		/// <summary>One weapon Quirino can lend, with optional ammunition lent alongside it.</summary>
		public sealed class WeaponOption
		{
			public readonly string Key;        // short id, also the suffix of the practice key
			public readonly string Name;       // display name
			public readonly string Epithet;
			public readonly string Pitch;      // what makes it different, in his voice
			public readonly string Tip;        // how to use it
			public readonly string[] Items;    // what is lent: weapon first
			public readonly string AmmoId;     // optional ammunition lent with the weapon
			public readonly int Ammo;

			public WeaponOption(string key, string name, string epithet, string pitch, string tip,
				string[] items, string ammoId = null, int ammo = 0)
			{
				Key = key; Name = name; Epithet = epithet; Pitch = pitch; Tip = tip;
				Items = items; AmmoId = ammoId; Ammo = ammo;
			}

			/// <summary>
			/// Items must hold at least one entry, and the weapon must come first.
			/// </summary>
			public string WeaponId { get { return Items[0]; } }
			/// <summary>
			/// For the bow this is "core:primeiras_armas.tried.bow". Renaming a Key orphans saved
			/// progress.
			/// </summary>
			public string TriedKey { get { return TriedPrefix + Key; } }
		}

		// The order Quirino names them in.
		public static readonly WeaponOption[] Options =
		{
			new WeaponOption("sword",  "Brassmark Sword and shield", "The Balanced",  "Quick, and the shield holds whatever comes.",
				"Raise your shield when you don't know what to do and strike when the other opens their guard.",
				new[] { "core:sword", "core:shield" }),
			new WeaponOption("hammer", "Forge Hammer",      "The Brute",     "Slow, but every blow knocks them off balance.",
				"No shield: roll out of the way and strike at the right moment.",
				new[] { "core:forge_hammer" }),
			new WeaponOption("bow",    "Moonbough Bow",     "The Hunter",    "From afar, nice and calm.",
				"Hold to aim, release and get out of the way before they get close. Each shot uses an arrow.",
				new[] { "core:bow" }, "core:arrow", 30),
			new WeaponOption("staff",  "Blue Spark Staff",       "The Arcanist",  "Spells cost mana. Let it come back.",
				"The light attack is the arcane bolt; the heavy one, the ember orb that explodes around you.",
				new[] { "core:staff" }),
			new WeaponOption("gloves", "Roadwarden Gloves",     "The Brawler",   "My old gloves. Quick hands, and you stay close.",
				"Light punches chain fast; the heavy one charges. Roll in, hit, and roll out before they answer.",
				new[] { "core:training_gloves" }),
		};

		public static bool Has(string key) { return Storage.Player.Get(key, -1) == 1; }

		/// <summary>Index into <see cref="Options"/> of what Quirino handed over, or -1 when nothing is lent.</summary>
		public static int LentIndex { get { return Index(Storage.Player.Get(Lent, 0)); } }
		public static int ChosenIndex { get { return Index(Storage.Player.Get(Chosen, 0)); } }
		public static WeaponOption ChosenOption { get { return ChosenIndex < 0 ? null : Options[ChosenIndex]; } }

		/// <summary>
		/// 0, negatives and anything above Options.Length map to -1. A stored 3 maps to index 2,
		/// the bow.
		/// </summary>
		private static int Index(int stored)
		{
			if (stored < 1 || stored > Options.Length) return -1;
			return stored - 1;
		}

		public static int Stage
		{
			get
			{
				// A valid Chosen value alone counts as Done, even without Completed.
				if (Has(Completed) || ChosenIndex >= 0) return Done;
				return Has(Met) ? Try : Meet;
			}
		}

		/// <summary>Practice bits recorded for an option; 0 when the option is out of range.</summary>
		public static int TriedBits(int option)
		{
			// Negative stored values are clamped to 0.
			return option < 0 || option >= Options.Length ? 0 : Mathf.Max(0, Storage.Player.Get(Options[option].TriedKey, 0));
		}

		/// <summary>Both light and heavy hits recorded, whichever order they were landed in.</summary>
		public static bool WasTried(int option) { return (TriedBits(option) & LightBit) != 0 && (TriedBits(option) & HeavyBit) != 0; }

		public static bool AnyTried
		{
			get { for (var i = 0; i < Options.Length; i++) if (WasTried(i)) return true; return false; }
		}

		// ---------------------------------------------------------------- transitions

		/// <summary>Quirino gives his pitch; the quest card opens and is tracked. Does nothing once met.</summary>
		public static bool Meeting()
		{
			if (Stage != Meet) return false;
			Storage.Player.Set(Met, 1);
			Notify("Quest started: First Weapons");
			QuestJournal.Track(Id);
			return true;
		}

		/// <summary>Records the loan Quirino just handed over; an option out of range records nothing lent.</summary>
		public static void SetLent(int option, string instanceIds)
		{
			Storage.Player.Set(Lent, option >= 0 && option < Options.Length ? option + 1 : 0);
			// A null id list is stored as empty text.
			Storage.Player.SetText(LentItems, option < 0 ? "" : (instanceIds ?? ""));
		}

		/// <summary>Exactly the instances the player borrowed; nothing else is ever taken back.</summary>
		public static string[] LentInstanceIds()
		{
			var stored = Storage.Player.GetText(LentItems, "");
			// Empty text gives an empty array rather than one blank id. Instance ids must not
			// contain "|".
			return string.IsNullOrEmpty(stored) ? Array.Empty<string>() : stored.Split('|');
		}

		/// <summary>Records a landed practice hit and posts a notice the moment both of one weapon's bits are
		/// there. Returns true if this call completed that weapon's set.</summary>
		public static bool RecordTrainingHit(int option, int bit)
		{
			// Hits are recorded only during Try, so practice after choosing is ignored. A bit of 0
			// is ignored too.
			if (option < 0 || option >= Options.Length || bit == 0 || Stage != Try) return false;
			var wasTried = WasTried(option);
			var bits = TriedBits(option);
			// A mask with several bits returns early only if all of them are already set.
			if ((bits & bit) == bit) return false;
			Storage.Player.Set(Options[option].TriedKey, bits | bit);
			// The notice fires only on the hit that first completes light plus heavy, not on later
			// hits.
			if (!wasTried && WasTried(option))
			{
				Notify(Options[option].Name + ": tried. Try another or talk to Quirino to pick yours.");
				return true;
			}
			return false;
		}

		/// <summary>Quirino's decision point: keep the chosen weapon and complete the quest.</summary>
		public static bool Choose(int option)
		{
			// Any weapon tried is enough. The chosen one need not be the one tried.
			if (Stage != Try || !AnyTried || option < 0 || option >= Options.Length) return false;
			Storage.Player.Set(Chosen, option + 1);
			Storage.Player.Set(Completed, 1);
			CampaignProgress.Reward(Id, 150);
			Notify("You chose: " + Options[option].Name + ".");
			return true;
		}

		public static QuestInfo Info()
		{
			var stage = Stage;
			// Kept out of the journal until Abertura.Arrived while Quirino is still unmet.
			if (stage == Meet && !Abertura.Arrived)
				return new QuestInfo(Id, Title, QuestJournal.Campaign, Region, Giver, "", QuestStatus.Unknown, null);

			var steps = new System.Collections.Generic.List<QuestStep>
			{
				new QuestStep("Talk to Quirino, at the training ground just past the Valedouro bridge.", stage >= Try),
			};
			if (stage >= Try)
			{
				var any = AnyTried;
				steps.Add(new QuestStep("Try a weapon on the dummies.", any || stage > Try));
				if (any || stage > Try) steps.Add(new QuestStep("Try another weapon or talk to Quirino to pick yours.", stage > Try));
			}
			var option = ChosenOption;
			var summary = stage != Done ? "Quirino runs the Valedouro training ground and lends weapons to try on the dummies."
				: "You left the Valedouro training ground with " + (option != null ? option.Name.ToLowerInvariant() : "a weapon")
					+ ". Brás and the village mage sell the other basic weapons.";
			return stage == Meet
				? new QuestInfo(Id, Title, QuestJournal.Campaign, Region, Giver, summary, QuestStatus.Active, steps.ToArray())
				: new QuestInfo(Id, Title, QuestJournal.Campaign, Region, Giver, summary, stage == Done ? QuestStatus.Done : QuestStatus.Active, steps.ToArray());
		}

		private static void Notify(string message)
		{
			// Same placement as the other quest notices: head height above the player, or the
			// world origin.
			var player = GameObject.FindGameObjectWithTag("Player");
			EventBus.Publish<NoticeEvent>(new NoticeEvent(message, player != null ? player.transform.position + Vector3.up * 1.6f : Vector3.zero));
		}
	}
}
