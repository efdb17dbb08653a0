namespace Assets.Project.Core.Scripts.Settings
{
    /// <summary>The maker's layout a pad follows, for its button names; see GamepadFamilies.</summary>
    public enum GamepadFamily
    {
        Generic,
        Xbox,
        PlayStation,
        Nintendo,

        Unknown = Generic,
        Playstation = PlayStation,
        Switch = Nintendo
    }

    /// <summary>
    /// A pad button by its position (South is the bottom face button). The other names callers
    /// use (Xbox, PlayStation or numbered names) are aliases of the same position.
    /// </summary>
    public enum GamepadButtonHint
    {
        South,
        East,
        West,
        North,
        Shoulders,
        LeftShoulder,
        RightShoulder,
        LeftTrigger,
        RightTrigger,
        LeftStick,
        RightStick,
        Select,
        Start,
        DPad,

        A = South, Cross = South, FaceSouth = South, Advance = South,
        B = East, BButton = East, Circle = East, Back = East, E = East,
        X = West, XButton = West, Square = West,
        YButton = North, Triangle = North,
        L1 = LeftShoulder, Left1 = LeftShoulder, Round1 = LeftShoulder,
        R1 = RightShoulder, Right1 = RightShoulder, Round2 = RightShoulder,
        L2 = LeftTrigger, Left2 = LeftTrigger,
        R2 = RightTrigger, Right2 = RightTrigger,
        Left3 = LeftStick,
        Right3 = RightStick,
        Options = Start
    }
}
