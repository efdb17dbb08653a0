/*
 * Swaps a side quest's before objects for its after objects once SideQuests.IsCompleted reports
 * the quest complete. Refresh runs on enable, on every game load and on any player-scope storage
 * change. OnDisable drops the subscriptions.
 */
using System;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Mostra o antes/depois de uma side quest sem pedir a cada cena um branch manual.
    /// <c>before</c> fica visível até a quest ser concluída; <c>after</c>, depois.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RequestOutcome : MonoBehaviour
    {
        [SerializeField] private string questId;
        [SerializeField] private GameObject[] before = Array.Empty<GameObject>();
        [SerializeField] private GameObject[] after = Array.Empty<GameObject>();

        private IDisposable changed;
        private IDisposable loaded;

        public bool Completed
        {
            get
            {
                SideQuestDefinition quest = SideQuests.Find(questId);
                // An unknown or empty quest id counts as not completed, so the before objects stay
                // shown.
                return quest != null && SideQuests.IsCompleted(quest);
            }
        }

        public void Configure(string quest, GameObject[] old, GameObject[] result)
        {
            questId = quest;
            before = old ?? Array.Empty<GameObject>();
            after = result ?? Array.Empty<GameObject>();
        }

        private void OnEnable()
        {
            changed = EventBus.Subscribe<StorageChangedEvent>(e =>
            {
                // Only player-scope changes trigger a refresh; world-scope changes are ignored.
                if (e.Scope == StorageScope.Player)
                    Refresh();
            });
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Refresh());
            Refresh();
        }

        private void OnDisable()
        {
            changed?.Dispose();
            loaded?.Dispose();
        }

        public void Refresh()
        {
            bool done = Completed;
            foreach (GameObject go in before)
                if (go != null && go.activeSelf == done) go.SetActive(!done);
            foreach (GameObject go in after)
                if (go != null && go.activeSelf != done) go.SetActive(done);
        }
    }
}
