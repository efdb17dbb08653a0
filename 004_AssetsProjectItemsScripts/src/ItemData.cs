/*
 * Holds every authored property of one item as an editor asset: identity and text, inventory
 * rules, equipment stats and usage requirements, weapon scaling and animation, melee hit volume,
 * ranged and spell settings, container layout and consumable effects. Most fields are plain data
 * read by other systems, while the derived properties turn them into rules. IsRangedWeapon and
 * RequiresBothHands classify Primary-slot weapons by category, IsOffHandWeapon builds on both to
 * let a one-handed dual-wield weapon go in the shield hand, and CanEquipInSlot maps reserve slots
 * onto their active counterparts before checking. Id normalizes itemId through ContentId and
 * yields an empty string when that fails.
 */
using System.Linq;
using Assets.Project.Core.Scripts.Content;
using UnityEngine;

namespace Assets.Project.Items.Scripts
{
    /// <summary>
    /// Lets designers create items as asset files from the editor's create menu.
    /// </summary>
    [CreateAssetMenu(fileName = "New Item", menuName = "RPG Inventory/Item Data")]
    public class ItemData : ScriptableObject
    {
        [Header("Basic Info")]
        [Tooltip("Id do item, ex. 'sword'. Sem namespace vale como 'core:sword'.")]
        public string itemId;
        /// <summary>
        /// ItemDatabase.SearchItemsByName matches a lowercase substring of itemName, and items with
        /// a null name are skipped.
        /// </summary>
        public string itemName;
        [TextArea(3, 6)] public string description;
        public Sprite icon;
        public GameObject itemModel;

        /// <summary>
        /// itemType gates behaviour in the rest of the document: only Equipment passes
        /// CanEquipInSlot, and only Consumable passes ItemUse.IsUsable.
        /// </summary>
        [Header("Item Properties")]
        public ItemType itemType;
        public ItemRarity rarity;
        public bool isStackable = false;
        public int maxStackSize = 1;
        public float weight = 0f;
        public int value = 0;
        [Tooltip("Categoria de loja: decide qual comerciante vende e compra o item. Auto = deduzida pelo tipo/slot/efeito (ShopCategories.Of).")]
        public ShopCategory shopCategory = ShopCategory.Auto;

        [Header("Equipment Properties")]
        public EquipmentSlot equipmentSlot = EquipmentSlot.None;
        public int armor = 0;
        public int damage = 0;

        [Header("Requisitos de uso (atributos pessoais)")]
        [Min(0)] public int requiredStrength = 0;
        [Min(0)] public int requiredDexterity = 0;
        [Min(0)] public int requiredIntelligence = 0;

        /// <summary>
        /// Unlike the required fields above, these carry no Min attribute and are not read by
        /// ItemRequirements.
        /// </summary>
        public int strength;
        public int dexterity;
        public int intelligence;
        public int vitality;

        [Tooltip("Poise (equilíbrio) da peça: armadura pesada tem mais. Reduz o dano de postura que o herói recebe e faz pancadas fracas não o derrubarem (PoiseRules).")]
        [Min(0f)] public float poise = 0f;

        [Header("Escalonamento (armas)")]
        [Tooltip("Quanto a Força aumenta o dano desta arma " +
                 "(coeficiente; nota E <0,25 · D · C ≥0,5 · B ≥0,8 · A ≥1,1 · S ≥1,4). " +
                 "Bônus = dano × coeficiente × saturação do atributo.")]
        [Min(0f)] public float strengthScaling = 0f;
        [Tooltip("Quanto a Destreza aumenta o dano desta arma (mesma escala da Força).")]
        [Min(0f)] public float dexterityScaling = 0f;
        [Tooltip("Quanto a Inteligência aumenta o dano desta arma — no cajado, o dos feitiços.")]
        [Min(0f)] public float intelligenceScaling = 0f;

        [Tooltip("Força de interrupção: quanto equilíbrio cada golpe tira do inimigo " +
                 "(zerado, ele encolhe e perde o golpe). 0 = a do tipo de arma " +
                 "(WeaponInterrupt): luva e katana pouco, espada médio, martelo e machadão muito.")]
        [Min(0f)] public float interruptForce = 0f;

        /// <summary>
        /// weaponCategory drives IsRangedWeapon, RequiresBothHands and the fallback in
        /// InterruptForce.
        /// </summary>
        [Header("Weapon Animation (optional)")]
        [Tooltip("Categoria usada para compartilhar overrides entre armas do mesmo tipo")]
        public WeaponCategory weaponCategory = WeaponCategory.None;
        [Tooltip("Animator Override Controller que troca apenas os clipes de ataque (usa o controller base)")]
        public AnimatorOverrideController weaponAnimatorOverride;

        [Tooltip("Golpes próprios da arma corpo a corpo (leves, pesados, de pulo " +
                 "e combos). Vazio = os golpes de sempre.")]
        public Assets.Project.Core.Scripts.Combat.WeaponMoveset moveset;

        /// <summary>
        /// dualWield alone does not allow the left hand: IsOffHandWeapon also requires Equipment,
        /// the Primary slot and a category outside RequiresBothHands, so a greatsword marked
        /// dualWield stays two-handed.
        /// </summary>
        [Header("Empunhadura dupla")]
        [Tooltip("Arma de uma mão que também vai na mão esquerda (o lugar do " +
                 "escudo): com uma em cada mão valem os golpes de empunhadura dupla.")]
        public bool dualWield = false;
        [Tooltip("Golpes com uma desta em cada mão (leves, pesados, de pulo e " +
                 "combos). Vazio = os mesmos de uma mão só.")]
        public Assets.Project.Core.Scripts.Combat.WeaponMoveset dualWieldMoveset;
        [Tooltip("Override da locomoção com as duas armas na mão. Vazio = o de " +
                 "uma mão só.")]
        public AnimatorOverrideController dualWieldAnimatorOverride;

        [Tooltip("Pegada invertida: a lâmina sai do punho para trás, ao longo do " +
                 "antebraço (Presa da Raposa). O prefab gira o filho 'Grip' " +
                 "(WeaponGrip.Reverse); com duas armas, a da mão esquerda segue a " +
                 "pegada da direita.")]
        public bool reverseGrip = false;

        /// <summary>
        /// A Bow or Staff counts as ranged only when its slot is Primary; the same category in any
        /// other slot is not ranged.
        /// </summary>
        public bool IsRangedWeapon =>
            equipmentSlot == EquipmentSlot.Primary
            && (weaponCategory == WeaponCategory.Bow || weaponCategory == WeaponCategory.Staff);

        /// <summary>
        /// Every ranged weapon needs both hands, plus Primary-slot Greatsword, Scythe, Gauntlets,
        /// Mace and Axe; any other category, including None, counts as one-handed.
        /// </summary>
        public bool RequiresBothHands =>
            IsRangedWeapon
            || (equipmentSlot == EquipmentSlot.Primary
                && (weaponCategory == WeaponCategory.Greatsword
                    || weaponCategory == WeaponCategory.Scythe
                    || weaponCategory == WeaponCategory.Gauntlets
                    || weaponCategory == WeaponCategory.Mace
                    || weaponCategory == WeaponCategory.Axe));

        // Pode ir na mão esquerda sozinha (usa o golpe de off-hand se houver).
        public bool IsOffHandWeapon => dualWield
            && itemType == ItemType.Equipment
            && equipmentSlot == EquipmentSlot.Primary
            && !RequiresBothHands;

        // Equipamento que é escudo de fato: a arma de uma mão "dual wield" também
        // vai na mão esquerda, mas isso não a torna um escudo (não bloqueia nem
        // rola a dedicada) — é uma arma segurada com a outra.
        public bool IsShield => itemType == ItemType.Equipment
            && equipmentSlot == EquipmentSlot.Shield;

        // Identidade canônica com o namespace "core:". Itens sem id são ignorados
        // pelo registro em vez de colidir com "" no catálogo.
        public string Id =>
            ContentId.TryNormalize(itemId, out var id, out _) ? id : "";

        /// <summary>
        /// Each call builds a new Item around this asset; the quantity is passed through unchecked.
        /// </summary>
        public Item CreateItem(int quantity = 1)
        {
            return new Item(this, quantity);
        }

        /// <summary>
        /// Example: a sword with slot Primary, dualWield set and a one-handed category, asked for
        /// ReserveOffHand, is remapped to Shield; Primary differs from Shield, but IsOffHandWeapon
        /// is true, so the result is true. The same sword with dualWield cleared returns false.
        /// </summary>
        public bool CanEquipInSlot(EquipmentSlot slot)
        {
            // Non-equipment items never equip, whatever their equipmentSlot says.
            if (itemType != ItemType.Equipment) return false;

            // Reserve slots reuse the rules of the slot they back up, so a weapon valid for
            // Primary is also valid for Reserve.
            if (slot == EquipmentSlot.Reserve) slot = EquipmentSlot.Primary;
            else if (slot == EquipmentSlot.ReserveOffHand) slot = EquipmentSlot.Shield;

            return equipmentSlot == slot
                || (slot == EquipmentSlot.Shield && IsOffHandWeapon);
        }

        /// <summary>
        /// Only checks that an override is assigned; weaponCategory is not consulted.
        /// </summary>
        public bool HasWeaponAnimationOverride => weaponAnimatorOverride != null;

        /// <summary>
        /// ItemSounds plays pickupSound when it is non-empty, otherwise core:pickup; ItemUse.TryUse
        /// plays useSound, and ItemUse.IsDrink treats a consumable whose trimmed useSound equals
        /// core:potion_drink as a drink.
        /// </summary>
        [Header("Sons")]
        [Tooltip("Id do som ao pegar (SoundBank, ex. core:coins). Vazio = som comum de pegar item.")]
        public string pickupSound = "";
        [Tooltip("Id do som ao usar (consumíveis, ex. core:potion_drink). Vazio = sem som.")]
        public string useSound = "";

        [Tooltip("Conjunto de armadura desta peça (ex. core:runic). Vazio = peça avulsa. Ver ArmorSetDefinition.")]
        public string armorSet = "";

        /// <summary>
        /// With the defaults, the hit sphere has radius 1.2 and sits 1.1 ahead of the origin and 1
        /// above it.
        /// </summary>
        [Header("Weapon Hit Settings")]
        [Tooltip("Raio da área de acerto da arma (usado nos ataques corpo a corpo).")]
        public float hitRadius = 1.2f;

        [Tooltip("Offset forward a partir do origin para calcular o centro do hit.")]
        public float hitOffset = 1.1f;

        [Tooltip("Altura relativa (Y) do centro do hit.")]
        public float hitHeight = 1f;

        [Tooltip("Knockback aplicado quando este ataque acerta.")]
        public float hitKnockback = 6f;

        /// <summary>Golpe à distância (arco: puxar, soltar; cajado: atalho rápido).</summary>
        [Header("Armas à distância")]
        public Assets.Project.Core.Scripts.Combat.AttackData rangedLightAttack;

        /// <summary>Golpe à distância pesado (arco: totalmente puxado).</summary>
        public Assets.Project.Core.Scripts.Combat.AttackData rangedHeavyAttack;

        [Tooltip("Combos desta arma (sequências de leve/pesado que viram um finalizador).")]
        public Assets.Project.Core.Scripts.Combat.ComboDefinition[] rangedCombos;

        public string ammunitionId = "core:arrow";

        /// <summary>
        /// Min(1) keeps both projectile values at least 1 in the inspector.
        /// </summary>
        [Min(1f)] public float projectileSpeed = 24f;
        [Min(1f)] public float projectileRange = 40f;
        public GameObject projectilePrefab;

        [Tooltip("Feitiços iniciais do cajado. Cada botão tem sua própria escolha.")]
        public string defaultLightSpell;
        /// <summary>
        /// Starting spell for the heavy button; the tooltip above covers both buttons.
        /// </summary>
        public string defaultHeavySpell;

        [Tooltip("Feitiço aprendido ao usar um pergaminho.")]
        public string learnedSpellId;

        /// <summary>
        /// containerSlots defaults to 0 while rows times columns defaults to 4 × 5 = 20; nothing in
        /// this class ties them together.
        /// </summary>
        [Header("Container Properties")]
        public ContainerType containerType = ContainerType.Bag;
        public int containerSlots = 0;
        public int containerRows = 4;
        public int containerColumns = 5;

        /// <summary>
        /// ItemUse.HasEffect treats a blank or whitespace useEffect as none, which routes the item
        /// to the common Consumer handler; otherwise the trimmed value is normalized and must match
        /// an effect registered with ItemUse.RegisterEffect.
        /// </summary>
        [Header("Consumable Properties")]
        [Tooltip("Efeito especial ao usar (ex. core:town_portal). Vazio = consumível comum (cura).")]
        public string useEffect = "";
        public int healthRestore = 0;
        public int manaRestore = 0;
        public float duration = 0f;

        /// Força de interrupção efetiva: a do tipo de arma quando o dado não
        /// define outra — assim dá para rebalancear o tipo num lugar só.
        public float InterruptForce =>
            interruptForce > 0f ? interruptForce : WeaponInterrupt.ForCategory(weaponCategory);
    }
}
