using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Utilities;
using Xunit;
using static ValdeDor.Tests.BuilderRun;
using Object = UnityEngine.Object;
using Constants = ValdeDor.Common.Utilities.Constants;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The asset browser's jobs, each from the Builder on a new book as a signed-in Pro
    /// user, driven through the device: folders and breadcrumbs, the search index, rename, move by
    /// drop, delete (refused for a spark the open book uses), linked folders, import and export, and a refused import.
    /// </summary>
    public class AssetBrowserJobsTests : ServerRun
    {
        public AssetBrowserJobsTests() : base("browser")
        {
        }

        const string Browser = "Builder/Layout/Window/Main/Lower/Browser/Panel Holder/Asset Browser(Clone)/";
        /// <summary>The Builder as a user signed in with an account reaches it (the edition the browser's Export asks for), on a new book.</summary>
        void LoadAsProUser()
        {
            SignIn("browser@example.com");
            LoadBuilderWithNewBook();
        }

        static string Screen() => Device.Execute("screen");

        /// <summary>The breadcrumb showing the folder's name.</summary>
        static string Crumb(string name)
        {
            TMP_Text crumb = Device.Find(Browser + "Breadcrumbs").GetComponentsInChildren<TMP_Text>().Last(t => t.text == name);
            return PathOf(crumb.transform);
        }

        static string Open(string folder)
        {
            string result = Device.Execute("click " + Tile(folder));
            Player.Frames(5);
            return result;
        }

        /// <summary>Add Folder makes a new folder in My Sparks; opening it adds it to the breadcrumbs, whose earlier crumb leads back.</summary>
        [Fact]
        public void AddedFolderOpensAndTheBreadcrumbsLeadBack()
        {
            LoadAsProUser();
            Assert.Equal("", Open("My Sparks"));

            Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Add Folder"));
            Assert.True(Directory.Exists(Path.Combine(MySparks, "New Folder")));
            Assert.Equal("", Open("New Folder"));
            Assert.Equal(new[] { "Sparks", "/", "My Sparks", "/", "New Folder" },
                Device.Find(Browser + "Breadcrumbs").GetComponentsInChildren<TMP_Text>().Select(t => t.text));

            Assert.Equal("", Device.Execute("click " + Crumb("My Sparks")));
            Player.Frames(5);
            Assert.Contains(Tiles(), d => Label(d) == "New Folder");
            Directory.Delete(Path.Combine(MySparks, "New Folder"));
            Assert.Equal(new[] { "Sparks", "/", "My Sparks" },
                Device.Find(Browser + "Breadcrumbs").GetComponentsInChildren<TMP_Text>().Select(t => t.text));
        }

        /// <summary>The rebuilt index finds a spark by name from the top folder, though it lies two folders down.</summary>
        [Fact]
        public void SearchFindsASparkInASubfolderThroughTheIndex()
        {
            LoadAsProUser();
            MakeSparkPackage("Harbour Beacon", Path.Combine(MySparks, "Lights"));
            Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Refresh Index"));
            FramesUntil(() => Device.Find(Browser + "Toolbar/Search").GetComponent<TMP_InputField>().interactable);

            Assert.Equal("", Device.Execute("type " + Browser + "Toolbar/Search beacon"));
            Assert.Equal("", Device.Execute("submit " + Browser + "Toolbar/Search"));

            Tile("Harbour Beacon");
            Assert.DoesNotContain(Tiles(), d => Label(d) == "My Sparks");
            Directory.Delete(Path.Combine(MySparks, "Lights"), true);
        }

        /// <summary>With nothing in the library to index, the rebuilt index still frees the search bar.</summary>
        [Fact]
        public void AnEmptyLibrarysIndexFreesTheSearchBar()
        {
            LoadAsProUser();
            string[] library = { Constants.FileLocations.Spark, Constants.FileLocations.Map };
            foreach (string folder in library)
            {
                Directory.Move(folder, folder + ".aside");
                Directory.CreateDirectory(folder);
            }

            try
            {
                Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Refresh Index"));
                var search = Device.Find(Browser + "Toolbar/Search").GetComponent<TMP_InputField>();
                FramesUntil(() => search.interactable);
                Assert.True(search.interactable);
                Assert.Equal("Search...", ((TMP_Text)search.placeholder).text);
            }
            finally
            {
                foreach (string folder in library)
                {
                    Directory.Delete(folder, true);
                    Directory.Move(folder + ".aside", folder);
                }
            }
        }

        /// <summary>A spark's name edited on its tile is written into its package.</summary>
        [Fact]
        public void RenamingATileRenamesTheSparkInItsPackage()
        {
            string package = MakeSparkPackage("Old Lamp", MySparks);
            LoadAsProUser();
            Open("My Sparks");
            string field = Tile("Old Lamp") + "/LabelInputField";

            Assert.Equal("", Device.Execute("click " + field));
            Assert.Equal("", Device.Execute("type " + field + " Street Lamp"));
            Assert.Equal("", Device.Execute("submit " + field));

            FramesUntil(() => PreviewName(package) == "Street Lamp");
            Assert.Equal("Street Lamp", PreviewName(package));
            File.Delete(package);
        }

        static string PreviewName(string package) =>
            AssetLoader.LoadPreview(package).Result?.Metadata.Name;

        /// <summary>A spark tile dropped on a folder tile moves the package into that folder.</summary>
        [Fact]
        public void DroppingASparkOnAFolderMovesIt()
        {
            string package = MakeSparkPackage("Moving Lamp", MySparks);
            Directory.CreateDirectory(Path.Combine(MySparks, "Shelf"));
            LoadAsProUser();
            Open("My Sparks");

            string lamp = Tile("Moving Lamp"), shelf = Tile("Shelf");
            // The smallest icons, so the folder and the spark lie side by side in view.
            Assert.Equal("", Device.Execute("drag " + Browser + "Toolbar/Icon Size/Handle Slide Area/Handle -1000 0"));
            LayOutTiles();

            Assert.Equal("", DragOnto(lamp, shelf));

            Assert.False(File.Exists(package));
            Assert.True(File.Exists(Path.Combine(MySparks, "Shelf", Path.GetFileName(package))));
            FramesUntil(() => !Tiles().Any(d => Label(d) == "Moving Lamp"));
            Assert.DoesNotContain(Tiles(), d => Label(d) == "Moving Lamp");
            Directory.Delete(Path.Combine(MySparks, "Shelf"), true);
        }

        /// <summary>
        /// Lays the tiles out as the browser's grid does, cells of its cell size left to right from the
        /// top left; the stand-in's layout groups leave rects as set, so the tiles would otherwise overlap.
        /// </summary>
        static void LayOutTiles()
        {
            var grid = Device.Find(Browser + "Assets/Viewport/Content").GetComponent<UnityEngine.UI.GridLayoutGroup>();
            var content = (RectTransform)grid.transform;
            int columns = Mathf.Max(1, Mathf.FloorToInt(content.rect.width / grid.cellSize.x));
            int index = 0;
            foreach (Transform tile in grid.transform)
            {
                if (!tile.gameObject.activeSelf)
                    continue;
                var rect = (RectTransform)tile;
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = grid.cellSize;
                rect.anchoredPosition = new Vector2(index % columns * grid.cellSize.x, -(index / columns) * grid.cellSize.y);
                index++;
            }
        }

        /// <summary>Delete asks first, then removes the package and its tile.</summary>
        [Fact]
        public void DeleteAsksThenRemovesTheSpark()
        {
            string spare = MakeSparkPackage("Spare Lamp", MySparks);
            LoadAsProUser();
            Open("My Sparks");

            Assert.Equal("", Device.Execute("click " + Tile("Spare Lamp") + "/DeleteButton"));
            Player.Frames(2);
            Assert.Contains("Are you sure you want to delete Spare Lamp?", Screen());
            ClickDialogButton("YES");

            Assert.False(File.Exists(spare));
            FramesUntil(() => !Tiles().Any(d => Label(d) == "Spare Lamp"));
            Assert.DoesNotContain(Tiles(), d => Label(d) == "Spare Lamp");
        }

        /// <summary>Delete of a spark the open book uses is refused with the reason, and the package stays.</summary>
        [Fact]
        public void DeletingASparkTheOpenBookUsesIsRefused()
        {
            string package = MakeSparkPackage("Used Lamp", MySparks);
            LoadAsProUser();
            Open("My Sparks");
            Assert.Equal("", DragOnto(Tile("Used Lamp"), "Builder/Layout/Window/Main/Content/Panel Holder/Map Editor(Clone)"));
            FramesUntil(() => AssetCache.Instance.LoadedSparks.Any(s => s.Name == "Used Lamp") && !BrowserUtility.HasPendingAuthoringImports);

            Assert.Equal("", Device.Execute("click " + Tile("Used Lamp") + "/DeleteButton"));
            Player.Frames(2);
            Assert.Contains("This Spark is used in the open book and cannot be deleted.", Screen());
            Assert.DoesNotContain("Are you sure you want to delete", Screen());
            Assert.True(File.Exists(package));
            File.Delete(package);
        }

        /// <summary>Link Folder brings an outside folder in as a linked folder holding its sparks.</summary>
        [Fact]
        public void LinkedFolderShowsTheOutsideFoldersSparks()
        {
            string outside = Path.Combine(Path.GetTempPath(), "Linked " + Guid.NewGuid().ToString("N")[..8]);
            MakeSparkPackage("Outside Lamp", outside);
            LoadAsProUser();
            Open("My Sparks");

            Assert.Equal("", Device.Execute("file " + outside));
            Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Link Folder"));

            Assert.True(SyncWatchdog.IsSyncLink(Path.Combine(MySparks, Path.GetFileName(outside))));
            Open(Path.GetFileName(outside));
            Tile("Outside Lamp");
            Directory.Delete(outside, true);
            Directory.Delete(Path.Combine(MySparks, Path.GetFileName(outside)), true);
        }

        /// <summary>Import copies a package into My Sparks, where it shows; Export writes the selected spark's package where the user chose.</summary>
        [Fact]
        public void ImportedSparkShowsInMySparksAndExportsBack()
        {
            string outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string package = MakeSparkPackage("Imported Lamp", outside);
            LoadAsProUser();

            Assert.Equal("", Device.Execute("file " + package));
            Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Import"));
            // An import is named by the spark's Guid.
            string imported = Path.Combine(MySparks, AssetLoader.LoadPreview(package).Result.Metadata.Guid + FileExtensions.Spark);
            FramesUntil(() => File.Exists(imported));

            Assert.Equal("", Device.Execute("click " + Tile("Imported Lamp")));
            string exported = Path.Combine(outside, "Exported" + FileExtensions.Spark);
            Assert.Equal("", Device.Execute("file " + exported));
            Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Export"));

            Assert.Equal(File.ReadAllBytes(imported), File.ReadAllBytes(exported));
            Directory.Delete(outside, true);
            File.Delete(imported);
        }

        /// <summary>A file that is no spark package is refused on import, and the dialog gives the reason.</summary>
        [Fact]
        public void ARefusedPackageIsReportedWithItsReason()
        {
            string broken = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + FileExtensions.Spark);
            File.WriteAllText(broken, "not a package");
            LoadAsProUser();
            int sparks = Directory.GetFiles(MySparks).Length;

            Assert.Equal("", Device.Execute("file " + broken));
            Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Import"));
            FramesUntil(() => Screen().Contains("Some files couldn't be imported"));

            // The dialog names the file under the heading of its reason.
            string reason = PackageRejectionReporter.BuildBody(new[] { new PackageRejection(broken, PackageAdmissionService.Admit(broken)) }).Split('\n')[0];
            Assert.Contains(reason, Screen());
            Assert.Contains(Path.GetFileName(broken), Screen());
            Assert.Equal(sparks, Directory.GetFiles(MySparks).Length);
            File.Delete(broken);
        }
    }
}
