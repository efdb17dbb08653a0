namespace Assets.Project.Core.Scripts.Stats
{
    /// <summary>The five attributes, in the order of AttributeValues' fields: callers cast 0..4 to it.</summary>
    public enum CharacterAttribute
    {
        Vitality,
        Endurance,
        Strength,
        Dexterity,
        Intelligence
    }
}
