using System;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Hides authored parts once a player storage key is 1, and shows them while it is not (or when no key
    /// is set). Decided on enable, after a game load and whenever the key changes in the player scope.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StorageVisibility : MonoBehaviour
    {
        [SerializeField] private Transform[] parts = new Transform[0];
        [SerializeField] private string playerKey = "";

        private IDisposable changed;
        private IDisposable loaded;

        /// <summary>True while the first part is active.</summary>
        public bool Showing => parts.Length > 0 && parts[0] != null && parts[0].gameObject.activeSelf;

        /// <summary>
        /// Point it at a player storage key and the pieces it guards.
        /// </summary>
        public void Configure(string key, params Transform[] hidden)
        {
            playerKey = key ?? "";
            parts = hidden ?? new Transform[0];
        }

        private void OnEnable()
        {
            // The player scope is used here; playerKey is normalized as the event's key is.
            changed = EventBus.Subscribe<StorageChangedEvent>(e =>
            {
                if (e.Scope == StorageScope.Player && StorageKeys.Contains(StorageKeys.Normalize(new[] { playerKey }), e.Key)) Refresh();
            });
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Refresh());
            // Decides immediately on enable rather than waiting for Start.
            Refresh();
        }

        private void OnDisable()
        {
            changed?.Dispose();
            loaded?.Dispose();
        }

        /// <summary>Decide the parts again from storage.</summary>
        public void Refresh()
        {
            // The default of -1 means a missing key reads as "not 1", so the parts show. An empty
            // key always shows them.
            bool shouldShow = string.IsNullOrEmpty(playerKey) || Storage.Player.Get(playerKey, -1) != 1;
            foreach (Transform part in parts)
            {
                // Parts already in the right state are left alone, and null parts are skipped.
                if (part != null && part.gameObject.activeSelf != shouldShow)
                    part.gameObject.SetActive(shouldShow);
            }
        }
    }
}
