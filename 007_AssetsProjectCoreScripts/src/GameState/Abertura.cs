using Assets.Project.Core.Scripts.Haptics;

namespace Assets.Project.Core.Scripts.GameState
{
    /// <summary>The caravan prologue: its ids, spawn and the save flags that
    /// record how far the player has come through it.</summary>
    public static class Abertura
    {
        public const string Id = "core:abertura";

        /// <summary>Set once the prologue has finished.</summary>
        public const string ArrivedKey = "core:abertura.arrived";

        /// <summary>World flag set on arrival: the south gate is closed.</summary>
        public const string SouthGateClosedKey = "core:valedouro.south_gate_closed";

        /// <summary>Spawn the player lands on after the prologue.</summary>
        public const string ArrivalSpawnId = "cart_arrival";

        /// <summary>The prologue cutscene's id.</summary>
        public const string CutsceneId = "core:abertura.carroca";

        /// <summary>Set once the road has been travelled.</summary>
        public const string RoadKey = "core:abertura.road";

        /// <summary>The road cutscene's id.</summary>
        public const string RoadCutsceneId = "core:abertura.estrada";

        /// <summary>
        /// Flags are stored as ints; only exactly 1 counts as set, and a missing key reads 0.
        /// </summary>
        public static bool RoadTraveled => Storage.Player.Get(RoadKey, 0) == 1;

        public static void TravelRoad()
        {
            Storage.Player.Set(RoadKey, 1);
        }

        public static bool Arrived => Storage.Player.Get(ArrivedKey, 0) == 1;

        /// <summary>
        /// Arrival writes both flags together: one in player storage, one in world storage.
        /// </summary>
        public static void Arrive()
        {
            Storage.Player.Set(ArrivedKey, 1);
            Storage.World.Set(SouthGateClosedKey, 1);
        }
    }
}
