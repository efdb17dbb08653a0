/*
 * Holds the player-state keys, report lines and dialogue for the Bell Tower egg request, all under
 * one key prefix. Two checks gate the dialogue: AwaitingCoopReport while the coop feathers are
 * still unreported, then AwaitingPlan once the feather link is found and no night plan is agreed.
 * ReportBlackFeathers and AgreePlan set their flags only while their check holds. Both checks stop
 * applying once the nest flag is set, and both need the egg request to be taken.
 */
namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>Briefing, nest check and aerial discovery for the Bell Tower egg request.</summary>
    public static class CrowWatch
    {
        /// <summary>
        /// Every progress key for this request starts with this prefix, so changing it orphans
        /// existing saved flags.
        /// </summary>
        public const string Prefix = "core:request/crows_eggs/";
        public const string Briefed = Prefix + "briefed";
        public const string Coop = Prefix + "coop";
        public const string Tower = Prefix + "tower_searched";
        public const string PlanAgreed = Prefix + "plan";
        public const string Bait = Prefix + "bait";
        public const string Signals = Prefix + "signals";
        public const string Watch = Prefix + "watch";
        public const string FirstRaid = Prefix + "first_raid";
        public const string LastRaid = Prefix + "last_raid";
        public const string FirstKills = Prefix + "first_kills";
        public const string LastKills = Prefix + "last_kills";
        public const string Reading = Prefix + "watch_log";
        public const string Cache = Prefix + "cache";
        public const string Linked = Prefix + "feather_link";
        public const string Pact = Prefix + "night_plan";
        public const string CoopReported = Prefix + "black_feathers_reported";
        public const string ReportCoop = "I found some black feathers in the coop.";
        public const string ReportTower = "I found a nest in the tower. It was full of stolen things. Some of the feathers glowed purple.";
        public const string ReportVictory = "I found whoever was controlling the crows. They won't trouble the town anymore.";
        public const string VictoryReply = "No. There was a creature hiding near the town entrance.";
        public const string AskChickens = "How are the chickens?";
        public const string Greeting = "Want to meet my chickens? That one is Bolacha. That one too. I tried giving them different names, but none of them answered.";
        /// <summary>
        /// The keys below track the illusion passage, the three calls, the summoning and the defeat
        /// of the Hollow Crow, and the bow pickup.
        /// </summary>
        public const string Passage = Prefix + "illusion_found";
        public const string Chord = Prefix + "three_calls";
        public const string Summoned = Prefix + "hollow_called";
        public const string Defeated = Prefix + "hollow_defeated";
        public const string BossKills = Prefix + "hollow_kills";
        /// <summary>
        /// The enemy id of the Hollow Crow boss, kept separate from the prefixed progress keys.
        /// </summary>
        public const string BossId = "core:hollow_crow";
        public const string BowTaken = Prefix + "bow_taken";
        public const string Call = "The ink has washed away. Only the lookout's name remains.";

        /// <summary>
        /// The nest key is built inline from the prefix. Once the feather link or the nest is
        /// found, the coop report is no longer awaited, even if it was never made.
        /// </summary>
        public static bool AwaitingCoopReport =>
            SideQuests.IsTaken(SideQuests.Find("core:request/crows_eggs")) && Storage.Player.Get(Coop) == 1 &&
            Storage.Player.Get(CoopReported) != 1 && Storage.Player.Get(Linked) != 1 &&
            Storage.Player.Get(Prefix + "nest") != 1;

        /// <summary>
        /// Sets the flag only while a report is awaited, so calling it at other times does nothing.
        /// </summary>
        public static void ReportBlackFeathers() { if (AwaitingCoopReport) Storage.Player.Set(CoopReported, 1); }

        public static readonly string[] CacheText = {
            "Spoons, spools of thread and eggs. All gathered beneath the same black feathers."
        };
        /// <summary>
        /// Follows the coop stage: it needs the feather link and stays true until the night plan is
        /// agreed or the nest flag is set.
        /// </summary>
        public static bool AwaitingPlan =>
            SideQuests.IsTaken(SideQuests.Find("core:request/crows_eggs")) && Storage.Player.Get(Linked) == 1 &&
            Storage.Player.Get(Pact) != 1 && Storage.Player.Get(Prefix + "nest") != 1;

        /// <summary>
        /// Guarded like ReportBlackFeathers, so repeated calls after agreement change nothing.
        /// </summary>
        public static void AgreePlan() { if (AwaitingPlan) Storage.Player.Set(Pact, 1); }


        /// <summary>
        /// Reply lines to the purple-feather report, spoken in order, ending with the hint toward
        /// the town entrance.
        /// </summary>
        public static readonly string[] Plan = {
            "Purple feathers? That's not normal. Not even for a crow. And I've seen one try to eat a rock.",
            "Wait... Now that you mention it, I remember something.",
            "The other night, really late, I saw a purple flash near the town entrance. I thought it was lightning.",
            "But there wasn't a cloud in the sky. And the flash came from the ground.",
            "Maybe there's something over there. Just be careful, all right? I'd rather lose my eggs than have someone else go missing in town."
        };
        /// <summary>
        /// Reply lines to the coop report that send the player to the bell tower.
        /// </summary>
        public static readonly string[] BlackFeathers = {
            "Black feathers? Oh, those blasted crows! I knew they had a hand in this. Well... a wing.",
            "They're always perched at the top of the bell tower. Staring down at the town like they own the place.",
            "Go and have a look. But be careful! One of them pecked me once. I still think it was personal."
        };
        /// <summary>
        /// Reply line to the victory report.
        /// </summary>
        public static readonly string[] FinishOpening = {
            "Controlling the crows? So they weren't stealing on their own?"
        };
        /// <summary>
        /// Reply lines to the chicken question.
        /// </summary>
        public static readonly string[] Roberto = {
            "All well! Not a single egg has disappeared since then.",
            "Only Roberto's been acting strange."
        };
        /// <summary>
        /// Closing lines of the Roberto exchange.
        /// </summary>
        public static readonly string[] RobertoEnd = {
            "Yes. That one.",
            "I don't trust him."
        };
    }
}
