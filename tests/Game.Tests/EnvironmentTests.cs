using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Environment.Scripts;
using Assets.Project.Core.Scripts.Events;
using Assets.Project.Core.Scripts.Scenes;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class EnvironmentTests : GameTest
    {
        T Place<T>(string name, params string[] sets) where T : Component
        {
            Player.Run($"spawn {name} {typeof(T).Name} 0 0 1.5");
            foreach (var s in sets) Player.Run($"set {name} {typeof(T).Name}.{s}");
            Player.Run("frames 2");
            return UnityPlayer.Player.Find(name).GetComponent<T>();
        }

        [Fact]
        public void AdventureActionChoiceSetsItsKeyOnce()
        {
            Boot("World");
            Conversation shown = null;
            Conversation.Open = c => { shown = c; return true; };
            var action = Place<AdventureAction>("Shrine", "key core:trial/shrine", "prompt Light the shrine", "experience 150");
            Assert.True(action.CanInteract());
            action.Interact();
            Assert.Equal("Light the shrine", shown.Choices[0].Text);
            shown.Choices[0].Confirm();
            Assert.Equal(1, Storage.World.Get("core:trial/shrine"));
            Assert.False(action.CanInteract());
            Conversation.Open = null;
        }

        [Fact]
        public void StorageVisibilityFollowsItsKeyLiveWhateverItsSpelling()
        {
            Boot("World");
            Player.Run("spawn Rubble BoxCollider");
            Place<StorageVisibility>("RubbleGuard", "parts obj:Rubble", "playerKey request/rubble_cleared");
            var rubble = UnityPlayer.Player.Find("Rubble");
            Assert.True(rubble.activeSelf);
            Storage.Player.Set("core:request/rubble_cleared", 1);
            Assert.False(rubble.activeSelf);
        }

        [Fact]
        public void AreaTrackerAnnouncesTheAreaTheHeroStandsIn()
        {
            Boot("World");
            string entered = null;
            using var sub = EventBus.Subscribe<AreaChangedEvent>(e => entered = e.AreaId);
            Place<WorldArea>("Meadow", "areaId meadow", "displayName Meadow");
            Player.Run("frames 30");
            Assert.Equal("meadow", entered);
            Assert.Equal("MEADOW", GameplayScene.Current.CurrentAreaName);
            Assert.NotNull(Object.FindAnyObjectByType<RainController>());
        }

        [Fact]
        public void LampsLitInOrderSolveTheRoundAndAWrongOrderResets()
        {
            Boot("World");
            Player.Run("spawn LampA RoundLamp");
            Player.Run("spawn LampB RoundLamp");
            var round = Place<LampRound>("Round", "order obj:LampA,obj:LampB", "rewardKey trial/lamps");
            var a = UnityPlayer.Player.Find("LampA").GetComponent<RoundLamp>();
            var b = UnityPlayer.Player.Find("LampB").GetComponent<RoundLamp>();
            b.Interact(); a.Interact();
            Player.Run("frames 120");
            Assert.False(a.IsLit);
            a.Interact(); b.Interact();
            Assert.Equal(1, Storage.World.Get("core:trial/lamps"));
        }

        [Fact]
        public void LeversPulledInSequenceRecordTheRewardKey()
        {
            Boot("World");
            Player.Run("spawn Left WorldLever");
            Player.Run("spawn Right WorldLever");
            Place<LeverSequence>("Levers", "order obj:Left,obj:Right", "rewardKey trial/levers");
            var left = UnityPlayer.Player.Find("Left").GetComponent<WorldLever>();
            var right = UnityPlayer.Player.Find("Right").GetComponent<WorldLever>();
            Assert.True(left.Interact() && right.Interact());
            Assert.Equal(1, Storage.World.Get("core:trial/levers"));
            Assert.True(left.IsDown && !left.CanInteract());
        }

        [Fact]
        public void ScenePassageTravelsToItsScene()
        {
            Boot("World");
            var passage = Place<ScenePassage>("Stairs", "targetScene Catacomb_1", "prompt Go down");
            passage.Interact();
            Player.Run("frames 120");
            Assert.Equal("Catacomb_1", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void TrapKeyGivenAtRuntimeTurnsTheTrapOffLive()
        {
            Boot("World");
            var trap = Place<SpikeTrap>("Spikes");
            trap.ConfigureTrap(trap.Cycle, 10f, 0f, "trap/spikes_off");
            Storage.World.Set("trap/spikes_off", 1);
            Assert.True(trap.Disabled);
        }

        [Fact]
        public void TimedLeverSpringsBackUntilItsHoldKeyLocksItDown()
        {
            Boot("World");
            Player.Run("spawn Gate WorldLever,TimedLever");
            Player.Run("set Gate WorldLever.storageKey gate/lever");
            Player.Run("set Gate TimedLever.seconds 1");
            Player.Run("set Gate TimedLever.holdKey gate/held");
            Player.Run("frames 2");
            var lever = UnityPlayer.Player.Find("Gate").GetComponent<WorldLever>();
            Assert.True(lever.Interact());
            Assert.Equal(1, Storage.World.Get("core:gate/lever"));
            Player.Run("frames 90");
            Assert.False(lever.IsDown);
            Assert.Equal(0, Storage.World.Get("core:gate/lever"));
            Storage.World.Set("core:gate/held", 1);
            Assert.True(lever.IsDown && !lever.CanInteract());
        }
    }
}
