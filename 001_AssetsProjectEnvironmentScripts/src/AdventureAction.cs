/*
 * Swaps a scene's old visual for its new one once a named world storage key equals 1. The action
 * is offered only while that key is unset and every listed world and player key already equals 1.
 * Interacting opens an inspection conversation, and its confirm choice sets the key, grants the
 * experience reward and refreshes the visuals. Subscriptions to load and storage-change events
 * keep the visuals in step with saved state between enable and disable.
 */
using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using UnityEngine;
namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Um acontecimento de prova: o cenário NOVO no lugar do velho.
    /// Pronto quando as chaves nomeadas acenderam; feito quando o clique marca a
    /// chave no mundo e ganha a Experiência da prova.
    /// </summary>
    public sealed class AdventureAction : MonoBehaviour, IInteractable
    {
        [SerializeField] private string key;
        [SerializeField] private string title;
        [SerializeField] private string line;
        [SerializeField] private string prompt;
        [SerializeField, InteractionVisual] private GameObject before;
        [SerializeField, InteractionVisual] private GameObject after;
        [SerializeField] private int experience;
        [SerializeField] private string[] worldKeys = Array.Empty<string>();
        [SerializeField] private string[] playerKeys = Array.Empty<string>();
        private IDisposable loaded;
        private IDisposable changed;
        public Transform Transform => transform;
        public float InteractionRadius => 2f;
        /// <summary>
        /// A missing key reads as -1, so only an explicit 1 counts as done.
        /// </summary>
        public bool Done => Storage.World.Get(key, -1) == 1;
        public bool Ready
        {
            get
            {
                // With both arrays empty the loops do nothing and the action is always ready.
                foreach (var k in worldKeys) if (Storage.World.Get(k, -1) != 1) return false;
                foreach (var k in playerKeys) if (Storage.Player.Get(k, -1) != 1) return false;
                return true;
            }
        }
        /// <summary>A chave do mundo que este acontecimento acende.</summary>
        public string Key => key;
        public bool CanInteract() => !Done && Ready;
        public string GetPromptText() => prompt;

        public void Configure(string storage, string name, string text, string action,
            string[] world, string[] player, GameObject old, GameObject result, int xp = 150)
        {
            key = storage;
            title = name;
            line = text;
            prompt = action;
            // Null arrays become empty so the foreach loops in Ready never run over null.
            worldKeys = world ?? Array.Empty<string>();
            playerKeys = player ?? Array.Empty<string>();
            before = old;
            after = result;
            experience = xp;
        }

        private void OnEnable()
        {
            // The handles are kept so OnDisable can unsubscribe, which stops a disabled object
            // from reacting to events.
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Refresh());
            changed = EventBus.Subscribe<StorageChangedEvent>(_ => Refresh());
            // Applies the current saved state immediately, not only when the next event arrives.
            Refresh();
        }

        private void OnDisable()
        {
            loaded?.Dispose();
            changed?.Dispose();
        }

        private void Refresh()
        {
            if (before != null) before.SetActive(!Done);
            if (after != null) after.SetActive(Done);
        }

        public bool Interact()
        {
            if (!CanInteract() || GameUi.IsWindowOpen) return false;
            // If nothing is listening on Conversation.Open, no conversation appears and nothing
            // changes.
            Conversation.Open?.Invoke(Conversation.Inspection(title, transform, InteractionRadius, new[] { line },
                new[]
                {
                    new Conversation.Choice(prompt, () =>
                    {
                        // The choice runs later, so the state is checked again in case the key was
                        // set in the meantime.
                        if (!CanInteract()) return;
                        // The key is set before Refresh so that Refresh sees Done as true and
                        // shows the new visual.
                        Storage.World.Set(key, 1);
                        CampaignProgress.Reward(key, experience);
                        Refresh();
                    }),
                    new Conversation.Choice("Later.")
                }, null, false));
            return false;
        }
    }
}
