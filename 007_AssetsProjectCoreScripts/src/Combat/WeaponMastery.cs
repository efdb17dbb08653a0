/*
 * Tracks mastery points per weapon id: Gain adds earned points, TryLearn spends them on combos
 * once Learnable clears the rank, prerequisite and cost checks, and Capture and Restore move the
 * data to and from JSON. Weapons registered in the same family lend each other a capped foundation
 * that raises rank but not spendable points. Get hands out copies, so stored progress changes only
 * through Gain, TryLearn, Restore and Reset, which are the calls that raise Changed.
 */
using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>Weapon-specific training, independent of RPG class.</summary>
    public sealed class WeaponMastery
    {
        public const int MaxRank = 5;
        /// <summary>
        /// Earned points needed for ranks 2 to 5 sit at indexes 1 to 4; index 0 is read only by
        /// Threshold for rank 1 and below.
        /// </summary>
        static readonly int[] Thresholds = { 0, 80, 220, 450, 800 };
        public sealed class Progress
        {
            public int earned;
            public int spent;
            public int foundation;
            public int Available => Math.Max(0, earned - spent);
            /// <summary>
            /// Foundation lifts the rank only; Available still counts earned points alone.
            /// </summary>
            public int Rank => RankFor(Math.Max(earned, foundation));
            public HashSet<string> learned = new HashSet<string>(StringComparer.Ordinal);
        }
        /// <summary>
        /// Keyed by normalized weapon id; entries appear on the first Gain or TryLearn through
        /// Mutable, or on Restore.
        /// </summary>
        readonly Dictionary<string, Progress> weapons = new Dictionary<string, Progress>(StringComparer.Ordinal);
        /// <summary>
        /// Normalized weapon id to family name, filled only by RegisterFamily and left untouched by
        /// Reset and Restore.
        /// </summary>
        readonly Dictionary<string, string> families = new Dictionary<string, string>(StringComparer.Ordinal);
        public void RegisterFamily(string profile, string family)
        {
            if (ContentId.TryNormalize(profile, out string normalised, out _) && !string.IsNullOrEmpty(family))
                families[normalised] = family;
        }
        public event Action Changed;
        /// <summary>
        /// Counts thresholds passed starting from rank 1: 79 earned gives 1, 80 gives 2, 220 gives
        /// 3, and 800 or more gives MaxRank.
        /// </summary>
        public static int RankFor(int earned)
        {
            int rank = 1;
            while (rank < MaxRank && earned >= Thresholds[rank]) rank++;
            return rank;
        }
        /// <summary>
        /// Earned points needed for a rank, with the rank clamped to 1..5: Threshold(2) is 80,
        /// Threshold(0) is 0 and Threshold(9) is 800.
        /// </summary>
        public static int Threshold(int rank) => Thresholds[Math.Max(0, Math.Min(MaxRank - 1, rank - 1))];
        public static string RankName(int rank) => new[] { "Apprentice", "Practitioner", "Fighter", "Specialist", "Master" }[Math.Max(0, Math.Min(4, rank - 1))];
        /// <summary>
        /// A null combo needs MaxRank and an explicit masteryRank is capped at 5; otherwise a
        /// 4-input sequence needs rank 3, and a missing sequence counts as 2 inputs, so rank 1.
        /// </summary>
        public static int RequiredRank(ComboDefinition combo) => combo == null ? MaxRank : combo.masteryRank > 0
            ? Math.Min(5, combo.masteryRank)
            : Math.Max(1, Math.Min(5, (combo.sequence?.Length ?? 2) - 1));
        /// <summary>
        /// Without an explicit masteryCost the price grows by 30 per required rank from 20: a rank
        /// 3 combo costs 20 + 2 × 30 = 80.
        /// </summary>
        public static int Cost(ComboDefinition combo) => combo == null ? 0 : combo.masteryCost > 0
            ? combo.masteryCost : 20 + (RequiredRank(combo) - 1) * 30;
        public static bool Valid(ComboDefinition combo) =>
            combo != null && combo.finisher != null && combo.sequence != null &&
            combo.sequence.Length > 0 && combo.sequence.Length <= 8 &&
            ContentId.TryNormalize(combo.id, out _, out _);
        public static string Prerequisite(ComboDefinition combo, IReadOnlyList<ComboDefinition> catalog)
        {
            // An explicit prerequisite wins and is normalized when possible, otherwise returned as
            // written.
            if (!string.IsNullOrWhiteSpace(combo.masteryPrerequisite))
                return ContentId.TryNormalize(combo.masteryPrerequisite, out string explicitId, out _) ? explicitId : combo.masteryPrerequisite;
            ComboDefinition best = null;
            if (catalog != null && combo.sequence != null)
                foreach (ComboDefinition candidate in catalog)
                {
                    // Candidates must be valid, marked continuesSequence and strictly shorter,
                    // which also rules out the combo itself.
                    if (!Valid(candidate) || !candidate.continuesSequence || candidate.sequence.Length >= combo.sequence.Length) continue;
                    bool prefix = true;
                    for (int i = 0; i < candidate.sequence.Length; i++)
                        prefix &= candidate.sequence[i] == combo.sequence[i];
                    // Keeps the longest matching prefix, so if combos A, AB and ABC all continue
                    // sequences, ABC requires AB rather than A.
                    if (prefix && (best == null || candidate.sequence.Length > best.sequence.Length)) best = candidate;
                }
            return best == null ? null : ContentId.Normalize(best.id);
        }
        public Progress Get(string weaponId)
        {
            // An invalid id yields an empty Progress that is not stored.
            if (!ContentId.TryNormalize(weaponId, out string id, out _)) return new Progress();
            // Copy, never alias: the collection owns its progress. Returning a mutable
            // reference let callers change persistence without invoking Changed/save.
            Progress own = weapons.TryGetValue(id, out Progress stored)
                ? new Progress { earned = stored.earned, spent = stored.spent, learned = new HashSet<string>(stored.learned, StringComparer.Ordinal) }
                : new Progress();
            // Each other weapon in the same family offers half its earned points, capped at
            // Threshold(2) = 80, and the largest offer wins: a sibling with 300 earned gives
            // foundation 80, enough for rank 2 but no further.
            if (families.TryGetValue(id, out string family))
                foreach (KeyValuePair<string, Progress> pair in weapons)
                    if (pair.Key != id && families.TryGetValue(pair.Key, out string candidate) && candidate == family)
                        own.foundation = Math.Max(own.foundation, Math.Min(Threshold(2), pair.Value.earned / 2));
            // Pure query; no setter and no Changed event.
            return own;
        }
        /// <summary>
        /// Checks run in a fixed order and the first failure sets reason: weapon id, combo validity
        /// and presence in the catalog by reference, already learned, rank, prerequisite, then
        /// points.
        /// </summary>
        public bool Learnable(string weaponId, ComboDefinition combo, IReadOnlyList<ComboDefinition> catalog, out string reason)
        {
            reason = "";
            if (!ContentId.TryNormalize(weaponId, out string weapon, out _) ||
                !Valid(combo) || !Contains(catalog, combo))
            { reason = "Technique unavailable for this weapon."; return false; }
            Progress progress = Get(weaponId);
            if (IsLearned(weaponId, combo)) { reason = "Technique learned."; return false; }
            if (progress.Rank < RequiredRank(combo))
            { reason = $"Reach rank {RequiredRank(combo)} with this weapon."; return false; }
            string prerequisite = Prerequisite(combo, catalog);
            // A prerequisite counts as met when learned on this weapon or flagged
            // availableInitially in the catalog.
            if (!string.IsNullOrEmpty(prerequisite) && !progress.learned.Contains(prerequisite) && !InitiallyAvailable(catalog, prerequisite))
            { reason = "Learn the previous technique first."; return false; }
            // The reason shows the shortfall: a cost of 80 with 50 available reads "30 Mastery XP
            // needed."
            if (progress.Available < Cost(combo))
            { reason = $"{Cost(combo) - progress.Available} Mastery XP needed."; return false; }
            return true;
        }
        public bool TryLearn(string weaponId, ComboDefinition combo, IReadOnlyList<ComboDefinition> catalog, out string reason)
        {
            // Runs the full Learnable checks itself, so callers need not call Learnable first; on
            // success it deducts Cost and records the normalized combo id.
            if (!Learnable(weaponId, combo, catalog, out reason)) return false;
            string weapon = ContentId.Normalize(weaponId), learnedId = ContentId.Normalize(combo.id);
            Progress progress = Mutable(weapon);
            progress.spent += Cost(combo);
            progress.learned.Add(learnedId);
            Changed?.Invoke();
            return true;
        }
        public bool IsLearned(string weaponId, ComboDefinition combo)
        {
            if (!Valid(combo)) return false;
            // Initially available combos count as learned on every weapon, even with no stored
            // entry.
            if (combo.availableInitially) return true;
            return ContentId.TryNormalize(weaponId, out string weapon, out _) && weapons.TryGetValue(weapon, out Progress progress) &&
                progress.learned.Contains(ContentId.Normalize(combo.id));
        }
        public void Gain(string weaponId, int amount)
        {
            if (amount <= 0 || !ContentId.TryNormalize(weaponId, out string id, out _)) return;
            Progress progress = Mutable(id);
            // Adds in long and caps at int.MaxValue so repeated gains cannot wrap to a negative
            // total.
            progress.earned = (int)Math.Min(int.MaxValue, progress.earned + (long)amount);
            Changed?.Invoke();
        }
        Progress Mutable(string id)
        {
            // Creates and stores an empty entry on first write; reads go through Get or
            // TryGetValue and never add one.
            if (!weapons.TryGetValue(id, out Progress progress)) weapons[id] = progress = new Progress();
            return progress;
        }
        static bool Contains(IReadOnlyList<ComboDefinition> catalog, ComboDefinition combo)
        {
            if (catalog != null)
                foreach (ComboDefinition candidate in catalog)
                    if (ReferenceEquals(candidate, combo)) return true;
            return false;
        }
        static bool InitiallyAvailable(IReadOnlyList<ComboDefinition> catalog, string id)
        {
            if (catalog != null)
                foreach (ComboDefinition combo in catalog)
                    if (Valid(combo) && ContentId.Normalize(combo.id) == id && combo.availableInitially) return true;
            return false;
        }
        /// <summary>
        /// Writes only earned, spent and learned per weapon under version 1; foundation is
        /// recomputed by Get and families are not saved.
        /// </summary>
        public JToken Capture()
        {
            JObject root = new JObject();
            foreach (KeyValuePair<string, Progress> pair in weapons)
                root[pair.Key] = new JObject
                {
                    ["earned"] = pair.Value.earned, ["spent"] = pair.Value.spent,
                    ["learned"] = new JArray(pair.Value.learned)
                };
            return new JObject { ["version"] = 1, ["weapons"] = root };
        }
        public void Restore(JToken data)
        {
            // Existing progress is dropped first, so malformed data leaves every weapon empty, and
            // Changed fires either way.
            weapons.Clear();
            if (data is JObject body && body["weapons"] is JObject list)
                foreach (KeyValuePair<string, JToken> pair in list)
                {
                    if (!ContentId.TryNormalize(pair.Key, out string id, out _)) continue;
                    JObject item = pair.Value as JObject; if (item == null) continue;
                    int earned = ReadInt(item["earned"]);
                    // Spent is capped at earned, so a save cannot hold more spent than earned.
                    Progress progress = new Progress { earned = earned, spent = Math.Min(earned, ReadInt(item["spent"])) };
                    if (item["learned"] is JArray learned)
                        foreach (JToken token in learned)
                            if (token.Type == JTokenType.String && ContentId.TryNormalize((string)token, out string combo, out _))
                                progress.learned.Add(combo);
                    weapons[id] = progress;
                }
            Changed?.Invoke();
        }
        /// <summary>
        /// Only integer tokens count, clamped to 0..int.MaxValue; anything else, including integers
        /// too large for long, reads as 0.
        /// </summary>
        static int ReadInt(JToken token) => token != null && token.Type == JTokenType.Integer &&
            long.TryParse(token.ToString(), out long value) ? (int)Math.Max(0, Math.Min(int.MaxValue, value)) : 0;
        /// <summary>
        /// Family registrations survive a Reset; only progress is cleared.
        /// </summary>
        public void Reset() { weapons.Clear(); Changed?.Invoke(); }
    }
}
