using Assets.Project.Core.Scripts.GameState;
using Assets.Project.Core.Scripts.Interaction;
using Assets.Project.Environment.Scripts;
using UnityEngine;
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
    }
}
