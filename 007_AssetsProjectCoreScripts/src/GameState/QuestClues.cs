using UnityEngine;
using Assets.Project.Core.Scripts.Events;

namespace Assets.Project.Core.Scripts.GameState
{
	/// <summary>
	/// Documents the player can read: each key is marked read once, rewarded once, and may post a notice.
	/// </summary>
	public static partial class QuestClues
	{
		public static bool Read(string key, Vector3 position)
		{
			if (string.IsNullOrEmpty(key)) return false;
			// Each key counts once; a repeat read returns false and pays nothing.
			if (Storage.Player.Get(key, -1) == 1) return false;
			// Set before ClueNotice runs so the cell count includes this letter.
			Storage.Player.Set(key, 1);
			// Cell letters give no reward of their own; every other document pays by chapter.
			if (!CageLetters.Contains(key))
				CampaignProgress.Reward("clue/" + key, 150 * (CampaignProgress.Chapter + 1));
			var notice = OsNomesDasJaulas.ClueNotice(key);
			if (!string.IsNullOrEmpty(notice)) EventBus.Publish<NoticeEvent>(new NoticeEvent(notice, position));
			return true;
		}
	}
}
