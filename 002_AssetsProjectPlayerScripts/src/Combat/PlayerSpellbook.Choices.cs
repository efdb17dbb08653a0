using Assets.Project.Core.Scripts.Combat;
using Assets.Project.Items.Scripts;

namespace Assets.Project.Player.Scripts.Combat
{
    /// <summary>The light/heavy pick per staff model: the player's choice, else the designer's.</summary>
    public partial class PlayerSpellbook
    {
        /// <summary>
        /// The spell this staff casts on that button: the chosen one while it can still be used,
        /// otherwise the staff's own default. Null without a staff.
        /// </summary>
        public SpellDefinition Resolve(ItemData staff, bool heavy)
        {
            if (staff == null) return null;
            if (_choices.TryGetValue(staff.Id, out string[] pair) && pair[heavy ? 1 : 0] is string id && CanUse(staff, id))
                return SpellCatalog.Find(id);
            return SpellCatalog.Find(heavy ? staff.defaultHeavySpell : staff.defaultLightSpell);
        }

        /// <summary>Keeps the pick for this staff model's button; the other button keeps its own.</summary>
        public void SetChoice(ItemData staff, bool heavy, SpellDefinition spell)
        {
            if (staff == null || spell == null) return;
            if (!_choices.TryGetValue(staff.Id, out string[] pair)) _choices[staff.Id] = pair = new string[2];
            pair[heavy ? 1 : 0] = spell.Id;
        }
    }
}
