/*
 * Runs the demo-only follow-up quest from two player flags, read together with progress in
 * Restless Graves and The Names in the Cages. Stage stays Locked unless the demo is enabled and
 * Restless Graves is done. Accept and Complete move the quest forward only from their own stage.
 * Complete and ShowEnding raise EndingRequested so that listeners can play the demo ending.
 */
using System;

namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>
    /// Demo-only quest after Restless Graves: explore beyond the galleries and bring the jailer's
    /// account back to Nhoca, which requests the demo ending.
    /// </summary>
    public static class DemoExpedition
    {
        public const string Id = "core:demo_expedition";
        public const string Title = "Beyond the Galleries";
        public const string Accepted = Id + ".accepted";
        public const string Completed = Id + ".completed";
        /// <summary>
        /// Stage values in order. Info compares them with &gt;= and ==, so they must stay
        /// increasing.
        /// </summary>
        public const int Locked = 0, Available = 1, Explore = 2, Cells = 3, Return = 4, Done = 5;
        /// <summary>
        /// Subscribers receive both the first completion and any later replay through ShowEnding.
        /// </summary>
        public static event Action EndingRequested;

        public static bool Finished => Storage.Player.Get(Completed) == 1;
        public static int Stage {
            get {
                // Leaving demo mode locks the quest even if its own flags were saved earlier.
                if (!DemoScope.Enabled || CovasInquietas.Stage != CovasInquietas.Done) return Locked;
                if (Finished) return Done;
                if (Storage.Player.Get(Accepted) != 1) return Available;
                // After acceptance, progress comes from the cages quest: the Executioner's death
                // moves the quest to Cells, and holding the letter moves it to Return.
                if (!OsNomesDasJaulas.ExecutionerDead) return Explore;
                return OsNomesDasJaulas.Has("core:nomes_das_jaulas.letter") ? Return : Cells;
            }
        }

        /// <summary>
        /// Clears subscribers at subsystem registration, so handlers from an earlier play session
        /// do not survive when Unity skips the domain reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => EndingRequested = null;

        public static bool Accept() {
            if (Stage != Available) return false;
            Storage.Player.Set(Accepted);
            QuestJournal.Track(Id);
            return true;
        }

        public static bool Complete() {
            if (Stage != Return) return false;
            Storage.Player.Set(Completed);
            EndingRequested?.Invoke();
            return true;
        }

        /// <summary>
        /// Replays the ending for a finished demo save without changing state.
        /// </summary>
        public static void ShowEnding() { if (DemoScope.Enabled && Finished) EndingRequested?.Invoke(); }

        public static QuestInfo Info() {
            var stage = Stage;
            if (stage == Locked) return null;
            if (stage == Available) return QuestJournal.Lead(Id, Title, "Vesperal · Valedouro", "Nhoca",
                "The village has been warned. Nhoca wants to hear what lies beyond the galleries.",
                "Talk to Nhoca about continuing your expedition.");
            // Each step is marked done once the stage reaches the next one. The last step is done
            // only at Done.
            var steps = new System.Collections.Generic.List<QuestStep> {
                new("Explore beyond the Galleries of Silence and find out what is down there.", stage >= Cells) };
            if (stage >= Cells) steps.Add(new("A grate rose behind the Executioner's block. Explore what it was hiding.", stage >= Return));
            if (stage >= Return) steps.Add(new("Return to Nhoca with the jailer's account.", stage == Done));
            return new QuestInfo(Id, Title, "Campaign", "Vesperal · Valedouro", "Nhoca",
                stage == Done
                    ? "The Executioner fell, and the jailer's account reached Valedouro. The villagers will keep the prisoners' names safe. Your first expedition is complete; the deeper mystery remains."
                    : stage == Return
                    ? "The jailer's letter names the imprisoned miners. Take his account to Nhoca; the truth of the Abbey reaches further than this expedition."
                    : "Find what forced the passage open beneath Vesperal. Bring back what you learn; the village is waiting for you.",
                stage == Done ? QuestStatus.Completed : QuestStatus.Active, steps.ToArray());
        }
    }
}
