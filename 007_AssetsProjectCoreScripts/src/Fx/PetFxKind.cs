namespace Assets.Project.Core.Scripts.Fx
{
    /// <summary>
    /// A small effect from the Pets/PetFx library. Each name is the name of the library's child
    /// object that serves as its template, so members are never renamed or merged.
    /// </summary>
    public enum PetFxKind
    {
        Heart, Zzz, Drop, Star, Puff, Sparkle, Ember, Exclaim, Note, Gust, Crumb, Leaf, Arcane,
        Wave, Quill, Flame, Fairy, Spirit, Rock, DustRing, WaterRing, RuneRing, Cyclone,
        AfkZ, Apple, ArcaneGlyph, Bread, BreadCrumb, ButterflyBody, ButterflyWingA, ButterflyWingB,
        ButterflyWingC, DizzyStars, Dust, HeartMote, MagicBurst, Mote, Music, PietyRune, PietySpark,
        RainDrop, Rubble, Runes, SleepSoft, Smoke, Snore, Spark, SparkBurst, SparkleGreen, SpellRing,
        Splash, Stars, Streamer, Sweat, Swirl, Tear, WaterDrop, WaterRipple, WaterSpray, Wind, Wisp,
        WitchBolt
    }
}
