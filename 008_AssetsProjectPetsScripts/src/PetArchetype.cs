namespace Assets.Project.Pets.Scripts
{
    // Scene/save serialization uses ordinal enum values, so new gaits and
    // routines must be appended instead of reordered.
    public enum PetAction { None, Bite, Pickup, Hurt, Happy, Shake, Hop, Sneeze, Yawn, Stretch, Arrive, Leave, Alert, Special, Petted }
    /// <summary>
    /// Bound is ordinal 0, so an unset gait field reads as Bound.
    /// </summary>
    public enum PetGait { Bound, Scurry, Wiggle, Trot, Biped, Hover, Board, Mage, Bulldog }
    public enum PetAfkRoutine { Groom, Play, Sleep, Sniff, Bask, StaffFlourish, RibbonDance, MoonHowl, BoardTricks, ArcaneCircle, TemariBow }

    /// <summary>
    /// None is ordinal 0, so a field that is never assigned reads as no special move.
    /// </summary>
    public enum PetSpecialMove
    {
        None, RiverSlide, QuillStorm, EmberBreath, StarRibbon, PhantomPounce,
        AncestralQuake, Whirlwind, RuneCircle, SakuraStomp
    }

    public enum PetSpecialShape { AroundSelf, AtTarget, Cone, Dash }
}
