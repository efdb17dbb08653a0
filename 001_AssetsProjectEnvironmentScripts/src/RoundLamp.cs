/*
 * A one-shot interactable lamp: Interact lights it, plays a lever sound 1.2 m above it and raises
 * Uncovered. After that, CanInteract stays false until something calls SetLit(false). SetLocked
 * blocks interaction without touching the lit state.
 */
using System;
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Interaction;
using UnityEngine;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>A lunária lamp: "Uncover" it once to light it. This only shows/hides its
    /// "lit" parts and raises <see cref="Uncovered"/>.</summary>
    public sealed class RoundLamp : MonoBehaviour, IInteractable
    {
        [SerializeField] private string prompt = "Uncover the lunária lamp";
        [SerializeField] private GameObject[] lit = Array.Empty<GameObject>();
        private bool _lit;
        private bool _locked;

        public event Action<RoundLamp> Uncovered;

        public bool IsLit => _lit;
        public Transform Transform => transform;
        public float InteractionRadius => 1.8f;

        /// <summary>
        /// Swapping in new parts does not toggle them; they keep their current active state until
        /// the next SetLit.
        /// </summary>
        public void Configure(string action, GameObject[] lightParts)
        {
            prompt = string.IsNullOrEmpty(action) ? prompt : action;
            lit = lightParts ?? Array.Empty<GameObject>();
        }

        public bool CanInteract() { return !_lit && !_locked; }
        public string GetPromptText() { return prompt; }

        public bool Interact()
        {
            if (!CanInteract()) return false;
            SetLit(true);
            Sfx.Play("core:lever_pull", transform.position + Vector3.up * 1.2f);
            Uncovered?.Invoke(this);
            return true;
        }

        public void SetLit(bool on)
        {
            _lit = on;
            foreach (GameObject g in lit) if (g != null) g.SetActive(on);
        }

        public void SetLocked(bool locked) { _locked = locked; }

        private void Awake()
        {
            // Hides every listed lit part on wake, so a lamp placed with them active still starts
            // dark.
            SetLit(false);
        }
    }
}
