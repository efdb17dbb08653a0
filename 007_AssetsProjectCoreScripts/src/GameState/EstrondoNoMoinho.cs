/*
 * Runs the first mill campaign quest as a chain of player flags: blast, cleared, reported, hole,
 * escaped and told. Stage reports the latest flag that is set. The actions move the quest forward
 * only from the matching stage, and some also set a world flag that opens the storehouse hole or
 * collapses the tunnel. Change and Notify set a flag and publish a notice above the player.
 * Objective and Info read only Stage and the invader count. The quest can start only at stage 2 of
 * the First Weapons quest, and its Done stage in turn offers Restless Graves.
 */
using Assets.Project.Core.Scripts.Events;
using UnityEngine;

namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>
    /// Campaign quest: the storehouse behind the mill crashes during training. Inform, inspect,
    /// battle the invaders, find their tunnel, tell Quirino.
    /// </summary>
    public static class EstrondoNoMoinho
    {
        public const string Id = "core:estrondo_no_moinho";
        public const string Title = "The Crash at the Mill";
        public const string Region = "Valedouro · Mill";
        public const string Giver = "Quirino";
        /// <summary>
        /// The invaders key holds a count rather than a flag. The other keys are treated as set
        /// when they equal 1.
        /// </summary>
        public const string BlastKey = Id + ".blast";
        public const string InvadersKey = Id + ".invaders";
        public const string ClearedKey = Id + ".cleared";
        public const string ReportedKey = Id + ".reported";
        public const string HoleKey = Id + ".hole";
        public const string EscapedKey = Id + ".escaped";
        public const string ToldKey = Id + ".told";
        /// <summary>
        /// These world flags change the storehouse scene: the first opens the hole, and the second
        /// collapses the tunnel after the escape.
        /// </summary>
        public const string HoleOpenWorldKey = "core:valedouro.storehouse_hole";
        public const string TunnelCollapsedWorldKey = "core:valedouro.tunnel_collapsed";
        /// <summary>
        /// The storehouse is cleared after three invaders fall, and InvadersDown is capped at this
        /// number.
        /// </summary>
        public const int InvadersNeeded = 3;

        public const string HoleCutsceneId = Id + ".buraco";
        public const string EscapeCutsceneId = Id + ".fuga";
        /// <summary>
        /// Stage values in order. Info compares them with &gt; and &gt;=, so they must stay
        /// increasing.
        /// </summary>
        public const int Locked = 0, Investigate = 1, Report = 2, Follow = 3, Explore = 4, Tell = 5, Done = 6;
        public const string EncounterId = Id + ".invasores";
        private static bool Has(string key) => Storage.Player.Get(key) == 1;

        public static int Stage {
            get {
                // Checks run from the latest flag back to the earliest. For example, a save with
                // escaped set but reported unset still gives Tell.
                if (Has(ToldKey)) return Done;
                if (Has(EscapedKey)) return Tell;
                if (Has(HoleKey)) return Explore;
                if (Has(ReportedKey)) return Follow;
                if (Has(ClearedKey)) return Report;
                return Has(BlastKey) ? Investigate : Locked;
            }
        }

        /// <summary>
        /// Clamps the stored count to the range 0 to 3. A stored 5 shows as 3, and a missing key
        /// reads as 0.
        /// </summary>
        public static int InvadersDown => Mathf.Clamp(Storage.Player.Get(InvadersKey, 0), 0, InvadersNeeded);

        /// <summary>
        /// Can start only once, from Locked, and only while First Weapons is at stage 2.
        /// </summary>
        public static bool Blast() {
            if (Stage != Locked || PrimeirasArmas.Stage != 2) return false;
            Storage.Player.Set(BlastKey);
            Notify("Quest started: The Crash at the Mill");
            QuestJournal.Track(Id);
            return true;
        }

        /// <summary>
        /// Only shows progress and does not store the count. With remaining 1 the notice reads
        /// "2/3", and with remaining 0 or less it shows the cleared message.
        /// </summary>
        public static void InvaderDown(int remaining) {
            if (remaining > 0) Notify($"Storehouse invaders: {InvadersNeeded - remaining}/{InvadersNeeded}");
            else Notify("The storehouse is clear. Quirino is coming to inspect it. Meet him here.");
        }

        public static bool ReportAttack() => Change(ReportedKey, Stage == Report, "Let's take a closer look.");

        /// <summary>
        /// Opens the hole in world state first, then sets the player flag through Change, which
        /// always succeeds at this point.
        /// </summary>
        public static bool FindHole() {
            if (Stage != Follow) return false;
            Storage.World.Set(HoleOpenWorldKey);
            return Change(HoleKey, true, "Explore the tunnel under the storehouse.");
        }

        /// <summary>
        /// Collapses the tunnel in world state before the escaped flag is set.
        /// </summary>
        public static bool Escape() {
            if (Stage != Explore) return false;
            Storage.World.Set(TunnelCollapsedWorldKey);
            return Change(EscapedKey, true, "The tunnel collapsed. Tell Quirino everything.");
        }

        /// <summary>
        /// Passes the result of Change to CampaignProgress.Completion with the 300-point reward,
        /// together with the quest id.
        /// </summary>
        public static bool TellEverything() => CampaignProgress.Completion(Change(ToldKey, Stage == Tell, "Quest complete: The Crash at the Mill. Look for Nhoca at the inn."), Id, 300);

        /// <summary>
        /// Locked and Done give an empty objective. Only the Investigate text shows the invader
        /// count.
        /// </summary>
        public static string Objective => Stage switch {
            Investigate => $"See what happened in the storehouse behind the mill ({InvadersDown}/{InvadersNeeded}).",
            Report => "Meet Quirino at the mill storehouse and tell him what happened.",
            Follow => "Inspect the mill storehouse with Quirino.",
            Explore => "Go down the hole in the storehouse and see where the tunnel leads.",
            Tell => "Tell Quirino everything, at the mill storehouse.",
            _ => ""
        };

        /// <summary>
        /// While Locked, the quest shows as a lead only when First Weapons is at stage 2. Otherwise
        /// it is an Unknown entry.
        /// </summary>
        public static QuestInfo Info() {
            var stage = Stage;
            if (stage == Locked) return PrimeirasArmas.Stage != 2
                ? new QuestInfo(Id, Title, "Campaign", Region, Giver, "", QuestStatus.Unknown)
                : QuestJournal.Lead(Id, Title, Region, Giver,
                    "You chose your weapon. Finish your talk with Quirino before moving on.",
                    "Finish your talk with Quirino, at the Valedouro training ground.");
            var steps = new System.Collections.Generic.List<QuestStep> {
                new($"See what happened in the storehouse behind the mill ({InvadersDown}/{InvadersNeeded}).", stage > Investigate)
            };
            if (stage >= Report) steps.Add(new("Meet Quirino at the mill storehouse and tell him what happened.", stage > Report));
            if (stage >= Follow) steps.Add(new("Inspect the mill storehouse with Quirino.", stage > Follow));
            if (stage >= Explore) steps.Add(new("Go down the hole in the storehouse and see where the tunnel leads.", stage > Explore));
            if (stage >= Tell) steps.Add(new("Tell Quirino everything, at the mill storehouse.", stage > Tell));
            // Explore and Tell share the tunnel summary. Investigate, Report and Follow use the
            // opening summary.
            string summary = stage == Done
                ? "A band from Raízfunda was stealing the mill's stock through an old tunnel. The tunnel collapsed as they fled. The goblins spoke of dead walking in the wheat field, near Vesperal; Quirino said to talk to Nhoca."
                : stage >= Explore ? "Under the storehouse crates there was a hole. Quirino is keeping watch while you go down."
                : "A crash came from the storehouse behind the mill right after training.";
            return new QuestInfo(Id, Title, "Campaign", Region, Giver, summary,
                stage == Done ? QuestStatus.Completed : QuestStatus.Active, steps.ToArray());
        }

        /// <summary>
        /// Unlike the Restless Graves version, this sets the key through the one-argument Set.
        /// </summary>
        private static bool Change(string key, bool allowed, string notice) {
            if (!allowed) return false;
            Storage.Player.Set(key);
            Notify(notice);
            return true;
        }

        /// <summary>
        /// If no object is tagged Player, the notice falls back to the world origin instead of a
        /// point above the player.
        /// </summary>
        private static void Notify(string message) {
            var player = GameObject.FindGameObjectWithTag("Player");
            EventBus.Publish(new NoticeEvent(message, player != null ? player.transform.position + Vector3.up * 1.6f : Vector3.zero));
        }
    }
}
