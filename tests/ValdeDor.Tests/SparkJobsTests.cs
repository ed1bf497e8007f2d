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
using ValdeDor.Builder.Modalities.EntitiesPanel;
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

namespace ValdeDor.Tests
{
    /// <summary>
    /// The spark jobs of the Builder (issue 22), each from a book opened with the ribbon's New and
    /// driven through the device: drops from the asset browser onto the map editor and entities panel.
    /// </summary>
    public class SparkJobsTests
    {
        const string Ribbon = "Builder/Ribbon/RibbonMenuLeft/";
        const string MapEditor = "Builder/Layout/Window/Main/Content/Panel Holder/Map Editor(Clone)";
        /// <summary>A spark package of an entity in the browser's My Sparks folder, as Import or Create would leave it.</summary>
        static string MakeSparkPackage(string name)
        {
            string staging = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllBytes(Path.Combine(staging, "Preview.png"), new Texture2D(8, 8).EncodeToPNG());
            File.WriteAllText(Path.Combine(staging, "Metadata.txt"), JsonConvert.SerializeObject(new
            {
                Guid = Guid.NewGuid(),
                Name = name,
                Type = typeof(Entity).FullName,
                KeyVals = new Dictionary<string, string> { ["ColliderType"] = "Box" },
            }));
            string folder = Path.Combine(Application.persistentDataPath, "Assets", "Sparks", "My Sparks");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Guid.NewGuid() + FileExtensions.Spark);
            Assert.True(PackageArchiveWriter.Write(staging, path).IsSuccess);
            Directory.Delete(staging, true);
            return path;
        }

        /// <summary>The browser tile showing the label; tiles are clones of one prefab, so it is named for the device first.</summary>
        static string Tile(string label)
        {
            FramesUntil(() => Tiles().Any(d => Label(d) == label));
            BrowserDisplay display = Tiles().First(d => Label(d) == label);
            display.gameObject.name = label;
            return PathOf(display.transform);
        }

        static BrowserDisplay[] Tiles() => Object.FindObjectsOfType<BrowserDisplay>().Where(d => d.gameObject.activeInHierarchy).ToArray();

        static string Label(BrowserDisplay display) => display.GetComponentInChildren<TMP_InputField>()?.text is { Length: > 0 } text ? text : display.Name;

        static Vector2 Centre(GameObject go)
        {
            var rect = (RectTransform)go.transform;
            return RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
        }

        /// <summary>Drags the object at the path onto the centre of the target, with the device's drag.</summary>
        static string DragOnto(string path, string target)
        {
            Vector2 delta = Centre(Device.Find(target)) - Centre(Device.Find(path));
            return Device.Execute(FormattableString.Invariant($"drag {path} {delta.x} {delta.y}"));
        }

        /// <summary>The ground of the map, which a drop places the spark on.</summary>
        static void Ground()
        {
            var ground = new GameObject("Ground");
            ground.AddComponent<BoxCollider>().size = new Vector3(100000f, 1f, 100000f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
        }

        /// <summary>A spark dragged from the browser onto the map editor lands on the ground under the pointer and becomes the selection.</summary>
        [Fact]
        public void ASparkDroppedFromTheBrowserOnTheMapEditorIsPlacedAndSelected()
        {
            string package = MakeSparkPackage("Drop Lamp");
            LoadBuilderWithNewBook();
            Ground();
            Assert.Equal("", Device.Execute("click " + Tile("My Sparks")));

            Assert.Equal("", DragOnto(Tile("Drop Lamp"), MapEditor));
            FramesUntil(() => AssetCache.Instance.SelectedSparks.Any(s => s.Name == "Drop Lamp"));

            Spark spark = Assert.Single(AssetCache.Instance.SelectedSparks);
            Assert.Equal("Drop Lamp", spark.Name);
            Assert.Contains(spark, AssetCache.Instance.LoadedSparks);
            Assert.True(UndoManager.HasUnsavedChanges);
            File.Delete(package);
        }

        /// <summary>A spark dragged from the browser onto the entities panel joins the open chapter and is listed there.</summary>
        [Fact]
        public void ASparkDroppedFromTheBrowserOnTheEntitiesPanelJoinsTheChapter()
        {
            string package = MakeSparkPackage("Listed Lamp");
            LoadBuilderWithNewBook();
            Assert.Equal("", Device.Execute("click " + Tile("My Sparks")));
            string tile = Tile("Listed Lamp");
            Assert.Equal("", Device.Execute("click Entities Tab"));
            Player.Frames(2);

            Assert.Equal("", DragOnto(tile, PathOf(Object.FindObjectOfType<EntitiesPanel>().transform)));
            FramesUntil(() => AssetCache.Instance.LoadedSparks.Any(s => s.Name == "Listed Lamp"));
            Player.Frames(5);

            Assert.Contains(AssetCache.Instance.LoadedSparks, s => s.Name == "Listed Lamp");
            Assert.Contains("Listed Lamp", Device.Execute("screen").Split('\n').Where(line => line.Contains("Entities(Clone)")).Aggregate("", string.Concat));
            File.Delete(package);
        }
    }
}
