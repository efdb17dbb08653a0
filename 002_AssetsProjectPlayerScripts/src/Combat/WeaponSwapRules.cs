/*
 * Maps a snapshot of swap conditions to an action in fixed priority: refusal reasons first, then a
 * busy wait, then the swap window. TransitionReady is true only when that result is Transition.
 */
namespace Assets.Project.Player.Scripts.Combat
{
    public enum WeaponSwapAction { Refuse, Wait, Swap, Transition }
    public enum WeaponSwapWindow { None, Closed, Open, TransitionOnly }
    public struct WeaponSwapState
    {
        public bool HasReserve, Staggered, Unavailable, Busy, HasStamina, Airborne;
        public WeaponSwapWindow Window;
    }
    public static class WeaponSwapRules
    {
        public static WeaponSwapAction Decide(in WeaponSwapState state)
        {
            if (!state.HasReserve || state.Staggered || state.Unavailable) return WeaponSwapAction.Refuse;
            if (state.Busy) return WeaponSwapAction.Wait;
            var canAnimate = state.HasStamina && !state.Airborne;
            // Closed and any other window wait. With no stamina or while airborne, an Open window
            // swaps at once instead of animating, while TransitionOnly waits.
            return state.Window switch
            {
                WeaponSwapWindow.None => WeaponSwapAction.Swap,
                WeaponSwapWindow.Open => canAnimate ? WeaponSwapAction.Transition : WeaponSwapAction.Swap,
                WeaponSwapWindow.TransitionOnly => canAnimate ? WeaponSwapAction.Transition : WeaponSwapAction.Wait,
                _ => WeaponSwapAction.Wait,
            };
        }
        public static bool TransitionReady(in WeaponSwapState state) => Decide(in state) == WeaponSwapAction.Transition;
    }
}
