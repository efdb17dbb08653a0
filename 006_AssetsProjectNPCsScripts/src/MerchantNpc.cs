/*
 * Turns an NPC carrying a MerchantDefinition into an interactable shop. Interact first lets other
 * systems take the interaction, in order: sleep inspection, a mage research gallery step, a story
 * conversation and quest dialogue. Only when none of them takes it does it open the shop; quest
 * dialogue gets OpenService as its continuation. OpenService asks the static OpenShop hook to show
 * the shop and, on success, greets, engages NpcLife and rings the bell.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Items.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    public sealed class MerchantNpc : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Hook that opens the shop UI and reports whether it opened; while it is null OpenService
        /// never succeeds.
        /// </summary>
        public static System.Func<MerchantNpc, bool> OpenShop;
        [SerializeField, Min(0.5f)] private float interactionRadius = 2f;
        [SerializeField] private Animator animator;
        public MerchantDefinition definition;
        private NpcLife life;
        private NpcRoutine routine;

        public Transform Transform => this.transform;
        public float InteractionRadius => this.interactionRadius;
        /// <summary>
        /// A greeting from the conversation context comes first; the definition's greeting is used
        /// only when that returns null.
        /// </summary>
        public string Greeting => NpcConversationContext.Greeting(this, this.definition?.displayName) ?? this.definition?.Greeting;

        public bool CanInteract() => this.isActiveAndEnabled && this.definition != null;

        public string GetPromptText()
        {
            string name = this.definition?.displayName ?? "merchant";
            if (this.routine == null) this.routine = this.GetComponent<NpcRoutine>();
            return NpcConversationContext.Prompt(this, name);
        }

        public bool Interact()
        {
            // Every path of Interact returns false, including the one that opens the shop.
            if (!this.CanInteract() || GameUi.IsWindowOpen) return false;
            if (NpcConversationContext.InspectSleep(this, this.definition.displayName, this.InteractionRadius))
                return false;
            if (InventoryManager.Instance == null) return false;
            MageResearch researcher = this.GetComponent<MageResearch>();
            // A MageResearch in the garden at the fold, not busy, with samples done but the
            // gallery not yet done, opens the gallery instead of the shop.
            if (researcher != null && researcher.InGarden && researcher.AtFold && !researcher.Busy
                && ArcaneResearch.Done("core:request/crypt_watch/research/samples")
                && !ArcaneResearch.Done("core:request/crypt_watch/research/gallery")) { researcher.OpenGallery(); return false; }
            if (StoryConversations.MesaMerchantApplies(this))
            { Conversation.Open?.Invoke(StoryConversations.MesaMerchant(this)); return false; }
            // When quest dialogue opens first, the shop opens later through the OpenService
            // callback with the "Let's trade." choice.
            if (QuestDialogue.OpenBeforeShop(this.GetComponent<QuestGiver>(), this.Greeting, this.transform, this.InteractionRadius,
                () => this.OpenService(), "Let's trade.")) return false;
            this.OpenService(); return false;
        }

        public bool OpenService()
        {
            // The checks are repeated because this can run later from the quest dialogue callback,
            // when a window or sleep state may have changed.
            if (!this.CanInteract() || GameUi.IsWindowOpen) return false;
            if (NpcConversationContext.InspectSleep(this, this.definition.displayName, this.InteractionRadius))
                return false;
            if (InventoryManager.Instance == null) return false;
            // Varka trades only while that quest stage equals 7.
            if (this.definition.npcId == "core:varka" && UmaMesaParaDoisPovos.Stage != 7) return false;
            if (this.routine == null) this.routine = this.GetComponent<NpcRoutine>();
            bool away = this.routine != null && this.routine.IsAway;
            // An away NPC is called back to receive the visitor, and then skips the Greet trigger
            // below.
            if (away) this.routine.ReceiveVisitor();
            if (OpenShop != null && OpenShop(this))
            {
                if (!away && this.animator != null) this.animator.SetTrigger("Greet");
                if (this.life != null) this.life.Engage();
                Sfx.Play("core:shop_bell", this.transform.position + Vector3.up, 1f, 1f);
                return true;
            }
            return false;
        }

        /// <summary>Plays the thanks animation and the coin sound.</summary>
        public void Thank()
        {
            if (this.animator != null) this.animator.SetTrigger("Thank");
            Sfx.Play2D("core:coins", 1f);
        }

        private void Awake()
        {
            // Stays null when there is no NpcLife, which OpenService allows.
            this.life = this.GetComponent<NpcLife>();
        }
    }
}
