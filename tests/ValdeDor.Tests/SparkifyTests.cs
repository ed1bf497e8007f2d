using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.Host;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.SparkCreationUtility.Building;
using ValdeDor.SparkCreationUtility.Controls;
using ValdeDor.SparkCreationUtility.Utilities;
using ValdeDor.SparkCreationUtility.Settings;
using ValdeDor.Builder.Manager;
using ValdeDor.Start.Scenes;
using Bonfire.CAS.Core;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Utilities;
using Xunit;
using Constants = ValdeDor.Common.Utilities.Constants;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Tests
{
    public class SparkifyTests : ServerRun
    {
        public SparkifyTests() : base("sparkify")
        {
        }

        /// <summary>
        /// The dialog is driven as its tiles and sections drive it: a template is chosen, the
        /// actor section gives the model and the info section the preview; the Create button's
        /// steps then build the package, which loads back as a spark of the chosen type.
        /// </summary>
        [Fact]
        public async Task ATemplateWithAModelAnImageAndAScriptBuildsASparkThatLoadsAsTheChosenType()
        {
            Player.Paced = false;
            BuildSettings.Register();
            var templateName = "Probe Lamp " + Guid.NewGuid().ToString("N")[..8];
            var template = Path.Combine(Application.persistentDataPath, "Assets", "Templates", templateName);
            Directory.CreateDirectory(Path.Combine(template, "Assets"));
            Directory.CreateDirectory(Path.Combine(template, "Scripts"));
            File.WriteAllText(Path.Combine(template, "Metadata.txt"),
                $"{{\"Name\":\"{templateName}\",\"Type\":\"{typeof(Entity).FullName}\",\"EmberEffects\":[\"Glow\"],\"KeyVals\":{{}}}}");
            File.WriteAllBytes(Path.Combine(template, "Assets", "Badge.png"), new Texture2D(4, 4).EncodeToPNG());
            File.WriteAllText(Path.Combine(template, "Scripts", "Glow.ember"), "// Name: Glow\nprint \"glow\"\n");
            var model = ModelRoot.CreateModel();
            model.UseScene("Scene").CreateNode("Lamp");
            var modelPath = Path.Combine(Path.GetTempPath(), templateName + ".glb");
            model.SaveGLB(modelPath);

            var dialogObject = new GameObject("Sparkify");
            dialogObject.SetActive(false);
            var dialog = dialogObject.AddComponent<SparkifyDialog>();
            TemplateMetadata loadedTemplate = null;
            dialog.OnTemplateLoaded += metadata => loadedTemplate = metadata;
            Call(dialog, "OnTemplateSelected", templateName, typeof(Entity));
            // The template's file is read on the thread pool; frames run until it is in (up to ten seconds).
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (loadedTemplate == null && clock.Elapsed < TimeSpan.FromSeconds(10))
                Player.Frame();
            Assert.NotNull(loadedTemplate);

            dialog.PathToActor = modelPath;
            dialog.FilePreview = new Texture2D(512, 512);
            var metadata = (SparkMetadata)Call(dialog, "BuildSparkMetadata");
            var arguments = new object[] { metadata, null, null };
            Assert.True((bool)Call(dialog, "TryCreatePackageRequest", arguments), (string)arguments[2]);
            var built = new SparkPackageBuilder().Build((SparkPackageBuildRequest)arguments[1]);
            Assert.True(built.IsSuccess, built.ErrorMessage);

            var spark = await AssetLoader.LoadSpark(built.PackagePath);

            Assert.IsType<Entity>(spark);
            Assert.Equal(templateName, spark.Name);
            Assert.NotNull(spark.Actor);
            Assert.Equal(templateName + ".glb", Path.GetFileName(spark.ActorPath));
            Assert.Contains("Badge.png", spark.BundledAssets.Select(Path.GetFileName));
            Assert.Contains("Glow.ember", spark.BundledScripts.Select(Path.GetFileName));
            Assert.Equal(new[] { "Glow" }, spark.Metadata.EmberEffects);
            Directory.Delete(template, true);
            File.Delete(built.PackagePath);
            File.Delete(modelPath);
        }

        const string Browser = "Builder/Layout/Window/Main/Lower/Browser/Panel Holder/Asset Browser(Clone)/";
        const string Dialog = "Builder/Modal Dialogs/Sparkify Dialog(Clone)/Window/";

        /// <summary>
        /// The browser's Create opens Sparkify; each built-in template makes a spark from the files
        /// the user picks (an Entity from a model, a Symbol from a PNG, a Config from an Ember script,
        /// an Audio from a sound file) that joins the chapter and My Sparks. Creation is CAS-backed by
        /// default: the model goes into the content store, named in the spark's metadata. The book
        /// saved with them opens in a new run of the program with all of them.
        /// </summary>
        [Fact]
        public void CreateMakesASparkOfEachTemplateThatJoinsMySparksAndOpensWithTheSavedBookInANewRun()
        {
            string folder = Directory.CreateDirectory(Path.Combine(m_Root, "files")).FullName;
            var model = ModelRoot.CreateModel();
            model.UseScene("Scene").CreateNode("Lantern");
            string modelPath = Path.Combine(folder, "Lantern.glb");
            model.SaveGLB(modelPath);
            string image = Path.Combine(folder, "Flag.png"), script = Path.Combine(folder, "Wave.ember"), sound = Path.Combine(folder, "Pluck.wav");
            File.WriteAllBytes(image, new Texture2D(4, 4).EncodeToPNG());
            File.WriteAllText(script, "// Name: Wave\nprint \"wave\"\n");
            // A mono 16-bit PCM WAV of four silent samples.
            File.WriteAllBytes(sound, Convert.FromBase64String("UklGRiwAAABXQVZFZm10IBAAAAABAAEAQB8AAIA+AAACABAAZGF0YQgAAAAAAAAAAAAAAA=="));
            // A user signed in with an account, the edition the browser's Create asks for.
            SignIn("creator@example.com");
            BuilderRun.LoadBuilderWithNewBook();
            BrowserDisplay mySparks = null;
            BuilderRun.FramesUntil(() => (mySparks = UnityEngine.Object.FindObjectsOfType<BrowserDisplay>().FirstOrDefault(d => d.DisplayedObject?.ToString() == "My Sparks")) != null);
            Assert.Equal("", Device.Execute("click " + BuilderRun.PathOf(mySparks.transform)));

            Create("Entity", "Probe Lantern", "Creation/Actor Viewer/Browse", modelPath);
            Create("Symbol", "Probe Flag", "Creation/Actor Viewer/Browse", image, "Sparks.Symbols.Text Viewer");
            Create("Config", "Probe Wave", "Creation/Ember Effects/RowHolderTransform/Ember Row(Clone)/Browse", script);
            // The content store keeps sound as Ogg Vorbis, whose encoder is not served: this one is packaged as it is.
            SparkCreationSettings.CreateCasBackedSparks = false;
            Create("Audio", "Probe Pluck", "Creation/Audio/Browse", sound);
            SparkCreationSettings.CreateCasBackedSparks = true;

            Spark lantern = Assert.Single(AssetCache.Instance.LoadedSparks, s => s.Name == "Probe Lantern");
            Assert.IsType<Entity>(lantern);
            Assert.IsType<TextViewer>(Assert.Single(AssetCache.Instance.LoadedSparks, s => s.Name == "Probe Flag"));
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<BrowserDisplay>(), d => d.GetComponentInChildren<TMPro.TMP_InputField>()?.text == "Probe Lantern");
            Assert.True(CasUri.TryParse(lantern.Metadata.KeyVals["PrimaryAssetCasUri"], out CasUri stored));
            // Read off the player's thread, whose continuations run only in frames.
            Assert.Equal(File.ReadAllBytes(modelPath), Task.Run(() => CASBootstrapper.Resolver.ResolveBytesAsync(stored)).Result);
            var made = AssetCache.Instance.LoadedSparks.ToDictionary(s => s.Name, s => s.GetType());
            string book = Path.Combine(folder, "Book.pixob");
            Assert.Equal("", Device.Execute("file " + book));
            Assert.Equal("", Device.Execute("click " + BuilderRun.Ribbon + "RibbonMenuLeft/Save As"));
            BuilderRun.FramesUntil(() => BookSessionController.LocalPath == book && !BookSessionController.IsBusy);

            BuilderRun.LoadBuilder();
            Assert.Equal("", Device.Execute("file " + book));
            Assert.Equal("", Device.Execute("click " + BuilderRun.Ribbon + "RibbonMenuLeft/Open"));
            BuilderRun.FramesUntil(() => BookSessionController.LocalPath == book && !BookSessionController.IsBusy);
            Assert.Equal(book, BookSessionController.LocalPath);
            Assert.Equal(made.OrderBy(s => s.Key), AssetCache.Instance.LoadedSparks.ToDictionary(s => s.Name, s => s.GetType()).OrderBy(s => s.Key));
            foreach (Spark spark in AssetCache.Instance.LoadedSparks)
                File.Delete(Path.Combine(BuilderRun.MySparks, spark.Metadata.Guid + FileExtensions.Spark));
        }

        /// <summary>Create, the template, the type picked in the Spark Type box if given, the file picked with the browse button at the path, the name, and Create again.</summary>
        static void Create(string template, string name, string browse, string file, string type = null)
        {
            Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Create"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click " + Dialog + "Simple Types/" + template));
            BuilderRun.FramesUntil(() => Device.Find(Dialog + "Creation") != null);
            if (template == "Config")
                Assert.Equal("", Device.Execute("click " + Dialog + "Creation/Ember Effects/AddRowButton"));
            Player.Frames(2);
            if (type != null)
            {
                Assert.Equal("", Device.Execute("click " + Dialog + "Info/Spark Type/Toggle"));
                Assert.Equal("", Device.Execute("click " + Dialog + "Info/Spark Type/Scroll Panel/Viewport/Content/" + type));
            }
            Assert.Equal("", Device.Execute("file " + file));
            Assert.Equal("", Device.Execute("click " + Dialog + browse));
            // A model or an image loads in the background; the viewer shows it once it is in.
            BuilderRun.FramesUntil(() => template is "Config" or "Audio" || UnityEngine.Object.FindObjectOfType<ModelViewerControl>().HasLoadedActor);
            Assert.Equal("", Device.Execute("type " + Dialog + "Creation/Name " + name));
            Assert.Equal("", Device.Execute("click " + Dialog + "Create"));
            BuilderRun.FramesUntil(() => AssetCache.Instance.LoadedSparks.Any(s => s.Name == name));
            Assert.Null(Device.Find("Builder/Modal Dialogs/Sparkify Dialog(Clone)"));
        }

        const string Templates = Dialog + "Template Selection/";

        /// <summary>
        /// A Config set up with an .ember script is saved as a user template, and a second
        /// one too; after a restart both are listed, one opens with its script and Create makes a spark
        /// from it, and the other is deleted. Opening with none saved, and saving under a name taken, are refused.
        /// </summary>
        [Fact]
        public void UserTemplatesAreSavedListedOpenedAndDeletedThroughTheTemplatesDialog()
        {
            string folder = Path.Combine(Application.persistentDataPath, "Templates");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(m_Root);
            string script = Path.Combine(m_Root, "OpenDoor.ember");
            File.WriteAllText(script, "// Name: OpenDoor\nprint \"open\"\n");

            string Save(string name)
            {
                Assert.Equal("", Device.Execute("click " + Dialog + "Templates"));
                Assert.Equal("", Device.Execute("type " + Templates + "SaveTemplateNameInputField " + name));
                Assert.Equal("", Device.Execute("click " + Templates + "SaveTemplateButton"));
                return Device.Execute("screen");
            }

            SignIn("templates@example.com");
            OpenSparkify();
            Assert.Equal("", Device.Execute("click " + Dialog + "Templates"));
            Assert.Equal("", Device.Execute("click " + Templates + "OpenTemplateButton"));
            Assert.Contains("Save a template before trying to load one.", Device.Execute("screen"));
            Assert.Equal("", Device.Execute("click " + Templates + "CloseButton"));
            Assert.Equal("", Device.Execute("click " + Dialog + "Simple Types/Config"));
            BuilderRun.FramesUntil(() => Device.Find(Dialog + "Creation") != null);
            Assert.Equal("", Device.Execute("click " + Dialog + "Creation/Ember Effects/AddRowButton"));
            Player.Frames(1);
            Assert.Equal("", Device.Execute("file " + script));
            Assert.Equal("", Device.Execute("click " + Dialog + "Creation/Ember Effects/RowHolderTransform/Ember Row(Clone)/Browse"));
            Assert.Equal("", Device.Execute("type " + Dialog + "Creation/Name Front Door"));
            Assert.DoesNotContain("Template Selection", Save("Door Logic"));
            Assert.Contains("This template with this name already exists.", Save("Door Logic"));
            Assert.DoesNotContain("Template Selection", Save("Gate Logic"));

            OpenSparkify();
            Assert.Equal("", Device.Execute("click " + Dialog + "Templates"));
            var listed = Device.Find(Templates + "OpenTemplateDropdown").GetComponent<TMPro.TMP_Dropdown>().options.Select(o => o.text).ToList();
            Assert.Equal(new[] { "Door Logic", "Gate Logic" }, listed.OrderBy(n => n));
            Assert.Equal("", Device.Execute("select " + Templates + "OpenTemplateDropdown " + listed.IndexOf("Door Logic")));
            Assert.Equal("", Device.Execute("click " + Templates + "OpenTemplateButton"));
            BuilderRun.FramesUntil(() => Device.Find(Dialog + "Creation") != null);
            Assert.Contains("TextField [input \"OpenDoor.ember\"]", Device.Execute("screen"));
            Assert.Equal("", Device.Execute("click " + Dialog + "Create"));
            BuilderRun.FramesUntil(() => AssetCache.Instance.LoadedSparks.Any(s => s.Name == "Front Door"));
            Spark spark = Assert.IsType<ValdeDor.Common.Assets.Types.Sparks.Configs.Config>(AssetCache.Instance.LoadedSparks.Single(s => s.Name == "Front Door"));
            Assert.Equal(new[] { "OpenDoor" }, spark.Metadata.EmberEffects);
            Assert.Contains("OpenDoor.ember", spark.BundledScripts.Select(Path.GetFileName));

            Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Create"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click " + Dialog + "Templates"));
            Assert.Equal("", Device.Execute("select " + Templates + "OpenTemplateDropdown " + listed.IndexOf("Gate Logic")));
            Assert.Equal("", Device.Execute("click " + Templates + "DeleteTemplateButton"));
            Player.Frames(2);
            BuilderRun.ClickDialogButton("Confirm");
            Assert.Equal(new[] { "Door Logic" }, Directory.GetDirectories(folder).Select(Path.GetFileName));
            Directory.Delete(folder, true);
            File.Delete(Path.Combine(BuilderRun.MySparks, spark.Metadata.Guid + FileExtensions.Spark));
        }

        /// <summary>A run of the program to the Builder, on whose browser Create opens Sparkify.</summary>
        static void OpenSparkify()
        {
            BuilderRun.LoadBuilderWithNewBook();
            Assert.Equal("", Device.Execute("click " + Browser + "Toolbar/Create"));
            Player.Frames(2);
        }

        private static object Call(SparkifyDialog dialog, string method, params object[] arguments)
            => typeof(SparkifyDialog).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                                     .Invoke(dialog, arguments);
    }
}
