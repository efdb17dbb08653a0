/*
 * Keeps global UI state shared by all windows: a window-open flag, a close-all event, and two sets
 * of holders that block movement or keep the cursor active. Each holder is added or removed by
 * identity, and the block lasts while any holder remains. All of this state is reset when the
 * Unity subsystem registers.
 */
using System;
using System.Collections.Generic;

namespace Assets.Project.Core.Scripts.GameState
{
    public static class GameUi
    {
        /// <summary>
        /// These are sets, so holding twice with the same holder counts once, and a single release
        /// frees it.
        /// </summary>
        static readonly HashSet<object> CursorHolders = new(), MovementHolders = new();

        public static bool IsWindowOpen { get; set; }
        public static bool MovementHeld => MovementHolders.Count > 0;
        /// <summary>
        /// A null holder is ignored, both for hold and for release.
        /// </summary>
        public static void HoldMovement(object holder, bool hold) {
            if (holder == null) return;
            if (hold) MovementHolders.Add(holder); else MovementHolders.Remove(holder);
        }

        /// <summary>
        /// Clears the flag, the event and both holder sets, so play sessions that skip the domain
        /// reload start unblocked.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { IsWindowOpen = false; CloseAllRequested = null; CursorHolders.Clear(); MovementHolders.Clear(); }
        public static event Action CloseAllRequested;
        public static void CloseAll() => CloseAllRequested?.Invoke();
        public static bool CursorHeld => CursorHolders.Count > 0;
        public static void HoldCursor(object holder, bool hold) {
            if (holder == null) return;
            if (hold) CursorHolders.Add(holder); else CursorHolders.Remove(holder);
        }
    }
}
