/*
 * Keeps the lost-cargo side quest's carry state in the player's Storage. RecordDrop saves where
 * the cargo was put down and in which scene, TryDrop reads that spot back for the current scene,
 * and ReturnToSafety clears it. IsHeld is true only while the recovered flag is 1 and the quest is
 * taken. Reset clears the Handler hook at play start.
 */
using System;
using Assets.Project.Core.Scripts.GameState;
using UnityEngine;

namespace Assets.Project.Core.Scripts.Interaction
{
    public static class CargoCarry
    {
        public static System.Func<Transform, bool> Handler;

        public static bool IsHeld =>
            Storage.Player.Get("core:request/lost_cargo/recovered", -1) == 1 && SideQuests.IsTaken(SideQuests.Find("core:request/lost_cargo"));

        public static void RecordDrop(Vector3 position, string scene)
        {
            // Position and scene are stored together as one JSON text, so TryDrop can reject a
            // drop saved in another scene.
            Storage.Player.SetText("core:request/lost_cargo/drop_position",
                JsonUtility.ToJson(new DropData { position = position, scene = scene }));
            Storage.Player.Set("core:request/lost_cargo/dropped", 1);
            // Dropping also sets the recovered flag to 0, so IsHeld turns false right after a
            // drop.
            Storage.Player.Set("core:request/lost_cargo/recovered", 0);
        }

        public static bool TryDrop(string scene, out Vector3 position)
        {
            position = default;
            // Anything but a stored 1, including the -1 fallback, means no drop is recorded.
            if (Storage.Player.Get("core:request/lost_cargo/dropped", -1) != 1)
            {
                return false;
            }
            try
            {
                DropData data = JsonUtility.FromJson<DropData>(Storage.Player.GetText("core:request/lost_cargo/drop_position", ""));
                if (data == null || data.scene != scene || !float.IsFinite(data.position.x)
                    || !float.IsFinite(data.position.y) || !float.IsFinite(data.position.z))
                {
                    return false;
                }
                position = data.position;
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public static void ReturnToSafety()
        {
            Storage.Player.Set("core:request/lost_cargo/dropped", 0);
            Storage.Player.Set("core:request/lost_cargo/recovered", 0);
            Storage.Player.SetText("core:request/lost_cargo/drop_position", null);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Handler = null;
        }

        [Serializable]
        private sealed class DropData
        {
            public Vector3 position;
            public string scene;
        }
    }
}
