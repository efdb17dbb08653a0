/*
 * Lets the player finish one step of a side quest they have taken, by setting a player-storage
 * flag to 1. Interact opens an inspection conversation whose text comes from the first gate that
 * fails: the quest is not yet briefed, the step's turn has not come (Turn), or the darkness or key
 * conditions are not met. When every gate passes, it offers a choice whose first option runs
 * Complete. Refresh shows or hides the before and after objects from the same flag and quest
 * state, and reruns on each game load or storage change while enabled. Configure, Require, NotYet
 * and BeforeOnlyOnTurn fill the serialized fields from code.
 */
using System;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Core.Scripts.WorldTime;
using UnityEngine;
using DayTime = Assets.Project.Core.Scripts.WorldTime.DayCycle;

namespace Assets.Project.Environment.Scripts
{
    /// <summary>
    /// Uma parada documentada de uma side quest: um rastro, uma oferenda, um lugar a ler,
    /// um altar.
    /// </summary>
    public sealed class QuestSpot : MonoBehaviour, IInteractable
    {
        [SerializeField] private string questId;
        /// <summary>
        /// Player-storage key for this step. The spot counts as done only when this key holds
        /// exactly 1, and Complete writes that 1.
        /// </summary>
        [SerializeField] private string flagKey;
        [SerializeField] private string title;
        [SerializeField] private string prompt;
        [SerializeField, TextArea] private string[] lines = Array.Empty<string>();
        [SerializeField] private string doneNotice;
        /// <summary>Visíveis só antes de o lugar ser lido.</summary>
        [SerializeField, InteractionVisual] private GameObject[] before = Array.Empty<GameObject>();
        /// <summary>Visíveis depois de feito.</summary>
        [SerializeField, InteractionVisual] private GameObject[] after = Array.Empty<GameObject>();
        [SerializeField] private float radius = 2f;

        /// <summary>
        /// When set, Turn waits for the quest to reach this step. When clear, Turn is always true.
        /// </summary>
        [SerializeField] private bool afterPreviousSteps;

        [SerializeField] private bool afterDark;
        [SerializeField, TextArea] private string[] refusal = Array.Empty<string>();

        [SerializeField] private string requiredKey;
        /// <summary>
        /// Chooses which storage ConditionsMet reads requiredKey from: world storage when true,
        /// player storage when false.
        /// </summary>
        [SerializeField] private bool requiredInWorld;

        /// <summary>
        /// Text shown while Turn is false. A non-empty array also keeps CanInteract true after
        /// briefing, so the player can be told it is too early.
        /// </summary>
        [SerializeField, TextArea] private string[] notYet = Array.Empty<string>();

        [SerializeField, Tooltip("O 'antes' só aparece na vez desta etapa (a foice cravada na fossa depois da luta), não desde o começo.")]
        private bool beforeOnlyOnTurn;

        private IDisposable loaded;
        private IDisposable changed;

        public string Flag => flagKey;
        public string QuestId => questId;
        public Transform Transform => transform;
        public float InteractionRadius => radius;
        public void Configure(string quest, string flag, string name, string action, string[] text,
            string notice, GameObject[] old, GameObject[] result, bool needsPrevious = false,
            float reach = 2f)
        {
            questId = quest;
            flagKey = flag;
            title = name;
            prompt = action;
            lines = text ?? Array.Empty<string>();
            doneNotice = notice;
            before = old ?? Array.Empty<GameObject>();
            after = result ?? Array.Empty<GameObject>();
            afterPreviousSteps = needsPrevious;
            radius = reach;
        }
        /// <summary>O que o lugar pede para se deixar ler: escuro e/ou uma chave.
        /// `key` vazio e `dark` falso = aberto a qualquer hora.</summary>
        public void Require(bool dark, string key, bool inWorld, string[] why)
        {
            afterDark = dark;
            requiredKey = key;
            requiredInWorld = inWorld;
            refusal = why ?? Array.Empty<string>();
        }
        public QuestSpot NotYet(string[] why)
        {
            notYet = why ?? Array.Empty<string>();
            return this;
        }
        public QuestSpot BeforeOnlyOnTurn()
        {
            beforeOnlyOnTurn = true;
            return this;
        }
        public bool AfterDark => afterDark;
        public string RequiredKey => requiredKey;
        /// <summary>
        /// A missing flag reads as -1, so an unset step is not done, and any value other than 1
        /// also counts as not done.
        /// </summary>
        public bool Done => Storage.Player.Get(flagKey, -1) == 1;

        public bool CanInteract()
        {
            if (Done) return false;
            var quest = SideQuests.Find(questId);
            if (quest == null || !SideQuests.IsTaken(quest)) return false;
            // Before the briefing a taken, unfinished spot is always interactable, so Interact can
            // show the objective. After the briefing it stays open only on its turn or when it has
            // notYet text.
            return !SideQuests.Briefed(quest) || Turn || notYet.Length != 0;
        }

        public bool Turn
        {
            get
            {
                if (!afterPreviousSteps) return true;
                var quest = SideQuests.Find(questId);
                int step = SideQuests.StepOfFlag(quest, flagKey);
                // StepOfFlag gives the step index of this flag; for example, a flag at step 2
                // needs ReachedStep(quest, 2). A negative index makes the spot wait for
                // Steps.Length, the step past the last one.
                return step >= 0 ? SideQuests.ReachedStep(quest, step)
                    : SideQuests.ReachedStep(quest, quest.Steps.Length);
            }
        }

        public bool ConditionsMet
        {
            get
            {
                // With no current clock the darkness check is skipped, so the spot then counts as
                // dark enough.
                if (afterDark && WorldClock.Current != null && !DayTime.IsAfterDark(WorldClock.Current.Hour))
                    return false;
                if (!string.IsNullOrEmpty(requiredKey))
                {
                    var bag = requiredInWorld ? Storage.World : Storage.Player;
                    // The key counts only when it is set to exactly 1; a missing key reads as -1.
                    if (bag.Get(requiredKey, -1) != 1)
                        return false;
                }
                return true;
            }
        }

        public string GetPromptText() => prompt;
        private void OnEnable()
        {
            loaded = EventBus.Subscribe<GameLoadedEvent>(_ => Refresh());
            // Any storage change refreshes the visuals, not only changes to this spot's flag.
            changed = EventBus.Subscribe<StorageChangedEvent>(_ => Refresh());
            // Refreshes at once, so the visuals match the saved state before any event arrives.
            Refresh();
        }

        private void OnDisable()
        {
            loaded?.Dispose();
            changed?.Dispose();
        }

        internal void Refresh()
        {
            bool mark = Done;
            bool showBefore = !mark;
            if (beforeOnlyOnTurn)
            {
                var quest = SideQuests.Find(questId);
                // With beforeOnlyOnTurn, the before objects also stay hidden until the quest is
                // taken, briefed and on this step.
                showBefore &= quest != null && SideQuests.IsTaken(quest) && SideQuests.Briefed(quest) && Turn;
            }
            foreach (var item in before)
                if (item != null) item.SetActive(showBefore);
            foreach (var item in after)
                if (item != null) item.SetActive(mark);
        }

        public bool Interact()
        {
            // Always returns false; the step is finished later, through the conversation's choice.
            if (!CanInteract() || GameUi.IsWindowOpen) return false;
            var def = SideQuests.Find(questId);
            // The gates run in order (briefing, then turn, then conditions), so the player sees
            // the earliest missing requirement.
            if (def != null && !SideQuests.Briefed(def))
            {
                var guard = Conversation.Inspection(title, transform, radius, new[] { def.BriefingObjective });
                Conversation.Open?.Invoke(guard);
                return false;
            }
            if (!Turn)
            {
                var guard = Conversation.Inspection(title, transform, radius, notYet);
                Conversation.Open?.Invoke(guard);
                return false;
            }
            if (!ConditionsMet)
            {
                // Falls back to the spot's normal lines when no refusal text is set.
                var lines = refusal.Length > 0 ? refusal : this.lines;
                var guard = Conversation.Inspection(
                    title, transform, radius, lines);
                Conversation.Open?.Invoke(guard);
                return false;
            }
            // Perguntar, não agir: o lugar fala primeiro, e o jogador escolhe.
            var choices = new[] { new Conversation.Choice(prompt, Complete), new Conversation.Choice("Leave it for now.") };
            var conversation = Conversation.Inspection(title, transform, radius, lines, choices);
            Conversation.Open?.Invoke(conversation);
            return false;
        }

        private void Complete()
        {
            // Rechecks every gate, because time, storage or quest state can change while the
            // conversation is open.
            if (!CanInteract() || !Turn || !ConditionsMet)
                return;
            Storage.Player.Set(flagKey, 1);
            // Refreshes right after writing the flag, so before is hidden and after is shown at
            // once.
            Refresh();
            // The notice appears 1.4 units above the spot and is skipped when there is no notice
            // text.
            if (!string.IsNullOrEmpty(doneNotice))
                EventBus.Publish(new NoticeEvent(doneNotice, transform.position + Vector3.up * 1.4f, false));
        }
    }
}
