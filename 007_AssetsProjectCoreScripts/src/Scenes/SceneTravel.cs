using UnityEngine;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.GameState;

namespace Assets.Project.Core.Scripts.Scenes
{
    /// <summary>
    /// Store handed over while a destination scene loads. It carries only the
    /// arrival point's id and the pending target, so arriving never needs a
    /// reference to the emitter that asked for the travel.
    /// </summary>
    public static class SceneTravel
    {
        /// <summary>Spawn id the next scene should place the player at.</summary>
        public static string PendingSpawnId { get; private set; }

        /// <summary>Arrival id that marks a pending free-position travel.</summary>
        public const string PositionArrivalId = "@position";

        /// <summary>Exact arrival pose, written by GoTo.</summary>
        private static Vector3 _pendingPosition;
        private static float _pendingYaw;

        public static bool HasPendingArrival => !string.IsNullOrEmpty(PendingSpawnId);

        /// <summary>
        /// Only the id is reset; a stored pose stays, but TryGetPendingPosition reports false
        /// without the id.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { PendingSpawnId = null; }

        /// <summary>
        /// Saves, then starts loading the destination; on failure the pending id
        /// is dropped. Returns whether the load actually started.
        /// </summary>
        public static bool Go(string sceneName, string spawnId, string caption = null)
        {
            // Checked before the save, so a blocked trip writes nothing.
            if (!DemoScope.AllowsScene(sceneName))
            {
                EventBus.Publish(new NoticeEvent(
                    "This passage continues beyond the demo. Return to Valedouro when your expedition is complete.",
                    Vector3.zero,
                    false));
                return false;
            }

            // Checked before the save, so a locked arena is never left and saved mid-fight.
            if (BossArenaState.IsLocked)
            {
                EventBus.Publish(new NoticeEvent("The mist seals this arena. Defeat the boss first.", Vector3.zero, false));
                return false;
            }
            if (SceneLoader.IsLoading || string.IsNullOrEmpty(sceneName)) { return false; }

            // A failed save cancels the trip; with no SaveLoadSystem the trip goes ahead unsaved.
            if (SaveLoadSystem.Instance != null && !SaveLoadSystem.Instance.Save()) { return false; }

            // Set before loading so the id is in place when the new scene starts. An empty id
            // means "start".
            PendingSpawnId = string.IsNullOrEmpty(spawnId) ? SpawnPoint.StartId : spawnId;
            if (SceneLoader.Load(sceneName, caption)) { return true; }
            // A refused load leaves no pending arrival behind.
            PendingSpawnId = null;
            return false;
        }

        /// <summary>
        /// Teleport-style travel on the same store/load lifecycle: arrive at an exact
        /// position and yaw instead of a hand-placed spawn point. The position is
        /// consumed like the spawn id, so the next arrival behaves normally again.
        /// </summary>
        public static bool GoTo(string sceneName, Vector3 position, float yaw, string caption = null)
        {
            // The pose is written before Go; if Go fails, the id is cleared, so the pose is never
            // reported.
            _pendingPosition = position;
            _pendingYaw = yaw;
            return Go(sceneName, PositionArrivalId, caption);
        }

        /// <summary>Free-position arrival data from GoTo; valid only while a pending arrival exists.</summary>
        public static bool TryGetPendingPosition(out Vector3 position, out float yaw)
        {
            position = _pendingPosition;
            yaw = _pendingYaw;
            // True only for a GoTo arrival not yet taken. The out values are filled either way.
            return PendingSpawnId == PositionArrivalId;
        }

        /// <summary>Returns the pending id exactly once and clears it.</summary>
        public static string TakePendingArrival()
        {
            // After this, TryGetPendingPosition returns false, so read the pose before taking the
            // arrival.
            string spawnId = PendingSpawnId;
            PendingSpawnId = null;
            return spawnId;
        }
    }
}
