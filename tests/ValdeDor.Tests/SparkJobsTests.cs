using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using Newtonsoft.Json;
using TMPro;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.SparkCreationUtility.Building;
using ValdeDor.Builder.Modalities.EntitiesPanel;
using ValdeDor.Builder.Modalities.ConfigPanel;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Start.Scenes;
using ValdeDor.Start;
using Xunit;
using static ValdeDor.Tests.BuilderRun;
using Object = UnityEngine.Object;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;
using FileLocations = ValdeDor.Common.Utilities.Constants.FileLocations;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The spark jobs of the Builder, each from a book opened with the ribbon's New and
    /// driven through the device: drops from the asset browser onto the map editor, the entities panel
    /// and the inspector; selection; trait edits; cut, copy, paste and delete; and the entities, config
    /// and symbols panels, with their order and folded groups saved in the book.
    /// </summary>
    public class SparkJobsTests
    {
        const string Ribbon = "Builder/Ribbon/RibbonMenuLeft/";
        const string MapEditor = "Builder/Layout/Window/Main/Content/Panel Holder/Map Editor(Clone)";
        /// <summary>A map package as the map loader reads one: its metadata and its ground, a wide flat box, as a model.</summary>
        static string MakeMapPackage(string name)
        {
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.transform.localScale = new Vector3(1000f, 1f, 1000f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            string model = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".glb");
            Export.BuildGeometry(ground, model).Wait();
            Object.DestroyImmediate(ground);
            byte[] bytes = File.ReadAllBytes(model);
            File.Delete(model);
            return MakePackage(Path.Combine(FileLocations.Map, "My Maps"), FileExtensions.Map,
                new { Guid = Guid.NewGuid(), Name = name, Type = typeof(Map).FullName }, ("Ground.glb", bytes));
        }

        /// <summary>The map's tile dragged from the Map Browser's My Maps onto the map editor, which loads it.</summary>
        static void DropMap(string name)
        {
            Assert.Equal("", Device.Execute("click Map Browser Tab"));
            Assert.Equal("", Device.Execute("click " + Tile("My Maps")));
            Assert.Equal("", DragOnto(Tile(name), MapEditor));
            FramesUntil(() => AssetCache.Instance.Map.Name == name);
        }

        /// <summary>Each spark's tile dragged in turn from the Asset Browser's My Sparks onto the map editor: each spark placed is the one then selected.</summary>
        static Spark[] DropOnTheMapEditor(params string[] names)
        {
            Assert.Equal("", Device.Execute("click Asset Browser Tab"));
            Assert.Equal("", Device.Execute("click " + Tile("My Sparks")));
            return names.Select(name =>
            {
                Assert.Equal("", DragOnto(Tile(name), MapEditor));
                FramesUntil(() => AssetCache.Instance.SelectedSparks.Any(s => s.Name == name));
                return Assert.Single(AssetCache.Instance.SelectedSparks);
            }).ToArray();
        }

        /// <summary>
        /// A map dragged from the Maps browser onto the map editor shows its ground; a spark dragged from
        /// the asset browser onto it lands on the ground under the pointer and becomes the selection; the
        /// map dragged onto the map explorer loads there too.
        /// </summary>
        [Fact]
        public void ASparkDroppedFromTheBrowserOnTheMapEditorIsPlacedAndSelected()
        {
            string map = MakeMapPackage("Drop Field");
            string package = MakeSparkPackage("Drop Lamp", MySparks);
            LoadBuilderWithNewBook();
            DropMap("Drop Field");
            Assert.NotNull(AssetCache.Instance.Map.Actor.GetComponentInChildren<MeshCollider>());

            Spark spark = Assert.Single(DropOnTheMapEditor("Drop Lamp"));
            Assert.Equal("Drop Lamp", spark.Name);
            Assert.Contains(spark, AssetCache.Instance.LoadedSparks);
            // On the ground's top (y 0), raised by its altitude.
            Assert.True(spark.TryGetTrait<TraitAltitude>(out var altitude));
            Assert.Equal(altitude.Value, spark.Actor.transform.position.y, 3);
            Assert.True(UndoManager.HasUnsavedChanges);

            Map loaded = AssetCache.Instance.Map;
            Assert.Equal("", Device.Execute("click Map Browser Tab"));
            Assert.Equal("", Device.Execute("click Map Explorer Tab"));
            Assert.Equal("", DragOnto(Tile("Drop Field"), "Map Explorer(Clone)"));
            FramesUntil(() => AssetCache.Instance.Map != loaded);
            Assert.Equal("Drop Field", AssetCache.Instance.Map.Name);
            File.Delete(package);
            File.Delete(map);
        }

        /// <summary>
        /// A World Space UI container's canvas sits on its actor (no CanvasParent): dropped on the map it
        /// lands on the ground where a crate dropped there lands; its Canvas Size sizes it alone, and a
        /// spark placed before it and the one dropped beside it keep their metre size.
        /// </summary>
        [Fact]
        public void AContainerDroppedOnTheMapLandsThereAndItsCanvasSizeLeavesTheOtherSparksTheirSize()
        {
            string map = MakeMapPackage("Board Field");
            string package = MakeSparkPackage("Crate", MySparks);
            string boardPackage = MakeSparkPackage("Board", MySparks, typeof(WorldSpaceUIContainer));
            LoadBuilderWithNewBook();
            DropMap("Board Field");
            Spark early = AddSpark<Entity>("Early Crate");
            Spark[] dropped = DropOnTheMapEditor("Board", "Crate");
            var board = Assert.IsType<WorldSpaceUIContainer>(dropped[0]);
            Spark crate = dropped[1];

            Assert.True(board.TryGetTrait<TraitAltitude>(out var altitude));
            Assert.Equal(0f, altitude.Value, 3);
            Assert.Equal(crate.Actor.transform.position.x, board.Actor.transform.position.x, 3);
            Assert.Equal(crate.Actor.transform.position.z, board.Actor.transform.position.z, 3);

            board.CanvasResolution.Value = new Vector2(1000f, 562.5f);

            var canvas = (RectTransform)board.Actor.GetComponentInChildren<Canvas>().transform;
            Assert.Equal(1000f / 540f, canvas.rect.width * canvas.lossyScale.x, 3);
            foreach (Spark spark in new[] { early, crate })
            {
                Assert.Equal(Vector3.one, spark.Actor.transform.localScale);
                Assert.Equal(Vector3.one, spark.Actor.transform.lossyScale);
            }
            File.Delete(boardPackage);
            File.Delete(package);
            File.Delete(map);
        }

        /// <summary>A spark dragged from the browser onto the entities panel joins the open chapter and is listed there.</summary>
        [Fact]
        public void ASparkDroppedFromTheBrowserOnTheEntitiesPanelJoinsTheChapter()
        {
            string package = MakeSparkPackage("Listed Lamp", MySparks);
            LoadBuilderWithNewBook();

            DropFromMySparks<EntitiesPanel>("Listed Lamp", "Entities Tab");
            FramesUntil(() => AssetCache.Instance.LoadedSparks.Any(s => s.Name == "Listed Lamp"));
            Player.Frames(5);

            Assert.Contains(AssetCache.Instance.LoadedSparks, s => s.Name == "Listed Lamp");
            Assert.Contains("Listed Lamp", Device.Execute("screen").Split('\n').Where(line => line.Contains("Entities(Clone)")).Aggregate("", string.Concat));
            File.Delete(package);
        }

        /// <summary>A config dragged from the browser onto the config panel of the book the Builder opens on joins the chapter and is listed.</summary>
        [Fact]
        public void AConfigDroppedOnTheConfigPanelOfTheBookTheBuilderOpensOnIsListed()
        {
            string package = MakeSparkPackage("Drop Rules", MySparks, typeof(Modifiers));
            LoadBuilder();

            DropFromMySparks<ConfigPanel>("Drop Rules", "Config Tab");
            FramesUntil(() => ListedIn("Config(Clone)").Contains("Drop Rules"));

            Assert.Contains("Drop Rules", ListedIn("Config(Clone)"));
            File.Delete(package);
        }

        /// <summary>Opens My Sparks in the browser and the panel's tab, then drags the spark's tile onto the panel.</summary>
        static void DropFromMySparks<TPanel>(string spark, string tab) where TPanel : Component
        {
            Assert.Equal("", Device.Execute("click " + Tile("My Sparks")));
            string tile = Tile(spark);
            Assert.Equal("", Device.Execute("click " + tab));
            Player.Frames(2);
            Assert.Equal("", DragOnto(tile, PathOf(Object.FindObjectOfType<TPanel>().transform)));
        }

        /// <summary>
        /// An entity with a metre cube as its model (so a click in the map editor hits it), made as the
        /// Spark Creation Utility makes one and added to the open chapter.
        /// </summary>
        static Entity AddEntity(string name, Vector3 position = default)
        {
            var metadata = new SparkMetadata { Guid = Guid.NewGuid(), Name = name, Type = typeof(Entity).FullName };
            metadata.KeyVals["ColliderType"] = "Box";
            string path = Path.Combine(ValdeDor.Common.Utilities.Constants.FileLocations.Spark, metadata.Guid + FileExtensions.Spark);
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            string model = Path.Combine(Path.GetTempPath(), metadata.Guid + ".glb");
            Export.BuildGeometry(cube, model).Wait();
            Object.DestroyImmediate(cube);
            BuildSparkPackage(metadata, path, new[] { new SparkPackageSourceFile(model, name + ".glb") });
            File.Delete(model);
            var loading = AssetLoader.LoadSpark(path);
            FramesUntil(() => loading.IsCompleted);
            var entity = Assert.IsType<Entity>(loading.Result);
            AssetCache.Instance.LoadedSparks.Add(entity);
            entity.Actor.transform.position = position;
            return entity;
        }

        /// <summary>The entities panel's row showing the entity (rows are clones of one prefab, told apart by the device's index).</summary>
        static string Row(Spark spark)
        {
            EntitiesPanelInstance row = Object.FindObjectsOfType<EntitiesPanelInstance>().Single(r => r.gameObject.activeInHierarchy && r.SparkShown == spark);
            return PathOf(row.transform);
        }

        /// <summary>Holds shift (the Input System's keyboard state, as a held key would set it) across a frame.</summary>
        static void Shift(bool down)
        {
            typeof(UnityEngine.InputSystem.InputSystem).GetMethod("Queue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static,
                new[] { typeof(UnityEngine.InputSystem.InputControl), typeof(object) })
                .Invoke(null, new object[] { UnityEngine.InputSystem.Keyboard.current.leftShiftKey, down ? 1f : 0f });
            Player.Frame();
        }

        /// <summary>A click on a row of the entities panel selects its spark alone; shift-click in the map editor adds the spark under the pointer.</summary>
        [Fact]
        public void SparksAreSelectedByClickInTheEntitiesPanelAndAddedByShiftClickInTheMapEditor()
        {
            LoadBuilderWithNewBook();
            Entity crate = AddEntity("Crate");
            Entity barrel = AddEntity("Barrel", new Vector3(10f, 0f, 0f));
            Assert.Equal("", Device.Execute("click Entities Tab"));
            Player.Frames(2);

            Assert.Equal("", Device.Execute("click " + Row(crate)));
            Assert.Equal(new Spark[] { crate }, AssetCache.Instance.SelectedSparks);
            // The map editor's view is brought onto the crate, so a click at its middle hits it.
            Assert.Equal("", Device.Execute("click " + MapEditor + "/Toolbar/Zoom To Selected"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click " + Row(barrel)));
            Assert.Equal(new Spark[] { barrel }, AssetCache.Instance.SelectedSparks);

            Shift(true);
            Assert.Equal("", Device.Execute("click " + MapEditor));
            Shift(false);
            Assert.Equal(new Spark[] { barrel, crate }, AssetCache.Instance.SelectedSparks);
            Player.Frames(2);
            Assert.True(Object.FindObjectsOfType<EntitiesPanelInstance>().All(r => !r.gameObject.activeInHierarchy || r.Outline.gameObject.activeSelf));
        }

        static Entity[] Entities() => AssetCache.Instance.LoadedSparks.OfType<Entity>().ToArray();

        /// <summary>
        /// Copy (ctrl+c) and the ribbon's Paste add a copy of the selected spark; Cut and Paste put a copy in
        /// place of the original; the Delete key removes the selection, and Undo brings it back.
        /// </summary>
        [Fact]
        public void SparksAreCopiedCutAndPastedFromTheRibbonAndDeletedWithTheDeleteKey()
        {
            LoadBuilderWithNewBook();
            Entity crate = AddEntity("Crate");
            Assert.Equal("", Device.Execute("click Entities Tab"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click " + Row(crate)));
            // Paste finds the crate's package by its guid in the finder's listing of spark files, which
            // is reused for a second: one listed before the package was written doesn't hold it yet.
            System.Threading.Thread.Sleep(1000);

            Assert.Equal("", Device.Execute("key ctrl+c"));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Paste"));
            FramesUntil(() => Entities().Length == 2);
            Entity copy = Assert.Single(Entities(), e => e != crate);
            Assert.NotEqual(crate.GuidInstance, copy.GuidInstance);
            Assert.NotEqual(crate.NameInstance, copy.NameInstance);

            Assert.Equal("", Device.Execute("click " + Row(copy)));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Cut"));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Paste"));
            FramesUntil(() => !Entities().Contains(copy));
            Player.Frames(2);
            Entity moved = Assert.Single(Entities(), e => e != crate);
            Assert.NotSame(copy, moved);

            Assert.Equal("", Device.Execute("click " + Row(moved)));
            Assert.Equal("", Device.Execute("key Delete"));
            Player.Frames(2);
            Assert.Equal(new[] { crate }, Entities());
            Assert.Equal("", Device.Execute("click " + "Builder/Ribbon/RibbonMenuRight/Undo"));
            Player.Frames(2);
            Assert.Contains(moved, Entities());
        }

        const string Traits = "Traits Inspector(Clone)/Traits/Viewport/Content/";

        /// <summary>A trait edited in the inspector changes the selected spark; Undo puts the value back.</summary>
        [Fact]
        public void ATraitEditedInTheInspectorChangesTheSparkAndUndoPutsItBack()
        {
            LoadBuilderWithNewBook();
            Entity crate = AddEntity("Crate");
            Assert.Equal("", Device.Execute("click Entities Tab"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click " + Row(crate)));
            Assert.Equal("", Device.Execute("click Traits Inspector Tab"));
            // The controls take the traits' values when the inspector next polls them.
            FramesUntil(() => Device.Execute("screen").Contains("StringControl(Clone)/Input [input \"Crate\"]"));

            Assert.Equal("", Device.Execute("type " + Traits + "StringControl(Clone)/Input Lamp"));
            Assert.Equal("", Device.Execute("submit " + Traits + "StringControl(Clone)/Input"));
            Assert.Equal("Lamp", crate.NameInstance);
            Assert.Equal("", Device.Execute("click Builder/Ribbon/RibbonMenuRight/Undo"));
            Player.Frames(2);
            Assert.Equal("Crate", crate.NameInstance);
            FramesUntil(() => Device.Execute("screen").Contains("StringControl(Clone)/Input [input \"Crate\"]"));
            Assert.Contains("StringControl(Clone)/Input [input \"Crate\"]", Device.Execute("screen"));
        }

        /// <summary>A spark of the same type dropped from the browser onto the inspector takes the selected spark's place and its instance.</summary>
        [Fact]
        public void ASparkDroppedOnTheInspectorReplacesTheSelectedSpark()
        {
            string package = MakeSparkPackage("Other Lamp", MySparks);
            LoadBuilderWithNewBook();
            Entity crate = AddEntity("Crate", new Vector3(3f, 0f, 0f));
            Assert.True(SelectionUtility.TryAddSelectedSpark(crate));
            Assert.Equal("", Device.Execute("click " + Tile("My Sparks")));
            string tile = Tile("Other Lamp");
            Assert.Equal("", Device.Execute("click Traits Inspector Tab"));
            Player.Frames(2);

            Assert.Equal("", DragOnto(tile, PathOf(Object.FindObjectOfType<ValdeDor.Common.Utilities.UI.ParamControls.TraitsInspector>().transform)));
            FramesUntil(() => !AssetCache.Instance.LoadedSparks.Contains(crate));
            Player.Frames(5);

            Spark lamp = Assert.Single(AssetCache.Instance.LoadedSparks, s => s.Name == "Other Lamp");
            Assert.Equal(crate.GuidInstance, lamp.GuidInstance);
            Assert.Equal("Crate", lamp.NameInstance);
            File.Delete(package);
        }

        const string EntitiesPanelPath = "Entities(Clone)/";

        /// <summary>The names the entities panel lists, top to bottom.</summary>
        static string[] Listed() => Object.FindObjectsOfType<EntitiesPanelInstance>()
            .Where(r => r.gameObject.activeInHierarchy)
            .OrderBy(r => r.transform.parent.GetSiblingIndex()).ThenBy(r => r.transform.GetSiblingIndex())
            .Select(r => r.SparkShown.NameInstance).ToArray();

        /// <summary>
        /// The entities panel lists the chapter's entities A-Z, and its Sort button turns the order (undoably);
        /// typing in its filter lists only the names that match; a name typed into a row renames the entity
        /// and the row's eye hides it, each undoably.
        /// </summary>
        [Fact]
        public void TheEntitiesPanelSortsFiltersRenamesAndHidesItsEntities()
        {
            LoadBuilderWithNewBook();
            Entity crate = AddEntity("Crate");
            Entity anvil = AddEntity("Anvil");
            Entity barrel = AddEntity("Barrel");
            Assert.Equal("", Device.Execute("click Entities Tab"));
            Player.Frames(2);
            Assert.Equal(new[] { "Anvil", "Barrel", "Crate" }, Listed());

            Assert.Equal("", Device.Execute("click " + EntitiesPanelPath + "Sort"));
            Assert.Equal(new[] { "Crate", "Barrel", "Anvil" }, Listed());
            Assert.Equal("", Device.Execute("click Builder/Ribbon/RibbonMenuRight/Undo"));
            Player.Frames(2);
            Assert.Equal(new[] { "Anvil", "Barrel", "Crate" }, Listed());

            Assert.Equal("", Device.Execute("type " + EntitiesPanelPath + "Filter/Filter Input rr"));
            Assert.Equal("", Device.Execute("submit " + EntitiesPanelPath + "Filter/Filter Input"));
            Assert.Equal(new[] { "Barrel" }, Listed());
            Assert.Equal("", Device.Execute("type " + EntitiesPanelPath + "Filter/Filter Input A"));
            Assert.Equal(new[] { "Anvil", "Barrel", "Crate" }, Listed());

            Assert.Equal("", Device.Execute("type " + Row(barrel) + "/InstanceInputField Keg"));
            Assert.Equal("", Device.Execute("submit " + Row(barrel) + "/InstanceInputField"));
            Assert.Equal("Keg", barrel.NameInstance);
            Assert.Equal("", Device.Execute("click " + Row(crate) + "/Visible"));
            Assert.False(crate.GetTrait<ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits.TraitVisible>().Value);
            Assert.Contains(Row(crate) + "/Visible [toggle off]", Device.Execute("screen"));
            Assert.Equal("", Device.Execute("click Builder/Ribbon/RibbonMenuRight/Undo"));
            Assert.Equal("", Device.Execute("click Builder/Ribbon/RibbonMenuRight/Undo"));
            Player.Frames(2);
            Assert.True(crate.GetTrait<ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits.TraitVisible>().Value);
            Assert.Equal("Barrel", barrel.NameInstance);
            Assert.Contains(Row(barrel) + "/InstanceInputField [input \"Barrel\"]", Device.Execute("screen"));
        }

        /// <summary>The header of the entities panel's group with that label.</summary>
        static string GroupHeader(string label)
        {
            EntitiesPanelGroupInstance group = Object.FindObjectsOfType<EntitiesPanelGroupInstance>()
                .Single(g => g.gameObject.activeInHierarchy && g.GroupLabel == label && g.GetComponentInParent<EntitiesPanel>() != null);
            return PathOf(group.transform) + "/Header";
        }

        /// <summary>
        /// The entities panel's grouped view lists the entities under their type, whose header folds the
        /// group; the order and the folded groups are saved in the book and come back when it is opened.
        /// </summary>
        [Fact]
        public void TheEntitiesPanelGroupsByTypeAndItsOrderAndFoldedGroupsAreSavedInTheBook()
        {
            LoadBuilderWithNewBook();
            AddEntity("Anvil");
            AddEntity("Barrel");
            AddEntity("Crate");
            Assert.Equal("", Device.Execute("click Entities Tab"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click " + EntitiesPanelPath + "Grouped View"));
            Assert.Equal("", Device.Execute("click " + EntitiesPanelPath + "Sort"));
            Assert.Equal(new[] { "Crate", "Barrel", "Anvil" }, Listed());
            Assert.Contains("Entity (3)", Device.Execute("screen"));
            Assert.Equal("", Device.Execute("click " + GroupHeader("Entity")));
            Assert.Empty(Listed());

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + FileExtensions.Book);
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Save"));
            FramesUntil(() => BookSessionController.LocalPath == path && !UndoManager.HasUnsavedChanges && !BookSessionController.IsBusy);
            New();
            Assert.Empty(PanelBookState.Entities.GroupStates);
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Open"));
            FramesUntil(() => BookSessionController.LocalPath == path && !BookSessionController.IsBusy && Entities().Length == 3);
            Player.Frames(5);

            Assert.Empty(Listed());
            Assert.Equal("", Device.Execute("click " + GroupHeader("Entity")));
            Assert.Equal(new[] { "Crate", "Barrel", "Anvil" }, Listed());
            File.Delete(path);
        }

        /// <summary>A spark package of the type in the local library, named by its guid as the finder looks it up.</summary>
        static string MakeLibrarySpark<T>(string name, Guid guid) where T : Spark
        {
            var metadata = new SparkMetadata { Guid = guid, Name = name, Type = typeof(T).FullName };
            string path = Path.Combine(ValdeDor.Common.Utilities.Constants.FileLocations.Spark, metadata.Guid + FileExtensions.Spark);
            BuildSparkPackage(metadata, path, null);
            return path;
        }

        /// <summary>A spark of the type, made as the Spark Creation Utility makes one and added to the open chapter.</summary>
        static T AddSpark<T>(string name) where T : Spark
        {
            var loading = AssetLoader.LoadSpark(MakeLibrarySpark<T>(name, Guid.NewGuid()));
            FramesUntil(() => loading.IsCompleted);
            var spark = Assert.IsType<T>(loading.Result);
            AssetCache.Instance.LoadedSparks.Add(spark);
            return spark;
        }

        /// <summary>The names the config or symbols panel lists, top to bottom.</summary>
        static string[] ListedIn(string panel) => ItemRows(panel)
            .OrderBy(r => r.transform.parent.parent.GetSiblingIndex()).ThenBy(r => r.transform.GetSiblingIndex())
            .Select(r => r.SparkShown.NameInstance).ToArray();

        static SparkTypeListPanelInstance[] ItemRows(string panel) => Object.FindObjectsOfType<SparkTypeListPanelInstance>()
            .Where(r => r.gameObject.activeInHierarchy && PathOf(r.transform).Contains("/" + panel + "/")).ToArray();

        /// <summary>The config or symbols panel's row showing the spark.</summary>
        static string ItemRow(string panel, Spark spark)
        {
            SparkTypeListPanelInstance row = ItemRows(panel).Single(r => r.SparkShown == spark);
            return PathOf(row.transform);
        }

        /// <summary>
        /// The config panel groups the configs by type; a click on a row selects its config; out of the
        /// grouped view Sort turns the order and the filter lists the names that match; a name typed into a
        /// row renames the config, and its close button removes it from the chapter.
        /// </summary>
        [Fact]
        public void TheConfigPanelGroupsSelectsSortsFiltersRenamesAndClosesConfigs()
        {
            LoadBuilderWithNewBook();
            var tune = AddSpark<Music>("Tune");
            var bell = AddSpark<Audio>("Bell");
            var drum = AddSpark<Audio>("Drum");
            Assert.Equal("", Device.Execute("click Config Tab"));
            Player.Frames(2);
            string screen = Device.Execute("screen");
            Assert.Contains("Audio (2)", screen);
            Assert.Contains("Music (1)", screen);

            Assert.Equal("", Device.Execute("click " + ItemRow("Config(Clone)", tune)));
            Assert.Equal(new Spark[] { tune }, AssetCache.Instance.SelectedSparks);

            Assert.Equal("", Device.Execute("click Config(Clone)/Grouped View"));
            Assert.Equal(new[] { "Bell", "Drum", "Tune" }, ListedIn("Config(Clone)"));
            Assert.Equal("", Device.Execute("click Config(Clone)/Sort"));
            Assert.Equal(new[] { "Tune", "Drum", "Bell" }, ListedIn("Config(Clone)"));
            Assert.Equal("", Device.Execute("type Config(Clone)/Filter/Filter Input dr"));
            Assert.Equal("", Device.Execute("submit Config(Clone)/Filter/Filter Input"));
            Assert.Equal(new[] { "Drum" }, ListedIn("Config(Clone)"));
            Assert.Equal("", Device.Execute("type Config(Clone)/Filter/Filter Input U"));
            Assert.Equal("", Device.Execute("submit Config(Clone)/Filter/Filter Input"));
            Assert.Equal(new[] { "Tune", "Drum" }, ListedIn("Config(Clone)"));

            Assert.Equal("", Device.Execute("type " + ItemRow("Config(Clone)", drum) + "/NameInput Gong"));
            Assert.Equal("", Device.Execute("submit " + ItemRow("Config(Clone)", drum) + "/NameInput"));
            Assert.Equal("Gong", drum.NameInstance);
            Assert.Equal("", Device.Execute("click " + ItemRow("Config(Clone)", tune) + "/Close"));
            Player.Frames(2);
            Assert.DoesNotContain(tune, AssetCache.Instance.LoadedSparks);
            Assert.DoesNotContain("Tune", ListedIn("Config(Clone)"));
        }

        /// <summary>
        /// The symbols panel groups the symbols by their UI container ("Unassigned" without one); its sorted
        /// order and folded groups are saved in the book and come back when it is opened.
        /// </summary>
        [Fact]
        public void TheSymbolsPanelOrderAndFoldedGroupsAreSavedInTheBook()
        {
            LoadBuilderWithNewBook();
            AddSpark<TextViewer>("Alpha");
            AddSpark<TextViewer>("Beta");
            Assert.Equal("", Device.Execute("click Symbols Tab"));
            Player.Frames(2);
            Assert.Equal(new[] { "Alpha", "Beta" }, ListedIn("Symbols(Clone)"));
            Assert.Equal("", Device.Execute("click Symbols(Clone)/Sort"));
            Assert.Equal(new[] { "Beta", "Alpha" }, ListedIn("Symbols(Clone)"));
            Assert.Contains("Unassigned (2)", Device.Execute("screen"));
            Assert.Equal("", Device.Execute("click " + SymbolsGroupHeader("Unassigned")));
            Assert.Empty(ListedIn("Symbols(Clone)"));

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + FileExtensions.Book);
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Save"));
            FramesUntil(() => BookSessionController.LocalPath == path && !UndoManager.HasUnsavedChanges && !BookSessionController.IsBusy);
            New();
            Assert.Empty(PanelBookState.Symbols.GroupStates);
            LetTheFinderSeeNewFiles();
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Open"));
            FramesUntil(() => BookSessionController.LocalPath == path && !BookSessionController.IsBusy && AssetCache.Instance.LoadedSparks.OfType<TextViewer>().Count() == 2);
            Player.Frames(5);

            Assert.Empty(ListedIn("Symbols(Clone)"));
            Assert.Equal("", Device.Execute("click " + SymbolsGroupHeader("Unassigned")));
            Assert.Equal(new[] { "Beta", "Alpha" }, ListedIn("Symbols(Clone)"));
            File.Delete(path);
        }

        static string SymbolsGroupHeader(string label)
        {
            EntitiesPanelGroupInstance group = Object.FindObjectsOfType<EntitiesPanelGroupInstance>()
                .Single(g => g.gameObject.activeInHierarchy && g.GroupLabel == label && g.GetComponentInParent<SymbolsPanel>() != null);
            return PathOf(group.transform) + "/Header";
        }

        /// <summary>
        /// In the entities panel's Create Group mode the ticked entities, with a name, become the members of
        /// a new group spark (the library's group spark) of that name.
        /// </summary>
        [Fact]
        public void TheEntitiesPanelMakesAGroupOfTheTickedEntities()
        {
            LoadBuilderWithNewBook();
            MakeLibrarySpark<ValdeDor.Common.Assets.Types.Sparks.Configs.Group>("Spark Group", Guid.Parse("fd98db91-2cf6-425e-88fd-ceaa6eeb3b79"));
            LetTheFinderSeeNewFiles();
            Entity anvil = AddEntity("Anvil");
            Entity barrel = AddEntity("Barrel");
            AddEntity("Crate");
            Assert.Equal("", Device.Execute("click Entities Tab"));
            Player.Frames(2);

            Assert.Equal("", Device.Execute("click " + EntitiesPanelPath + "Create Group"));
            Assert.Equal("", Device.Execute("click " + Row(anvil) + "/Select"));
            Assert.Equal("", Device.Execute("click " + Row(barrel) + "/Select"));
            Assert.Equal("", Device.Execute("type " + EntitiesPanelPath + "CreateGroupControls/NewGroupName Props"));
            Assert.Equal("", Device.Execute("click " + EntitiesPanelPath + "CreateGroupControls/Create"));
            FramesUntil(() => AssetCache.Instance.LoadedSparks.OfType<ValdeDor.Common.Assets.Types.Sparks.Configs.Group>().Any());

            var group = Assert.Single(AssetCache.Instance.LoadedSparks.OfType<ValdeDor.Common.Assets.Types.Sparks.Configs.Group>());
            Assert.Equal("Props", group.NameInstance);
            Assert.Equal("Props", group.GroupName);
            Assert.Equal(new[] { anvil, barrel }.Select(e => e.GuidInstance.ToString()).OrderBy(g => g), group.GetGroupedGuids().OrderBy(g => g));
            Assert.DoesNotContain(EntitiesPanelPath + "CreateGroupControls", Device.Execute("screen"));
        }
    }
}
