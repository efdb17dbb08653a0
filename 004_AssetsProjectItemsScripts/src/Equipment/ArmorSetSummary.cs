/*
 * Counts how many equipped pieces belong to each armor set and sums the bonuses those counts
 * unlock. Of walks the items once. It skips nulls, repeats and items with no set, normalizes each
 * set id with "core" as the default namespace, and keeps ids in first-seen order. It then looks
 * each id up in ArmorSetCatalog, drops unknown ids, and adds every bonus whose piece threshold is
 * met into one ArmorSetModifiers value. PiecesOf normalizes its argument the same way, so its
 * lookups match the stored ids.
 */
using Assets.Project.Core.Scripts.Content;
using System.Collections.Generic;

namespace Assets.Project.Items.Scripts.Equipment
{
    /// <summary>
    /// What the equipped gear adds up to, counted by armor set.
    /// Recomputed by EquipmentContainer whenever its equipment changes.
    /// </summary>
    public sealed class ArmorSetSummary
    {
        public readonly struct WornSet
        {
            public readonly ArmorSetDefinition Set;
            public readonly int Pieces;

            public WornSet(ArmorSetDefinition set, int pieces)
            {
                Set = set;
                Pieces = pieces;
            }

            /// <summary>
            /// A bonus is active once the worn pieces reach its threshold: with 3 pieces, a 2-piece
            /// bonus counts and a 4-piece bonus does not.
            /// </summary>
            public bool IsActive(ArmorSetBonus bonus) =>
                bonus != null && Pieces >= bonus.pieces;
        }

        /// <summary>
        /// Of returns this shared instance when no item has a usable set id.
        /// </summary>
        public static readonly ArmorSetSummary Empty =
            new ArmorSetSummary(new List<WornSet>(), default);

        private readonly List<WornSet> _worn;

        public IReadOnlyList<WornSet> Worn => _worn;
        public ArmorSetModifiers Modifiers { get; }

        private ArmorSetSummary(List<WornSet> worn, ArmorSetModifiers modifiers)
        {
            _worn = worn;
            Modifiers = modifiers;
        }

        public int PiecesOf(string setId)
        {
            if (!ContentId.TryNormalize(setId, out var id, out _, "core")) return 0;
            foreach (var entry in _worn)
                if (entry.Set.Id == id) return entry.Pieces;
            return 0;
        }

        public static ArmorSetSummary Of(IEnumerable<Item> equipped)
        {
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            // Makes the same Item object count only once, even if the sequence yields it twice.
            var seen = new HashSet<Item>();

            foreach (var item in equipped)
            {
                if (item?.data == null || !seen.Add(item) || string.IsNullOrEmpty(item.data.armorSet))
                    continue;
                if (!ContentId.TryNormalize(item.data.armorSet, out var id, out _, "core")) continue;

                if (!counts.ContainsKey(id))
                {
                    counts[id] = 0;
                    order.Add(id);
                }
                counts[id]++;
            }

            if (order.Count == 0) return Empty;

            var worn = new List<WornSet>();
            var modifiers = default(ArmorSetModifiers);
            foreach (var id in order)
            {
                var set = ArmorSetCatalog.Find(id);
                if (set == null) continue;           // unknown set id
                var entry = new WornSet(set, counts[id]);
                worn.Add(entry);
                foreach (var bonus in set.bonuses)
                    if (entry.IsActive(bonus)) modifiers.Add(bonus);
            }
            return new ArmorSetSummary(worn, modifiers);
        }
    }
}
