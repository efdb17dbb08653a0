namespace Assets.Project.Core.Scripts.Combat
{
    /// <summary>The visual effect an attack plays (AttackData.effect).</summary>
    public enum AttackEffect
    {
        None,
        Arc,
        Blossom,
        Claws,
        Combo4,
        Cyclone,
        Fist,
        Flare,
        FlipCrash,
        Frost,
        Glint,
        Lumen,
        Quake,
        Reap,
        Rend,
        Slam,
        Spark,
        Spin,
        Stomp,
        Whirlwind
    }

    /// <summary>How a ranged attack sends its projectiles (AttackData.rangedPattern).</summary>
    public enum RangedPattern
    {
        Single,
        /// <summary>A fan of projectiles toward the aim.</summary>
        Bloom,
        /// <summary>Projectiles falling from the sky onto the target.</summary>
        Rain,
        /// <summary>One projectile piercing a line of enemies.</summary>
        PierceLine,
        /// <summary>A blast around the caster.</summary>
        Nova,

        Spread = Bloom,
        Barrage = Rain,
        ThroughLine = PierceLine,
        HomingBurst = Nova
    }

    /// <summary>The scar a hit leaves on a wall or floor. Crack and Cut have their own shape; any other draws a puncture.</summary>
    public enum SurfaceMarkKind
    {
        Crack,
        Cut,
        TwinkleArrow,

        /// <summary>A blunt blow cracks the surface.</summary>
        Strike = Crack,
        /// <summary>Blades cut it.</summary>
        Steel = Cut,
        Edge = Cut
    }

    public enum SpellIconStyle
    {
        Rune,
        Bolt,
        Orb,
        Lance
    }
}
