using System;
using System.Text;
using Assets.Project.Core.Scripts.Localization;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Saving
{
    /// <summary>
    /// The game being played: its slot, the hero's name and the time played. Started by the menu
    /// (new game, continue), by training, or by a gameplay scene run on its own (dev).
    /// </summary>
    public sealed class GameSession
    {
        public const string DevSlot = "dev";
        public const string TrainingSlot = "training";
        public const string DefaultName = "Adventurer";
        public const int MaxNameLength = 20;

        public static GameSession Current { get; private set; }

        public string Slot { get; }
        public string CharacterName { get; }
        /// <summary>True until the first successful save; the scene then starts a new game instead of loading.</summary>
        public bool IsNewGame { get; private set; }
        public bool IsDevSession { get; }
        public bool IsTraining { get; }
        public double PlayTimeSeconds { get; private set; }

        private GameSession(string slot, string name, bool isNew, bool dev, bool training, double playTime)
        {
            Slot = slot;
            CharacterName = string.IsNullOrEmpty(name) ? DefaultName : name;
            IsNewGame = isNew;
            IsDevSession = dev;
            IsTraining = training;
            PlayTimeSeconds = playTime;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Current = null;

        public static GameSession StartNew(string slot, string characterName) =>
            Current = new GameSession(slot, SanitizeName(characterName), true, false, false, 0);

        public static GameSession Continue(string slot)
        {
            SaveSummary summary = SaveService.GetSlotInfo(slot).Summary;
            return Current = new GameSession(slot, summary?.CharacterName, false, false, false, summary?.PlayTimeSeconds ?? 0);
        }

        /// <summary>A scene started on its own: plays the dev slot, or a new game when it holds none.</summary>
        public static GameSession StartDev()
        {
            SaveSlotInfo info = SaveService.GetSlotInfo(DevSlot);
            return Current = new GameSession(DevSlot, info.Summary?.CharacterName, info.IsEmpty, true, false,
                info.Summary?.PlayTimeSeconds ?? 0);
        }

        /// <summary>A training visit from the main menu: a fresh hero that is never saved.</summary>
        public static GameSession StartTraining() =>
            Current = new GameSession(TrainingSlot, DefaultName, true, false, true, 0);

        public static void End() => Current = null;

        public void Tick(float deltaSeconds) => PlayTimeSeconds += Math.Max(0f, deltaSeconds);

        public void MarkStarted() => IsNewGame = false;

        /// <summary>"2h 05m", or "12m" under an hour.</summary>
        public static string FormatPlayTime(double seconds)
        {
            TimeSpan time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return time.TotalHours >= 1 ? $"{(int)time.TotalHours}h {time.Minutes:00}m" : $"{time.Minutes}m";
        }

        /// <summary>Trimmed, inner runs of spaces made one, at most MaxNameLength characters; the default name when empty.</summary>
        public static string SanitizeName(string raw)
        {
            var name = new StringBuilder();
            foreach (string part in (raw ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                name.Append(name.Length > 0 ? " " : string.Empty).Append(part);
            string result = UnicodeText.Take(name.ToString(), MaxNameLength).TrimEnd();
            return result.Length == 0 ? DefaultName : result;
        }
    }
}
