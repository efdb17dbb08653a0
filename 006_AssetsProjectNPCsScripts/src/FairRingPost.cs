/*
 * An always-available plaque that opens a read-only inspection window whose text follows the quest
 * stage.
 */
using UnityEngine;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.Saving;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>The plaque beside the market-day ring: information only.</summary>
    public sealed class FairRingPost : MonoBehaviour, IInteractable
    {
        public Transform Transform => transform;
        public float InteractionRadius => 1.9f;
        public bool CanInteract() => true;
        public string GetPromptText() => "Read the ring record";

        /// <summary>
        /// At stage 7 it lists the rules, the earlier champion and the reigning champion. Once the
        /// player has won, the reigning champion is the current character's name, or "Adventurer"
        /// when there is no session or name. Outside stage 7 the ring reads as closed.
        /// </summary>
        public string[] Lines()
        {
            if (UmaMesaParaDoisPovos.Stage == 7)
                return new[] { "THE MARKET-DAY RING",
                               "Gloves only. Yielding ends the bout.",
                               "Champion before the fall: Brita, of Raiz-Funda.",
                               FairRingChampion.Won ? $"Reigning champion: {GameSession.Current?.CharacterName ?? "Adventurer"}." : "Reigning champion: Cascalho.",
                               "Defeat the champion to earn a matching pair of gloves. The winner keeps the prize." };
            return new[] { "THE MARKET-DAY RING", "Champion before the fall: Brita, of Raiz-Funda.", "The ring is closed." };
        }

        /// <summary>
        /// Opens only when no other UI window is open, and always returns false.
        /// </summary>
        public bool Interact()
        {
            if (!GameUi.IsWindowOpen)
                Conversation.Open?.Invoke(Conversation.Inspection("The ring record", transform,
                    InteractionRadius, Lines()));
            return false;
        }
    }
}
