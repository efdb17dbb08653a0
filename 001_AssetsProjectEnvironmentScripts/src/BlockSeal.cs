using System;
using UnityEngine;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Records whether a push-block puzzle is solved: its storage flag is set to 1
    /// while every named cell holds a block at rest, or once the trial's completed
    /// flag is set, and to 0 otherwise.
    /// <para/>
    /// The check is delayed after a start or a game load so blocks that are still
    /// being placed are not read as missing.
    /// </summary>
    public class BlockSeal : MonoBehaviour
    {
        [SerializeField] private Vector2Int[] cells = Array.Empty<Vector2Int>();
        [SerializeField] private string storageKey = "";
        [SerializeField] private string completedKey = "";

        /// <summary>Wiring done by the level builder; everything else is scene data.</summary>
        public void Configure(Vector2Int[] requiredCells, string key, string trialKey)
        {
            cells = requiredCells;
            storageKey = key;
            completedKey = trialKey;
        }

        /// <summary>True when every named cell holds a block that has come to rest.</summary>
        public bool AllCapped
        {
            get
            {
                // An empty cell list never counts as solved.
                if (cells.Length == 0) return false;
                foreach (var cell in cells)
                {
                    var block = PushBlock.At(cell);
                    // A block still sliding into a cell does not count.
                    if (block == null || block.IsMoving) return false;
                }
                return true;
            }
        }

        private IDisposable _loaded;
        // First check waits a beat, so blocks spawned in the same frame are in place.
        private float _checkAt;

        void OnEnable()
        {
            // A game load pushes the next check 0.35 s out, like a start does.
            _loaded = EventBus.Subscribe<GameLoadedEvent>(_ => _checkAt = UnityEngine.Time.time + 0.35f);
        }

        void OnDisable()
        {
            _loaded?.Dispose();
            _loaded = null;
        }

        void Start() => _checkAt = UnityEngine.Time.time + 0.35f;

        /// <summary>Keeps the storage flag in step with the group; 10 Hz is ample.</summary>
        private void Update()
        {
            if (UnityEngine.Time.time < _checkAt) return;
            // After the first delayed check it runs every 0.1 s.
            _checkAt = UnityEngine.Time.time + 0.1f;
            // Once the completed flag is 1, the seal stays 1 even if blocks move away.
            var capped = !string.IsNullOrEmpty(completedKey) && Storage.World.Get(completedKey) == 1 || AllCapped;
            // It writes only when the value changes, and only under a key.
            if (!string.IsNullOrEmpty(storageKey) && Storage.World.Get(storageKey) != (capped ? 1 : 0)) Storage.World.Set(storageKey, capped ? 1 : 0);
        }
    }
}
