using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    using Assets.Project.Core.Scripts.GameState;
    using Assets.Project.Core.Scripts.Interaction;


    /// <summary>
    /// Um personagem da história — Nhoca, Lia, Pipo ou Tiquinho. A conversa de
    /// cada um vem de <see cref="StoryConversations"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class StoryNpc : MonoBehaviour, IInteractable
    {
        /// <summary>Os quatro personagens, como identificadores.</summary>
        public const string Nhoca = "core:nhoca";
        public const string Lia = "core:lia";
        public const string Pipo = "core:pipo";
        public const string Tiquinho = "core:tiquinho";

        [SerializeField] private string actorId = Nhoca;

        public string ActorId => actorId;
        /// <summary>
        /// Any id other than Lia, Pipo or Tiquinho, including an unknown one, is shown as "Nhoca".
        /// </summary>
        public string DisplayName =>
            actorId == Lia ? "Lia" :
            actorId == Pipo ? "Pipo" :
            actorId == Tiquinho ? "Tiquinho" :
            "Nhoca";

        /// <summary>
        /// The id is taken as given, with no check against the four constants.
        /// </summary>
        public void Configure(string id)
        {
            actorId = id;
        }

        public Transform Transform => transform;
        public float InteractionRadius => 2.4f;

        public bool CanInteract() => isActiveAndEnabled;
        public string GetPromptText() => NpcConversationContext.Prompt(this, DisplayName);

        public bool Interact()
        {
            if (!CanInteract() || GameUi.IsWindowOpen) return false;

            // Se o contexto de dormir já respondeu, não abre também a conversa.
            if (NpcConversationContext.InspectSleep(this, DisplayName, InteractionRadius))
                return false;

            // Aqui o jogo só apresenta o diálogo deste personagem.
            Conversation.Open?.Invoke(StoryConversations.For(this));
            // Returns false on every path, including after the conversation has been opened.
            return false;
        }

        /// <summary>
        /// Alguém vai falar com este NPC agora? Avisa a rotina (recebe o visitante),
        /// a tarefa em andamento e, ao começar, a vida do NPC.
        /// </summary>
        public void Engage(bool engaged)
        {
            // Order matters: the routine receives the visitor before the chore is told, and life
            // is engaged last. Routine and life hear only about engaging, while the chore also
            // hears about disengaging.
            if (engaged)
                GetComponent<NpcRoutine>()?.ReceiveVisitor();

            GetComponent<NpcChore>()?.Engage(engaged);

            if (engaged)
                GetComponent<NpcLife>()?.Engage();
        }
    }
}
