/*
 * Keeps the crow-egg errand's scenery in step with the player's saved flags. OnEnable subscribes
 * to storage changes and game loads and refreshes once straight away; OnDisable disposes both
 * subscriptions. Each Refresh first derives follow-on flags from earlier ones, may rewrite the
 * watch log entry, then shows or hides objects from the quest state. The tower birds give way to
 * the feeding birds and grain once the quest counts as solved, while the hidden eggs and the bow
 * stay until the quest is completed.
 */
using System;
using System.Linq;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.Environment.Scripts {
    /// <summary>Scenery follows observed save state, not an independent reward flag.</summary>
    public sealed class CrowWatchScenery : MonoBehaviour {
        [SerializeField] private GameObject bow;
        [SerializeField] private GameObject[] tower = Array.Empty<GameObject>();
        [SerializeField] private GameObject[] feeding = Array.Empty<GameObject>();
        [SerializeField] private GameObject grain;
        [SerializeField] private GameObject cacheEggs;
        /// <summary>
        /// Subscription handles from OnEnable, released in OnDisable.
        /// </summary>
        private IDisposable changed;
        private IDisposable loaded;
        /// <summary>
        /// True while the watch log entry is being rewritten, so a nested Refresh skips that step.
        /// </summary>
        private bool revising;

        public void Configure(GameObject weapon, GameObject[] nestBirds, GameObject[] fedBirds = null,
            GameObject food = null, GameObject hiddenEggs = null) {
            bow = weapon;
            // Null arrays become empty so Refresh can loop over them without checks.
            tower = nestBirds ?? Array.Empty<GameObject>();
            feeding = fedBirds ?? Array.Empty<GameObject>();
            grain = food;
            cacheEggs = hiddenEggs;
        }

        private void OnEnable() {
            changed = EventBus.Subscribe<StorageChangedEvent>(e => {
                // The bell plays only when this player-scope key becomes 1; every other change
                // just refreshes.
                if (e.Scope == StorageScope.Player
                    && e.Key == "core:request/crows_eggs/feather_link"
                    && e.NewValue == 1) Sfx.Play2D("core:hollow_bell", .3f);
                Refresh();
            });
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Refresh());
            Refresh();
        }

        private void OnDisable() {
            changed?.Dispose();
            loaded?.Dispose();
        }

        public void Refresh() {
            // Get falls back to -1, so a missing key never counts as set. Either of the two plan
            // flags marks the feathers reported, and the != 1 check writes it only once.
            if (Storage.Player.Get("core:request/crows_eggs/feather_link", -1) == 1
                || Storage.Player.Get("core:request/crows_eggs/night_plan", -1) == 1)
                if (Storage.Player.Get("core:request/crows_eggs/black_feathers_reported", -1) != 1)
                    Storage.Player.Set("core:request/crows_eggs/black_feathers_reported", 1);
            // A finished last raid implies the nest flag, again written only if it is not already
            // 1.
            if (Storage.Player.Get("core:request/crows_eggs/last_raid", -1) == 1
                && Storage.Player.Get("core:request/crows_eggs/nest", -1) != 1)
                Storage.Player.Set("core:request/crows_eggs/nest", 1);
            if (!revising
                && Storage.Player.Get("core:request/crows_eggs/feather_link", -1) == 1
                && ReadingArchive.Known().Any(entry
                    => entry.Id == "core:request/crows_eggs/watch_log")) {
                revising = true;
                try {
                    ReadingArchive.Remember("core:request/crows_eggs/watch_log",
                        "Feathers from the tower", new[] {
                            "Three long feathers. Violet light runs along their shafts."
                        }, true);
                } finally { revising = false; }
            }
            // solved has three routes: the hollow_defeated flag, a legacy completion, or normal
            // completion.
            var quest = SideQuests.Find("core:request/crows_eggs");
            bool solved = Storage.Player.Get(
                    "core:request/crows_eggs/hollow_defeated", -1) == 1
                || SideQuests.LegacyDone(quest) || SideQuests.IsCompleted(quest);
            foreach (var b in tower) if (b != null) b.SetActive(!solved);
            foreach (var b in feeding) if (b != null) b.SetActive(solved);
            if (grain) grain.SetActive(solved);
            // The eggs follow completion, not solved, so after the hollow is defeated but before
            // completion they stay visible while the feeding birds already show.
            if (cacheEggs != null) cacheEggs.SetActive(!SideQuests.IsCompleted(quest));
            // The reusable bow belongs to the whole errand and stays until the
            // quest is completed.
            if (bow != null) bow.SetActive(!SideQuests.IsCompleted(quest));
        }
    }
}
