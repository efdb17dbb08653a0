namespace Assets.Project.Core.Scripts.Fx
{
    /// <summary>The status a StatusFxRig shows on a body.</summary>
    public enum StatusFxKind
    {
        Burning,
        Bleeding,
        Poisoned,
        Cough,

        Fire = Burning,
        Bleed = Bleeding,
        Poison = Poisoned,
        PoisonCough = Cough
    }

    /// <summary>The particle shape the StatusFx shader draws. Its number goes to the shader: append only.</summary>
    public enum StatusFxShape
    {
        Flame,
        Ember,
        Wisp,
        Bubble,
        Cloud,
        Smoke,
        Feather,
        Drop,
        Sparkle,
        WoodDrop,
        MetalGlint,
        Mote,
        Burst,
        Ring,
        Void
    }

    /// <summary>Its name is part of the Resources path Fx/MagicProjectiles/{Style}Flight|Impact.</summary>
    public enum MagicProjectileStyle
    {
        Arcane,
        Fire,
        Wisp,
        Orb
    }
}
