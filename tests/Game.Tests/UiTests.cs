using System.Linq;
using Assets.Project.Core.Scripts.Saving;
using UnityPlayer;
using UnityEngine.SceneManagement;
using Xunit;

namespace Game.Tests
{
    public class UiTests : GameTest
    {
        bool Shows(string text) => Devices.VisibleText().Any(l => l.Contains(text));

        [Fact]
        public void TheMainMenuStartsANewGameWithANameAndRefusesAnEmptyOne()
        {
            Boot();
            Player.Run("frames 5");
            Assert.True(Shows("NewGameButton"));
            Assert.True(Devices.Click("NewGameButton"));
            Player.Run("frames 5");
            Assert.False(Devices.Click("StartButton")); // an empty name: Start stays disabled
            Assert.True(Devices.Click("RandomNameButton"));
            Player.Run("frames 2");
            Assert.True(Devices.Click("StartButton"));
            Player.Run("frames 300");
            Assert.Equal("SouthRoad", SceneManager.GetActiveScene().name); // the first gameplay scene, as it is in the build
            Assert.False(string.IsNullOrEmpty(GameSession.Current.CharacterName));
            Assert.True(Shows("HeroNameLabel: " + GameSession.Current.CharacterName));
        }

        [Fact]
        public void QuitAsksFirstAndTheDialogWaitsForTheOpeningPressToBeReleased()
        {
            Boot();
            Player.Run("frames 5");
            Assert.True(Devices.Click("QuitButton"));
            Assert.True(Shows("Quit the game?"));
            Devices.Click("ConfirmYes");          // no frame yet has seen every key released
            Assert.True(Shows("Quit the game?"));
            Player.Run("frames 3");
            Assert.True(Devices.Click("ConfirmNo"));
            Assert.False(Shows("Quit the game?"));
            Assert.True(Shows("NewGameButton"));
        }
    }
}
