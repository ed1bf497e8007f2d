/*
 * Loads the Builder scene and checks that the screen dump lists its ribbon buttons with their
 * states, the play-mode controls and the layout window, and that the shared state and a loaded
 * book exist.
 */
using System;
using System.Threading.Tasks;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Start;
using ValdeDor.Start.Scenes;
using Xunit;
using static ValdeDor.Tests.BuilderRun;

namespace ValdeDor.Tests
{
    /// <summary>
    /// Scene 3, the Builder, loaded directly (scene 1's sign-in is the start's other tests' job)
    /// and driven through the device.
    /// </summary>
    public class BuilderSceneTests
    {
        [Fact]
        public void TheBuilderLoadsWithItsRibbonsAndANewBook()
        {
            // LoadBuilder returns the screen dump, whose first line names the scene.
            string screen = LoadBuilder();

            Assert.StartsWith("scene Builder", screen);
            Assert.Contains("Builder/Ribbon/RibbonMenuLeft/New [button]", screen);
            Assert.Contains("Builder/Ribbon/RibbonMenuLeft/Save As [button]", screen);
            Assert.Contains("Builder/Ribbon/RibbonMenuRight/Publish [button]", screen);
            Assert.Contains("Builder/Ribbon/Play Mode/Play [toggle off]", screen);
            // Restart is listed disabled while Play is off.
            Assert.Contains("Builder/Ribbon/Play Mode/Restart [button disabled]", screen);
            Assert.Contains("Builder/Layout/Window", screen);
            Assert.NotNull(Singleton<StateData>.Instance);
            // A non-null LoadedBook shows the Builder opened a book on start.
            Assert.NotNull(ValdeDor.Common.Assets.Types.Utilities.AssetCache.Instance.LoadedBook);
        }
    }
}
