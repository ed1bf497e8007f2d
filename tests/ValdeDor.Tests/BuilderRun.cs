using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValdeDor.Builder.Manager;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Start;
using ValdeDor.Start.Scenes;
using System.Reflection;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Builder.Modalities.Content.MapEditor;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive;
using ValdeDor.Common.Manager.Player;
using ValdeDor.SparkCreationUtility.Building;
using Xunit;
using Object = UnityEngine.Object;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Tests
{
    /// <summary>
    /// Runs the program's Builder scene (3) as a run of the program reaches it, for the job tests:
    /// each test boots the player as a new run does (the load hooks reset the statics), loads the scene and drives it through the device.
    /// </summary>
    static class BuilderRun
    {
        public const string Ribbon = "Builder/Ribbon/";

        public static Book Loaded => AssetCache.Instance.LoadedBook;

        /// <summary>Boots the player (load hooks, scene 0), then loads the Builder, which opens on a new book.</summary>
        public static string LoadBuilder()
        {
            Player.Paced = false;
            BuildSettings.Register();
            Player.Boot(typeof(Program).Assembly);
            // Landing routes on to Login in its first frames; the Builder is loaded after.
            Player.Frames(5);

            Player.Attach();
            Book before = Loaded;
            SceneManager.LoadScene(3);
            FramesUntil(() => !ReferenceEquals(before, Loaded) && !BookSessionController.IsBusy);
            Assert.True(Loaded.HasSerializationAuthority);
            Player.Frames(10);
            return Device.Execute("screen");
        }

        /// <summary>Loads the Builder and opens a new book from the ribbon.</summary>
        public static Book LoadBuilderWithNewBook()
        {
            LoadBuilder();
            return New();
        }

        /// <summary>The ribbon's New, confirmed: the default book opens as a new one.</summary>
        public static Book New()
        {
            Book before = Loaded;
            Assert.Equal("", Device.Execute("click " + Ribbon + "RibbonMenuLeft/New"));
            Player.Frames(2);
            Assert.Contains("Do you want to create a new book?", Device.Execute("screen"));
            ClickDialogButton("Yes");
            FramesUntil(() => !ReferenceEquals(before, Loaded) && !BookSessionController.IsBusy);
            Assert.NotSame(before, Loaded);
            return Loaded;
        }

        /// <summary>
        /// Presses the open dialog's button with the given label. The dialog's buttons are clones of one
        /// prefab and share a name: the device tells them apart by their index (`Dialog Button(Clone)#2`).
        /// </summary>
        public static void ClickDialogButton(string label)
        {
            Button button = GameObject.Find("Modal Dialogs").GetComponentsInChildren<Button>()
                .Last(b => b.GetComponentInChildren<TMP_Text>()?.text == label);
            Assert.Equal("", Device.Execute("click " + PathOf(button.transform)));
            Player.Frames(2);
        }

        /// <summary>The object's path as the device's screen shows it.</summary>
        public static string PathOf(Transform t) => Device.PathOf(t.gameObject);

        /// <summary>
        /// A spark of the given type made as the Spark Creation Utility makes one: a package in the
        /// local library (named by its guid, so the finder locates it again on restore), loaded and
        /// added to the open chapter. Effects lists the modifiers a Modifiers spark defines.
        /// </summary>
        public static T AddSpark<T>(string name, params Type[] effects) where T : Spark => AddSpark<T>(name, effects, default);

        public static T AddSpark<T>(string name, (string key, string value) keyVal) where T : Spark => AddSpark<T>(name, Type.EmptyTypes, keyVal);

        /// <summary>A spark whose package bundles the asset (e.g. an image viewer's image under Assets/).</summary>
        public static T AddSpark<T>(string name, SparkPackageGeneratedFile asset) where T : Spark => AddSpark<T>(name, Type.EmptyTypes, default, asset);

        static T AddSpark<T>(string name, Type[] effects, (string key, string value) keyVal, params SparkPackageGeneratedFile[] assets) where T : Spark
        {
            var metadata = new SparkMetadata { Guid = Guid.NewGuid(), Name = name, Type = typeof(T).FullName };
            metadata.Effects = effects.Select(effect => effect.FullName).ToArray();
            if (keyVal.key != null)
                metadata.KeyVals[keyVal.key] = keyVal.value;
            string path = Path.Combine(ValdeDor.Common.Utilities.Constants.FileLocations.Spark, metadata.Guid + ValdeDor.Common.Utilities.Constants.FileExtensions.Spark);
            SparkPackageSourceFile[] actor = null;
            if (typeof(Entity).IsAssignableFrom(typeof(T)))
            {
                // A metre cube as its model, exported as the utility exports one.
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                string model = Path.Combine(Path.GetTempPath(), metadata.Guid + ".glb");
                Export.BuildGeometry(cube, model).Wait();
                UnityEngine.Object.DestroyImmediate(cube);
                actor = new[] { new SparkPackageSourceFile(model, name + ".glb") };
            }

            BuildSparkPackage(metadata, path, actor, assets);
            foreach (var file in actor ?? Array.Empty<SparkPackageSourceFile>())
                File.Delete(file.SourcePath);
            var loading = AssetLoader.LoadSpark(path);
            FramesUntil(() => loading.IsCompleted);
            var spark = Assert.IsType<T>(loading.Result);
            AssetCache.Instance.LoadedSparks.Add(spark);
            return spark;
        }

        /// <summary>The asset finder reuses its file listing for a second: waiting that out lets it see the packages just made.</summary>
        public static void LetTheFinderSeeNewFiles() => System.Threading.Thread.Sleep(1100);

        public static string MySparks => Path.Combine(Application.persistentDataPath, "Assets", "Sparks", "My Sparks");

        /// <summary>A spark package of an entity (or of the given type), written to the folder.</summary>
        public static string MakeSparkPackage(string name, string folder, Type type = null) => MakePackage(folder, FileExtensions.Spark, new
        {
            Guid = Guid.NewGuid(),
            Name = name,
            Type = (type ?? typeof(Entity)).FullName,
            KeyVals = new Dictionary<string, string> { ["ColliderType"] = "Box" },
        });

        /// <summary>A package of the metadata, a preview and the files (name, bytes), written to the folder.</summary>
        public static string MakePackage(string folder, string extension, object metadata, params (string name, byte[] bytes)[] files)
        {
            string staging = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllBytes(Path.Combine(staging, "Preview.png"), new Texture2D(8, 8).EncodeToPNG());
            File.WriteAllText(Path.Combine(staging, "Metadata.txt"), JsonConvert.SerializeObject(metadata));
            foreach ((string name, byte[] bytes) in files)
                File.WriteAllBytes(Path.Combine(staging, name), bytes);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Guid.NewGuid() + extension);
            Assert.True(PackageArchiveWriter.Write(staging, path).IsSuccess);
            Directory.Delete(staging, true);
            return path;
        }

        /// <summary>The browser tile showing the label (tiles are clones of one prefab, told apart by the device's index).</summary>
        public static string Tile(string label)
        {
            FramesUntil(() => Tiles().Any(d => Label(d) == label));
            BrowserDisplay display = Tiles().First(d => Label(d) == label);
            return PathOf(display.transform);
        }

        public static BrowserDisplay[] Tiles() => Object.FindObjectsOfType<BrowserDisplay>().Where(d => d.gameObject.activeInHierarchy).ToArray();

        public static string Label(BrowserDisplay display) => display.GetComponentInChildren<TMP_InputField>()?.text is { Length: > 0 } text ? text : display.Name;

        public static Vector2 Centre(GameObject go)
        {
            var rect = (RectTransform)go.transform;
            return RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
        }

        /// <summary>Drags the object at the path onto the centre of the target, with the device's drag.</summary>
        public static string DragOnto(string path, string target)
        {
            Vector2 delta = Centre(Device.Find(target)) - Centre(Device.Find(path));
            return Device.Execute(FormattableString.Invariant($"drag {path} {delta.x} {delta.y}"));
        }

        /// <summary>The ribbon's Play, which starts play and stops it.</summary>
        public static void PressPlay()
        {
            // The session drops a second press within 0.3 s of real time.
            System.Threading.Thread.Sleep(350);
            Assert.Equal("", Device.Execute("click " + Ribbon + "Play Mode/Play"));
        }

        /// <summary>Play from the ribbon, answering No to saving the edits first.</summary>
        public static void Play()
        {
            PressPlay();
            Player.Frames(2);
            if (Device.Execute("screen").Contains("Save Book?"))
                ClickDialogButton("No");
            WaitIdle(true);
        }

        /// <summary>Frames until play has started or stopped, its transition and restore done.</summary>
        public static void WaitIdle(bool playing)
        {
            StateData state = Singleton<StateData>.Instance;
            FramesUntil(() => state.PlayModeActive == playing && !state.PlayModeTransitioning && !state.PlayModeRestorationPending);
        }

        /// <summary>A spark package built as the Spark Creation Utility builds one: the actor's files (if any), a preview and the assets.</summary>
        public static void BuildSparkPackage(SparkMetadata metadata, string path, SparkPackageSourceFile[] actor, params SparkPackageGeneratedFile[] assets)
        {
            var built = new SparkPackageBuilder().Build(new SparkPackageBuildRequest(metadata, path, actor,
                assets.Prepend(new SparkPackageGeneratedFile("Preview.png", new Texture2D(4, 4).EncodeToPNG())).ToArray()));
            Assert.True(built.IsSuccess, built.ErrorMessage);
        }

        /// <summary>A device command that must succeed, then two frames for its effects.</summary>
        public static void Do(string command)
        {
            Assert.Equal("", Device.Execute(command));
            Player.Frames(2);
        }

        /// <summary>Runs frames until the condition holds (the session's steps run on the player's thread).</summary>
        public static void FramesUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(20))
                Player.Frames(5);
        }
    }
}
