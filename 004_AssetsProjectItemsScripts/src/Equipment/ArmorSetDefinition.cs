/*
 * Describes armor sets as assets that hold a list of bonuses, each tied to a worn-piece threshold,
 * and turns the bonuses that are reached into gameplay multipliers. ArmorSetBonus stores
 * fractional effects, such as 0.2 for +20%, and writes tooltip text from any effect that is not
 * zero. ArmorSetModifiers adds up every reached bonus field by field through Add and exposes
 * clamped multipliers for regeneration, damage, spell cost, bow charge time and arrow saving.
 * Current reads the summed modifiers from the inventory's equipment; when there is no inventory or
 * equipment it falls back to default, which leaves every multiplier at 1 and the save chance at 0.
 */
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Localization;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Project.Items.Scripts.Equipment
{
    /// <summary>
    /// Armor set: each bonus applies once that many of its pieces are worn.
    /// </summary>
    [CreateAssetMenu(fileName = "New Armor Set",
        menuName = "Bread And Blades/Conjunto de armadura")]
    public class ArmorSetDefinition : ScriptableObject
    {
        [Tooltip("Id do conjunto, ex. 'runic'. Sem namespace vale como 'core:runic'.")]
        public string setId;
        public string displayName;
        [TextArea] public string description;

        /// <summary>
        /// When setId does not normalize, Id is the empty string, and the catalog skips such
        /// assets.
        /// </summary>
        public string Id => ContentId.TryNormalize(setId, out string id, out _) ? id : "";
        /// <summary>
        /// The highest piece threshold among the non-null bonuses, so thresholds of 2 and 4 give 4;
        /// an empty list gives 0.
        /// </summary>
        public int FullPieces
        {
            get
            {
                int count = 0;
                foreach (ArmorSetBonus bonus in bonuses) if (bonus != null) count = Mathf.Max(count, bonus.pieces);
                return count;
            }
        }

        [Tooltip("Bônus por número de peças vestidas (cada um vale a partir das suas peças; somam).")]
        public List<ArmorSetBonus> bonuses = new List<ArmorSetBonus>();
    }

    [System.Serializable]
    public class ArmorSetBonus
    {
        /// <summary>
        /// The Min(1) attribute limits only the inspector; the code reads whatever value is stored.
        /// </summary>
        [Min(1)] public int pieces = 2;
        [Tooltip("Texto do tooltip. Vazio: escrito a partir dos efeitos abaixo.")]
        public string description;

        [Header("Vigor e foice")]
        [Tooltip("Vigor volta mais rápido (0,2 = +20%).")]
        public float staminaRegen;
        [Tooltip("Foices causam mais dano (0,12 = +12%); outras armas não mudam.")]
        public float scytheDamage;

        [Header("Cajado e mana")]
        [Tooltip("Mana volta mais rápido (0,3 = +30%).")]
        public float manaRegen;
        [Tooltip("Feitiços custam menos mana (0,2 = 20% a menos).")]
        public float spellManaCost;
        [Tooltip("Feitiços causam mais dano (0,15 = +15%).")]
        public float spellDamage;

        [Header("Arco e flechas")]
        [Tooltip("Flechas causam mais dano (0,15 = +15%).")]
        public float arrowDamage;
        [Tooltip("O pesado do arco carrega mais rápido (0,3 = +30% de velocidade).")]
        public float bowChargeSpeed;
        [Tooltip("Chance de cada flecha disparada não ser gasta (0,25 = 25%).")]
        [Range(0f, 1f)] public float arrowSaveChance;

        public string Describe()
        {
            // A non-blank custom text replaces the generated one entirely.
            if (!string.IsNullOrWhiteSpace(description)) return description;
            var parts = new List<string>();
            if (staminaRegen != 0) parts.Add(Loc.F("stamina regenerates {0} faster", Percent(staminaRegen)));
            if (scytheDamage != 0) parts.Add(Loc.F("scythes deal {0} more damage", Percent(scytheDamage)));
            if (manaRegen != 0) parts.Add(Loc.F("mana regenerates {0} faster", Percent(manaRegen)));
            if (spellManaCost != 0) parts.Add(Loc.F("spells cost {0} less mana", Percent(spellManaCost)));
            if (spellDamage != 0) parts.Add(Loc.F("spells deal {0} more damage", Percent(spellDamage)));
            if (bowChargeSpeed != 0) parts.Add(Loc.F("the bow's heavy shot charges {0} faster", Percent(bowChargeSpeed)));
            if (arrowDamage != 0) parts.Add(Loc.F("arrows deal {0} more damage", Percent(arrowDamage)));
            if (arrowSaveChance != 0) parts.Add(Loc.F("{0} chance not to use up the arrow", Percent(arrowSaveChance)));
            // A bonus with every effect at zero describes itself as an empty string.
            if (parts.Count == 0) return "";
            // Clauses are joined with "; ", end with a period, and the first character is
            // upper-cased, so the lower-case sentences can follow one another: "stamina
            // regenerates 20% faster; …" becomes "Stamina regenerates 20% faster; …".
            string text = string.Join("; ", parts) + ".";
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Drops the sign and rounds to a whole percent, so 0.2 and -0.2 both read "20%" under the
        /// same wording.
        /// </summary>
        private static string Percent(float value) => $"{Mathf.RoundToInt(Mathf.Abs(value) * 100f)}%";
    }

    /// <summary>Bônus de conjunto em uso: todos os que a equipagem atingiu.</summary>
    [System.Serializable]
    public struct ArmorSetModifiers
    {
        public float staminaRegen;
        public float scytheDamage;
        public float manaRegen;
        public float spellManaCost;
        public float spellDamage;
        public float arrowDamage;
        public float bowChargeSpeed;
        public float arrowSaveChance;

        public static ArmorSetModifiers Current => InventoryManager.Instance?.Equipment?.Sets.Modifiers ?? default;

        /// <summary>Multiplica o vigor restaurado por segundo.</summary>
        public float StaminaRegenMultiplier => Mathf.Max(0f, 1f + staminaRegen);
        /// <summary>Multiplica o dano de foices (outras armas ficam intactas).</summary>
        public float WeaponDamageMultiplier(ItemData weapon) => weapon != null && weapon.weaponCategory == WeaponCategory.Scythe
            ? Mathf.Max(0f, 1f + scytheDamage) : 1f;
        /// <summary>Multiplica a mana restaurada por segundo.</summary>
        public float ManaRegenMultiplier => Mathf.Max(0f, 1f + manaRegen);
        /// <summary>Multiplica o custo de um feitiço.</summary>
        public float SpellCostMultiplier => Mathf.Max(0.1f, 1f - spellManaCost);
        /// <summary>Multiplica o dano final de um feitiço.</summary>
        public float SpellDamageMultiplier => Mathf.Max(0f, 1f + spellDamage);
        /// <summary>Multiplica o dano das flechas.</summary>
        public float ArrowDamageMultiplier => Mathf.Max(0f, 1f + arrowDamage);
        /// <summary>Multiplica o tempo de carga do pesado (menor carrega mais rápido).</summary>
        public float BowChargeTimeMultiplier => 1f / Mathf.Max(0.1f, 1f + bowChargeSpeed);
        /// <summary>Chance de cada flecha não ser consumida (limitada a 0…0,9).</summary>
        public float ArrowSaveChance => Mathf.Clamp(arrowSaveChance, 0f, 0.9f);

        /// <summary>
        /// Bonuses stack additively: two bonuses with spellManaCost 0.1 and 0.2 give 0.3, which
        /// makes SpellCostMultiplier 0.7. That multiplier has a floor of 0.1, so totals above 0.9
        /// gain nothing, and the summed arrowSaveChance is capped at 0.9 by ArrowSaveChance.
        /// </summary>
        public void Add(ArmorSetBonus bonus)
        {
            if (bonus == null) return;
            staminaRegen += bonus.staminaRegen;
            scytheDamage += bonus.scytheDamage;
            manaRegen += bonus.manaRegen;
            spellManaCost += bonus.spellManaCost;
            spellDamage += bonus.spellDamage;
            arrowDamage += bonus.arrowDamage;
            bowChargeSpeed += bonus.bowChargeSpeed;
            arrowSaveChance += bonus.arrowSaveChance;
        }

        /// <summary>
        /// Example: a base cost of 20 with spellManaCost 0.3 costs 20 × 0.7 = 14.
        /// </summary>
        public float SpellCost(float baseCost) => baseCost * SpellCostMultiplier;
        /// <summary>
        /// Applies only to ranged bow weapons. With bowChargeSpeed 0.3 the time is multiplied by
        /// 1/1.3, about 0.77; the denominator's floor of 0.1 caps slowdowns at ten times the base
        /// time.
        /// </summary>
        public float ChargeTime(float baseTime, ItemData weapon) => weapon != null && weapon.weaponCategory == WeaponCategory.Bow && weapon.IsRangedWeapon
            ? baseTime * BowChargeTimeMultiplier : baseTime;

        /// <summary>Flechas efetivamente gastas: cada uma das `paid` pode ser
        /// poupada pela chance do conjunto. `roll` sorteia 0…1.</summary>
        public int ArrowsSpent(int paid, System.Func<float> roll)
        {
            // Negative paid counts give 0, and a zero chance or a null roll spends every arrow
            // paid.
            float chance = ArrowSaveChance;
            if (paid <= 0 || chance <= 0f || roll == null) return Mathf.Max(0, paid);
            int spent = 0;
            // Each arrow is rolled on its own and is saved when the roll falls below the chance;
            // with chance 0.25, rolls of 0.1 and 0.6 spend one arrow of two.
            for (int i = 0; i < paid; i++) if (roll() >= chance) spent++;
            return spent;
        }
    }
}
