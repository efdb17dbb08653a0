using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Assets.Project.Core.Scripts.Saving
{
    /// <summary>The player's save slots, as the menus list them.</summary>
    public static class SaveSlots
    {
        public static readonly string[] Player = { "slot1", "slot2", "slot3" };

        /// <summary>1-based number of a player slot; 0 for any other slot.</summary>
        public static int NumberOf(string slot) => Array.IndexOf(Player, slot) + 1;
    }

    /// <summary>What the menus show of a save without loading it.</summary>
    public sealed class SaveSummary
    {
        [JsonProperty("characterName")] public string CharacterName;
        [JsonProperty("level")] public int Level;
        [JsonProperty("location")] public string Location;
        [JsonProperty("scene")] public string Scene;
        [JsonProperty("playTimeSeconds")] public double PlayTimeSeconds;
    }

    /// <summary>A slot's file as read from disk: empty, loadable (maybe from its backup) or damaged.</summary>
    public sealed class SaveSlotInfo
    {
        public string Slot;
        public bool Exists;
        public bool IsCorrupted;
        /// <summary>The main file is damaged and the backup was read instead.</summary>
        public bool UsesBackup;
        public DateTime SavedAtUtc;
        public string GameVersion;
        public SaveSummary Summary;
        /// <summary>Mods the save was made with that are not active now.</summary>
        public List<string> MissingMods = new List<string>();

        public bool IsEmpty => !Exists;
        public bool CanLoad => Exists && !IsCorrupted;
    }
}
