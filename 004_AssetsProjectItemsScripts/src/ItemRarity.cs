/*
 * Ranks item rarity in five tiers, from Common up to Legendary.
 */
namespace Assets.Project.Items.Scripts
{
    public enum ItemRarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary
    }
}
