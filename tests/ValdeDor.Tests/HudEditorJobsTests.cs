/*
 * End-to-end jobs of the HUD editor, driven through Device text commands such as click, drag,
 * select, type, submit, key and screen, with frames stepped in between. Device.Execute returns an
 * empty string when a command succeeds, so most commands are asserted equal to "". Nearly every
 * test starts a new book, adds a UI container spark, opens the editor tab and drops symbols made
 * as spark packages in the local library's My Sparks folder. The helpers chain in that order:
 * SelectedTextOn calls OpenHudEditor, and DropText calls Drop, which calls MakePackage. Positions
 * are read from the TraitLocalPosition2D trait and sizes from the actor's RectTransform.
 */
using System;
using System.IO;
using System.Linq;
using Modalities.Content.HudEditor;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.SparkCreationUtility.Building;
using Xunit;
using static ValdeDor.Tests.BuilderRun;
using Object = UnityEngine.Object;
using FileLocations = ValdeDor.Common.Utilities.Constants.FileLocations;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The HUD editor's jobs from a book opened with the ribbon's New, driven through the
    /// device: choosing the UI container, dropping symbols from the asset browser onto it, moving,
    /// scaling, turning and nudging them with undo, the grid snap and the hidden-container warning.
    /// </summary>
    public class HudEditorJobsTests
    {
        /// <summary>
        /// Hierarchy paths the Device commands address. Frame is the selection box, whose Scale and
        /// Rotate children are dragged below, and Undo is the ribbon button.
        /// </summary>
        const string Hud = "Builder/Layout/Window/Main/Content/Panel Holder/HUD Editor(Clone)";
        const string Frame = Hud + "/Selection Box";
        const string Undo = "Builder/Ribbon/RibbonMenuRight/Undo";

        /// <summary>A spark package of the type in the local library (under the folder given), as the Spark Creation Utility leaves one.</summary>
        static string MakePackage<T>(string name, string folder, params SparkPackageGeneratedFile[] assets) where T : Spark
        {
            // A fresh Guid names the package file, so repeated names never overwrite each other on
            // disk.
            var metadata = new SparkMetadata { Guid = Guid.NewGuid(), Name = name, Type = typeof(T).FullName };
            // CreateDirectory makes the folder if it is missing and just returns it if it exists;
            // the path is the library folder, then the given folder, then the guid with the spark
            // extension.
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(FileLocations.Spark, folder)).FullName, metadata.Guid + FileExtensions.Spark);
            BuildSparkPackage(metadata, path, null, assets);
            return path;
        }

        static void OpenHudEditor()
        {
            // Two frames let the tab finish opening before the next command.
            Assert.Equal("", Device.Execute("click HUD Editor Tab"));
            Player.Frames(2);
        }

        /// <summary>A text symbol dragged from the browser's My Sparks folder onto the middle of the HUD editor.</summary>
        static TextViewer DropText(string name) => Drop<TextViewer>(name);

        static T Drop<T>(string name, params SparkPackageGeneratedFile[] assets) where T : Symbol
        {
            // The package is written before the folder tile is clicked, so the browser lists it
            // when it opens.
            MakePackage<T>(name, "My Sparks", assets);
            Assert.Equal("", Device.Execute("click " + Tile("My Sparks")));
            string tile = Tile(name);
            Assert.Equal("", DragOnto(tile, Hud));
            // Loading after the drop is asynchronous. Frames are stepped until a spark with this
            // name reaches the cache, then two more frames are run.
            FramesUntil(() => AssetCache.Instance.LoadedSparks.Any(s => s.Name == name));
            Player.Frames(2);
            // Single throws if two loaded sparks share the name, so names must be unique within a
            // test.
            return (T)AssetCache.Instance.LoadedSparks.Single(s => s.Name == name);
        }

        /// <summary>A HUD with a text symbol dropped on it, then selected with a click on it in the editor.</summary>
        static TextViewer SelectedTextOnTheHud() => SelectedTextOn<ScreenSpaceUISpark>();

        static TextViewer SelectedTextOn<T>() where T : Spark
        {
            LoadBuilderWithNewBook();
            AddSpark<T>("HUD");
            OpenHudEditor();
            TextViewer text = DropText("Score");
            // The click on the editor is expected to select the text just dropped there, as the
            // only selected spark.
            Assert.Equal("", Device.Execute("click " + Hud));
            Player.Frames(2);
            Assert.Same(text, Assert.Single(AssetCache.Instance.SelectedSparks));
            return text;
        }

        /// <summary>
        /// The trait value is read rather than the transform, so moves are checked as the stored
        /// position.
        /// </summary>
        static Vector2 Position(Symbol symbol) => symbol.GetTrait<TraitLocalPosition2D>().Value;

        /// <summary>
        /// The cast throws InvalidCastException if the actor's transform is not a RectTransform.
        /// </summary>
        static RectTransform Rect(Symbol symbol) => (RectTransform)symbol.Actor.transform;

        [Fact]
        public void ChoosingAContainerInTheDropdownOpensItForEditing()
        {
            LoadBuilderWithNewBook();
            var hud = AddSpark<ScreenSpaceUISpark>("HUD");
            var board = AddSpark<WorldSpaceUIContainer>("Notice Board");
            OpenHudEditor();
            var manager = Object.FindObjectOfType<UICanvasManager>();
            var canvas = Object.FindObjectOfType<HUDCanvas>();
            // On opening, the first container added, the HUD, is the active one.
            Assert.Same(hud, manager.ActiveUI);

            // Item 1 is the second container added, Notice Board; item 0 is the HUD.
            Assert.Equal("", Device.Execute("select " + Hud + "/Toolbar/UI Container 1"));
            Player.Frames(2);

            Assert.Same(board, manager.ActiveUI);
            Assert.Same(board.Actor.GetComponentInChildren<Canvas>(), canvas.ActiveCanvas);
            // The chosen container's canvas is moved to the UISelected layer while it is being
            // edited.
            Assert.Equal(LayerMask.NameToLayer("UISelected"), board.Actor.GetComponentInChildren<Canvas>().gameObject.layer);
            Assert.Contains("UI Container [dropdown 1 \"Notice Board\"]", Device.Execute("screen"));
        }

        [Fact]
        public void ASymbolDroppedFromTheBrowserJoinsTheOpenContainer()
        {
            LoadBuilderWithNewBook();
            var hud = AddSpark<ScreenSpaceUISpark>("HUD");
            OpenHudEditor();

            TextViewer text = DropText("Score");

            // Membership is checked three ways: the symbol's container, its transform parent and
            // the container's list of guids.
            Assert.Same(hud.Container, text.ContainedIn);
            Assert.Same(hud.Container.ContainerTransform, text.Actor.transform.parent);
            Assert.Contains(text.GuidInstance.ToString(), hud.SparkGuidsContained);
            // Leaving the editor and coming back keeps it in its container.
            Assert.Equal("", Device.Execute("click Map Editor Tab"));
            OpenHudEditor();
            Assert.Same(hud.Container.ContainerTransform, text.Actor.transform.parent);
        }

        [Fact]
        public void ASelectedImageSymbolListsItsImagesInTheInspectorAndTheOneChosenIsShown()
        {
            LoadBuilderWithNewBook();
            AddSpark<ScreenSpaceUISpark>("HUD");
            OpenHudEditor();
            ImageViewer sign = Drop<ImageViewer>("Sign",
                new SparkPackageGeneratedFile("Assets/A.png", new Texture2D(4, 4).EncodeToPNG()),
                new SparkPackageGeneratedFile("Assets/B.png", new Texture2D(6, 3).EncodeToPNG()));
            // The image symbol is selected only after it reports being initialized, so its image
            // traits exist for the inspector.
            FramesUntil(() => sign.IsInitialized == true);
            Assert.Equal("", Device.Execute("click " + Hud));
            Player.Frames(2);
            Assert.Same(sign, Assert.Single(AssetCache.Instance.SelectedSparks));
            const string ImageSelected = "Traits Inspector(Clone)/Traits/Viewport/Content/DynamicEnumControl(Clone)/Dropdown";
            // The images are listed by file name without folder or extension, and the first, A, is
            // chosen by default.
            Assert.Contains(ImageSelected + " [dropdown 0 \"A\"]", Device.Execute("screen"));

            Assert.Equal("", Device.Execute("select " + ImageSelected + " 1"));
            Player.Frames(2);

            var image = sign.GetTrait<TraitImageSelected>();
            Assert.Equal(1, image.Value.CurrentIndex);
            Assert.Equal(2, image.Value.DisplayNames.Count);
            // Width 6 proves the 6x3 B.png is the texture shown, not the 4x4 A.png.
            Assert.Equal(6, image.MainGraphic.mainTexture.width);
            Assert.Contains(ImageSelected + " [dropdown 1 \"B\"]", Device.Execute("screen"));
        }

        /// <summary>Text typed in the inspector for the selected text symbol, a Windows path, is shown as typed.</summary>
        [Fact]
        public void TextTypedInTheInspectorIsShownAsTyped()
        {
            TextViewer text = SelectedTextOnTheHud();
            const string Input = "Traits Inspector(Clone)/Traits/Viewport/Content/StringControl(Clone)#2/Input";

            // The verbatim string keeps the backslashes. The check below expects them shown
            // literally, not read as escapes.
            Assert.Equal("", Device.Execute("type " + Input + @" C:\users\docs"));
            Assert.Equal("", Device.Execute("submit " + Input));
            Player.Frames(2);

            Assert.Equal(@"C:\users\docs", text.Actor.GetComponentInChildren<TMP_Text>().text);
        }

        [Fact]
        public void DraggingTheSelectionFrameMovesTheSymbolAndUndoPutsItBack()
        {
            TextViewer text = SelectedTextOnTheHud();
            Vector2 start = Position(text);

            // A drag of 150 px right with no vertical movement must raise x and leave y untouched.
            Assert.Equal("", Device.Execute("drag " + Frame + " 150 0"));
            Player.Frames(2);
            Assert.True(Position(text).x > start.x);
            Assert.Equal(start.y, Position(text).y);

            Assert.Equal("", Device.Execute("click " + Undo));
            Player.Frames(2);
            // One undo restores the exact start position.
            Assert.Equal(start, Position(text));
        }

        [Fact]
        public void TheFramesCornerScalesAndItsTopTurnsTheSymbolEachUndone()
        {
            TextViewer text = SelectedTextOnTheHud();
            // The size is taken before any handle is dragged, so the final undo can be compared
            // with it exactly.
            Vector2 size = Rect(text).rect.size;

            Assert.Equal("", Device.Execute("drag " + Frame + "/Scale 40 40"));
            Player.Frames(2);
            Assert.True(Rect(text).rect.size.x > size.x);
            Assert.Equal("", Device.Execute("drag " + Frame + "/Rotate 100 -60"));
            Player.Frames(2);
            Assert.NotEqual(0f, text.GetTrait<TraitRotation1D>().Value);

            // Undo goes in reverse order: the first undo removes the rotation, the second the
            // scaling.
            Assert.Equal("", Device.Execute("click " + Undo));
            Player.Frames(2);
            Assert.Equal(0f, Rect(text).localEulerAngles.z);
            Assert.Equal("", Device.Execute("click " + Undo));
            Player.Frames(2);
            Assert.Equal(size, Rect(text).rect.size);
        }

        [Fact]
        public void ArrowKeysNudgeTheSelectionOneGridCellAndUndoTakesItBack()
        {
            TextViewer text = SelectedTextOnTheHud();
            Vector2 start = Position(text);

            Assert.Equal("", Device.Execute("key right"));
            Player.Frames(2);
            // A 1920 wide HUD has 32 columns: a cell is 60 wide.
            Assert.Equal(start + new Vector2(60, 0), Position(text));

            // The nudge is one undo step, so one click returns the symbol to its start.
            Assert.Equal("", Device.Execute("click " + Undo));
            Player.Frames(2);
            Assert.Equal(start, Position(text));
        }

        [Fact]
        public void MovesLandOnTheGridUntilSnapIsTurnedOff()
        {
            TextViewer text = SelectedTextOnTheHud();

            Assert.Equal("", Device.Execute("drag " + Frame + " 100 0"));
            Player.Frames(2);
            // With snap on, the 100 px drag must land on a multiple of 60; a remainder of -0 still
            // equals 0.
            Assert.Equal(0f, Position(text).x % 60f);

            Assert.Equal("", Device.Execute("click " + Hud + "/Toolbar/Snap To Grid"));
            // Clicking the toggle turns snap off, and the screen dump shows its state.
            Assert.Contains("Snap To Grid [toggle off]", Device.Execute("screen"));
            // After the snapped drag x is a multiple of 60, so an unsnapped 6 px nudge leaves a
            // remainder of 6, checked to three decimals.
            Assert.Equal("", Device.Execute("key right"));
            Player.Frames(2);
            // Without the grid a nudge is a tenth of a cell.
            Assert.Equal(6f, Position(text).x % 60f, 3);
        }

        [Fact]
        public void OnAWorldSpaceContainerTheFrameHandlesAndArrowsMoveByTheAmountsDraggedEachUndone()
        {
            TextViewer text = SelectedTextOn<WorldSpaceUIContainer>();
            Vector2 start = Position(text);
            Vector2 size = Rect(text).rect.size;
            // The editor shows the 1920 wide container 1920 px wide: 120 px are 120 of its units, two cells.
            Do("drag " + Frame + " 120 0");
            // The check is absolute, so the symbol is expected to start at x 0: 0 + 120 = 120,
            // within half a unit.
            Assert.Equal(120f, Position(text).x, 0.5f);
            Do("key right");
            // An arrow key then moves one 60-unit cell: 120 + 60 = 180.
            Assert.Equal(180f, Position(text).x, 0.5f);
            Do("drag " + Frame + "/Scale 60 60");
            // A 60 px scale drag is expected to grow the width by more than half.
            Assert.True(Rect(text).rect.size.x > size.x * 1.5f);
            Do("drag " + Frame + "/Rotate 100 -60");
            Assert.NotEqual(0f, text.GetTrait<TraitRotation1D>().Value);

            // Four undos reverse the four moves: rotation, scale, the nudge back to 120, then the
            // drag back to the start.
            Do("click " + Undo);
            Assert.Equal(0f, text.GetTrait<TraitRotation1D>().Value);
            Do("click " + Undo);
            Assert.Equal(size, Rect(text).rect.size);
            Do("click " + Undo);
            Assert.Equal(120f, Position(text).x, 0.5f);
            Do("click " + Undo);
            Assert.Equal(start.x, Position(text).x, 0.5f);
        }

        [Fact]
        public void AHiddenContainerOpensWithAWarningWhoseToggleShowsIt()
        {
            LoadBuilderWithNewBook();
            var board = AddSpark<WorldSpaceUIContainer>("Notice Board");
            // The container is hidden before the editor opens, so the editor meets it already
            // hidden.
            board.GetTrait<TraitVisible>().Value = false;

            OpenHudEditor();

            string screen = Device.Execute("screen");
            Assert.Contains("Editing Hidden UI", screen);
            Assert.Contains("'Notice Board' is not visible in the chapter.", screen);
            // While the container is hidden, the canvas edits a proxy instead.
            Assert.True(Object.FindObjectOfType<HUDCanvas>().IsUsingEditableProxy);
            // Show in the warning makes the container visible again, and the warning disappears
            // from the screen.
            Assert.Equal("", Device.Execute("click " + Hud + "/Toolbar/Hidden Container Warning/Show"));
            Player.Frames(2);
            Assert.True(board.GetTrait<TraitVisible>().Value);
            Assert.DoesNotContain("Hidden Container Warning", Device.Execute("screen"));
        }
    }
}
