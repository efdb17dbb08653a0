using System;
using UnityEngine;
using Assets.Project.Core.Scripts;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// The reset lever: pulling it sinks every block of its group back to its
    /// start, plays a sound and shows a notice. After a short delay the lever
    /// returns up. While the named progress flag is set, the lever is locked and
    /// a pull resets nothing.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(WorldLever))]
    public class BlockReset : MonoBehaviour
    {
        [SerializeField] private PushBlock[] blocks = Array.Empty<PushBlock>();
        [SerializeField] private string lockKey = "";
        [SerializeField] private string message = "The stones sink into the floor and return to where they were.";
        [SerializeField, Min(0.2f)] private float returnDelay = 1.4f;

        private WorldLever _lever;
        /// <summary>
        /// Negative infinity means no lever return is pending.
        /// </summary>
        private float _returnAt = float.NegativeInfinity;

        /// <summary>The group it sinks.</summary>
        public PushBlock[] Blocks => blocks;

        /// <summary>Wiring done by the level builder; everything else is scene data.</summary>
        public void Configure(PushBlock[] group, string lockedBy)
        {
            blocks = group ?? Array.Empty<PushBlock>();
            lockKey = lockedBy ?? "";
        }

        void Awake() => _lever = GetComponent<WorldLever>();

        void OnEnable()
        {
            // Awake has already run, so _lever is set before this subscription.
            if (_lever != null) _lever.Pulled += OnPulled;
        }

        void OnDisable()
        {
            if (_lever != null) _lever.Pulled -= OnPulled;
        }

        // Start, not Awake: the builder wires the group with Configure after Awake
        // and before any Start.
        void Start() => RefreshLock();

        /// <summary>
        /// Locked only while the key is non-empty and its value is exactly 1.
        /// </summary>
        private bool Locked => !string.IsNullOrEmpty(lockKey) && Storage.World.Get(lockKey) == 1;

        private void RefreshLock()
        {
            if (_lever != null) _lever.SetLocked(Locked);
        }

        private void OnPulled(WorldLever lever)
        {
            // The timer is set even when locked, so a locked lever still pops back up.
            _returnAt = Time.time + returnDelay;
            // Locked sinks nothing and reports nothing.
            if (Locked) return;
            foreach (var block in blocks)
                if (block != null) block.SinkToStart();
            Sfx.Play("core:block_reset", transform.position + Vector3.up * 1f);
            if (!string.IsNullOrEmpty(message))
                EventBus.Publish(new NoticeEvent(message, transform.position + Vector3.up * 1.6f));
        }

        private void Update()
        {
            if (float.IsNegativeInfinity(_returnAt) || Time.time < _returnAt) return;
            _returnAt = float.NegativeInfinity;
            // The lever comes up after the delay, and the lock is read again, so a flag set in the
            // meantime takes effect.
            _lever.SetDown(false, false);
            RefreshLock();
        }
    }
}
