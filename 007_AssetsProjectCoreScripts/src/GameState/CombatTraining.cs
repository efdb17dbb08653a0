using System;
using Assets.Project.Core.Scripts.Content;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Scenes;
using Assets.Project.Core.Scripts.Saving;
using UnityEngine;

namespace Assets.Project.Core.Scripts.GameState
{
    public static class CombatTraining
    {
        private static IDisposable _kills;

        /// <summary>Training is a developer facility, not a public menu option or a
        /// demo/player progression shortcut.</summary>
        public const bool OpenToPlayers = false;
        public static bool UnlockAll => Application.isEditor || Debug.isDebugBuild;
        /// <summary>
        /// Only in the editor or debug builds, and never while DemoScope is enabled.
        /// </summary>
        public static bool Available => !DemoScope.Enabled && UnlockAll;
        public static bool InArena => GameplayScene.Current != null && GameplayScene.Current.IsSandbox;
        public static bool AllTechniques { get; set; }
        /// <summary>The scene the arena was entered from (and expects the player back in);
        /// null outside an entered visit.</summary>
        public static string ReturnScene { get; private set; }
        public static bool FromMainMenu => ReturnScene == "MainMenu";

        /// <summary>Clears the session statics; training records live in save data.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            AllTechniques = false;
            ReturnScene = null;
            // The subscription is dropped without disposal here. Listen runs after this at
            // BeforeSceneLoad and subscribes again.
            OpenMenu = null;
            _kills = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Listen()
        {
            // Disposes any earlier subscription so a defeat is never counted twice.
            _kills?.Dispose();
            _kills = EventBus.Subscribe<EnemyKilledEvent>(e => RecordDefeat(e.EnemyId), "core:combat_training");
        }

        /// <summary>Records a defeat outside the training arena, so the enemy can later be
        /// fought there. The record persists across sessions.</summary>
        public static void RecordDefeat(string enemyId)
        {
            // Defeats inside the arena and ids that fail to normalize leave no record. Defeats are
            // counted, and any count above zero unlocks the fight.
            if (InArena || !ContentId.TryNormalize(enemyId, out string normalized, out _)) return;
            Storage.Player.Add(RecordKey(DefeatedPrefix, normalized), 1);
        }
        /// <summary>Records the first time a weapon or shield is used outside the arena.</summary>
        public static void RecordWielded(string itemId)
        {
            if (InArena || !ContentId.TryNormalize(itemId, out string normalized, out _)) return;
            string key = RecordKey(WieldedPrefix, normalized);
            // Written only on first use; later uses leave the stored 1 alone.
            if (Storage.Player.Get(key, -1) != 1) Storage.Player.Set(key, 1);
        }
        public static bool HasDefeated(string enemyId) =>
            ContentId.TryNormalize(enemyId, out string normalized, out _)
            && Storage.Player.Get(RecordKey(DefeatedPrefix, normalized), 0) > 0;
        public static bool HasWielded(string itemId) =>
            ContentId.TryNormalize(itemId, out string normalized, out _)
            && Storage.Player.Get(RecordKey(WieldedPrefix, normalized), -1) == 1;
        private static string RecordKey(string prefix, string normalizedId) =>
            ContentId.NamespaceOf(normalizedId) + ":" + ContentId.NameOf(prefix) + ContentId.NameOf(normalizedId);
        public const string DefeatedPrefix = "core:training/defeated/";
        public const string WieldedPrefix = "core:training/wielded/";
        public static bool CanFight(string enemyId) => UnlockAll || HasDefeated(enemyId);
        /// <summary>
        /// A carried item can be wielded without any record; UnlockAll bypasses records entirely.
        /// </summary>
        public static bool CanWield(string itemId, bool carried = false) => UnlockAll || carried || HasWielded(itemId);

        /// <summary>Opens the training menu; null until something registers it.</summary>
        public static Action OpenMenu;

        public static bool Enter()
        {
            if (!Available || InArena) return false;
            // Read before travel starts, so it names the scene being left.
            string here = GameplayScene.Current != null ? GameplayScene.Current.gameObject.scene.name : null;
            // The return scene is recorded only once the transition has started.
            if (!SceneTravel.Go("TrainingArena", "start", "Heading to the training hall")) return false;
            ReturnScene = here;
            return true;
        }

        /// <summary>Prepares the training session from the main menu without creating a
        /// playable save.</summary>
        public static bool PrepareFromMainMenu()
        {
            // Refuses while a scene is loading.
            if (!Available || SceneLoader.IsLoading) return false;
            GameSession.StartTraining();
            ReturnScene = "MainMenu";
            return true;
        }

        /// <summary>Returns from a training visit: back to the scene it was entered from,
        /// or to the title menu, in which case the training session is ended.</summary>
        public static bool Leave()
        {
            // The destination is the recorded scene if there is one, otherwise the current save's
            // scene, otherwise "World". The arena itself is never chosen.
            if (!InArena || SceneLoader.IsLoading) return false;
            // Without a recorded return scene, fall back to the scene of the current save.
            string destination = ReturnScene;
            if (string.IsNullOrEmpty(destination) && GameSession.Current != null)
                destination = SaveService.GetSlotInfo(GameSession.Current.Slot).Summary?.Scene;
            if (string.IsNullOrEmpty(destination) || destination == "TrainingArena") destination = "World";
            bool fromMenu = destination == "MainMenu";
            // Cleared even when the load below is refused. ReturnScene is kept in that case, so
            // Leave can be called again.
            AllTechniques = false;
            if (!SceneLoader.Load(destination, fromMenu ? "Returning to menu" : "Leaving the training hall")) return false;
            // The session ends only after the load has been accepted.
            if (fromMenu) GameSession.End();
            ReturnScene = null;
            return true;
        }
    }
}
