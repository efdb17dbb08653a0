/*
 * Builds the dialogue for the village's story NPCs from the current stage of the quest classes
 * (CovasInquietas, OsNomesDasJaulas, UmaMesaParaDoisPovos, AsUltimasOrdens, DemoExpedition). For
 * picks which builder a StoryNpc gets by checking actor ids and stages in a fixed order. Each
 * builder returns a fresh Conversation whose choices call the quest methods that advance a stage
 * or set a flag. Some choices open a follow-up conversation through Conversation.Open, and
 * WithTopic adds such a choice to an existing conversation. AcceptCovas and GiveLeverArm give
 * quest items to the player, drop them in the world when the inventory refuses, and publish a
 * notice; AcceptCovas also records the hand-off in Storage.Player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Items.Scripts;
using Assets.Project.NPCs.Scripts.Cutscenes;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// Holds only constants, so every call rebuilds its Conversation from scratch, and the text and
    /// choices always reflect the quest state at the moment the NPC is addressed.
    /// </summary>
    public static class StoryConversations
    {
        /// <summary>
        /// Compared against merchant definition ids in MesaMerchantApplies and MesaMerchant, so a
        /// merchant only gets the Varka dialogue if its definition id equals this string exactly.
        /// </summary>
        public const string VarkaId = "core:varka";

        /// <summary>
        /// Shared by HomeOnArrival and HomeAfterTrouble so both home introductions describe the
        /// same bed, chest and ledger.
        /// </summary>
        const string HomeLedgerLine = "The sale was settled before your journey. The bed and chest are yours. Keep your belongings there, and use the household ledger to collect weapons you discovered when your backpack was full.";

        /// <summary>
        /// The Conversation arguments are, in order: speaker name, speaker transform, interaction
        /// radius, lines, choices, on-open, on-close, pause-world flag and title. Here the world
        /// keeps running, and the NPC is engaged while the dialogue is open.
        /// </summary>
        public static Conversation BrasBridgeGate(BlacksmithNpc npc)
        {
            return new Conversation("Brás", npc.transform, npc.InteractionRadius,
                new[]
                {
                    "The goblins' gate on the bridge? I've looked at it from afar. Big padlock, chain run through the bars.",
                    "Breaking it open makes noise and brings the whole post down on us. Better a mold. At night, without the lookout seeing, I'll take the shape in wax and make the key here."
                },
                new[]
                {
                    new Conversation.Choice("Let's go tonight.", () =>
                    {
                        // The cutscene is only looked up and run while NeedsGateKey is true;
                        // otherwise this choice just closes the dialogue. If no BridgeKeyCutscene
                        // exists in the scene, the null-conditional skips the call.
                        if (OsNomesDasJaulas.NeedsGateKey)
                            UnityEngine.Object.FindAnyObjectByType<BridgeKeyCutscene>()?.Run();
                    }),
                    new Conversation.Choice("Not yet."),
                    new Conversation.Choice("I need the forge's services.", () =>
                    {
                        // Opens the forge directly, with no quest side effects, unlike the forge
                        // choices in Bras and BrasLeverArm.
                        npc.OpenService();
                    })
                },
                () => npc.Engage(true),
                () => { if (npc != null) npc.Engage(false); },
                false, "Blacksmith of Valedouro");
        }

        /// <summary>
        /// Reached from For only in demo scope while CovasInquietas is at stage 4. Stages 1, 4 and
        /// 5 have their own text, and every other stage value falls through to the default
        /// farewell.
        /// </summary>
        public static Conversation DemoNhoca(StoryNpc npc)
        {
            switch (DemoExpedition.Stage)
            {
                case 1:
                    // Accepting here is the only choice in this method that starts the expedition;
                    // the second option leaves the stage unchanged.
                    return Talk(npc, "Innkeeper of Valedouro",
                        new[]
                        {
                            "The village has heard your warning. But that chain didn't tear itself loose.",
                            "Go beyond the galleries and see what forced it open. Bring back what you learn. You have a home to return to now."
                        },
                        new Conversation.Choice("I'll go beyond the galleries.", () => DemoExpedition.Accept()),
                        new Conversation.Choice("I'll prepare first."));
                // Stage 4 is where the expedition is completed; declining leaves the player at
                // stage 4, so the same text returns on the next visit.
                case 4:
                    return Talk(npc, "Innkeeper of Valedouro",
                        new[]
                        {
                            "You brought back the jailer's letter? Let me see... Daro and Neri. Miners of Raiz-Funda, locked away on the abbot's orders.",
                            "Daro... The bed by the window. That name is in our old inn ledger. These were people who came here, not just names on a cage.",
                            "You've made the way safer and brought their story out of the dark. I'll keep this account safe. The rest of the Abbey's truth can wait until we're ready.",
                            "For tonight, come home. There's soup on the fire."
                        },
                        new Conversation.Choice("Keep their names safe. I'm home.", () => DemoExpedition.Complete()),
                        new Conversation.Choice("I'll come back when I'm ready."));
                // The first choice only shows the ending and does not change the stage, so it can
                // be picked repeatedly.
                case 5:
                    return Talk(npc, "Innkeeper of Valedouro",
                        new[] { "The jailer's account is safe here. Rest, visit the village, or explore the paths you've opened. Thank you for bringing the story home." },
                        new Conversation.Choice("About the end of this expedition...", () => DemoExpedition.ShowEnding()),
                        new Conversation.Choice("See you, Nhoca."));
                default:
                    return Talk(npc, "Innkeeper of Valedouro",
                        new[] { "Take care down there. Bring back what you find, and remember that your bed is waiting when you need it." },
                        new Conversation.Choice("I'll keep exploring."));
            }
        }

        /// <summary>
        /// Shared builder for StoryNpc dialogues: it takes the speaker name from npc.DisplayName
        /// and pauses the world only when the actor id is "core:tiquinho". For example,
        /// JaulasWitness for Lia does not pause, but the same call for Tiquinho does.
        /// </summary>
        static Conversation Talk(StoryNpc npc, string title, string[] lines, params Conversation.Choice[] choices)
        {
            return new Conversation(npc.DisplayName, npc.transform, npc.InteractionRadius, lines, choices,
                () => npc.Engage(true), () => { if (npc != null) npc.Engage(false); },
                npc.ActorId == "core:tiquinho", title);
        }

        /// <summary>
        /// Reached from Nhoca's default branch once OsNomesDasJaulas.Unlocked is true. Stages 1, 3
        /// and 5 offer the choices that call Accept, CompareRecords and Complete; stages 2 and 4
        /// only give directions.
        /// </summary>
        public static Conversation JaulasNhoca(StoryNpc npc)
        {
            switch (OsNomesDasJaulas.Stage)
            {
                case 1:
                    return Talk(npc, "Innkeeper of Valedouro",
                        new[]
                        {
                            "Brás said the lever's arm was torn off from below. Iron like that doesn't give way so easily, and the dead didn't come from outside: they came from the crypt.",
                            "If something pulled that chain, it's still down there. Go beyond the galleries and find out where the dead are coming from."
                        },
                        new Conversation.Choice("I'll go down and find out.", () => OsNomesDasJaulas.Accept()),
                        new Conversation.Choice("I'll come back later."));
                case 2:
                    // Investigated only switches the text; neither variant changes quest state.
                    return OsNomesDasJaulas.Investigated
                        ? Talk(npc, "Innkeeper of Valedouro", new[] { "Cages? Down there, under the Abbey? Bring me everything you find, every scrap. Whoever was locked in there had a name." },
                            new Conversation.Choice("I'll bring them all."))
                        : Talk(npc, "Innkeeper of Valedouro", new[] { "Bento won't take his eyes off the cemetery. If you find anything down there that explains the dead, bring it to me." },
                            new Conversation.Choice("I'll keep looking."));
                // Picking the first choice calls CompareRecords; the second leaves stage 3 in
                // place for a later visit.
                case 3:
                    return Talk(npc, "Innkeeper of Valedouro",
                        new[]
                        {
                            "Twenty letters, and twenty names on the bars... And the jailer's own: 'Daro and Neri, diggers of Raiz-Funda, accused of robbing the Abbey'.",
                            "Wait. Here, in the ledger: Daro and Neri slept at the inn when they came along with the lunária deliveries. 'The bed by the window', just like his letter says.",
                            "If the Abbey accused them of theft, the delivery accounts will say whether any crystal went missing. The brothers stored the cargo down below.",
                            "Lia keeps her grandmother's stories, and Pipo keeps repeating the one about the theft. And the clan needs to be heard. But they shut the bridge with that gate. Talk to Brás; he knows iron and locks."
                        },
                        new Conversation.Choice("I'll check the accounts and hear that story.", () => OsNomesDasJaulas.CompareRecords()),
                        new Conversation.Choice("We'll check later."));
                case 4:
                    return Talk(npc, "Innkeeper of Valedouro",
                        new[] { "The Abbey's accounts, Lia, Pipo and the clan. Each one holds a piece of this story." },
                        new Conversation.Choice("I'll check what's left."));
                // Complete is only reachable from this stage-5 choice; any stage above 5 falls to
                // the default text.
                case 5:
                    return Talk(npc, "Innkeeper of Valedouro",
                        new[]
                        {
                            "The documents and the accounts agree. Ulrico had miners arrested who already knew the vein was fading. We repeated the accusation and forgot who they were.",
                            "Brás made a plaque. Let's remember Daro, Neri and the eighteen names from the cages here, by the inn they passed through. It doesn't undo the crime or free Tiquinho, but we won't call the victims thieves again."
                        },
                        new Conversation.Choice("Let's put the names on the memorial.", () => OsNomesDasJaulas.Complete()),
                        new Conversation.Choice("I still want to think about it."));
                default:
                    return Talk(npc, "Innkeeper of Valedouro",
                        new[] { "The miners' plaque is by the inn. Pipo corrected the rumor, and we kept the accounts. Tiquinho is still locked up; we still need to work out how to talk with the clan. In the storerooms and the Pits there may be more about Ulrico's orders." },
                        new Conversation.Choice("See you, Nhoca."));
            }
        }

        /// <summary>
        /// Serves Lia, Pipo and, for any other actor id, the Tiquinho text. Each witness has three
        /// states: stage 4 with its flag unset gives testimony and a choice that records it; flag
        /// set gives a follow-up line; anything else gives an idle line.
        /// </summary>
        public static Conversation JaulasWitness(StoryNpc npc)
        {
            // Only stage 4 of OsNomesDasJaulas allows testimony.
            var accident = OsNomesDasJaulas.Stage == 4;
            // Any actor that is neither Lia nor Pipo is checked against the Tiquinho flag, so a
            // new witness needs its own id here and its own branch below.
            var accepted = OsNomesDasJaulas.Has(npc.ActorId == "core:lia" ? "core:nomes_das_jaulas.lia" :
                npc.ActorId == "core:pipo" ? "core:nomes_das_jaulas.pipo" : "core:nomes_das_jaulas.tiquinho");
            // hear stays null unless testimony is available, which decides the label of the first
            // choice further down.
            string[] lines; string title; Action hear = null;
            if (npc.ActorId == "core:lia")
            {
                title = "Resident of Valedouro";
                lines = accident && !accepted
                    ? new[] { "My grandmother used to talk about Daro and Neri. They'd arrive with stone dust on their clothes and bring news of the vein. Later, all anyone heard was that they'd robbed the Abbey.", "She said the two of them asked to stop digging. Nobody wanted to listen. Keep this account with the letters; it was work, not theft." }
                    : accepted ? new[] { "May the names of Daro and Neri never be lost again. My grandmother never believed the accusation." }
                    : new[] { "My grandmother kept stories of those who passed through the inn. Nhoca still keeps those books." };
                if (accident && !accepted) hear = () => OsNomesDasJaulas.HearLia();
            }
            else if (npc.ActorId == "core:pipo")
            {
                title = "Villager of Valedouro";
                lines = accident && !accepted
                    ? new[] { "All my life I said the goblins stole the lunária... but the letter says the vein was fading, and Nhoca found the two of them in the inn's ledger.", "I have no proof of theft. I'll tell folks what the papers show: Daro and Neri were jailed on an unjust accusation." }
                    : accepted ? new[] { "I'm correcting the story whenever it comes up. Repeating an accusation doesn't make it proof." }
                    : new[] { "The inn's old books must hold a lot of history. I only know what folks say." };
                if (accident && !accepted) hear = () => OsNomesDasJaulas.HearPipo();
            }
            else
            {
                title = "Prisoner of Raízfunda";
                lines = accident && !accepted
                    ? new[] { "Daro and Neri. They were ours, and so were the others in those cages. The elders still tell how they were taken. You found their names? Then you'll remember too.", "They weren't thieves. The vein was losing its light, and Ulrico demanded more. Grumo was left on the other side of the door. The evil down below didn't force the abbot to do that.", "I'm in this cage for talking about peace with your people. Take the names to the village. Then we need to talk about the clan; killing everyone is not making peace." }
                    : accepted ? new[] { "Your people remembered Daro and Neri. Good. But I'm still locked up, and the clan is still wary. We need more than a plaque to change that." }
                    : new[] { "Psst! I'm Tiquinho. They locked me up because I said we could talk with your people.", "The clan dug lunária; the monks gave iron and salt. Ulrico accused our people of theft and took miners to the cages. Grumo was locked in the mines.", "The trapdoor in the Chief's Den leads to the mines. The key to the Monks' Door stayed with the Executioner, in the catacombs. Don't confuse the abbot's crimes with the evil from the depths." };
                if (accident && !accepted) hear = () => OsNomesDasJaulas.HearTiquinho();
            }
            // Outside testimony, a non-null greeting from NpcConversationContext replaces the
            // whole line array, including the follow-up lines for a witness who has already been
            // heard. For example, Pipo at stage 4 with his flag set shows the greeting if one
            // exists and shows his follow-up line only if Greeting returns null.
            if (!accident || accepted)
            {
                var greeting = NpcConversationContext.Greeting(npc, npc.DisplayName);
                if (greeting != null) lines = new[] { greeting };
            }
            // With hear null, the first choice reads "See you." and runs no action; otherwise
            // picking it records the testimony.
            return Talk(npc, title, lines,
                new Conversation.Choice(hear != null ? "I'll keep your account." : "See you.", hear),
                new Conversation.Choice("We'll talk later."));
        }

        /// <summary>
        /// Used by For when Tiquinho is addressed while OsNomesDasJaulas is at stage 6. Stages 1
        /// and 4 hold the Accept and Free choices; every stage outside 1–4 uses the default, which
        /// changes the title and switches the line on AtPost.
        /// </summary>
        public static Conversation MesaTiquinho(StoryNpc npc)
        {
            switch (UmaMesaParaDoisPovos.Stage)
            {
                // Accepting here starts UmaMesaParaDoisPovos; the second choice leaves stage 1
                // unchanged.
                case 1: return Talk(npc, "Prisoner of Raízfunda",
                    new[]
                    {
                        "Your people remembered Daro and Neri. Now we need to do something for those who are still here. Varka handles the trade and the guard of the pass; she can authorize my release.",
                        "Talk to Nhoca and Elias. We need iron, salt and medicine, with no obligation to hand over crystal from a vein that's dying. Take the terms to Varka, by the monks' marker."
                    },
                    new Conversation.Choice("I'll seek an agreement between the two peoples.", () => UmaMesaParaDoisPovos.Accept()), new Conversation.Choice("I'll come back later."));
                // Stages 2 and 3 only give directions; the progress for those stages happens
                // through Nhoca, Elias and Varka.
                case 2: return Talk(npc, "Prisoner of Raízfunda", new[] { "Nhoca can speak for the inn, and Elias knows the deliveries. Hear them both before looking for Varka at the entrance to Raízfunda." }, new Conversation.Choice("I'll settle the terms."));
                case 3: return Talk(npc, "Prisoner of Raízfunda", new[] { "Varka is by the monks' marker, at the edge of the pass. She speaks for the guard and for the families who want to trade. She doesn't speak for all the clan's warriors." }, new Conversation.Choice("I'll take the proposal."));
                // Free is only offered at stage 4.
                case 4: return Talk(npc, "Prisoner of Raízfunda",
                    new[]
                    {
                        "Varka ordered my release? Then the guard agreed. The other groups will still be wary; be careful leaving the village.",
                        "Open the cage. I'll head to the table by the marker. When I get there, talk to Varka to start the trading."
                    },
                    new Conversation.Choice("Open the cage with Varka's authorization.", () => UmaMesaParaDoisPovos.Free()), new Conversation.Choice("I'll come back for you."));
                // AtPost decides between the arrived and travelling lines, so this text changes
                // without any stage change.
                default: return Talk(npc, "Miners' representative", new[] { UmaMesaParaDoisPovos.AtPost
                    ? "I'm free. The table has room for both peoples. Varka handles the trading; Daro's and Neri's names stay with us. We won't forget why this agreement was needed."
                    : "I'm heading to the table by the monks' marker. The route is agreed, but the groups from the interior haven't accepted the truce." },
                    new Conversation.Choice("See you at the table."));
            }
        }

        /// <summary>
        /// Nhoca's part in the agreement is heard only once: at stage 2, until HearNhoca sets the
        /// "core:mesa_dois_povos.nhoca" flag. After that, stage 7 and every other stage each get
        /// one fixed line.
        /// </summary>
        public static Conversation MesaNhoca(StoryNpc npc)
        {
            if (UmaMesaParaDoisPovos.Stage == 2 && !UmaMesaParaDoisPovos.Has("core:mesa_dois_povos.nhoca"))
                return Talk(npc, "Innkeeper of Valedouro", new[] { "Tiquinho needs a way out the clan will recognize. Tell Varka the inn will take in the route's travelers and keep the trade records.", "We won't demand lunária from a sick vein. The families can bring tools, parts and whatever they can make. Elias has to agree to the supplies." },
                    new Conversation.Choice("I'll take that guarantee to Varka.", () => UmaMesaParaDoisPovos.HearNhoca()), new Conversation.Choice("We'll talk later."));
            return Talk(npc, "Innkeeper of Valedouro", new[] { UmaMesaParaDoisPovos.Stage == 7
                ? "Tiquinho is free and trading has begun at the marker table. The memorial stays here. They're small steps, but now we have names, terms and someone on each side to hold the agreement to account."
                : "The inn backs the route. Sort out the supplies with Elias and take the terms to Varka. The pass guard may agree; the other factions are still a risk." }, new Conversation.Choice("See you, Nhoca."));
        }

        /// <summary>
        /// True for Varka at any stage, and for Elias only after the
        /// "core:mesa_dois_povos.accepted" flag is set. A merchant with no definition always gets
        /// false.
        /// </summary>
        public static bool MesaMerchantApplies(MerchantNpc npc) =>
            npc.definition != null && (npc.definition.npcId == VarkaId || (npc.definition.npcId == "core:elias" && UmaMesaParaDoisPovos.Has("core:mesa_dois_povos.accepted")));

        /// <summary>
        /// npc.definition is dereferenced without a check, so callers need a non-null definition,
        /// which MesaMerchantApplies also requires. Elias and Varka share this builder; the varka
        /// flag selects the branch.
        /// </summary>
        public static Conversation MesaMerchant(MerchantNpc npc)
        {
            var varka = npc.definition.npcId == VarkaId;
            // One trade choice is reused across branches; its null check covers an NPC destroyed
            // before the choice is picked.
            var trade = new Conversation.Choice("I'd like to see your wares.", () => { if (npc != null) npc.OpenService(); });
            string[] lines;
            Conversation.Choice[] choices;
            if (!varka)
            {
                // Elias gives his terms only at stage 2 and only until HearElias sets his flag;
                // trading stays available alongside.
                if (UmaMesaParaDoisPovos.Stage == 2 && !UmaMesaParaDoisPovos.Has("core:mesa_dois_povos.elias"))
                {
                    lines = new[] { "Nhoca can keep the records; I'll prepare iron, salt and medicine for the first trade. The costs are on my stall. You carry the terms, you don't have to pay for the cargo.", "Ask for safe passage between the clearing's outpost and the monks' marker. In exchange, we get tools and finds from the clan. No forced lunária quota." };
                    choices = new[] { new Conversation.Choice("I'll take your proposal to Varka.", () => UmaMesaParaDoisPovos.HearElias()), trade, new Conversation.Choice("I'll come back later.") };
                }
                else
                {
                    // After his terms are heard, Elias's line only varies between stage 7 and any
                    // other stage.
                    lines = new[] { UmaMesaParaDoisPovos.Stage == 7 ? "The guard pulled its patrols off the route and Varka opened the marker stall. My wares are still here. Shall we trade?" : "My cargo is cleared. Varka decides for the pass guard; don't expect all of inner Raízfunda to go along. Need gear for the trip?" };
                    choices = new[] { trade, new Conversation.Choice("See you, Elias.") };
                }
            }
            else if (UmaMesaParaDoisPovos.Stage == 3)
            {
                // Varka hears the terms only at stage 3; Agree is the choice that moves the quest
                // toward Tiquinho's release.
                lines = new[] {
                    "I handle the trading and the guard of this pass. I saw the names you gave back to our people. I'll hear the terms, but a plaque alone doesn't feed the families.",
                    "I accept iron, salt and medicine for tools and finds, with no crystal quota. I'll pull our guard from the outpost and the entrance. The southern patrol and the warriors of the interior don't answer to this agreement.",
                    "My condition: Tiquinho sits at the table as the miners' representative. Here is the authorization to open the cage. Bring him to the marker and we'll confirm the start of trading."
                };
                choices = new[] { new Conversation.Choice("I accept these terms. I'll free Tiquinho.", () => UmaMesaParaDoisPovos.Agree()), new Conversation.Choice("I need to think about the proposal.") };
            }
            else if (UmaMesaParaDoisPovos.Stage == 6)
            {
                // Stage 6 is the only place Complete is called, and that completion is what makes
                // stage 7 reachable.
                lines = new[] { "Tiquinho has arrived. Elias's supplies are on the table and Nhoca keeps the records. Both sides have someone to hold the terms to account.", "Trading starts here. From the clearing to this marker, our guard respects the pass. In the interior and to the south there are still hostile groups. Don't make promises in their name." };
                choices = new[] { new Conversation.Choice("Let's open the table to both peoples.", () => UmaMesaParaDoisPovos.Complete()), new Conversation.Choice("We'll confirm later.") };
            }
            else if (UmaMesaParaDoisPovos.Stage == 7)
            {
                // From stage 7 on, Varka offers her wares like a normal merchant.
                lines = new[] { "Welcome to the table. The clan gathered these crystals; we no longer tear lunária from a sick vein to pay off debts. What are you looking for?" };
                choices = new[] { trade, new Conversation.Choice("See you, Varka.") };
            }
            else
            {
                // Reached for stages 0–2, 4, 5 and any above 7. Stage 4 or higher picks the
                // waiting line, and anything below 3 picks the introduction.
                lines = new[] { UmaMesaParaDoisPovos.Stage >= 4
                    ? "The authorization is given. Tiquinho has to get out of the cage and reach the table before we open trading. The guard has already pulled its patrols off this route."
                    : "I'm Varka, in charge of the trading and the guard of the pass. Tiquinho talked about speaking with Valedouro. Bring terms from both sides; I don't bargain over empty promises." };
                choices = new[] { new Conversation.Choice("I'll come back when the terms are ready.") };
            }
            // Unlike Talk, the open callback notifies NpcRoutine and NpcLife if those components
            // are present, there is no close callback, the world pauses only for Varka, and the
            // title comes from the definition's profession.
            return new Conversation(npc.definition.displayName, npc.transform, npc.InteractionRadius, lines, choices,
                () => { npc.GetComponent<NpcRoutine>()?.ReceiveVisitor(); npc.GetComponent<NpcLife>()?.Engage(); }, null, varka, npc.definition.profession);
        }

        /// <summary>
        /// Copies every field of the original conversation and builds a new choice array with one
        /// extra choice at the end. Callers use it to add a topic that opens another quest's
        /// dialogue.
        /// </summary>
        static Conversation WithTopic(Conversation original, string text, Action action) =>
            new Conversation(original.SpeakerName, original.Speaker, original.Radius, original.Lines, original.Choices.Concat(new[] { new Conversation.Choice(text, action) }).ToArray(),
                original.OnOpen, original.OnClose, original.PauseWorld, original.SpeakerTitle, original.Kind);

        /// <summary>
        /// Text follows AsUltimasOrdens.Stage, where stage 1 accepts and stage 5 completes. Once
        /// the agreement flag of UmaMesaParaDoisPovos is set, a topic that reopens MesaNhoca is
        /// appended.
        /// </summary>
        public static Conversation OrdensNhoca(StoryNpc npc)
        {
            Conversation c;
            switch (AsUltimasOrdens.Stage)
            {
                case 1: c = Talk(npc, "Innkeeper of Valedouro", new[] { "We already know who was imprisoned. What's left is finding out what the abbot did when the miners refused to go on. The delivery ledger should point to whoever ordered the digging. Look for a written order among the Abbey's records.", "Compare the order with the first page of the diary. If Anselmo went on to the galleries, look for the rest. I want to keep the evidence here, so no one repeats the accusation without knowing the facts." }, new Conversation.Choice("I'll look for the orders and the diary.", () => AsUltimasOrdens.Accept()), new Conversation.Choice("I'll come back later.")); break;
                case 2: c = Talk(npc, "Innkeeper of Valedouro", new[] { "Look for the signed order in the storeroom hall on floor 3, and Anselmo's first page near the entrance. The order shows who decided; the diary tells what the workers said." }, new Conversation.Choice("I'll check both records.")); break;
                case 3: c = Talk(npc, "Innkeeper of Valedouro", new[] { "Anselmo's first page describes the service shafts running beyond the ossuary. That is our lead. Follow their traces through the tribunal and the frozen court; the diary may continue farther down." }, new Conversation.Choice("I'll look for the last page.")); break;
                case 4: c = Talk(npc, "Innkeeper of Valedouro", new[] { "Four locks to hold back what he helped set loose... Anselmo says Ulrico never came back from the boar's lair. Check the trace at the back of the lair before we take the disappearance as proof of death." }, new Conversation.Choice("I'll check the abbot's trace.")); break;
                case 5: c = Talk(npc, "Innkeeper of Valedouro",
                        new[]
                        {
                            "The order, the pages and the trace tell the same story. Ulrico forced the dig, tried to seal the accesses and died facing the boar. That explains his end; it doesn't erase what he did to the miners.",
                            "The locks held the passage. They didn't cure the animals or end what came from the depths. Let's keep your copies next to the inn's records. Anselmo died long ago, but he left a written witness."
                        },
                        new Conversation.Choice("Keep the evidence at the inn.", () => AsUltimasOrdens.Complete()), new Conversation.Choice("We'll check later.")); break;
                default: c = Talk(npc, "Innkeeper of Valedouro", new[] { "The evidence from Vesperal stays here, at the inn. We know who gave the orders and where he ended up. The threat from the depths remains; the locks and the ice were local attempts at containment, not a cure." }, new Conversation.Choice("See you, Nhoca.")); break;
            }
            // If Conversation.Open has no subscriber, the appended topic does nothing when picked.
            return UmaMesaParaDoisPovos.Has("core:mesa_dois_povos.accepted")
                ? WithTopic(c, "About the agreement with Raízfunda.", () => Conversation.Open?.Invoke(MesaNhoca(npc))) : c;
        }

        /// <summary>
        /// Checks run in order and the first match wins, so an earlier rule hides later ones. For
        /// example, Nhoca with the "told" flag at 1, no home and CovasInquietas at stage 2 gets
        /// HomeAfterTrouble even if later quests are active.
        /// </summary>
        public static Conversation For(StoryNpc npc)
        {
            // The demo rule comes first, so in demo scope Nhoca at CovasInquietas stage 4 never
            // reaches the home or later-quest dialogues.
            if (DemoScope.Enabled && npc.ActorId == "core:nhoca" && CovasInquietas.Stage == 4) return DemoNhoca(npc);
            // Only a stored value of exactly 1 passes; with the default of -1, the home follow-up
            // does not trigger. It also needs CovasInquietas past stage 0.
            if (npc.ActorId == "core:nhoca" && (Storage.Player.Get("core:estrondo_no_moinho.told", -1) == 1) && !PlayerHome.Owned && CovasInquietas.Stage != 0) return HomeAfterTrouble(npc);
            // At any other stage, Tiquinho falls through to JaulasWitness at the end.
            if (npc.ActorId == "core:tiquinho" && OsNomesDasJaulas.Stage == 6) return MesaTiquinho(npc);
            if (npc.ActorId == "core:nhoca" && AsUltimasOrdens.Stage >= 1)
            {
                // While the orders quest is not yet accepted and the agreement is active but not
                // finished, the agreement dialogue leads and the orders become a topic. Otherwise
                // OrdensNhoca leads and may add the agreement topic itself, so both quests stay
                // reachable either way.
                if (!AsUltimasOrdens.Has("core:ultimas_ordens.accepted") && UmaMesaParaDoisPovos.Has("core:mesa_dois_povos.accepted") && UmaMesaParaDoisPovos.Stage != 7) return WithTopic(MesaNhoca(npc), "About Ulrico's last orders.", () => Conversation.Open?.Invoke(OrdensNhoca(npc)));
                return OrdensNhoca(npc);
            }
            // Every other actor goes to JaulasWitness, which treats unknown ids as Tiquinho.
            return npc.ActorId == "core:nhoca" ? Nhoca(npc) : JaulasWitness(npc);
        }

        /// <summary>
        /// Driven by CovasInquietas.Stage. Stage 0 splits on whether the quest was offered and
        /// whether the home is owned, and stages beyond 3 hand off to JaulasNhoca once that quest
        /// is unlocked.
        /// </summary>
        public static Conversation Nhoca(StoryNpc npc)
        {
            string[] lines;
            List<Conversation.Choice> choices;
            switch (CovasInquietas.Stage)
            {
                case 0:
                    if (!CovasInquietas.Offered)
                    {
                        // Before the quest is offered, a player without a home gets the arrival
                        // introduction instead of the plain welcome.
                        if (!PlayerHome.Owned) return HomeOnArrival(npc);
                        lines = new[] { "Welcome to the inn. There's soup in the cauldron and a bed for whoever needs one." };
                        choices = new List<Conversation.Choice> { new Conversation.Choice("Thank you, Nhoca.") };
                    }
                    else
                    {
                        lines = new[]
                        {
                            "Dead in the wheat field... So that's it. Bento shut the cemetery gate when he saw the dead coming out. Some had already reached the field.",
                            "I kept the key. We need to find out what happened in there. Will you go?"
                        };
                        choices = new List<Conversation.Choice>
                        {
                            new Conversation.Choice("I'll investigate Vesperal.", () =>
                            {
                                // The key is handed over first; only then, for a player without a
                                // home, does the home follow-up open as a second conversation.
                                AcceptCovas(npc);
                                if (!PlayerHome.Owned) Conversation.Open?.Invoke(HomeAfterTrouble(npc));
                            }),
                            new Conversation.Choice("Not now."),
                        };
                    }
                    break;

                case 1:
                    // Stage 1 text depends only on GateOpen; neither choice changes state.
                    if (!CovasInquietas.GateOpen)
                    {
                        lines = new[] { "The gate is at the end of the pass west of the clearing. Watch out for the dead from the field on the way." };
                        choices = new List<Conversation.Choice> { new Conversation.Choice("I'll open the gate.") };
                    }
                    else
                    {
                        lines = new[] { "Bento saw the first of the dead by the crypt. Start there and see what was broken down below." };
                        choices = new List<Conversation.Choice> { new Conversation.Choice("I'll look.") };
                    }
                    break;

                case 2:
                    lines = new[] { "A workshop mark? Talk to Brás at the smithy. He knows that ironwork much better than I do." };
                    choices = new List<Conversation.Choice> { new Conversation.Choice("I'll talk to Brás.") };
                    break;

                case 3:
                    lines = new[]
                    {
                        "So the piece is from the workshop that served the Abbey, and it was the chain that tore it off, pulled from down below... The dead didn't come from outside the cemetery.",
                        "I'll warn the villagers to stay away from Vesperal. Thank you for finding this out. If you keep going down, try to learn what opened that passage."
                    };
                    // Complete is only called from the first choice; the second leaves stage 3 so
                    // the same lines return on the next visit.
                    choices = new List<Conversation.Choice>
                    {
                        new Conversation.Choice("Warn the village. I'll keep investigating.", () => CovasInquietas.Complete()),
                        new Conversation.Choice("I'll come back later so we can talk.")
                    };
                    break;

                default:
                    // Once OsNomesDasJaulas is unlocked, Nhoca's dialogue for any stage beyond 3
                    // comes entirely from JaulasNhoca.
                    if (OsNomesDasJaulas.Unlocked) return JaulasNhoca(npc);
                    lines = new[]
                    {
                        "I've already told everyone to avoid the cemetery. Bento is keeping an eye on the path. If you find out what woke the dead, come and tell me. You still have a place to rest here."
                    };
                    choices = new List<Conversation.Choice> { new Conversation.Choice("See you, Nhoca.") };
                    break;
            }

            // Uses the fixed name "Nhoca" rather than npc.DisplayName as Talk does, and never
            // pauses the world.
            return new Conversation("Nhoca", npc.transform, npc.InteractionRadius,
                lines, choices.ToArray(),
                () => npc.Engage(true),
                () => { if (npc != null) npc.Engage(false); },
                false, "Innkeeper of Valedouro");
        }

        /// <summary>
        /// The "core:player_home.introduced" flag is set when this conversation opens, not when its
        /// choice is picked, so closing it early still counts as introduced.
        /// </summary>
        internal static Conversation HomeOnArrival(StoryNpc npc)
        {
            return new Conversation("Nhoca", npc.transform, npc.InteractionRadius,
                new[]
                {
                    "Welcome to Valedouro! You must be the one who bought the little house. It's ready, just behind Brás's workshop, beside the inn.",
                    HomeLedgerLine,
                    "Before anything else, go see Quirino at the training ground just past the bridge. Around here, nobody should go about unarmed."
                },
                new[] { new Conversation.Choice("Thank you, Nhoca. I'll find Quirino.") },
                () => { npc.Engage(true); Storage.Player.Set("core:player_home.introduced", 1); },
                () => { if (npc != null) npc.Engage(false); },
                false, "Innkeeper of Valedouro");
        }

        /// <summary>
        /// Sets the same introduced flag on open as HomeOnArrival, so whichever runs first marks
        /// the introduction.
        /// </summary>
        internal static Conversation HomeAfterTrouble(StoryNpc npc)
        {
            return new Conversation("Nhoca", npc.transform, npc.InteractionRadius,
                new[]
                {
                    "You've barely arrived and we've already put you in the middle of trouble... Forgive us. At least your little house is ready, just behind Brás's workshop, beside the inn.",
                    HomeLedgerLine,
                    "Bento cleared the doorstep and Tulipa left the bed made. Rest there before you head to Vesperal."
                },
                new[] { new Conversation.Choice("I'll visit my home.") },
                () => { npc.Engage(true); Storage.Player.Set("core:player_home.introduced", 1); },
                () => { if (npc != null) npc.Engage(false); },
                false, "Innkeeper of Valedouro");
        }

        /// <summary>
        /// Gives the Vesperal gate key once. The stored "key_given" flag blocks repeats, and a
        /// missing catalog item or inventory logs a warning and returns before the flag is set.
        /// </summary>
        static void AcceptCovas(StoryNpc npc)
        {
            // When Accept returns false, no key is given and nothing is stored.
            if (!CovasInquietas.Accept()) return;
            // Prevents a second key when the quest is accepted again after the key was already
            // given.
            if (Storage.Player.Get("core:covas_inquietas.key_given", -1) == 1) return;
            var key = ItemCatalog.Find("core:vesperal_gate_key");
            var inventory = InventoryManager.Instance;
            if (key == null) { UnityEngine.Debug.LogWarning("[História] A chave 'core:vesperal_gate_key' não existe (rode 'Itens > Gerar chave do portão de Vesperal')."); return; }
            if (inventory == null) { UnityEngine.Debug.LogWarning("[História] Não foi possível entregar a chave: InventoryManager não está disponível."); return; }
            var stack = new Item(key, 1);
            // If the inventory refuses the item, it is dropped 0.6 units in front of the NPC and
            // 0.5 up. For example, an NPC at (10, 0, 5) facing +z drops it at (10, 0.5, 5.6), or
            // at the world origin if the NPC is gone.
            if (!inventory.GiveToPlayer(stack))
            {
                var where = npc != null ? npc.transform.position + npc.transform.forward * 0.6f + Vector3.up * 0.5f : Vector3.zero;
                inventory.DropItemInWorld(stack, where, default);
            }
            // The flag is written whether the key went into the inventory or onto the ground.
            Storage.Player.Set("core:covas_inquietas.key_given", 1);
            var player = GameObject.FindGameObjectWithTag("Player");
            // The notice appears 1.6 units above the player's position, or at the world origin if
            // no object is tagged "Player".
            EventBus.Publish(new NoticeEvent("Received: " + key.itemName, player != null ? player.transform.position + Vector3.up * 1.6f : Vector3.zero));
        }

        /// <summary>
        /// Both choices try to give the lever arm, but only the first calls Inspect. Picking the
        /// forge instead leaves the inspection step unrecorded.
        /// </summary>
        public static Conversation Bras(BlacksmithNpc npc)
        {
            var lines = new[]
            {
                "Two crossed marks, one smaller than the other? That's the mark of the workshop that supplied the Abbey. My grandfather still learned the trade from them; there are pieces like that on the village's old doors.",
                "And the arm bent downward, you said... Iron like that doesn't break on its own. Something pulled the chain from the grate's side, from down below, until it tore off. That doesn't explain why the dead rose, but Nhoca needs to know.",
                "Here. I made a new arm to fit the old axles, just like the ones I fixed in the crypt when I was young. Fit it on the lever and the chain will come loose."
            };
            return new Conversation("Brás", npc.transform, npc.InteractionRadius,
                lines,
                new[]
                {
                    new Conversation.Choice("Thanks. I'll tell Nhoca.", () =>
                    {
                        // Inspect runs before GiveLeverArm, so the NeedsLeverArm check inside sees
                        // the state after the inspection.
                        CovasInquietas.Inspect();
                        GiveLeverArm(npc);
                    }),
                    new Conversation.Choice("I need the forge's services.", () =>
                    {
                        GiveLeverArm(npc);
                        if (npc != null) npc.OpenService();
                    })
                },
                () => npc.Engage(true),
                () => { if (npc != null) npc.Engage(false); },
                false, "Blacksmith of Valedouro");
        }

        /// <summary>
        /// Offers another arm without calling Inspect. Both choices go through GiveLeverArm, which
        /// decides on its own whether an arm is actually given.
        /// </summary>
        public static Conversation BrasLeverArm(BlacksmithNpc npc)
        {
            var lines = new[]
            {
                "The gallery lever still has no arm? Iron like that isn't easy to come by.",
                "I made another one to fit the old axles. Fit it firmly: whoever tore off the first one was pulling from below, and hard."
            };
            return new Conversation("Brás", npc.transform, npc.InteractionRadius,
                lines,
                new[]
                {
                    new Conversation.Choice("Thank you, Brás.", () => GiveLeverArm(npc)),
                    new Conversation.Choice("I need the forge's services.", () =>
                    {
                        GiveLeverArm(npc);
                        if (npc != null) npc.OpenService();
                    })
                },
                () => npc.Engage(true),
                () => { if (npc != null) npc.Engage(false); },
                false, "Blacksmith of Valedouro");
        }

        /// <summary>
        /// Gives a lever arm only when CovasInquietas.NeedsLeverArm says so, given whether the
        /// player already holds one. Unlike AcceptCovas, no storage flag is written, so repeat
        /// gifts depend only on that check.
        /// </summary>
        public static void GiveLeverArm(BlacksmithNpc npc)
        {
            if (!CovasInquietas.NeedsLeverArm(PlayerItems.Has("core:lever_arm"))) return;
            var arm = ItemCatalog.Find("core:lever_arm");
            var inventory = InventoryManager.Instance;
            if (arm == null) { UnityEngine.Debug.LogWarning("[História] O item 'core:lever_arm' não existe (rode 'Itens > Gerar braço de alavanca')."); return; }
            if (inventory == null) { UnityEngine.Debug.LogWarning("[História] Não foi possível entregar o braço de alavanca: InventoryManager não está disponível."); return; }
            var stack = new Item(arm, 1);
            // Uses the same drop point as AcceptCovas when the inventory refuses.
            if (!inventory.GiveToPlayer(stack))
            {
                var where = npc != null
                    ? npc.transform.position + npc.transform.forward * 0.6f + Vector3.up * 0.5f
                    : Vector3.zero;
                inventory.DropItemInWorld(stack, where, default);
            }
            // The notice is published whether the arm went to the inventory or was dropped, using
            // the same position rule as the key notice.
            var player = GameObject.FindGameObjectWithTag("Player");
            EventBus.Publish(new NoticeEvent("Received: " + arm.itemName,
                player != null ? player.transform.position + Vector3.up * 1.6f : Vector3.zero));
        }
    }
}
