/*
 * Names three water conditions: Dry, Wading and Swimming.
 */
namespace Assets.Project.Player.Scripts.Movement
{
    public enum WaterState { Dry, Wading, Swimming }
}
