/*
 * Converts each enemy kind to a lowercase string id, and None to an empty string.
 */
namespace Assets.Project.Enemies.Scripts.Data
{
    public static class LegacyEnemyType
    {
        public static string ToId(EnemyType type)
        {
            // For example, EnemyType.Orc becomes "orc".
            return type == EnemyType.None ? "" : type.ToString().ToLowerInvariant();
        }
    }

    public enum EnemyType
    {
        None,
        Goblin,
        Skeleton,
        Orc
    }
}
