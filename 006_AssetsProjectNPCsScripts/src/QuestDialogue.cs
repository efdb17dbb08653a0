using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.NPCs.Scripts.Cutscenes;
using UnityEngine;
using Cutscene = Assets.Project.Core.Scripts.Cinematics.Cutscene;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// A quest giver's topics, in the order his quests are listed: an offer,
    /// standing conversation, a turn-in, thanks. None of it is an authored
    /// tree; each topic follows from the quest's current state.
    /// </summary>
    public static class QuestDialogue
    {
        /// <summary>
        /// Conversations opened by this class. Topics skips them, so quest talk is never stacked
        /// onto its own menus. The weak table holds no conversation alive.
        /// </summary>
        static readonly ConditionalWeakTable<Conversation, object> Own
            = new ConditionalWeakTable<Conversation, object>();
        /// <summary>
        /// Only a key's presence in Own matters; every entry shares this value.
        /// </summary>
        static readonly object Tag = new object();

        /// <summary>
        /// Runs before the first scene loads, so the hook is in place before any conversation there
        /// can open.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        internal static void Register()
        {
            Conversation.ExtraTopics = Topics;
        }

        /// <summary>
        /// True only while one of this NPC's quests is offerable or in progress; a giver with only
        /// completed quests reports none.
        /// </summary>
        public static bool HasTopics(string npcId)
        {
            if (string.IsNullOrEmpty(npcId)) return false;
            foreach (var q in SideQuests.All)
                if (q.GiverId == npcId && (SideQuests.IsAvailable(q) || SideQuests.IsTaken(q))) return true;
            return false;
        }

        // Every conversation asks once: the speaker's quests get their topics.
        // Conversations opened from here get none of their own.
        static Conversation.Choice[] Topics(Conversation c)
        {
            // Null rather than an empty array means no topics, including for conversations this
            // class opened itself.
            if (c == null || c.Speaker == null || Own.TryGetValue(c, out _)) return null;
            var giver = c.Speaker.GetComponentInParent<QuestGiver>();
            // The innkeeper carries no giver component of his own; he gets
            // one the first time he is spoken to.
            if (giver == null)
            {
                var story = c.Speaker.GetComponentInParent<StoryNpc>();
                if (story != null && story.ActorId == "core:nhoca")
                {
                    // Added once: on later talks GetComponentInParent finds this component, so
                    // this branch never runs again for him.
                    giver = story.gameObject.AddComponent<QuestGiver>();
                    giver.Configure("core:nhoca", "Nhoca", "Innkeeper of Valedouro");
                }
            }
            return giver == null ? null : ChoicesFor(giver, c.SpeakerName, c.SpeakerTitle, c.Speaker, c.Radius);
        }

        // His whole listen menu, in the order his quests are listed:
        // his offers, standing talk while carrying, and handing things over.
        public static Conversation.Choice[] ChoicesFor(QuestGiver giver, string speaker, string role, Transform at, float radius)
        {
            var choices = new List<Conversation.Choice>();
            // While Lola's visit is at the house, the host has her own talk
            // about it.
            var visit = at != null ? at.GetComponentInParent<LolaVisitHost>() : null;
            // Listed ahead of every quest topic.
            if (giver.NpcId == "core:tulipa" && visit != null && visit.AtHouse) choices.Add(new Conversation.Choice("About Lola...", visit.Talk));
            foreach (var q in SideQuests.All)
            {
                if (q.GiverId != giver.NpcId) continue;
                var quest = q;
                // After completion this topic replaces all other talk for the quest. While she is
                // away, the checks below run instead.
                if (q.Id == "core:request/crows_eggs" && SideQuests.IsCompleted(q) && at != null)
                {
                    // News of Roberto only while she isn't away on her routine.
                    if (at.GetComponent<NpcRoutine>()?.IsAway != true)
                    {
                        choices.Add(new Conversation.Choice("How are the chickens?",
                            () => Open(Mark(new Conversation(speaker, at, radius, CrowWatch.Roberto, new[]
                            {
                                new Conversation.Choice("Roberto?", () => Open(Mark(new Conversation(speaker, at, radius,
                                    CrowWatch.RobertoEnd,
                                    new[] { new Conversation.Choice("See you later.") },
                                    onClose: () => Cutscene.Camera?.Release(),
                                    speakerTitle: role,
                                    // Each line is framed over the player's
                                    // shoulder with Roberto in shot.
                                    onLine: i => LookAtRoberto()))))
                            }, speakerTitle: role)))));
                        // Skips the rest of the checks for this quest, so only one topic is added
                        // for it.
                        continue;
                    }
                }
                // The coop report is checked before the plan; whichever matches first is the only
                // topic for this quest.
                if (q.Id == "core:request/crows_eggs" && CrowWatch.AwaitingCoopReport)
                {
                    choices.Add(new Conversation.Choice("I found some black feathers in the coop.",
                        () => Open(Mark(new Conversation(speaker, at, radius, CrowWatch.BlackFeathers, new[]
                        {
                            new Conversation.Choice("I'll have a look.", CrowWatch.ReportBlackFeathers),
                            new Conversation.Choice("Let me think about it.")
                        }, speakerTitle: role)))));
                    continue;
                }
                if (q.Id == "core:request/crows_eggs" && CrowWatch.AwaitingPlan)
                {
                    choices.Add(new Conversation.Choice("I found a nest in the tower. It was full of stolen things. Some of the feathers glowed purple.",
                        () => Open(Mark(new Conversation(speaker, at, radius, CrowWatch.Plan, new[]
                        {
                            new Conversation.Choice("I'll return after dark.", CrowWatch.AgreePlan),
                            new Conversation.Choice("Let me think about it.")
                        }, speakerTitle: role)))));
                    continue;
                }
                // Once briefed, the scholar's research topic stands in for
                // the quest's own talk until it is ready to turn in.
                if (q.Id == "core:request/crypt_watch" && (SideQuests.IsTaken(q) || SideQuests.IsCompleted(q)) && SideQuests.Briefed(q))
                {
                    var research = giver != null ? giver.GetComponent<MageResearch>() : null;
                    var step = research != null ? research.NextChoice() : null;
                    if (step != null) choices.Add(step);
                    // Without a research component the quest's ordinary topics still follow. With
                    // one, they appear only once the quest is ready to turn in.
                    if (research != null && !SideQuests.ReadyToTurnIn(q)) continue;
                }
                // Only the first matching state adds a topic. A turn-in is tested before plain
                // in-progress talk, so a ready quest never shows the reminder.
                if (SideQuests.IsAvailable(q))
                    choices.Add(new Conversation.Choice(q.Topic ?? "About " + q.Title + "...",
                        () => Open(Offer(quest, speaker, role, at, radius))));
                else if (SideQuests.IsTaken(q) && !SideQuests.Briefed(q))
                    // Taken before the briefing was heard: the offer still
                    // plays, as the briefing.
                    choices.Add(new Conversation.Choice(q.Topic,
                        () => Open(Offer(quest, speaker, role, at, radius))));
                else if (q.Id == "core:request/fair_ring" && SideQuests.IsTaken(q))
                    choices.Add(new Conversation.Choice(q.Topic,
                        () => Open(Mark(new Conversation(speaker, at, radius,
                            SideQuests.ReadyToTurnIn(quest) ? new[] { "Cascalho has your prize by the ring post. Go and collect it from him." } : q.Waiting,
                            new[] { new Conversation.Choice("I'll head to the ring.") }, speakerTitle: role)))));
                else if (q.Id == "core:request/lost_cargo" && SideQuests.IsTaken(q) && !SideQuests.ReadyToTurnIn(q))
                    choices.Add(new Conversation.Choice(
                        Storage.Player.Get("core:request/lost_cargo/thief", -1) != 1 && Storage.Player.Get("core:request/lost_cargo/crate", -1) == 1
                            ? "I found your crate."
                            : q.Topic,
                        () => Open(Mark(new Conversation(speaker, at, radius, LostCargoTrail.Reminder,
                            new[] { new Conversation.Choice("I'll look into it.") }, speakerTitle: role)))));
                else if (SideQuests.ReadyToTurnIn(q))
                    choices.Add(new Conversation.Choice(q.Id == "core:request/crows_eggs" && !SideQuests.LegacyDone(q)
                            ? "I found whoever was controlling the crows. They won't trouble the town anymore."
                            : q.Title + ": it's done.",
                        () => Open(TurnIn(quest, speaker, role, at, radius))));
                else if (SideQuests.IsTaken(q))
                    choices.Add(new Conversation.Choice(q.Title + ": what did you need again?",
                        () => Open(Waiting(quest, speaker, role, at, radius))));
            }
            return choices.ToArray();
        }

        // The giver's quest talk sits ahead of his shop. While the scholar's
        // research is under way, his greeting reports on it instead.
        public static bool OpenBeforeShop(QuestGiver giver, string greeting, Transform at, float radius,
            Action openShop, string shopText = "Let's trade.")
        {
            // True means the greeting was handled, so the caller must not open its shop itself.
            if (giver == null || !giver.HasTopics) return false;
            var research = giver.GetComponent<MageResearch>();
            var report = ResearchGreeting(giver, research);
            // A report is non-null only when research exists, so research is never null here.
            // While busy, nothing opens, yet true still keeps the shop shut.
            if (report != null && research.Busy) return true;
            var choices = new List<Conversation.Choice>(ChoicesFor(giver, giver.DisplayName, giver.Title, at, radius));
            // False hands everything back to the caller's own greeting and shop.
            if (choices.Count == 0 && report == null) return false;
            // No barter while the research has him in the garden or past the yard.
            bool deferredWork = report != null && (research.InGarden || ArcaneResearch.Done("core:request/crypt_watch/research/yard"));
            // The shop sits after the quest topics, and Goodbye always comes last.
            if (openShop != null && !deferredWork) choices.Add(new Conversation.Choice(shopText, openShop));
            choices.Add(new Conversation.Choice("Goodbye."));
            return Open(Mark(new Conversation(giver.DisplayName, at, radius,
                new[] { report ?? greeting }, choices.ToArray(),
                speakerTitle: giver.Title)));
        }

        // What the scholar says about the research right now, or null when
        // the ordinary greeting belongs.
        static string ResearchGreeting(QuestGiver giver, MageResearch research)
        {
            var q = ArcaneResearch.Quest;
            // Only this scholar, and only once his quest is taken and the briefing heard.
            if (giver.NpcId != "core:ambrosio" || research == null || !SideQuests.IsTaken(q) || !SideQuests.Briefed(q)) return null;
            if (research.InGarden && !ArcaneResearch.Done("core:request/crypt_watch/research/arrived")) return "Let's get settled at the table.";
            if (!research.InGarden)
            {
                // Away from the garden, the staging of the crossing comes
                // first; the quest's own next step only after it.
                if (ArcaneResearch.Done("core:request/crypt_watch/research/yard") && !research.AtYard)
                    return "This way. The circle is behind the tower.";
                if (ArcaneResearch.Done("core:request/crypt_watch/research/prepared"))
                    return "The ink is holding. Stay close; we'll cross together.";
                if (research.AtYard) return "Here we are. Let me have the herbs and we'll mix the ink.";
                if (SideQuests.ReachedStep(q, 1)) return "Those pale leaves should give us enough ink for the passage.";
            }
            if (research.InGarden && ArcaneResearch.Done("core:request/crypt_watch/research/experiment")
                && !ArcaneResearch.Done("core:request/crypt_watch/research/crafted") && !research.AtBench)
                return "I'll meet you at the table. The glass is ready.";
            if (SideQuests.ReadyToTurnIn(q)) return "The glass is fitted. Come and take a look at our staff.";
            // Fallback: the first line of the first unmet step that has lines. The loop stops at
            // the shorter of the two arrays.
            for (int i = 0; i < q.Steps.Length && i < q.WaitingSteps.Length; i++)
                if (!SideQuests.StepDone(q, i) && q.WaitingSteps[i] != null && q.WaitingSteps[i].Length != 0)
                    return q.WaitingSteps[i][0];
            return null;
        }

        static Conversation Offer(SideQuestDefinition q, string speaker, string role, Transform at, float radius)
        {
            // Accepting runs HearBriefing; declining changes nothing.
            return Mark(new Conversation(speaker, at, radius, q.CurrentOffer,
                new[]
                {
                    new Conversation.Choice(q.Accept, () => SideQuests.HearBriefing(q)),
                    new Conversation.Choice(q.Decline)
                }, speakerTitle: role));
        }

        static Conversation Waiting(SideQuestDefinition q, string speaker, string role, Transform at, float radius)
        {
            // The first unmet step with lines of its own owns the talk;
            // otherwise the fixed waiting lines plus the open steps.
            if (q.WaitingSteps != null)
                for (int i = 0; i < q.Steps.Length && i < q.WaitingSteps.Length; i++)
                    if (!SideQuests.StepDone(q, i) && q.WaitingSteps[i] != null)
                        return Mark(new Conversation(speaker, at, radius, q.WaitingSteps[i],
                            new[] { new Conversation.Choice("I'll get to it.") }, speakerTitle: role));
            // Null waiting lines become an empty start.
            var lines = new List<string>(q.Waiting ?? Array.Empty<string>());
            for (int i = 0; i < q.Steps.Length; i++)
                if (!SideQuests.StepDone(q, i))
                {
                    lines.Add(SideQuests.StepText(q, i));
                    // With RevealStepsInOrder, only the first unmet step is listed. With steps 0-2
                    // and step 0 done, that is step 1 alone instead of steps 1 and 2.
                    if (q.RevealStepsInOrder) break;
                }
            return Mark(new Conversation(speaker, at, radius, lines.ToArray(),
                new[] { new Conversation.Choice("I'll get to it.") }, speakerTitle: role));
        }

        static Conversation TurnIn(SideQuestDefinition q, string speaker, string role, Transform at, float radius)
        {
            // The smith's quests turn in through his cutscene, which plays
            // the work instead of a conversation.
            if (q.Id == "core:request/woodcutters_axe" || q.Id == "core:request/old_forge")
            {
                // Returns null either way, and Open(null) opens nothing. Without a smith cutscene
                // nearby, no turn-in happens and no talk opens.
                var smith = at != null ? at.GetComponentInParent<SmithQuestCutscene>() : null;
                if (smith != null) smith.BeginWork(q.Id);
                return null;
            }
            // A refused turn-in falls back to the reminder talk.
            if (!SideQuests.TurnIn(q)) return Waiting(q, speaker, role, at, radius);
            if (q.Id == "core:request/crypt_watch" && at != null)
            {
                var research = at.GetComponentInParent<MageResearch>();
                if (research != null && research.InGarden)
                    return Mark(new Conversation(speaker, at, radius, q.Finish,
                        new[] { new Conversation.Choice("Let's go back to Valedouro.", research.ReturnToTown) },
                        null, null, false, role, default(ConversationKind), null, false));
            }
            // The crows' first report opens on who was behind them.
            if (q.Id == "core:request/crows_eggs" && !SideQuests.LegacyDone(q))
            {
                // The quest is already turned in by this point; the reply only opens its finish
                // lines.
                return Mark(new Conversation(speaker, at, radius, CrowWatch.FinishOpening,
                    new[]
                    {
                        new Conversation.Choice("No. There was a creature hiding near the town entrance.",
                            () => Open(Mark(new Conversation(speaker, at, radius, q.Finish,
                                new[] { new Conversation.Choice("Thank you.") }, speakerTitle: role)))),
                    },
                    speakerTitle: role));
            }
            return Mark(new Conversation(speaker, at, radius,
                SideQuests.LegacyDone(q) && q.LegacyFinish != null ? q.LegacyFinish : q.Finish,
                new[] { new Conversation.Choice("Thank you.") },
                speakerTitle: role));
        }

        // Turns the player toward Roberto and frames him in shot.
        static void LookAtRoberto()
        {
            var roberto = GameObject.Find("Roberto");
            var player = GameObject.FindGameObjectWithTag("Player");
            if (roberto == null || player == null) return;
            // Flattened so the player only turns about the vertical axis.
            var facing = roberto.transform.position - player.transform.position;
            facing.y = 0f;
            // Skips near-zero vectors; 0.001 squared is roughly 0.03 units apart horizontally.
            if (facing.sqrMagnitude > 0.001f) player.transform.rotation = Quaternion.LookRotation(facing);
            // Framed from above and to the side of Roberto, looking down at him.
            var lookAt = roberto.transform.position + Vector3.up * 0.2f;
            // With Roberto at the origin, the camera sits at (1.7, 1.5, 1.7), about 2.4 units out
            // horizontally and 1.3 above the look point.
            var position = lookAt + new Vector3(1.7f, 1.3f, 1.7f);
            Cutscene.Camera?.Shot(position, Quaternion.LookRotation(lookAt - position), 42f);
        }

        internal static Conversation Mark(Conversation c)
        {
            // The guard matters: ConditionalWeakTable.Add throws on a key already present, so
            // marking twice must stay harmless.
            if (!Own.TryGetValue(c, out _)) Own.Add(c, Tag);
            return c;
        }

        /// <summary>
        /// False when there is nothing to open or no Open handler is set.
        /// </summary>
        static bool Open(Conversation c) => c != null && (Conversation.Open?.Invoke(c) ?? false);

        /// <summary>The after-lines of a giver's finished quest, or null.</summary>
        public static string[] AfterLines(string npcId)
        {
            string[] lines = null;
            foreach (var q in SideQuests.All)
                if (q.GiverId == npcId && SideQuests.IsCompleted(q) && q.After != null) lines = q.After;
            return lines;
        }
    }
}
