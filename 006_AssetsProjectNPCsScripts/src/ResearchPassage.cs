/*
 * Interaction marks beside the mage. Return travels to the World scene at the arcane_return point.
 * Gallery asks the linked MageResearch to open the gallery once samples are done but before the
 * gallery is. Depart is never interactable, and every mark is blocked during scene loads or while
 * the mage is busy.
 */
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.Scenes;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>One interaction mark near Ambrósio: it returns to Valedouro
    /// or opens the gallery fold.</summary>
    public sealed class ResearchPassage : MonoBehaviour, IInteractable
    {
        public enum Kind { Depart, Return, Gallery }
        [SerializeField] private Kind kind;
        [SerializeField] private MageResearch mage;

        public Transform Transform => transform;
        public float InteractionRadius => 2.1f;
        public void Configure(Kind action, MageResearch partner) { kind = action; mage = partner; }
        /// <summary>
        /// A null mage does not block interaction; for Gallery it only makes Interact do nothing.
        /// </summary>
        public bool CanInteract() => !SceneLoader.IsLoading
            && (mage == null || !mage.Busy)
            && kind switch {
                Kind.Return => true,
                Kind.Gallery => ArcaneResearch.Done("core:request/crypt_watch/research/samples")
                    && !ArcaneResearch.Done("core:request/crypt_watch/research/gallery"),
                _ => false
            };
        public string GetPromptText() => kind == Kind.Return ? "Return to Valedouro"
            : kind == Kind.Gallery ? "Open the fold with Ambrósio" : "Talk to Ambrósio";
        public bool Interact()
        {
            if (!CanInteract() || GameUi.IsWindowOpen) return false;
            if (kind == Kind.Return) SceneTravel.Go("World", "arcane_return");
            else if (kind == Kind.Gallery) mage?.OpenGallery();
            // Reports false in every case, including after travel or opening the gallery.
            return false;
        }
    }
}
