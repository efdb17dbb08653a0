/*
 * Holds the save keys, item ids and full definition of the crypt-watch side quest. Progress flags
 * are strings under Prefix, read from the player save by Done, which treats only a value of 1 as
 * set. Definition builds the quest data, whose steps wait on those same keys. Quest and Complete
 * look the quest up again by its id through SideQuests.
 */
using Assets.Project.Core.Scripts.Audio;
using Assets.Project.Core.Scripts.Events;

namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>Keys and definition of the light-research side quest.</summary>
    public static class ArcaneResearch
    {
        /// <summary>
        /// These two are plain names outside the quest's key space, unlike the flags below.
        /// </summary>
        public const string Scene = "PrismGarden";
        public const string Arrival = "arcane_return";
        /// <summary>
        /// Each flag key below starts with the quest id plus "/research/", so they all share one
        /// namespace in the save.
        /// </summary>
        public const string Prefix = "core:request/crypt_watch/research/";
        /// <summary>
        /// Briefed is the briefing flag; Prepared through Crafted are the flags the Flag steps in
        /// Definition wait on, in the same order.
        /// </summary>
        public const string Briefed = Prefix + "briefed";
        public const string Yard = Prefix + "yard";
        public const string Prepared = Prefix + "prepared";
        public const string Arrived = Prefix + "arrived";
        public const string Samples = Prefix + "samples";
        public const string Gallery = Prefix + "gallery";
        public const string Experiment = Prefix + "experiment";
        public const string Crafted = Prefix + "crafted";
        /// <summary>
        /// These item ids are used by the Collect steps and sit outside the quest prefix: three
        /// herbs, then two resin and two dew.
        /// </summary>
        public const string Herb = "core:meadow_herbs";
        public const string Resin = "core:amber_resin";
        public const string Dew = "core:glass_dew";
        public const string HangingCrystal = Prefix + "hanging_crystal";
        public const string ResinKnot = Prefix + "resin_knot";
        public const string BrokenCrystal = Prefix + "broken_crystal";
        public const string HangingLowered = Prefix + "hanging_lowered";
        public const string CarriedCrystal = Prefix + "carried_crystal";
        public const string Returning = Prefix + "returning";

        /// <summary>
        /// Looks the quest up by the same literal as Definition's Id, so the two strings must
        /// change together or the lookup misses.
        /// </summary>
        public static SideQuestDefinition Quest => SideQuests.Find("core:request/crypt_watch");

        /// <summary>
        /// A missing key reads as 0, so only a stored value of exactly 1 counts; a stored 2 or -1
        /// reads as not done.
        /// </summary>
        public static bool Done(string key) => Storage.Player.Get(key, 0) == 1;

        /// <summary>
        /// Passes the looked-up definition to SideQuests, so the result depends on Quest finding
        /// the id.
        /// </summary>
        public static bool Complete => SideQuests.IsCompleted(Quest);

        /// <summary>
        /// LensKey(2) gives "core:request/crypt_watch/research/lens_2"; any int is accepted,
        /// including negatives.
        /// </summary>
        public static string LensKey(int index) => Prefix + "lens_" + index;

        /// <summary>
        /// Builds a new definition, with new arrays, on every call, so changes made to one returned
        /// object never reach later calls.
        /// </summary>
        public static SideQuestDefinition Definition()
        {
            // RequirePlayer names a flag set by another quest. Steps lists nine tasks, from the
            // herbs to fitting the staff, and WaitingSteps holds nine line sets that describe the
            // same tasks in the same order, so adding or removing a step means editing both
            // arrays. Finishing grants the staff item, 450 experience and the shop unlock key.
            return new SideQuestDefinition
            {
                Id = "core:request/crypt_watch",
                Title = "A Light of Our Own",
                Region = "Valedouro",
                Giver = "Ambrósio",
                GiverId = "core:ambrosio",
                RequirePlayer = new[] { "core:estrondo_no_moinho.told" },
                BriefingKey = Briefed,
                BriefingObjective = "Ask Ambrósio about the experiment at his stall.",
                Topic = "What are you studying?",
                Notice = "Ambrósio needs help with a light enchantment. Ask at his stall in the square.",
                Summary = "Ambrósio is trying to keep lunária light burning outside its crystal. He needs a partner for the fieldwork and intends to come along.",
                Offer = new[]
                {
                    "See the glass on the crystal? It shines as long as it sits there. Lift it off and it ends up like that one. Three notebooks, and I can't carry that light to the end of this counter.",
                    "There is a sheltered garden beyond the ridge. The resin there sets clear, and its leaves hold dew even at noon. I want to try both. The old footpath is gone; I've been working on another way in.",
                    "Bring me three bundles of meadow herbs, from the pale-leaved patches along the clearing paths. They keep the passage ink from running. Once you bring them back, we'll prepare the ink and set off for the garden together.",
                },
                Accept = "Let's try it together.",
                Waiting = new[] { "Three bundles of meadow herbs, then we can prepare the passage." },
                WaitingSteps = new[]
                {
                    new[] { "The pale leaves by the clearing paths. If you've already picked some, those will do." },
                    new[] { "Bring the herbs to my stall. The circle is behind the tower; we'll prepare the ink there." },
                    new[] { "The circle is ready behind the tower. Shall we see where all this studying gets us?" },
                    new[] { "That amber on the bark sets hard and clear. Two pieces should be enough." },
                    new[] { "Two drops from the broad blue leaves. The dew is cold, even in this light." },
                    new[] { "Bring the samples to my table by the stone circle. I need to test the mixture before we go further." },
                    new[] { "The rock at the top of the path is still folded shut. Let's try the new ink there." },
                    new[] { "The clear stones strengthen the beam. I'll hold the source steady." },
                    new[] { "It holds. Meet me at the table; we can fit the glass now." },
                },
                Finish = new[]
                {
                    "Here. The first one's yours.",
                    "I've learned more out here with your help than I did filling all those notebooks. I can put that to use making more things for the shop.",
                    "Come by from time to time and see what I've made. Now, let's get us both back to Valedouro.",
                },
                After = new[] { "I've filled another notebook. This one has grass stains." },
                ReturnObjective = "Collect the finished staff from Ambrósio.",
                RevealStepsInOrder = true,
                Steps = new[]
                {
                    SideStep.Collect(Herb, 3, "Gather meadow herbs along the clearing paths."),
                    SideStep.Flag(Prepared, "Bring the herbs to Ambrósio and prepare the passage circle behind his tower."),
                    SideStep.Flag(Arrived, "Talk to Ambrósio behind his tower and travel to the garden together."),
                    SideStep.Collect(Resin, 2, "Gather amber resin from the tree bark in the sheltered garden."),
                    SideStep.Collect(Dew, 2, "Gather glass dew from the broad blue leaves in the sheltered garden."),
                    SideStep.Flag(Samples, "Bring the resin and dew to Ambrósio's table by the stone circle."),
                    SideStep.Flag(Gallery, "Follow the path uphill with Ambrósio."),
                    SideStep.Flag(Experiment, "Help Ambrósio reflect the light from the loose mica slabs into the glass."),
                    SideStep.Flag(Crafted, "Help Ambrósio fit the enchanted glass into the staff."),
                },
                RewardItem = "core:sepulcher_staff",
                Experience = 450,
                UnlockKey = "core:shop/ambrosio_scrolls",
                UnlockNotice = "Ambrósio now sells new spell scrolls and buys research ingredients.",
            };
        }
    }
}
