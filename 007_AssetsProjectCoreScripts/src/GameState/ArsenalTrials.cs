/*
 * Holds flag keys for the arsenal trials, all under one prefix, plus the guardian ids.
 */
namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>Outcome flags of the three arsenal trials, and the guardian
    /// that oversees them.</summary>
    public static class ArsenalTrials
    {
        /// <summary>
        /// The noble duel and the kennel each have start, won, kills and quiet keys; the chapel has
        /// won, kills and quiet keys but no start key.
        /// </summary>
        public const string Prefix = "core:arsenal/trial/";
        public const string NobleDuelStart = Prefix + "noble_duel";
        public const string NobleDuelWon = Prefix + "noble_duel_won";
        public const string NobleDuelKills = Prefix + "noble_duel_kills";
        public const string VigilRound = Prefix + "vigil_round";
        /// <summary>
        /// The scales keys come as an accuser and accused pair.
        /// </summary>
        public const string ScalesAccuser = Prefix + "scales_accuser";
        public const string ScalesAccused = Prefix + "scales_accused";
        public const string LilyPlate = Prefix + "lily_plate";
        public const string KennelStart = Prefix + "kennel";
        public const string KennelWon = Prefix + "kennel_won";
        public const string KennelKills = Prefix + "kennel_kills";
        public const string FoxClasp = Prefix + "fox_clasp";
        public const string AbbotCandle = Prefix + "abbot_candle";
        public const string ChapelWon = Prefix + "chapel_won";
        public const string ChapelKills = Prefix + "chapel_kills";
        public const string NobleDuelQuiet = Prefix + "noble_duel_quiet";
        public const string KennelQuiet = Prefix + "kennel_quiet";
        public const string ChapelQuiet = Prefix + "chapel_quiet";
        /// <summary>
        /// NobleMaster has no trial prefix and is the only entry in Guardians.
        /// </summary>
        public const string NobleMaster = "core:noble_master";
        public static readonly string[] Guardians = { NobleMaster };
    }
}
