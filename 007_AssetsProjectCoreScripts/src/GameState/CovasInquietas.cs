/*
 * Tracks the second campaign quest through five player flags: accepted, clue, inspected, completed
 * and key given. It also reads world flags for the cemetery gate and the galleries' lever. Stage
 * turns the flags into a stage number, and Objective and Info build the journal text from that
 * stage. Accept, Inspect and Complete move the quest forward only from their own stage, and they
 * share Change to set the flag and show a notice above the player. The quest is offered only after
 * The Crash at the Mill is done, and Complete marks the village as warned in world state.
 */
using Assets.Project.Core.Scripts.Events;
using UnityEngine;

namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>Second campaign quest: Nhoca's alarm after the dead leave Vesperal.</summary>
    public static class CovasInquietas
    {
        public const string Id = "core:covas_inquietas";
        public const string Title = "Restless Graves";
        public const string Accepted = Id + ".accepted";
        public const string Clue = Id + ".clue";
        public const string Inspected = Id + ".inspected";
        public const string Completed = Id + ".completed";
        public const string VillageWarned = "core:valedouro.cemetery_warning";
        public const string GateKeyItemId = "core:vesperal_gate_key";
        public const string GateDoorId = "vesperal_outer_gate";
        /// <summary>
        /// World key for the outer gate, built from the door prefix and the door id. GateOpen
        /// treats a value of 1 as open.
        /// </summary>
        public const string GateOpenWorldKey = "core:door/" + GateDoorId;
        public const string KeyGiven = Id + ".key_given";
        public const string LeverFixedWorldKey = "core:catacomb1/galleries_lever_fixed";
        public const string GalleriesChainWorldKey = "core:catacomb1/galleries_chain";
        public const string LeverArmItemId = "core:lever_arm";
        /// <summary>
        /// Stage values in quest order. Info compares them with &lt; and &gt;, so they must stay
        /// increasing.
        /// </summary>
        public const int Available = 0, Explore = 1, Smith = 2, Return = 3, Done = 4;

        public const string ExploreObjective =
            "Explore the Vesperal crypt and find out where the dead came from.";
        public const string Region = "Valedouro · Vesperal Crypt";

        /// <summary>0 waiting for Nhoca, 1 exploring the crypt, 2 tell Brás, 3 tell Nhoca, 4 warning done.</summary>
        public static int Stage {
            // Checks run from the latest flag back to the earliest. For example, inspected with no
            // clue still gives Return, and a completed flag gives Done even if accepted was never
            // set.
            get {
                if (Storage.Player.Get(Completed) == 1) return Done;
                if (Storage.Player.Get(Accepted) != 1) return Available;
                if (Storage.Player.Get(Inspected) == 1) return Return;
                return Storage.Player.Get(Clue) != 1 ? Explore : Smith;
            }
        }

        /// <summary>
        /// Stage 6 is EstrondoNoMoinho.Done, so Nhoca offers this quest only after the mill quest
        /// is fully told.
        /// </summary>
        public static bool Offered => EstrondoNoMoinho.Stage == 6;
        public static bool GateOpen => Storage.World.Get(GateOpenWorldKey) == 1;

        /// <summary>
        /// Stages not listed here, Available and Done, give an empty objective.
        /// </summary>
        public static string Objective => Stage switch {
            Explore => GateOpen ? ExploreObjective : "Open the gate of the Vesperal Cemetery with Nhoca's key.",
            Smith => "Tell Brás, at the Valedouro smithy, what you found.",
            Return => "Return to Nhoca, at the Valedouro inn.",
            _ => ""
        };

        /// <summary>
        /// Before acceptance, the quest shows as a lead once it is offered. Otherwise it is an
        /// Unknown entry with no summary or steps.
        /// </summary>
        public static QuestInfo Info() {
            var stage = Stage;
            if (stage == Available) return Offered
                ? QuestJournal.Lead(Id, Title, Region, "Nhoca",
                    "Quirino asked you to tell Nhoca what you heard from the goblins in the tunnel.",
                    "Talk to Nhoca, at the Valedouro inn.")
                : new QuestInfo(Id, Title, "Campaign", Region, "Nhoca", "", QuestStatus.Unknown);
            // The gate step also counts as done once the stage is past Explore, so later stages
            // still show it ticked if the world flag was never set.
            var steps = new System.Collections.Generic.List<QuestStep> {
                new("Open the gate of the Vesperal Cemetery with Nhoca's key.", GateOpen || stage > Explore)
            };
            if (GateOpen || stage > Explore) steps.Add(new(ExploreObjective, stage > Explore));
            if (stage >= Smith) steps.Add(new("Tell Brás, at the Valedouro smithy, what you found.", stage > Smith));
            if (stage >= Return) steps.Add(new("Return to Nhoca, at the Valedouro inn.", stage > Return));
            string summary = stage == Done
                ? "Brás recognized the mark of the workshop that supplied the Abbey and forged a new arm for the galleries' lever: the old one was torn off by its own chain, pulled from below. Nhoca warned the villagers to stay away from Vesperal. What forced that grate is still unanswered."
                : "Bento shut the cemetery gate when he saw the dead coming out; some had already reached the wheat field. Nhoca handed over the gate key and asked for someone to find out what happened inside.";
            return new QuestInfo(Id, Title, "Campaign", Region, "Nhoca", summary,
                stage == Done ? QuestStatus.Completed : QuestStatus.Active, steps.ToArray());
        }

        /// <summary>
        /// Either world flag counts as repaired: the fixed lever or the galleries' chain.
        /// </summary>
        public static bool LeverRepaired =>
            Storage.World.Get(LeverFixedWorldKey) == 1 || Storage.World.Get(GalleriesChainWorldKey) == 1;

        /// <summary>True when the clue was found, the galleries' lever is still broken and no lever arm is carried.</summary>
        public static bool NeedsLeverArm(bool carryingArm) =>
            Storage.Player.Get(Clue) == 1 && !LeverRepaired && !carryingArm;

        /// <summary>
        /// Only tracks the quest in the journal when the flag was actually set, so a refused accept
        /// leaves tracking unchanged.
        /// </summary>
        public static bool Accept() {
            if (!Change(Accepted, Stage == Available && Offered, "Quest started: Restless Graves")) return false;
            QuestJournal.Track(Id);
            return true;
        }

        /// <summary>
        /// Allowed only at Smith, which means the clue flag is set and the inspected flag is not.
        /// </summary>
        public static bool Inspect() => Change(Inspected, Stage == Smith, "Brás recognized the mark. Return to Nhoca.");

        /// <summary>
        /// Sets the world warning and gives the 400-point reward before the completed flag. At
        /// Return, Change is called with true, so it always succeeds here.
        /// </summary>
        public static bool Complete() {
            if (Stage != Return) return false;
            Storage.World.Set(VillageWarned, 1);
            CampaignProgress.Reward(Id, 400);
            return Change(Completed, true, "Quest complete: Restless Graves. Nhoca will warn the villagers.");
        }

        /// <summary>
        /// Writes 1 to the player key and publishes a notice 1.6 units above the object tagged
        /// Player. If no such object exists, the notice is placed at the world origin.
        /// </summary>
        private static bool Change(string key, bool allowed, string notice) {
            if (!allowed) return false;
            Storage.Player.Set(key, 1);
            var player = GameObject.FindGameObjectWithTag("Player");
            EventBus.Publish(new NoticeEvent(notice, player != null ? player.transform.position + Vector3.up * 1.6f : Vector3.zero));
            return true;
        }
    }
}
