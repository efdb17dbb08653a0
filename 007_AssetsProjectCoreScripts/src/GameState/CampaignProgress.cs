/*
 * Tracks campaign progress and related player records, all read from and written to the player and
 * world stores. A multi-stage quest is derived fresh from stored flags on every read rather than
 * held as its own state. Collected documents are kept as a JSON list in player storage, and cage
 * letters are merged in from per-cage flags. Chapter, level limits, experience scaling and
 * one-time rewards all follow from world flags and reward keys. Two small per-instance models
 * advance gate progress by frame time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Events;
using Newtonsoft.Json;

namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>The campaign quest that follows the abbot's last orders through Anselmo's records.</summary>
    public static class AsUltimasOrdens
    {
        /// <summary>
        /// Every flag key of this quest is built from this id with a dot suffix, e.g.
        /// "core:ultimas_ordens.accepted".
        /// </summary>
        public const string Id = "core:ultimas_ordens";
        public const string Title = "The Last Orders";
        public const string Accepted = Id + ".accepted";
        public const string Orders = Id + ".orders";
        public const string FirstLeaf = Id + ".first_leaf";
        public const string LastLeaf = Id + ".last_leaf";
        public const string Remains = Id + ".remains";
        public const string Completed = Id + ".completed";
        public const string Archive = "core:valedouro.vesperal_archive";
        /// <summary>
        /// Stage values are ordered, and Info compares them with &gt;=, so new stages must keep
        /// this order.
        /// </summary>
        public const int Locked = 0, Available = 1, Records = 2, Depths = 3, Fate = 4, Return = 5, Done = 6;

        /// <summary>
        /// A flag counts as set only when the stored value is exactly 1; a missing key reads as -1,
        /// and any value other than 1 counts as unset.
        /// </summary>
        public static bool Has(string key) { return Storage.Player.Get(key, -1) == 1; }

        public static int Stage
        {
            // No stage is stored; each read walks the flags from the top. Completed wins even if
            // the earlier gate changes later. Flags set out of order still report the earliest
            // gap: with LastLeaf set but FirstLeaf unset, the stage is Records.
            get
            {
                if (Has(Completed)) return Done;
                if (OsNomesDasJaulas.Stage != 6) return Locked;
                if (!Has(Accepted)) return Available;
                // Both the order and the first page are needed before Depths; either one alone
                // stays at Records.
                if (!Has(Orders) || !Has(FirstLeaf)) return Records;
                if (!Has(LastLeaf)) return Depths;
                if (!Has(Remains)) return Fate;
                return Return;
            }
        }
        public static bool Accept()
        {
            // Accept works only from Available, so repeated or early calls return false and change
            // nothing.
            if (Stage != Available) return false;
            Storage.Player.Set(Accepted, 1);
            QuestJournal.Track(Id);
            Notify("Quest started: The Last Orders");
            return true;
        }
        public static bool Complete()
        {
            if (Stage != Return) return false;
            // Reward keeps its own one-time key, so this payment cannot repeat even apart from the
            // Completed flag set below.
            CampaignProgress.Reward(Id, 2500);
            Storage.World.Set(Archive, 1);
            // Completed is written last; only from here does Stage read Done.
            Storage.Player.Set(Completed, 1);
            Notify("Quest complete: The Last Orders. The evidence is kept safe in Valedouro.");
            return true;
        }
        private static void Notify(string message)
        {
            // Without an object tagged Player, the notice is placed at the default position, the
            // origin; otherwise it sits 1.6 units above the player.
            var player = UnityEngine.GameObject.FindGameObjectWithTag("Player");
            EventBus.Publish(new NoticeEvent(message, player != null ? player.transform.position + UnityEngine.Vector3.up * 1.6f : default, false));
        }
        public static QuestInfo Info()
        {
            // Stage is read once here because each read queries storage several times.
            int stage = Stage;
            if (!Has(Accepted))
            {
                // Any non-Available stage before acceptance gives a placeholder with Unknown
                // status, an empty summary and no steps. Available instead gives a lead that
                // points the player to the giver.
                if (stage != Available)
                    return new QuestInfo(Id, Title, "Campaign", "Vesperal · Valedouro", "Nhoca", "", QuestStatus.Unknown, null);
                return QuestJournal.Lead(Id, Title, "Vesperal · Valedouro", "Nhoca",
                    "The prisoners' names were returned to the village. Talk to Nhoca about the questions still left open.",
                    "Talk to Nhoca, at the inn, about the Abbey's orders.");
            }
            // The first two steps appear as soon as the quest is accepted. Later steps are
            // appended only once the stage reaches them, so the list grows from two to five
            // entries.
            var steps = new List<QuestStep>
            {
                new QuestStep("Examine Ulrico's order in the Abbey Storerooms (Floor 3).", Has(Orders)),
                new QuestStep("Read the first page of Anselmo's diary, at the storerooms' entrance (Floor 3).", Has(FirstLeaf)),
            };
            if (stage >= Depths) steps.Add(new QuestStep("Read Anselmo's last page at the entrance of the Rot Pits (Floor 6).", Has(LastLeaf)));
            if (stage >= Fate) steps.Add(new QuestStep("Check the abbot's trace at the back of the Boar's Lair, in the Pits (Floor 6).", Has(Remains)));
            if (stage >= Return) steps.Add(new QuestStep("Return to the inn and leave the evidence with Nhoca.", Has(Completed)));
            // The summary is picked by the highest stage reached, checked from Done downward.
            // Records therefore falls through to the last text.
            string summary = stage == Done
                ? "Ulrico ordered the digging of forbidden galleries and used false accusations to force the miners. He tried to contain the disaster with four locks and died in the boar's own lair. Sealing the way neither removed the source nor erased his crimes. The copies of Anselmo's records are kept at the inn."
                : stage >= Return
                    ? "The trace confirms Ulrico died in the boar's own lair. Anselmo recorded the belated attempt to seal the way and retreated through the shaft. Take the copies to Nhoca; sealing a passage did not erase the crime or remove the source."
                    : stage >= Fate
                        ? "The last page records a belated sealing: four locks held back the passage of creatures. Ulrico never came back from the lair; look for the trace Anselmo left there. The danger goes on beyond the closed galleries."
                        : stage >= Depths
                            ? "The order signed by Ulrico commands breaking old seals, despite the miners' refusal. Anselmo went on through the service shafts; look for the end of his diary below the frozen ossuary."
                            : "The prisoners' names were returned to the village. Nhoca wants to know what Ulrico ordered after the accusations. Look for his orders and Anselmo's first page in the storerooms.";
            // Status is Done only at stage Done; every accepted stage before it shows as Active.
            return new QuestInfo(Id, Title, "Campaign", "Vesperal · Valedouro", "Nhoca", summary, stage == Done ? QuestStatus.Done : QuestStatus.Active, steps.ToArray());
        }
    }


    /// <summary>
    /// The objects that currently hold the boss arena locked. Several owners may hold it
    /// at once; destroyed owners no longer count.
    /// </summary>
    public static class BossArenaState
    {
        /// <summary>
        /// A set, so one owner holding several times still counts once, and a single Release undoes
        /// all of its Holds.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<UnityEngine.Object> Owners = new System.Collections.Generic.HashSet<UnityEngine.Object>();
        public static bool IsLocked
        {
            get
            {
                // Unity's overloaded equality treats destroyed objects as null. Pruning them here
                // means a destroyed holder that never released stops keeping the arena locked.
                // Reading this property therefore also changes the set.
                Owners.RemoveWhere(owner => owner == null);
                return Owners.Count > 0;
            }
        }
        /// <summary>
        /// Null owners are ignored, so they can never lock the arena.
        /// </summary>
        public static void Hold(UnityEngine.Object owner) { if (owner != null) Owners.Add(owner); }
        public static void Release(UnityEngine.Object owner) { Owners.Remove(owner); }
        /// <summary>
        /// Clears the holders when play starts at subsystem registration, so owners from an earlier
        /// play session do not survive into the next one.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { Owners.Clear(); }
    }

    /// <summary>The words the prisoners left behind, one letter per cage.</summary>
    public static class CageLetters
    {
        /// <summary>The letter each cage holds, in cage order.</summary>
        public static readonly (string Speaker, string[] Lines)[] Entries =
        {
            ("Brita", new[]{"Brita. Fourteen marks on the wall, one for every night. I'll scratch the fifteenth tomorrow, if there is a tomorrow."}),
            ("Tobe", new[]{"Tobe, cart pusher. I never touched the crystal; I only pushed the carts along the rails. They locked me up all the same."}),
            ("Lasca", new[]{"Lasca. The lunária came out of the rock grey, like ash. Something down below is drinking it.", "We said so to the monks. They called it an excuse."}),
            ("Zuco", new[]{"Zuco. My little ones are on the other side of the river. If the door ever opens, tell them their father didn't steal."}),
            ("Mirta", new[]{"Mirta. The monks gave us salt and iron for forty years. In a single winter, they gave us cages.", "What changed was the vein, not us."}),
            ("Fagulho", new[]{"Fagulho, lamp keeper of the gallery. Near the deep seam the lamps burn out faster. The cold down there doesn't come from the stone."}),
            ("Cardo", new[]{"Cardo. Ulrico came down himself. He didn't look at us. He looked at the scales, and they were light."}),
            ("Rela", new[]{"Rela. I sing so the others can sleep. Brother Tadeu stays by the bars when I sing.", "He thinks we don't see him cry."}),
            ("Bico", new[]{"Bico. Today they took the one from the cell next to mine. The hooded man doesn't speak. He only points."}),
            ("Daro", new[]{"Daro, digger of Raiz-Funda. We told the monks the vein was going dark. They wrote \"thief\" next to my name.", "If anyone from Valedouro reads this: tell the innkeeper we always paid for the bed by the window."}),
            ("Neri", new[]{"Neri, Daro's partner on the deliveries. Every crate was counted twice: once by us, once by the monks. Count them again and you'll see.", "The hooded man came for Daro. If he comes for me too, at least we'll go together."}),
            ("Tisna", new[]{"Tisna. Grumo and the others ended up behind the gallery door, and they barred it from their side too.", "In here there is only the monks' side."}),
            ("Ola", new[]{"Ola, the youngest of the crew. I wanted to see the village fair just once. They say there are sweets made with honey."}),
            ("Sabu", new[]{"Sabu. We asked to stop digging. That was our crime.", "Whoever reads this, write it down: we asked to stop."}),
            ("Malva", new[]{"Malva. Brother Tadeu slips me bread and a candle stub. If the abbot finds out, there will be a cage for him too."}),
            ("Torro", new[]{"Torro, foreman. I swore I'd bring my crew home.", "I'm leaving their names on these bars, so that at least the names go home."}),
            ("Quica", new[]{"Quica. The rats in here are fatter than the guards. I share my bread with one of them.", "I named him Ulrico, so I'd have someone to scold."}),
            ("Fuligem", new[]{"Fuligem. The last cart I filled had no light at all. Only black stone.", "The monks weighed it anyway and wrote \"missing\"."}),
            ("Bastião", new[]{"Old Bastião. I dug beside the monks' grandfathers, back when the pact was new.", "Raiz-Funda kept its word. Remember that."}),
            ("Ziro", new[]{"Ziro. When they come for me, I'll leave this candle burning. Let whoever finds it know someone was here."}),
        };

        public static bool Contains(string key)
        {
            // Cage numbers are 1-based here, matching the i + 1 used in Collected. A key matches
            // when it equals the letter key of any cage from 1 to Entries.Length.
            for (int i = 1; i <= Entries.Length; i++) if (key == OsNomesDasJaulas.CellLetter(i)) return true;
            return false;
        }

        public static bool CollectBriefly(string key) => false;

        /// <summary>The letters the player has collected, in cage order, with their speakers.</summary>
        public static System.Collections.Generic.IEnumerable<QuestInfo> Collected()
        {
            // Entries[i] belongs to cage i + 1. The method is an iterator, so storage is read
            // while the caller enumerates, not when it is called.
            for (int i = 0; i < Entries.Length; i++)
            {
                string key = OsNomesDasJaulas.CellLetter(i + 1);
                // A letter counts as collected only when its cage key holds exactly 1.
                if (Storage.Player.Get(key, -1) != 1) continue;
                var letter = Entries[i];
                // The key doubles as the entry id, and Known uses that id to spot duplicates.
                // Multi-line letters are joined with blank lines.
                yield return new QuestInfo(key, letter.Speaker + "'s letter", "Collected letters", "Abbey Cages", letter.Speaker,
                    string.Join("\n\n", letter.Lines), QuestStatus.Done, null, false, true);
            }
        }
    }
    /// <summary>Documents gathered in play, kept in the player's save data.</summary>
    public static class ReadingArchive
    {
        /// <summary>
        /// The whole archive is one JSON array of Entry objects, stored as text under this single
        /// key.
        /// </summary>
        public const string StorageKey = "core:readings.entries";
        /// <summary>
        /// Raised after every write to storage, and only then.
        /// </summary>
        public static event System.Action Changed;

        /// <summary>Debug domain resets clear static UI listeners between sessions; storage-owned
        /// readings remain in save data.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() { Changed = null; }

        [Serializable]
        public sealed class Entry
        {
            public string id;
            public string title;
            public string[] lines;
        }

        /// <summary>
        /// Missing, empty or malformed text, or a JSON null, gives an empty list. The next Remember
        /// then overwrites a bad value. Each call re-reads storage and returns a new list.
        /// </summary>
        private static System.Collections.Generic.List<Entry> Saved()
        {
            string text = Storage.Player.GetText(StorageKey, null);
            if (string.IsNullOrEmpty(text)) return new System.Collections.Generic.List<Entry>();
            try { return JsonConvert.DeserializeObject<System.Collections.Generic.List<Entry>>(text) ?? new System.Collections.Generic.List<Entry>(); }
            catch (JsonException) { return new System.Collections.Generic.List<Entry>(); }
        }

        public static void Remember(string id, string title, string[] lines, bool updateExisting = false)
        {
            // Null or empty content is never stored, even with a title.
            if (lines == null || lines.Length == 0) return;
            if (string.IsNullOrEmpty(id))
            {
                // Without an id, the id is derived from the text itself. The SHA-256 of the title,
                // a newline and the lines joined by newlines is taken, and its first 12 bytes
                // become 24 lowercase hex characters. Rereading the same document therefore maps
                // to the same entry instead of a duplicate.
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(title + "\n" + string.Join("\n", lines)));
                    id = "core:reading/" + BitConverter.ToString(hash, 0, 12).Replace("-", "").ToLowerInvariant();
                }
            }
            var saved = Saved();
            // Find returns the first entry with this id.
            var existing = saved.Find(entry => entry.id == id);
            if (existing != null)
            {
                // An existing entry is left alone unless updateExisting is true and the title or
                // lines differ. Stored null lines compare as an empty array. The early return
                // skips both the write and the Changed event.
                if (!updateExisting || (existing.title == title && (existing.lines ?? System.Array.Empty<string>()).SequenceEqual(lines))) return;
                // The update path stores the title as given, with no "Inscription" default as the
                // add path has.
                existing.title = title;
                existing.lines = (string[])lines.Clone();
                Storage.Player.SetText(StorageKey, JsonConvert.SerializeObject(saved));
                Changed?.Invoke();
                return;
            }
            // New entries are appended, so the list stays in the order of discovery. A null or
            // empty title becomes "Inscription".
            saved.Add(new Entry { id = id, title = string.IsNullOrEmpty(title) ? "Inscription" : title, lines = (string[])lines.Clone() });
            Storage.Player.SetText(StorageKey, JsonConvert.SerializeObject(saved));
            Changed?.Invoke();
        }

        public static System.Collections.Generic.List<QuestInfo> Known()
        {
            var infos = new System.Collections.Generic.List<QuestInfo>();
            var ids = new System.Collections.Generic.HashSet<string>();
            // Saved entries without an id or without lines are skipped. For repeated ids only the
            // first is kept.
            foreach (var entry in Saved())
                if (!string.IsNullOrEmpty(entry.id) && entry.lines != null && ids.Add(entry.id))
                    infos.Add(new QuestInfo(entry.id, entry.title, "Readings", "Collected documents", "", string.Join("\n\n", entry.lines), QuestStatus.Done, null, false, true));
            // Cage letters come after the saved readings and are added only when their id is not
            // already taken. A saved reading with the same key therefore wins.
            foreach (var letter in CageLetters.Collected())
                if (ids.Add(letter.Id)) infos.Add(letter);
            return infos;
        }
    }

    /// <summary>How far the run has come. Everything that reacts to progress reads this
    /// same value rather than each system deciding for itself.</summary>
    public static class CampaignProgress
    {
        /// <summary>
        /// This is also the soft limit of the last chapter, so in that chapter the soft limit and
        /// the maximum coincide.
        /// </summary>
        public const int MaxLevel = 30;
        public const string Judge = "core:catacomb4/judge_defeated";
        public const string King = "core:catacomb5/king_defeated";

        public static int Chapter
        {
            get
            {
                // Checks run from the highest chapter down; once all four seals are set the
                // chapter is 4, whatever other flags say. The result is always 0 to 4, which
                // indexes the five-entry arrays below.
                if (PitsOpen) return 4;
                if (Storage.World.Get(King, -1) == 1) return 3;
                if (Storage.World.Get(Judge, -1) == 1) return 2;
                return OsNomesDasJaulas.ExecutionerDead ? 1 : 0;
            }
        }

        /// <summary>True once all four seals of the pits have been set.</summary>
        public static bool PitsOpen =>
            Storage.World.Get("core:catacomb/seal_weaver", -1) == 1
            && Storage.World.Get("core:catacomb/seal_boar", -1) == 1
            && Storage.World.Get("core:catacomb/seal_roots", -1) == 1
            && Storage.World.Get("core:catacomb/seal_echoes", -1) == 1;

        /// <summary>The level the run may reach with full experience in the current chapter.</summary>
        public static int SoftLimit => new[] { 8, 14, 20, 26, MaxLevel }[Chapter];

        /// <summary>The stone tier for the current chapter, capped at five.</summary>
        public static int StoneTier => System.Math.Min(5, Chapter + 1);

        /// <summary>What the system window holds out as the next thing to reach for.</summary>
        public static string NextMilestone => new[]
        {
            "Defeat the Executioner", "Defeat the Bronze Judge", "Defeat Aldemar",
            "Open the four locks in the Rot Pits", "Explore the deeper galleries",
        }[Chapter];

        /// <summary>Experience factor for a level: full up to the soft limit, reduced just
        /// past it, and almost nothing beyond that.</summary>
        public static float RepeatedExperienceFactor(int level)
        {
            // SoftLimit is recomputed from storage on each use. Example in chapter 1, limit 14:
            // level 14 gives 1, levels 15 and 16 give 0.4, and level 17 and up give 0.15.
            if (level <= SoftLimit) return 1f;
            return level <= SoftLimit + 2 ? 0.4f : 0.15f;
        }

        /// <summary>Pays the reward when a step changed, and returns whether it changed.</summary>
        public static bool Completion(bool changed, string id, int experience)
        {
            // The reward is attempted only when changed is true. Even then, Reward may pay nothing
            // if its key is already set.
            if (changed) Reward(id, experience);
            return changed;
        }

        public static string RewardKey(string id)
        {
            // A null id is treated as empty. Case and surrounding spaces are dropped, so ids that
            // differ only in these map to the same key.
            string normalized = (id ?? "").Trim().ToLowerInvariant();
            string defaultNamespace = "core", value = normalized;
            // Only the first colon separates the namespace; later colons in the rest become
            // slashes.
            int length = normalized.IndexOf(':');
            if (length >= 0)
            {
                defaultNamespace = normalized.Substring(0, length);
                int slash = defaultNamespace.LastIndexOf('/');
                // If the namespace part holds a slash, only the text after its last slash stays as
                // the namespace, and the text up to that slash moves in front of the value.
                // Example: "mods/x:a:b" gives namespace "x" and value "mods/a/b", so the candidate
                // is "x:progress_reward/mods/a/b".
                string ns = slash >= 0 ? defaultNamespace.Substring(slash + 1) : defaultNamespace;
                value = (slash >= 0 ? defaultNamespace.Substring(0, slash + 1) : "") + normalized.Substring(length + 1).Replace(':', '/');
                defaultNamespace = ns;
            }
            // Example: "core:ultimas_ordens" gives the candidate
            // "core:progress_reward/ultimas_ordens", and an id without a colon falls under "core".
            // If normalization fails, the whole lowercased id is used instead. Characters outside
            // a-z, 0-9, underscore, dot, slash and hyphen become underscores.
            return ContentId.TryNormalize(defaultNamespace + ":progress_reward/" + value, out string key, out _, "core")
                ? key : "core:progress_reward/" + System.Text.RegularExpressions.Regex.Replace(normalized, "[^a-z0-9_./-]", "_");
        }

        public static bool Reward(string id, int experience)
        {
            // Zero or negative experience neither pays nor marks the key, so a later positive call
            // with the same id can still pay.
            if (experience <= 0) return false;
            string key = RewardKey(id);
            if (Storage.Player.Get(key, -1) == 1) return false;
            // The key is marked before the event is published, so each key pays once. The method
            // returns true only on that first payment.
            Storage.Player.Set(key, 1);
            EventBus.Publish(new AdventureExperienceEvent(experience));
            return true;
        }
    }

    /// <summary>Experience earned in the adventure itself.</summary>
    public readonly struct AdventureExperienceEvent
    {
        public readonly int Amount;
        public AdventureExperienceEvent(int amount) { Amount = amount; }
    }

    /// <summary>The optional guard duty at the isolation gate in the frozen ossuary.</summary>
    public static class ChangingGuard
    {
        public const string Id = "core:changing_guard";
        public const string Giver = "core:rose_guard";
        public const string Seen = Id + "/seen";
        public const string AtWinch = Id + "/at_winch";
        public const string Closed = Id + "/closed";
        public const string Progress = Id + "/progress";

        /// <summary>
        /// The quest is looked up on every access. When it is not found, Accepted and Complete both
        /// report false.
        /// </summary>
        public static SideQuestDefinition Quest => SideQuests.Find(Id);
        public static bool Accepted => Quest != null && SideQuests.State(Quest) >= SideQuests.Taken;
        /// <summary>
        /// Read straight from the step flag, so it does not depend on the quest being found.
        /// </summary>
        public static bool IsClosed => Storage.Player.Get(Closed, -1) == 1;
        public static bool Complete => Quest != null && SideQuests.IsCompleted(Quest);

        public static SideQuestDefinition Definition()
        {
            // A new definition is built on each call. Its two steps are the AtWinch and Closed
            // flags, and it requires the player flag Seen.
            return new SideQuestDefinition
            {
                Id = Id, Title = "Changing the Guard", Region = "The Frozen Ossuary", Giver = "The Rose Knight", GiverId = Giver,
                Category = "Discoveries", Topic = "About the isolation gate...", Chapter = 2, RevealStepsInOrder = true,
                RequirePlayer = new[] { Seen },
                Summary = "A knight of Isolde's guard is trying to close an isolation gate in the frozen ossuary. Every time he works the winch, the dead force him to draw his sword again.",
                Offer = new[] { "Stay clear of the gate.", "Every time I turn the wheel, they get through.", "Come with me. I'll turn the wheel. Keep them off me." },
                Accept = "I'll cover you.", Waiting = new[] { "We close it together." }, Finish = new[] { "It holds.", "Take it. I can let go now." },
                Steps = new[]
                {
                    SideStep.Flag(AtWinch, "Accompany the knight to the gate winch.", false),
                    SideStep.Flag(Closed, "Protect the knight while he closes the isolation gate.", false),
                },
                RewardItem = "core:isolde_sword",
                Experience = 700,
            };
        }
    }

    public sealed class IsolationGateSafety
    {
        /// <summary>
        /// Always between 0 and 1: Restore clamps it, and Step only moves it toward a clamped
        /// target or 0.
        /// </summary>
        public float Fraction { get; private set; }
        public bool HeldOpen { get; private set; }
        public static bool NeedsClearance(UnityEngine.Bounds occupant) { return IsolationWingPlan.NeedsClearance(occupant); }
        public void Restore(float fraction) { Fraction = UnityEngine.Mathf.Clamp01(fraction); HeldOpen = false; }
        public void Step(float earned, bool occupied, float dt)
        {
            // Set before the time check, so occupancy is recorded even on a zero or invalid frame
            // time.
            HeldOpen = occupied;
            if (!float.IsFinite(dt) || dt <= 0f) return;
            // While occupied, the value falls toward 0 at 0.8 per second; otherwise it rises or
            // falls toward the clamped earned value at 0.45 per second, without overshoot.
            // Example: 0.5, occupied, dt 0.25 gives 0.3. Unoccupied with earned 1 and dt 0.5, 0.5
            // gives 0.725.
            Fraction = UnityEngine.Mathf.MoveTowards(Fraction, occupied ? 0f : UnityEngine.Mathf.Clamp01(earned), dt * (occupied ? .8f : .45f));
        }
    }

    /// <summary>A bounded gate-defense objective plus the player's resolve.</summary>
    public sealed class GateDefenseProgress
    {
        /// <summary>
        /// Duration is the seconds of unpaused work needed to close. MaxResolve is the player's
        /// starting resolve, and HitPause is the work stoppage after each hit.
        /// </summary>
        public const float Duration = 46f, MaxResolve = 220f, HitPause = 2.1f;
        public float Work { get; private set; }
        public float Pause { get; private set; }
        public float Resolve { get; private set; } = MaxResolve;
        public bool Failed => Resolve <= 0f;
        public bool Closed => Work >= Duration;
        public float Fraction => UnityEngine.Mathf.Clamp01(Work / Duration);
        /// <summary>
        /// Work is clamped to 0 through Duration. Resolve refills and any pause is cleared, so a
        /// failed run can restart from a given work amount.
        /// </summary>
        public void Reset(float work = 0f) { Work = UnityEngine.Mathf.Clamp(work, 0f, Duration); Resolve = MaxResolve; Pause = 0f; }
        public bool Hit(float damage)
        {
            // Hits after failure or closing are ignored, as are non-finite or non-positive damage;
            // these return false.
            if (Failed || Closed || !float.IsFinite(damage) || damage <= 0f) return false;
            // Each hit removes at most 30, so failing from full takes at least 8 hits (220 / 30 is
            // about 7.3). Example: damage 50 drops 220 to 190.
            Resolve = UnityEngine.Mathf.Max(0f, Resolve - UnityEngine.Mathf.Min(30f, damage));
            // The pause is reset to the full 2.1 seconds rather than added, so rapid hits do not
            // stack it.
            Pause = HitPause;
            return true;
        }
        public void Step(float dt)
        {
            if (Failed || Closed || !float.IsFinite(dt) || dt <= 0f) return;
            // Frame time pays off the pause first, and only the rest counts as work. Example:
            // pause 2.1 and dt 3 leave pause 0 and add 0.9 work. Uninterrupted, closing takes 46
            // seconds.
            float paused = UnityEngine.Mathf.Min(Pause, dt);
            Pause -= paused;
            Work = UnityEngine.Mathf.Min(Duration, Work + dt - paused);
        }
    }
}
