using System.Collections.Generic;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Items.Scripts;
using UnityEngine;

namespace Assets.Project.NPCs.Scripts
{
    /// <summary>
    /// One merchant offer. A listed item uses its configured prices; an unlisted item is only
    /// bought back at its catalog value when the shop category is accepted.
    /// </summary>
    [System.Serializable]
    public sealed class MerchantOffer
    {
        public string itemId;
        [Min(0)] public int buyPrice;
        [Min(0)] public int sellPrice;
        /// <summary>
        /// Minimum campaign chapter before the offer is for sale; 0 is always available.
        /// </summary>
        [Min(0)] public int chapter;
        public string discoveredWeapon, requiredKey, sellRequiredKey;
        /// <summary>
        /// An unset key reads as -1, so only a stored value of 1 unlocks the offer.
        /// </summary>
        public bool ForSale => CampaignProgress.Chapter >= chapter &&
            (string.IsNullOrEmpty(discoveredWeapon) || AdventureArsenal.Discovered(discoveredWeapon)) &&
            (string.IsNullOrEmpty(requiredKey) || Storage.Player.Get(requiredKey, -1) == 1);
    }

    /// <summary>
    /// Configurable NPC shop data. Create merchants by adding a MerchantNpc component with this
    /// data to an NPC prefab or scene object.
    /// </summary>
    [CreateAssetMenu(menuName = "Bread And Blades/NPC/Comerciante")]
    public sealed class MerchantDefinition : ScriptableObject
    {
        public string npcId = "core:elias";
        public string displayName = "Elias";
        public string profession = "Merchant of Valedouro";
        [TextArea]
        public string greeting = "Every adventure makes a good story... and a few finds. Shall we trade?";
        [TextArea]
        public string laterGreeting;
        public string laterGreetingKey;

        /// <summary>
        /// The later greeting needs both its text and its key, and the key must be stored as 1.
        /// </summary>
        public string Greeting => !string.IsNullOrEmpty(this.laterGreeting) &&
            !string.IsNullOrEmpty(this.laterGreetingKey) && Storage.Player.Get(this.laterGreetingKey, -1) == 1
            ? this.laterGreeting : this.greeting;

        public string currencyId = "core:copper_coin";
        public Sprite portrait;
        public List<MerchantOffer> offers = new List<MerchantOffer>();
        public List<ShopCategory> categories = new List<ShopCategory>();

        /// <summary>
        /// A null or empty category list accepts every category except NotForSale.
        /// </summary>
        public bool Handles(ItemData item)
        {
            if (item == null) return false;
            ShopCategory category = ShopCategories.Of(item);
            if (category == ShopCategory.NotForSale) return false;
            return this.categories == null || this.categories.Count == 0 || this.categories.Contains(category);
        }

        /// <summary>
        /// A result of 0 means the item is not traded in that direction. The currency itself is
        /// never priced. Ids are compared after normalizing with the "core" default namespace.
        /// </summary>
        public int Price(ItemData item, bool buying)
        {
            if (item == null || !ContentId.TryNormalize(this.currencyId, out string currency, out _, "core")
                || item.Id == currency) return 0;
            if (!Handles(item)) return 0;
            // Mochilas core com mais de 8 espaços não estão à venda.
            if (buying && item.Id.StartsWith("core:", System.StringComparison.Ordinal) &&
                item.equipmentSlot == EquipmentSlot.Backpack && item.containerSlots > 8) return 0;
            // A forging stone whose tier is above the campaign's current stone tier cannot be
            // bought yet.
            if (buying && WeaponForging.IsStone(item.Id))
                for (int tier = 1; tier <= 9; tier++)
                    if (item.Id == WeaponForging.StoneId(tier) && tier > CampaignProgress.StoneTier) return 0;
            // Items with container slots are never bought back, listed or not.
            if (!buying && item.containerSlots > 0) return 0;
            // The first offer matching the normalized id decides the price, and later duplicates
            // are ignored. A negative configured price yields 0.
            for (int i = 0; i < this.offers.Count; i++)
            {
                if (!ContentId.TryNormalize(this.offers[i].itemId, out string offeredId, out _, "core")
                    || offeredId != item.Id) continue;
                return (!buying || this.offers[i].ForSale) &&
                    (buying || string.IsNullOrEmpty(this.offers[i].sellRequiredKey) ||
                     Storage.Player.Get(this.offers[i].sellRequiredKey, -1) == 1)
                    ? Mathf.Max(0, buying ? this.offers[i].buyPrice : this.offers[i].sellPrice)
                    : 0;
            }
            // Unlisted stones are never bought from the player.
            if (!buying && WeaponForging.IsStone(item.Id)) return 0;
            // Unlisted items are only bought back, at their catalog value.
            return buying ? 0 : Mathf.Max(0, item.value);
        }
    }
}
