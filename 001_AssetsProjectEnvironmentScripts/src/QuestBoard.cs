using System.Collections.Generic;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;
using Assets.Project.Core.Scripts.Interaction;
using static Assets.Project.Core.Scripts.Interaction.Conversation;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Quadro de avisos da vila — o avatar físico de <see cref="SideQuests"/>.
    /// Lista o que os vizinhos pregaram (com o pedido) e o que já tem como entregar; pegar é
    /// um toque no pedido, entregar fica no morador.
    /// </summary>
    public sealed class QuestBoard : MonoBehaviour, IInteractable
    {
        /// <inheritdoc cref="IInteractable.Transform"/>
        public Transform Transform => transform;

        /// <inheritdoc cref="IInteractable.InteractionRadius"/>
        public float InteractionRadius => 2.2f;

        /// <inheritdoc cref="IInteractable.CanInteract"/>
        public bool CanInteract() => isActiveAndEnabled;

        /// <inheritdoc cref="IInteractable.GetPromptText"/>
        public string GetPromptText() => "Read the notice board";

        /// <inheritdoc cref="IInteractable.Interact"/>
        public bool Interact()
        {
            // Outra janela já aberta: não abre o quadro por cima.
            if (GameUi.IsWindowOpen) return false;

            var lines = new List<string>();
            var choices = new List<Choice>();

            foreach (SideQuestDefinition quest in SideQuests.All)
            {
                // A quest with no notice text never shows on the board.
                if (string.IsNullOrEmpty(quest.Notice)) continue;
                // An available quest shows only as one to take, even if it is also ready to turn
                // in.
                if (SideQuests.IsAvailable(quest))
                {
                    lines.Add(quest.Notice);
                    // Accept runs only when this choice is picked, not while the list is built.
                    SideQuestDefinition q = quest;
                    choices.Add(new Choice($"Take the notice: {quest.Title}", () => SideQuests.Accept(q)));
                }
                else if (SideQuests.ReadyToTurnIn(quest))
                {
                    lines.Add($"{quest.Title}: done. Report to {quest.Giver}.");
                }
            }

            // Fallback text keeps the inspection from opening with no lines.
            if (lines.Count == 0)
                lines.Add("No new notices. The villagers pin their requests here when they need a hand.");

            // Always last, so there is a way out even when nothing can be taken.
            choices.Add(new Choice("Step away from the board.", null));
            Conversation.Open?.Invoke(Conversation.Inspection(
                "Valedouro notice board", transform, InteractionRadius, lines.ToArray(), choices.ToArray()));
            return false;
        }
    }
}
