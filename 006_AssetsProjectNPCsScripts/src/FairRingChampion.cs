/*
 * Shows the ring champion and runs his side-quest talk. LateUpdate shows his model and collider
 * only while Visible holds, and shows the prize stand at stage 7 until the gloves are received.
 * Interact picks a single dialogue from the briefing, Won and completion state, and its choices
 * call HearBriefing, ClaimPrize, ChallengeChampion or History. ClaimPrize works in two steps:
 * while the quest is incomplete it only turns it in, and once the quest is complete it claims the
 * gloves.
 */
using System.Collections.Generic;
using UnityEngine;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Items.Scripts;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>Cascalho at the ring: hidden while he fights, speaking the side quest's dialogue at
    /// every meaningful quest state.</summary>
    public sealed class FairRingChampion : MonoBehaviour, IInteractable
    {
        [SerializeField] private FriendlyDuelRing ring;
        [SerializeField] private GameObject model;
        [SerializeField] private GameObject prize;
        [SerializeField] private Collider body;
        private Animator idle;

        public Transform Transform => transform;
        public float InteractionRadius => 2.4f;
        public static SideQuestDefinition Quest => SideQuests.Find("core:request/fair_ring");
        /// <summary>
        /// A missing entry reads as -1. Only a stored 1 counts as won.
        /// </summary>
        public static bool Won => Storage.World.Get("core:duel/champion", -1) == 1;
        /// <summary>
        /// Hidden while the ring is fighting the champion, and outside stage 7.
        /// </summary>
        public bool Visible => UmaMesaParaDoisPovos.Stage == 7 && ring != null && !ring.FightingChampion;

        public void Configure(FriendlyDuelRing owner, GameObject visual, GameObject prizeStand, Collider collision)
        {
            ring = owner;
            model = visual;
            prize = prizeStand;
            body = collision;
        }

        private void Awake()
        {
            // Searched including inactive objects, since the model may start hidden.
            if (model != null) idle = model.GetComponentInChildren<Animator>(true);
        }

        private void LateUpdate()
        {
            // Runs every frame, so visibility follows stage and fight changes without any events.
            var shown = Visible;
            if (model != null) model.SetActive(shown);
            if (body != null) body.enabled = shown;
            if (shown && idle != null)
            {
                // Holds the animator in a grounded, zero-speed idle.
                idle.SetBool("Grounded", true);
                idle.SetFloat("Speed", 0f);
            }
            // Independent of the champion's visibility, so the stand stays up during his fight.
            if (prize != null)
                prize.SetActive(UmaMesaParaDoisPovos.Stage == 7 &&
                                !AdventureArsenal.Received("champion_gloves"));
        }

        /// <summary>
        /// Talking is also refused while a ring match is active.
        /// </summary>
        public bool CanInteract() => Visible && !ring.MatchActive;
        public string GetPromptText() => "Talk to Cascalho";

        public bool Interact()
        {
            // Always returns false. It refuses while another UI window is open.
            if (!CanInteract() || GameUi.IsWindowOpen) return false;
            var q = Quest;
            // Not briefed yet. A player who already won is offered the prize straight away: the
            // choice records the briefing, then ClaimPrize turns in the quest.
            if (!SideQuests.Briefed(q) && !SideQuests.IsCompleted(q))
            {
                Speak(Won ? q.Finish :
                          new[] { "Three bouts first, then you can challenge me. Beat me, and the spare pair on that stand is yours." },
                      new Conversation.Choice(Won ? "Take the prize gloves." : "I'll enter the bouts.", () =>
                      {
                          SideQuests.HearBriefing(q);
                          if (Won) ClaimPrize();
                      }), new Conversation.Choice("Not now."));
            }
            else if (Won && !SideQuests.IsCompleted(q))
            {
                // Won but not turned in, so this ClaimPrize completes the quest. The gloves come
                // on a later talk.
                Speak(q.Finish, new Conversation.Choice("Take the prize gloves.", () => ClaimPrize()),
                    new Conversation.Choice("I'll collect them later."));
            }
            else if (SideQuests.IsCompleted(q) && !AdventureArsenal.Received("champion_gloves"))
            {
                // Quest complete but gloves not yet received, so this ClaimPrize tries the actual
                // claim.
                Speak(new[] { "Your pair is still here. Make room and take it when you're ready." },
                    new Conversation.Choice("Collect my prize.", () => ClaimPrize()),
                    new Conversation.Choice("Later."));
            }
            else
            {
                var choices = new List<Conversation.Choice>();
                // A challenge is offered only while FriendlyDuelRing reports the champion waiting,
                // with rematch wording after a win.
                if (FriendlyDuelRing.ChampionWaiting)
                    choices.Add(new Conversation.Choice(Won ? "A rematch." : "Challenge Cascalho.", ring.ChallengeChampion));
                choices.Add(new Conversation.Choice("About your gloves...", History));
                choices.Add(new Conversation.Choice("See you later."));
                // The greeting follows the same waiting and Won conditions as the challenge
                // choice.
                Speak(new[] { FriendlyDuelRing.ChampionWaiting
                    ? Won ? "Ready for another bout?" : "Three wins. Let's see what you do when I stop giving you room."
                    : "Those three will find the gaps in your guard. Beat them, then we fight." },
                    choices.ToArray());
            }
            return false;
        }

        private void History()
        {
            Speak(new[] { "Brita taught my grandfather. I still fight in her gloves.",
                          "The spare pair is made the same way. Win it, and it's yours to keep." },
                new Conversation.Choice("See you in the ring."));
        }

        public bool ClaimPrize()
        {
            // Needs both a visible, idle champion and a stored win.
            if (!CanInteract() || !Won) return false;
            // The first call only turns in the quest and returns its result. The gloves need a
            // later call.
            if (!SideQuests.IsCompleted(Quest)) return SideQuests.TurnIn(Quest);
            // The notice can be set whether or not the claim succeeds, so it is published either
            // way.
            var claimed = AdventureArsenal.TryClaim("champion_gloves", AdventureArsenal.PlayerInventories(InventoryManager.Instance), out var notice);
            // Shown 1 m above the champion.
            if (!string.IsNullOrEmpty(notice))
                EventBus.Publish(new NoticeEvent(notice, transform.position + Vector3.up));
            return claimed;
        }

        /// <summary>
        /// If no Conversation.Open handler is set, nothing opens.
        /// </summary>
        private void Speak(string[] lines, params Conversation.Choice[] choices)
            => Conversation.Open?.Invoke(QuestDialogue.Mark(new Conversation("Cascalho", transform, InteractionRadius,
                lines, choices: choices, speakerTitle: "Fighter of the market-day ring")));
    }
}
