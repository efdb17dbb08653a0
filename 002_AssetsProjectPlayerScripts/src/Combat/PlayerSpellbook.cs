using System;
using System.Collections.Generic;
using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Localization;
using Assets.Project.Core.Scripts.Saving;
using Assets.Project.Items.Scripts;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Project.Player.Scripts.Combat
{
    /// <summary>
    /// Which spells the player can cast with the ranged (staff) weapon, and the
    /// light/heavy pick per staff — the data behind the settings tree's Magia
    /// page.
    ///
    /// Learned spells are a shared pool (bought at spell shops, like weapons);
    /// the designer's pick is always castable too, and is the default choice.
    /// Choices are per staff model. Capture/Restore ride the save.
    /// </summary>
    public partial class PlayerSpellbook : MonoBehaviour, ISaveSection
    {
        /// <summary>Item effect id for a tome that teaches a spell (LearnedSpellId).</summary>
        public const string LearnEffect = "core:learn_spell";
        /// <summary>
        /// Raised on Learn, Restore and ResetToDefault.
        /// </summary>
        public event Action Changed;

        private readonly HashSet<string> _learned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Index 0 holds the light spell and index 1 the heavy one. Restore only accepts exactly
        /// two entries.
        /// </summary>
        private readonly Dictionary<string, string[]> _choices = new Dictionary<string, string[]>(StringComparer.Ordinal); // model id → {light, heavy}

        public string Key => "core:spells";
        public int RestoreOrder => 10;

        /// <summary>Learned spell ids, for the Magia page listing.</summary>
        public IEnumerable<string> Learned => _learned;

        /// <summary>
        /// Registered in Awake, not OnEnable, so a disabled spellbook is still captured and
        /// restored until it is destroyed.
        /// </summary>
        private void Awake() => SaveService.Register(this);

        private void OnEnable()
        {
            // Tomes only teach while this component is enabled.
            ItemUse.RegisterEffect(LearnEffect, LearnFromItem);
        }

        private void OnDisable()
        {
            ItemUse.UnregisterEffect(LearnEffect, LearnFromItem);
        }

        private void OnDestroy() => SaveService.Unregister(this);

        private bool LearnFromItem(ItemData item) => Learn(item.learnedSpellId);

        public bool Learn(string id)
        {
            SpellDefinition spell = SpellCatalog.Find(id);
            // Stores the catalog's own id, not the raw input. A spell already learned returns
            // false and raises no event.
            if (spell == null || !_learned.Add(spell.Id)) return false;
            Changed?.Invoke();
            // The message needs a RangedWeaponController on the same object; without one, learning
            // stays silent.
            GetComponent<RangedWeaponController>()?
                .ShowMessage($"Learned {spell.displayName}! Switch it on the staff with ↑/↓ (T/F) anytime.");
            return true;
        }


        /// <summary>A learned spell, or the staff's own model spell — the ones a staff can cast.</summary>
        public bool CanUse(ItemData staff, string id)
        {
            if (staff == null || staff.weaponCategory != WeaponCategory.Staff
                              || SpellCatalog.Find(id) == null) return false;
            // All three ids are normalized with "core" as the default namespace before the
            // comparison below.
            ContentId.TryNormalize(id, out string key, out _, "core");
            ContentId.TryNormalize(staff.defaultLightSpell, out string light, out _, "core");
            ContentId.TryNormalize(staff.defaultHeavySpell, out string heavy, out _, "core");
            return _learned.Contains(key) || key == light || key == heavy;
        }

        public bool Assign(ItemData staff, bool heavy, string id)
        {
            // Picks cannot change while an attack is in progress.
            if (GetComponent<CombatController>()?.IsAttacking == true || !CanUse(staff, id)) return false;
            SetChoice(staff, heavy, SpellCatalog.Find(id));
            return true;
        }

        /// <summary>
        /// The staff's printed slots plus the learned reserve, deduplicated
        /// and culture-sorted; cycle through to swap.
        /// </summary>
        public List<SpellDefinition> Available(ItemData staff)
        {
            List<SpellDefinition> list = new List<SpellDefinition>();
            // A copy, so adding the staff defaults never touches the learned pool.
            HashSet<string> ids = new HashSet<string>(_learned, StringComparer.Ordinal);
            if (staff != null)
            {
                ids.Add(staff.defaultLightSpell ?? "");
                ids.Add(staff.defaultHeavySpell ?? "");
            }
            foreach (string id in ids)
            {
                SpellDefinition spell = SpellCatalog.Find(id);
                // Contains removes duplicates when two ids in the set resolve to the same
                // definition.
                if (spell != null && CanUse(staff, spell.Id) && !list.Contains(spell)) list.Add(spell);
            }
            // Sorted by localized name in the current culture, with ties broken by ordinal id, so
            // the cycle order is stable for equal names.
            list.Sort((a, b) =>
            {
                int order = Loc.Culture.CompareInfo.Compare(
                    Loc.T(a.displayName),
                    Loc.T(b.displayName));
                return order == 0 ? string.Compare(a.Id, b.Id, StringComparison.Ordinal) : order;
            });
            return list;
        }

        /// <summary>Steps the light or heavy pick of this staff through its available spells.</summary>
        /// <returns>The new spell, or null (nothing equipped, fewer than two options).</returns>
        public SpellDefinition Cycle(ItemData staff, bool heavy, int step = 1)
        {
            if (staff == null || staff.weaponCategory != WeaponCategory.Staff) return null;
            List<SpellDefinition> list = Available(staff);
            // With fewer than two options there is nothing to cycle to, and the pick is left
            // unchanged.
            if (list.Count < 2) return null;
            int i = list.IndexOf(Resolve(staff, heavy));
            // If the current pick is not in the list, this starts at the first entry. The double
            // modulo wraps negative steps: with 3 spells, i = 0 and step = -1 gives ((-1 % 3) + 3)
            // % 3 = 2.
            int next = i < 0 ? 0 : ((i + step) % list.Count + list.Count) % list.Count;
            SetChoice(staff, heavy, list[next]);
            return list[next];
        }

        /// <summary>Ids only, forward-compatible.</summary>
        public JToken Capture() =>
            JObject.FromObject(new { learned = _learned, choices = _choices });

        public void Restore(JToken token)
        {
            // Cleared first, so a missing or malformed section leaves an empty book, and Changed
            // still fires.
            _learned.Clear();
            _choices.Clear();
            if (token is JObject root)
            {
                if (root["learned"] is JArray learned)
                {
                    foreach (JToken entry in learned)
                    {
                        // Non-string or unnormalizable entries are skipped, not treated as errors.
                        if (entry.Type == JTokenType.String
                            && ContentId.TryNormalize((string)entry, out string id, out _, "core"))
                            _learned.Add(id);
                    }
                }

                if (root["choices"] is JObject choices)
                {
                    foreach (JProperty property in choices.Properties())
                    {
                        if (!ContentId.TryNormalize(property.Name, out string key, out _, "core")) continue;
                        // A slot that fails to parse stays null while the other slot is still
                        // kept.
                        if (!(property.Value is JArray saved) || saved.Count != 2) continue;
                        string[] pair = new string[2];
                        for (int i = 0; i < 2; i++)
                        {
                            if (saved[i].Type == JTokenType.String
                                && ContentId.TryNormalize((string)saved[i], out string spellId, out _, "core"))
                                pair[i] = spellId;
                        }
                        // If two saved keys normalize to the same id, the later one wins.
                        _choices[key] = pair;
                    }
                }
            }
            Changed?.Invoke();
        }

        /// <summary>The knowledge goes, the gear in the pack stays.</summary>
        public void ResetToDefault()
        {
            _learned.Clear();
            _choices.Clear();
            Changed?.Invoke();
        }
    }
}
