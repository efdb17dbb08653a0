using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using static Assets.Project.Core.Scripts.GameState.Storage;
using System;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>Placa memorial dos mineiros: o modelo fica visível quando a chave da storage vale 1.</summary>
    public sealed class QuestMemorial : MonoBehaviour
    {
        [SerializeField] private string storageKey = "core:valedouro.miners_memorial";
        [SerializeField] private Transform visual;

        private IDisposable changed, loaded;

        /// <summary>Se a placa está de pé.</summary>
        public bool Visible => visual != null && visual.gameObject.activeSelf;

        /// <summary>
        /// Liga o modelo da placa ao estado da chave <paramref name="key"/> (1 = de pé).
        /// </summary>
        public void Configure(Transform model, string key = "core:valedouro.miners_memorial")
        {
            visual = model;
            storageKey = key;
            // Applies at once, even while the component is disabled.
            Refresh();
        }

        private void OnEnable()
        {
            // Any storage change triggers a refresh, not only changes to this key.
            changed = EventBus.Subscribe<StorageChangedEvent>(_ => Refresh());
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
            // A missing key reads as 0, so the sign stays hidden until the key is set to 1.
            if (visual != null) visual.gameObject.SetActive(World.Get(storageKey, 0) == 1);
        }
    }
}
