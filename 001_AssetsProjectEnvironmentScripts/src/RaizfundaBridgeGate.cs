/*
 * Shows the bridge's lock-and-chain object while OsNomesDasJaulas.BridgeOpen is false and hides it
 * once that is true. It checks again at Start, on every game load, and when world storage changes
 * the bridge-gate door key, subscribing to those events only while enabled.
 */
using System;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A corrente e a tranca da ponte de pedra do Raizfundo: ficam visíveis enquanto a
    /// ponte não está aberta.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    [RequireComponent(typeof(WorldDoor))]
    public sealed class RaizfundaBridgeGate : MonoBehaviour
    {
        [SerializeField] private Transform chain;
        private IDisposable loaded;
        private IDisposable changed;

        public void Configure(Transform lockAndChain)
        {
            chain = lockAndChain;
        }

        private void OnEnable()
        {
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => RefreshChain());
            changed = EventBus.Subscribe<StorageChangedEvent>(e =>
            {
                // Other keys and player-scope changes are ignored, so unrelated storage writes
                // leave the chain alone.
                if (e.Scope == StorageScope.World && e.Key == "core:door/raizfunda_bridge_gate")
                    RefreshChain();
            });
        }

        /// <summary>
        /// The first check happens at Start; OnEnable only subscribes.
        /// </summary>
        private void Start() => RefreshChain();

        private void RefreshChain()
        {
            if (chain != null)
                chain.gameObject.SetActive(!OsNomesDasJaulas.BridgeOpen);
        }

        private void OnDisable()
        {
            loaded?.Dispose();
            changed?.Dispose();
        }
    }
}
