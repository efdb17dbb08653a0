/*
 * Keeps two keyed stores, one for the player and one for the world, each holding integers and
 * strings under keys normalized by ContentId with "core" as the default namespace. Integer changes
 * are published on the EventBus as StorageChangedEvent, and text changes go to the QA audit when
 * it is enabled. StorageSaveSection writes both containers into the save as sorted dictionaries
 * and restores them through LoadRaw, which skips normalization and events. The static containers
 * are recreated at subsystem registration, and the save section is registered before the first
 * scene loads.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.QA;
using Assets.Project.Core.Scripts.Saving;

namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>Static facade for accessing the player and world slots.</summary>
    public static class Storage
    {
        /// <summary>
        /// Get returns this when a key is missing, so a stored -1 looks the same as an absent key
        /// through Get; use Has to tell them apart.
        /// </summary>
        public const int Unset = -1;
        public static StorageContainer Player { get; private set; } = new StorageContainer(StorageScope.Player);
        public static StorageContainer World { get; private set; } = new StorageContainer(StorageScope.World);

        /// <summary>
        /// Any scope other than Player resolves to World.
        /// </summary>
        public static StorageContainer Get(StorageScope scope)
            => scope == StorageScope.Player ? Player : World;

        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad, so the containers are fresh before
        /// the save section is registered, even when the domain is not reloaded between play
        /// sessions.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Player = new StorageContainer(StorageScope.Player); World = new StorageContainer(StorageScope.World); }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void RegisterSaveSection() => SaveService.Register(new StorageSaveSection());
    }

    /// <summary>Container of integer keys + texts for a scope that LIVES IN THE SAVE.</summary>
    public sealed class StorageContainer
    {
        public StorageScope Scope { get; }

        /// <summary>
        /// The comparers are ordinal and the stored keys are already normalized, so every lookup
        /// must also pass through Key.
        /// </summary>
        readonly Dictionary<string, int> _numbers = new Dictionary<string, int>(StringComparer.Ordinal);
        readonly Dictionary<string, string> _texts = new Dictionary<string, string>(StringComparer.Ordinal);

        public StorageContainer(StorageScope scope) => Scope = scope;

        public IReadOnlyDictionary<string, int> Numbers => _numbers;
        public IReadOnlyDictionary<string, string> Texts => _texts;

        /// <summary>
        /// Reads also normalize the key, so an invalid key throws here rather than returning the
        /// default.
        /// </summary>
        public int Get(string key, int defaultValue = Storage.Unset)
            => _numbers.TryGetValue(Key(key), out var v) ? v : defaultValue;

        public bool Has(string key) => _numbers.ContainsKey(Key(key));

        /// <summary>
        /// The default of 1 lets this act as a flag setter. An event is published only on a real
        /// change: Set("x") on an absent key gives (null, 1), and calling it again publishes
        /// nothing.
        /// </summary>
        public void Set(string key, int value = 1)
        {
            var k = Key(key);
            var had = _numbers.TryGetValue(k, out var old);
            if (had && old == value) return;
            _numbers[k] = value;
            EventBus.Publish(new StorageChangedEvent(Scope, k, had ? old : (int?)null, value));
        }

        /// <summary>
        /// A missing key counts as 0, so Add("x", 5) on an absent key stores 5 and returns 5. A
        /// delta of 0 on an absent key still creates it with value 0 and an event (null, 0).
        /// </summary>
        public int Add(string key, int delta)
        {
            var v = Get(key, 0) + delta;
            Set(key, v);
            return v;
        }

        /// <summary>
        /// Removing an absent key does nothing and publishes nothing; otherwise NewValue is null in
        /// the event.
        /// </summary>
        public void Remove(string key)
        {
            var k = Key(key);
            if (!_numbers.TryGetValue(k, out var old)) return;
            _numbers.Remove(k);
            EventBus.Publish(new StorageChangedEvent(Scope, k, old, null));
        }

        public string GetText(string key, string defaultValue = null)
            => _texts.TryGetValue(Key(key), out var v) ? v : defaultValue;

        public void SetText(string key, string value)
        {
            var k = Key(key);
            // A null value deletes the text. Text changes publish no EventBus event, and the last
            // audit field is true on deletion.
            if (value == null) _texts.Remove(k);
            else _texts[k] = value;
            // Content ids go into the audit log as they are; free-form text only as a marker.
            if (QaAudit.Enabled)
                QaAudit.Record("storage_text", (Scope.ToString(), k, value != null && value.StartsWith("core:", StringComparison.Ordinal) ? value : "[text]", value == null));
        }

        /// <summary>
        /// No change events are published for cleared keys.
        /// </summary>
        public void Clear() { _numbers.Clear(); _texts.Clear(); }

        /// <summary>
        /// Keys are copied as stored, without passing through Key, and no events are published. A
        /// null dictionary leaves that half empty after the Clear.
        /// </summary>
        internal void LoadRaw(IDictionary<string, int> numbers, IDictionary<string, string> texts)
        {
            Clear();
            if (numbers != null) foreach (var kv in numbers) _numbers[kv.Key] = kv.Value;
            if (texts != null) foreach (var kv in texts) _texts[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Every public accessor calls this, so an invalid key throws ArgumentException carrying
        /// the normalizer's error text.
        /// </summary>
        static string Key(string key)
        {
            if (!ContentId.TryNormalize(key, out var id, out var error, "core"))
                throw new ArgumentException("chave de storage inválida: " + error, nameof(key));
            return id;
        }
    }

    /// <summary>
    /// OldValue null means the key was added; NewValue null means it was removed.
    /// </summary>
    public readonly struct StorageChangedEvent
    {
        public readonly StorageScope Scope;
        public readonly string Key;
        public readonly int? OldValue;
        public readonly int? NewValue;
        public StorageChangedEvent(StorageScope scope, string key, int? oldValue, int? newValue)
        { Scope = scope; Key = key; OldValue = oldValue; NewValue = newValue; }
    }

    // ======================================================================
    // Save section holding both the player and the world slots.
    // ======================================================================

    internal sealed class StorageSaveSection : ISaveSection
    {
        public string Key => "core:storage";
        public int RestoreOrder => -100; // state comes before everything that reads it

        /// <summary>
        /// Ordinal sorted dictionaries give the JSON a fixed key order.
        /// </summary>
        sealed class Data
        {
            [JsonProperty("player")] public SortedDictionary<string, int> Player = new SortedDictionary<string, int>(StringComparer.Ordinal);
            [JsonProperty("playerTexts")] public SortedDictionary<string, string> PlayerTexts = new SortedDictionary<string, string>(StringComparer.Ordinal);
            [JsonProperty("world")] public SortedDictionary<string, int> World = new SortedDictionary<string, int>(StringComparer.Ordinal);
            [JsonProperty("worldTexts")] public SortedDictionary<string, string> WorldTexts = new SortedDictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Copies are taken so the captured token does not share dictionaries with the live
        /// containers.
        /// </summary>
        public Newtonsoft.Json.Linq.JToken Capture() => Newtonsoft.Json.Linq.JToken.FromObject(new Data
        {
            Player = Copy(Storage.Player.Numbers), PlayerTexts = Copy(Storage.Player.Texts),
            World = Copy(Storage.World.Numbers), WorldTexts = Copy(Storage.World.Texts)
        });

        public void Restore(Newtonsoft.Json.Linq.JToken token)
        {
            // A token that deserializes to null yields an empty Data, which clears both
            // containers. A missing property keeps its empty initializer.
            var data = token.ToObject<Data>() ?? new Data();
            Storage.Player.LoadRaw(data.Player, data.PlayerTexts);
            Storage.World.LoadRaw(data.World, data.WorldTexts);
        }

        /// <summary>
        /// Clears without publishing events, as Clear does.
        /// </summary>
        public void ResetToDefault() { Storage.Player.Clear(); Storage.World.Clear(); }

        static SortedDictionary<string, T> Copy<T>(IReadOnlyDictionary<string, T> source)
        {
            var d = new SortedDictionary<string, T>(StringComparer.Ordinal);
            foreach (var kv in source) d[kv.Key] = kv.Value;
            return d;
        }
    }
}
