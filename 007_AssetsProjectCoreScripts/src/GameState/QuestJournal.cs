using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Core.Scripts.GameState
{
	/// <summary>
	/// Known drops Unknown quests, so that status hides a quest entirely.
	/// </summary>
	public enum QuestStatus { Unknown, Active, Done, Completed = Done }

	public readonly struct QuestStep
	{
		public readonly string Text;
		public readonly bool Done;
		public QuestStep(string text, bool done) { Text = text; Done = done; }
	}

	/// <summary>
	/// One quest as the journal sees it: its name, category, region, who it came from, a summary, its status
	/// and its steps. Unknown quests are left out of the journal. IsLead and IsReading mark how it is shown.
	/// </summary>
	public sealed class QuestInfo
	{
		public readonly string Id;
		public readonly string Title;
		public readonly string Category;
		public readonly string Region;
		public readonly string Giver;
		public readonly string Summary;
		public readonly QuestStatus Status;
		public readonly bool IsLead;
		public readonly bool IsReading;
		public readonly QuestStep[] Steps;

		public QuestInfo(string id, string title, string category, string region, string giver, string summary,
			QuestStatus status, QuestStep[] steps = null, bool isLead = false, bool isReading = false)
		{
			Id = id; Title = title; Category = category; Region = region; Giver = giver; Summary = summary;
			// Null steps become an empty array, so Steps is never null.
			Status = status; Steps = steps ?? Array.Empty<QuestStep>(); IsLead = isLead; IsReading = isReading;
		}

		/// <summary>First step not done yet; blank once every step is done.</summary>
		public string Objective
		{
			// Also blank when there are no steps at all.
			get { foreach (var step in Steps) if (!step.Done) return step.Text; return ""; }
		}
	}

	/// <summary>
	/// The player's own list: built-in quests, quests registered at runtime and side quests. One active quest is
	/// tracked through a stored id.
	/// </summary>
	public static class QuestJournal
	{
		public const string Campaign = "Campaign";
		/// <summary>Storage.Player.Text. The tracked quest's id; "-" = nothing tracked.</summary>
		public const string TrackedKey = "core:quests.tracked";
		private const string NoneTracked = "-";

		public static event Action TrackedChanged;

		/// <summary>Resets static state at subsystem registration.</summary>
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		static void ResetStatics()
		{
			// Runs before the first scene loads, so registered sources and handlers do not carry
			// over between play sessions when the domain is not reloaded.
			Registered.Clear();
			TrackedChanged = null;
		}

		/// <summary>
		/// This order is the order within each group of the journal.
		/// </summary>
		static readonly Func<QuestInfo>[] BuiltIn =
		{
			PrimeirasArmas.Info,
			EstrondoNoMoinho.Info,
			CovasInquietas.Info,
			OsNomesDasJaulas.Info,
			UmaMesaParaDoisPovos.Info,
			AsUltimasOrdens.Info,
			PlayerHome.Info,
			DemoExpedition.Info,
		};

		static readonly List<Func<QuestInfo>> Registered = new List<Func<QuestInfo>>();

		public static void Register(Func<QuestInfo> source)
		{
			// Null and already-registered delegates are ignored. Delegate equality compares target
			// and method, so the same static method registers once.
			if (source != null && !Registered.Contains(source)) Registered.Add(source);
		}

		public static QuestInfo Lead(string id, string title, string region, string giver, string summary, string objective)
		{
			return new QuestInfo(id, title, Campaign, region, giver, summary, QuestStatus.Active,
				new[] { new QuestStep(objective, false) }, isLead: true);
		}

		public static List<QuestInfo> Known()
		{
			var active = new List<QuestInfo>();
			var leads = new List<QuestInfo>();
			var done = new List<QuestInfo>();
			void Take(Func<QuestInfo> source)
			{
				var info = source();
				// Null entries and ids DemoScope rejects are skipped. Unknown falls through both
				// branches and is dropped.
				if (info == null || !DemoScope.AllowsQuest(info.Id)) return;
				if (info.Status == QuestStatus.Active)
					(info.IsLead ? leads : active).Add(info);
				else if (info.Status == QuestStatus.Done)
					done.Add(info);
			}
			foreach (var source in BuiltIn) Take(source);
			foreach (var source in Registered) Take(source);
			using (var enumerator = SideQuests.Journal().GetEnumerator())
				while (enumerator.MoveNext())
				{
					var request = enumerator.Current;
					Take(() => request);
				}
			// Active first, then leads, then done.
			active.AddRange(leads);
			active.AddRange(done);
			return active;
		}

		/// <summary>
		/// Rebuilds the whole journal on each read. Callers that already have a list should use
		/// TrackedFrom.
		/// </summary>
		public static QuestInfo Tracked { get { return TrackedFrom(Known()); } }

		/// <summary>The tracked quest out of an already-composed list; the first active one when the stored id is
		/// not active.</summary>
		public static QuestInfo TrackedFrom(List<QuestInfo> known)
		{
			// An unset key reads as null, which matches no id, so the first active quest is used.
			// "-" means the player chose to track nothing.
			var wanted = Storage.Player.GetText(TrackedKey, null);
			if (wanted == NoneTracked) return null;
			QuestInfo first = null;
			foreach (var info in known)
			{
				// Leads are Active too, so one can be tracked or be the fallback. Active quests
				// come before leads in the list, so they win the fallback.
				if (info.Status != QuestStatus.Active) continue;
				if (info.Id == wanted) return info;
				if (first == null) first = info;
			}
			return first;
		}

		public static void Track(string id)
		{
			// A null or empty id stores "-", which means nothing tracked rather than falling back
			// to the first active quest.
			Storage.Player.SetText(TrackedKey, string.IsNullOrEmpty(id) ? NoneTracked : id);
			TrackedChanged?.Invoke();
		}
	}
}
