/*
 * Opens each Builder panel from its prefab by real name under a throwaway canvas, and checks what
 * it shows for the loaded book. OpenBook resets and attaches the player, removes any behaviour
 * graph left open, and commits a new book while it runs frames. Open stages the scene objects that
 * panels expect, creates the panel, and collects the errors and exceptions logged over five
 * frames; Close destroys the canvas root and everything under it. WithPanel joins these into open,
 * check and close. The facts add sparks or press buttons, then run frames before they read texts
 * and child counts. The theory runs once for each name in PanelPrefabs.RealNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Builder.Panels.StepManager;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Utilities.UI.ParamControls;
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
        /// <summary>
        /// The same AssetCache instance serves every test, so each test commits a new book into it
        /// before opening a panel.
        /// </summary>
        private static AssetCache Cache => Singleton<AssetCache>.Instance;

        private static async Task<Book> OpenBook(string name)
        {
            Player.Paced = false;
            Player.Restart();
            Player.Attach();
            BuildSettings.Register();
            // A behaviour graph left open by an earlier test would refuse the one opened here.
            if (BehaviorGraph.Instance)
                Object.DestroyImmediate(BehaviorGraph.Instance.gameObject);
            var book = new Book { Name = name };
            // Its continuations come back on the player's thread, so frames run until it is done.
            Task<BookPackageLoadResult> commit = Cache.CommitBookAsync(book);
            // Once the loop ends, the await only reads the finished result.
            while (!commit.IsCompleted)
                Player.Frame();
            Assert.Equal(BookLoadOutcome.Complete, (await commit).Outcome);
            return book;
        }

        /// <summary>Opens the panel under a fresh canvas and runs a few frames; what it logged as errors is returned.</summary>
        private static (GameObject panel, List<string> errors) Open(string realName)
        {
            // Only errors and exceptions are collected; warnings and plain messages are ignored.
            var errors = new List<string>();
            void Log(string message, string stack, LogType type)
            {
                if (type == LogType.Exception || type == LogType.Error)
                    errors.Add(message + "\n" + stack);
            }

            // The handler is removed in the finally block, so a failed open does not leave it
            // attached for later tests.
            Application.logMessageReceived += Log;
            try
            {
                Transform canvas = Ui.Canvas("Panel Test");
                Stage(canvas);
                // The panel is created under the canvas, so closing the canvas root removes the
                // panel together with the staged objects.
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
            // The MainCamera tag is what lets Camera.main find this camera.
            camera.tag = "MainCamera";
            camera.transform.SetParent(canvas, false);
            var controls = new GameObject("Controls");
            controls.transform.SetParent(canvas, false);
            controls.AddComponent<PlayerInput>();
            // PlayerData's Controls points at this object, which is destroyed with the canvas.
            Singleton<PlayerData>.Instance.Controls = controls;
            var symbols = new GameObject("Symbols");
            // Kept inactive while defaultParent is set by reflection, so the reparenter's Awake
            // and OnEnable run only with the field already filled.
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

        /// <summary>
        /// Destroys the root of the panel's hierarchy, which is the test's canvas, so the panel,
        /// camera, controls and symbols all go together.
        /// </summary>
        private static void Close(GameObject panel) => Object.DestroyImmediate(panel.transform.root.gameObject);

        /// <summary>
        /// Each real name is wrapped in a one-element array, the row shape that MemberData takes.
        /// </summary>
        public static IEnumerable<object[]> RealNames => PanelPrefabs.RealNames.Select(n => new object[] { n });

        [Theory]
        [MemberData(nameof(RealNames))]
        public async Task EachPanelOpensByItsRealName(string realName)
        {
            await OpenBook("Panels " + realName);
            (GameObject panel, List<string> errors) = Open(realName);
            try
            {
                // The null-conditional yields null when the panel has no PanelMetadata, so the
                // check fails by comparison instead of throwing.
                Assert.Equal(realName, panel.GetComponent<PanelMetadata>()?.RealName);
                // On failure, the message lists every logged error with its stack.
                Assert.True(errors.Count == 0, string.Join("\n\n", errors));
            }
            finally
            {
                Close(panel);
            }
        }

        /// <summary>A spark as the loader makes it (its actor, preview and metadata), added to the open chapter.</summary>
        private static T AddSpark<T>(string name) where T : Spark
        {
            var actor = new GameObject(name);
            var metadata = new SparkMetadata { Guid = Guid.NewGuid(), Name = name, Type = typeof(T).FullName };
            // A 4 by 4 texture stands in for the preview. The metadata's Type is T's full name,
            // and the cast throws if the spark built is not a T.
            var spark = (T)Spark.Construct(actor, new Texture2D(4, 4), metadata, null, null);
            Cache.LoadedSparks.Add(spark);
            return spark;
        }

        /// <summary>
        /// Passing true includes inactive children, so text in hidden list rows is read as well.
        /// </summary>
        private static IEnumerable<string> Texts(Transform t) => t.GetComponentsInChildren<TMP_Text>(true).Select(x => x.text);

        /// <summary>
        /// An empty entity type that gives the tests a spark to add.
        /// </summary>
        public class PanelLamp : Entity
        {
        }

        /// <summary>Runs a check against a panel opened on a fresh book, then closes it.</summary>
        private static async Task WithPanel(string realName, Action<GameObject> check)
        {
            await OpenBook("Binding " + realName);
            (GameObject panel, List<string> errors) = Open(realName);
            try
            {
                // Errors logged while the panel opens fail the test before the check runs.
                Assert.True(errors.Count == 0, string.Join("\n\n", errors));
                check(panel);
            }
            finally
            {
                Close(panel);
            }
        }

        [Fact]
        public Task TheChapterGraphShowsTheStartTheEndAndEachChapterOfTheBook() => WithPanel(PanelPrefabs.ChapterGraph, panel =>
        {
            // The nodes are the book's loaded chapters plus a start node and an end node, so a new
            // book with one chapter shows 3.
            Assert.Equal(Cache.LoadedChapters.Count + 2, panel.transform.Find("Graph View/Scale/Position/Nodes").childCount);
            Assert.Contains(Cache.SelectedChapter.Name, Texts(panel.transform.Find("Graph View")));
        });

        [Fact]
        public Task TheBehaviorGraphFollowsTheSelectedChapter() => WithPanel(PanelPrefabs.BehaviorGraph, panel =>
        {
            // The panel's own component is the single instance, which is why OpenBook destroys any
            // graph left open.
            Assert.Same(panel.GetComponent<BehaviorGraph>(), BehaviorGraph.Instance);
            Assert.Equal(Cache.SelectedChapter.Name, panel.transform.Find("Toolbar/Chapter Name").GetComponent<TMP_Text>().text);
        });

        [Fact]
        public Task TheInspectorShowsTheSelectedSparksTraits() => WithPanel(PanelPrefabs.TraitsInspector, panel =>
        {
            var lamp = AddSpark<PanelLamp>("Desk Lamp");
            Cache.SelectedSparks.Add(lamp);
            // The inspector is given three frames to pick up the new selection before its label
            // and trait controls are read.
            Player.Frames(3);
            Assert.Contains("Desk Lamp", panel.transform.Find("SelectedSparkControl/SelectedSparkLabel").GetComponent<TMP_Text>().text);
            Assert.NotEmpty(panel.transform.Find("Traits/Viewport/Content").GetComponentsInChildren<ParamControl>());
        });

        [Fact]
        public Task TheEntitiesPanelListsTheChaptersEntities() => WithPanel(PanelPrefabs.Entities, panel =>
        {
            AddSpark<PanelLamp>("Floor Lamp");
            Player.Frames(3);
            // The new lamp is added after the panel opens, so the list must pick it up within
            // three frames.
            Assert.Contains("Floor Lamp", Texts(panel.transform.Find("Entity List/Viewport/Content")));
        });

        [Fact]
        public Task TheSymbolsPanelListsTheChaptersSymbols() => WithPanel(PanelPrefabs.Symbols, panel =>
        {
            AddSpark<Symbol>("Score Label");
            Player.Frames(3);
            // A symbol spark shows in the Symbols list, a separate list from the entity sparks
            // above.
            Assert.Contains("Score Label", Texts(panel.transform.Find("Symbols List/Viewport/Content")));
        });

        [Fact]
        public Task TheConfigPanelListsTheChaptersConfigs() => WithPanel(PanelPrefabs.Config, panel =>
        {
            AddSpark<Music>("Theme Music");
            Player.Frames(3);
            // A Music spark is listed among the chapter's configs.
            Assert.Contains("Theme Music", Texts(panel.transform.Find("Config List/Viewport/Content")));
        });

        [Fact]
        public Task TheAssetBrowserShowsTheSparksFolders() => WithPanel(PanelPrefabs.AssetBrowser, panel =>
        {
            Player.Frames(3);
            // The folder list reads the spark folder that Stage creates.
            Assert.Contains("My Sparks", Texts(panel.transform.Find("Assets/Viewport/Content")));
        });

        [Fact]
        public Task AddingAStepShowsItInTheStepManager() => WithPanel(PanelPrefabs.StepManager, panel =>
        {
            panel.transform.Find("Hierarchy/Toolbar/Add Step").GetComponent<Button>().onClick.Invoke();
            Player.Frames(3);
            // One press gives exactly one row in the hierarchy and one card in the graph.
            Assert.Equal(1, panel.transform.Find("Hierarchy/Steps/Viewport/Content").GetComponentsInChildren<StepItemUI>().Length);
            Assert.Single(panel.transform.Find("Graph/Step Cards/Viewport/Content").GetComponentsInChildren<StepCardUI>());
        });

        [Fact]
        public Task ANewNoteIsListedInTheBookNotes() => WithPanel(PanelPrefabs.BookNotes, panel =>
        {
            panel.transform.Find("ButtonAdd").GetComponent<Button>().onClick.Invoke();
            panel.transform.Find("PanelAddNote/InputTextName").GetComponent<TMP_InputField>().text = "Ideas";
            // The note text field sits on the panel itself, not inside PanelAddNote.
            panel.transform.Find("InputTextNote").GetComponent<TMP_InputField>().text = "A lighthouse level";
            panel.transform.Find("PanelAddNote/ButtonCreateNote").GetComponent<Button>().onClick.Invoke();
            Player.Frames(2);
            // The dropdown is searched including inactive objects, and its options must include
            // the new note's name.
            Assert.Contains("Ideas", panel.GetComponentInChildren<TMP_Dropdown>(true).options.Select(o => o.text));
        });

        [Fact]
        public Task TheMapEditorRendersItsViewAndDeletesTheSelectedSpark() => WithPanel(PanelPrefabs.MapEditor, panel =>
        {
            // The map view draws into a RenderTexture shown by the panel's RawImage.
            Assert.IsType<RenderTexture>(panel.GetComponent<RawImage>().texture);
            var lamp = AddSpark<PanelLamp>("Street Lamp");
            Cache.SelectedSparks.Add(lamp);
            panel.transform.Find("Toolbar/Delete").GetComponent<Button>().onClick.Invoke();
            // No frames run between the click and the check, so Delete must remove the selected
            // spark from LoadedSparks at once.
            Assert.DoesNotContain(lamp, Cache.LoadedSparks);
        });

        [Fact]
        public Task TheHudEditorTakesTheSymbolsUnderItsCanvas() => WithPanel(PanelPrefabs.HudEditor, panel =>
        {
            // Opening the HUD editor moves the reparenter's Parent from the staged Symbols object
            // to the editor's Scaler/Content.
            Assert.Same(panel.transform.Find("Scaler/Content"), SymbolSparkReparenter.Instance.Parent);
        });

        [Fact]
        public Task TheMapExplorerFollowsTheBooksCameraSetting() => WithPanel(PanelPrefabs.MapExplorer, panel =>
        {
            // The toggle must be on exactly when the book's default camera setting is first
            // person.
            bool firstPerson = Cache.LoadedBook.DefaultCameraSetting == ValdeDor.Common.Utilities.Constants.PlayerCameraScheme.FirstPerson;
            Assert.Equal(firstPerson, panel.transform.Find("Toolbar/First Person").GetComponent<Toggle>().isOn);
        });
    }
}
