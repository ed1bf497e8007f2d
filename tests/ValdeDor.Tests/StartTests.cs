using UnityEngine.Host;
using ValdeDor.Start.Scenes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdeDor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsSceneZeroAnswersScreenAndQuits()
        {
            Player.Paced = false;
            BuildSettings.Register();
            Player.Boot(typeof(BuildSettings).Assembly);
            Player.Frame();

            Assert.Contains("Landing", Device.Execute("screen"));
            Assert.Equal("", Device.Execute("quit"));
            Assert.True(Player.HasQuit);
            Player.Restart();
        }
    }
}
