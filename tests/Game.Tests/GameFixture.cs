// The tests share one engine (it is static, as Unity's is): they run one at a time, each on a fresh
// player with its own data folder.
using System;
using System.IO;
using UnityEngine;
using UnityPlayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataDir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        protected readonly Player Player = new Player();

        protected GameTest()
        {
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir); // the local application data folder (QA audit)
            EngineLoop.ResetAll();
            UnityEngine.InputSystem.InputStandIn.Reset();
        }

        /// Boots the player as the start does: the game's start-up methods, then that scene.
        protected void Boot(string scene = Player.FirstScene) => Player.Boot(scene);

        /// Runs those start commands in order, as the lines of a script.
        protected void Run(params string[] lines) { foreach (var line in lines) Player.Run(line); }

        public void Dispose()
        {
            EngineLoop.ResetAll();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
