using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// A lever in the world: pulling it cranks it down, records its world key (=1) and raises
    /// <see cref="Pulled"/>. Bringing it back up, locking it and timing it are left to the
    /// components that drive it (LeverSequence, TimedLever, BlockReset, DemoBoundary). With the
    /// hero's lever gesture registered, the pull happens at the gesture's commit.
    /// </summary>
    [DisallowMultipleComponent]
    public class WorldLever : MonoBehaviour, IInteractable
    {
        [SerializeField] private string storageKey = "";
        [SerializeField] private string prompt = "Pull the lever";
        [SerializeField] private float interactionRadius = 1.8f;
        [Tooltip("O braço que gira (vazio = nada gira).")]
        [SerializeField] private Transform handle;
        [SerializeField] private float upAngle = 35f;
        [SerializeField] private float downAngle = -35f;
        [SerializeField, Min(0.01f)] private float crankSeconds = 0.35f;

        private bool _down;
        private bool _locked;
        private bool _pending;
        private string _unavailable;
        private float _shown;
        private IDisposable _loaded;

        public event Action<WorldLever> Pulled;

        public string StorageKey => storageKey;
        public bool IsDown => _down;
        public bool Locked => _locked;
        public Transform Transform => transform;
        public float InteractionRadius => interactionRadius;

        public void Configure(string key, string promptText, Transform arm)
        {
            storageKey = key ?? "";
            if (!string.IsNullOrEmpty(promptText)) prompt = promptText;
            handle = arm;
        }

        /// <summary>An unavailable lever still answers, with its message, so the player knows why.</summary>
        public bool CanInteract() => _unavailable != null || !_locked && !_down && !_pending;
        public string GetPromptText() => prompt;

        public bool Interact()
        {
            if (_unavailable != null)
            {
                InteractionInspection.Show(prompt, transform, interactionRadius, _unavailable);
                return false;
            }
            if (!CanInteract()) return false;
            if (LeverGesture.Handler != null && handle != null)
            {
                // The prompt stays off while the hero walks up and pulls; a refusing handler
                // leaves the lever as it was.
                _pending = true;
                if (!LeverGesture.Handler(new LeverGesture.Request
                    {
                        Target = transform, Grounded = true, Grip = () => handle.position,
                        Commit = () => { _pending = false; if (!CanInteract()) return false; Pull(); return true; },
                        Finished = () => _pending = false
                    }))
                    _pending = false;
                return false;
            }
            Pull();
            return true;
        }

        private void Pull()
        {
            SetDown(true);
            if (!string.IsNullOrEmpty(storageKey)) Storage.World.Set(storageKey, 1);
            Sfx.Play("core:lever_pull", transform.position + Vector3.up * 1.2f);
            Pulled?.Invoke(this);
        }

        public void SetLocked(bool locked) { _locked = locked; }

        /// <summary>Takes the lever out of use for good: interacting only shows the message.</summary>
        public void SetUnavailable(string message) { _unavailable = message ?? ""; }

        public void SetDown(bool down, bool instant = false)
        {
            _down = down;
            if (instant) _shown = down ? 1f : 0f;
            ApplyHandle();
        }

        private void OnEnable()
        {
            _loaded = EventBus.Subscribe<GameLoadedEvent>(_ => { if (this != null) ApplySaved(); });
        }

        private void OnDisable()
        {
            _loaded?.Dispose();
            _loaded = null;
        }

        private void Start() => ApplySaved();

        /// <summary>A keyed lever shows its saved state without cranking.</summary>
        private void ApplySaved()
        {
            if (!string.IsNullOrEmpty(storageKey)) SetDown(Storage.World.Get(storageKey, 0) == 1, instant: true);
        }

        private void Update()
        {
            float target = _down ? 1f : 0f;
            if (Mathf.Approximately(_shown, target)) return;
            _shown = Mathf.MoveTowards(_shown, target, Time.deltaTime / crankSeconds);
            ApplyHandle();
        }

        private void ApplyHandle()
        {
            if (handle != null) handle.localRotation = Quaternion.Euler(Mathf.Lerp(upAngle, downAngle, _shown), 0f, 0f);
        }
    }
}
