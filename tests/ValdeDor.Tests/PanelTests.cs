using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using ValdeDor.Common.Utilities.UI;
using UnityEngine.Host;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Framework.Windowing.Utilities.Unity;
using ValdeDor.Common.Utilities;
using ValdeDor.Start.Prefabs;
using ValdeDor.Start.Scenes;
using Xunit;
using Object = UnityEngine.Object;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The Builder's panels, each opened by its RealName as the layout opens it
    /// (PanelInstanceRetriever, from Resources/Panels) on a freshly loaded book.
    /// </summary>
    public class PanelTests
    {
        private static AssetCache Cache => Singleton<AssetCache>.Instance;

        private static async Task<Book> OpenBook(string name)
        {
            Player.Paced = false;
            Player.Attach();
            BuildSettings.Register();
            var book = new Book { Name = name };
            Assert.Equal(BookLoadOutcome.Complete, (await Cache.CommitBookAsync(book)).Outcome);
            return book;
        }

        /// <summary>Opens the panel under a fresh canvas and runs a few frames; what it logged as errors is returned.</summary>
        private static (GameObject panel, List<string> errors) Open(string realName)
        {
            var errors = new List<string>();
            void Log(string message, string stack, LogType type)
            {
                if (type == LogType.Exception || type == LogType.Error)
                    errors.Add(message + "\n" + stack);
            }

            Application.logMessageReceived += Log;
            try
            {
                Transform canvas = Ui.Canvas("Panel Test");
                Stage(canvas);
                GameObject panel = PanelInstanceRetriever.GetPanelPrefabWithName(realName, canvas);
                Player.Frames(5);
                return (panel, errors);
            }
            finally
            {
                Application.logMessageReceived -= Log;
            }
        }

        /// <summary>
        /// What the Builder scene holds that panels use: the main camera, the player's controls
        /// and the symbol reparenter (all under the test's canvas, so closing removes them).
        /// </summary>
        private static void Stage(Transform canvas)
        {
            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.tag = "MainCamera";
            camera.transform.SetParent(canvas, false);
            var controls = new GameObject("Controls");
            controls.transform.SetParent(canvas, false);
            controls.AddComponent<PlayerInput>();
            Singleton<PlayerData>.Instance.Controls = controls;
            var symbols = new GameObject("Symbols");
            symbols.SetActive(false);
            symbols.transform.SetParent(canvas, false);
            var reparenter = symbols.AddComponent<SymbolSparkReparenter>();
            typeof(SymbolSparkReparenter).GetField("defaultParent", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(reparenter, symbols.transform);
            symbols.SetActive(true);
            // The asset folders the start's default assets restore.
            System.IO.Directory.CreateDirectory(ValdeDor.Common.Utilities.Constants.FileLocations.Spark);
            System.IO.Directory.CreateDirectory(ValdeDor.Common.Utilities.Constants.FileLocations.Map);
            Player.Frame();
        }

        private static void Close(GameObject panel) => Object.DestroyImmediate(panel.transform.root.gameObject);

        public static IEnumerable<object[]> RealNames => PanelPrefabs.RealNames.Select(n => new object[] { n });

        [Theory]
        [MemberData(nameof(RealNames))]
        public async Task EachPanelOpensByItsRealName(string realName)
        {
            await OpenBook("Panels " + realName);
            (GameObject panel, List<string> errors) = Open(realName);
            try
            {
                Assert.Equal(realName, panel.GetComponent<PanelMetadata>()?.RealName);
                Assert.True(errors.Count == 0, string.Join("\n\n", errors));
            }
            finally
            {
                Close(panel);
            }
        }
    }
}
