using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Bonfire.CAS.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Modalities.Ribbon;
using TallaVan.Apex;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Framework.Browsers;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Building;
using ValdeDor.Start;
using ValdeDor.Start.Scenes;
using Xunit;
using static ValdeDor.Tests.BuilderRun;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The platform jobs of the Builder from the Builder scene against the stand-in server.
    /// </summary>
    public sealed class PlatformJobsTests : ServerRun
    {
        public PlatformJobsTests() : base("platform")
        {
        }

        const string Right = "Builder/Ribbon/RibbonMenuRight/";
        const string MapEditor = "Builder/Layout/Window/Main/Content/Panel Holder/Map Editor(Clone)";
        /// <summary>
        /// A spark package whose model is kept in the content store, in the browser's My Sparks folder,
        /// as CAS-backed creation leaves it.
        /// </summary>
        static (string Package, CasUri Model) MakeCasSpark(string name)
        {
            byte[] model = RandomNumberGenerator.GetBytes(2048);
            var write = CASBootstrapper.Resolver.WriteAsync(model);
            FramesUntil(() => write.IsCompleted);
            var guid = Guid.NewGuid();
            string staging = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllBytes(Path.Combine(staging, "Preview.png"), new Texture2D(8, 8).EncodeToPNG());
            File.WriteAllText(Path.Combine(staging, "Metadata.txt"), JsonConvert.SerializeObject(new
            {
                Guid = guid,
                Name = name,
                Type = typeof(Entity).FullName,
                KeyVals = new Dictionary<string, string> { [CasSettings.Instance.CasUriKeys.PrimaryAssetUriKey] = write.Result.ToString() },
            }));
            string folder = Path.Combine(Application.persistentDataPath, "Assets", "Sparks", "My Sparks");
            Directory.CreateDirectory(folder);
            // Packages are found by the GUID they are named after.
            string path = Path.Combine(folder, guid + FileExtensions.Spark);
            Assert.True(PackageArchiveWriter.Write(staging, path).IsSuccess);
            Directory.Delete(staging, true);
            return (path, write.Result);
        }

        /// <summary>Drops the browser's tile with the label onto the map editor, as the spark jobs place a spark.</summary>
        static void PlaceFromBrowser(string label)
        {
            var ground = new GameObject("Ground");
            ground.AddComponent<BoxCollider>().size = new Vector3(100000f, 1f, 100000f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            Assert.Equal("", Device.Execute("click " + Tile("My Sparks")));
            Assert.Equal("", DragOnto(Tile(label), MapEditor));
            FramesUntil(() => AssetCache.Instance.LoadedSparks.Any(s => s.Name == label));
        }

        /// <summary>
        /// Publish on the ribbon, for a book of module 7 holding a CAS-backed spark: saved through the file
        /// dialog, confirmed, uploaded; the spark's model is in the organisation's store and the book
        /// downloaded back by its module is the book published, with its version.
        /// </summary>
        [Fact]
        public void PublishUploadsTheBookAndItsCasAssetsAndTheModuleDownloadsItBack()
        {
            Book book = LoadBuilderWithNewBook();
            SignIn("publisher@example.com", 7);
            (string package, CasUri model) = MakeCasSpark("Published Lamp");
            PlaceFromBrowser("Published Lamp");
            // The module the book is published as, which the platform gives it.
            book.ModuleId = "7";

            Assert.Equal("", Device.Execute("click " + Right + "Publish"));
            FramesUntil(() => Device.Execute("screen").Contains("Ready to publish."));
            Assert.Equal("", Device.Execute("click " + Right + "Publish Options/Publish Panel/Publish Book"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("file " + Path.Combine(m_Root, "Published.book")));
            ClickDialogButton("Save and Continue");
            FramesUntil(() => Device.Execute("screen").Contains("as version 1.0.0?"));
            ClickDialogButton("Publish");
            FramesUntil(() => Device.Execute("screen").Contains("Publication details added"));
            string found = null;
            AssetFinder.FindBook(7, file => found = file ?? "");
            FramesUntil(() => found != null);
            Metadata published = BookPublicationPackage.ReadMetadata(found);
            File.Delete(package);
            File.Delete(found);

            Assert.Contains("Publication details added", Device.Execute("screen"));
            Assert.Equal(book.Guid, published.Guid);
            Assert.Equal("1.0.0", published.KeyVals[ValdeDor.Common.Assets.Types.Books.Constants.BOOK_VERSION]);
            Assert.Equal(book.Metadata.KeyVals["PublishedContentHash"], published.KeyVals["PublishedContentHash"]);
            string store = Path.Combine(m_Root, "server", "cdn", "orgs");
            Assert.Contains(Directory.GetFiles(store, "*", SearchOption.AllDirectories), f => f.Contains(model.HashHex));
        }
    
        /// <summary>A run of the program, signed in as the user, reaching the Builder, then the commands; the run's screen output.</summary>
        string RunBuilder(string user, string data, string commands) => StartTests.RunProgram(new Dictionary<string, string>
        {
            ["VALDEDOR_SERVER"] = m_Server.Url,
            ["UNITY_DATA_DIR"] = data,
            // Unset: the start puts the content store in the data folder.
            ["CAS_STORE_ROOT"] = ""
        }, new Func<string>[]
        {
            () => "frames 10\nscroll LicenseAgreement/Agreement -5000\nframes 2\nclick LicenseAgreement/Accept\nframes 2\n" +
                  $"click SelectAccountType/AccountLogin\nframes 2\ntype Login/Username {user}\ntype Login/Password secret123\n" +
                  "click Login/LoginButton\nframes 60\nclick AssetServer/Continue\nframes 30\n" + commands + "quit\n"
        }).output;

        /// <summary>
        /// The Settings panel: UI scale, frame rate, mouse sensitivity and advanced mode set there, and
        /// fullscreen by F11, are kept across starts: the next run's panel shows them and its canvas is scaled.
        /// </summary>
        [Fact]
        public void SettingsAreKeptAcrossStarts()
        {
            CreateAccount("settings@example.com", "secret123");
            string data = Path.Combine(m_Root, "program");
            const string Panel = "\"Settings(Clone)/";
            RunBuilder("settings@example.com", data, "click \"Settings Tab\"\nframes 2\n" +
                $"type {Panel}UI Scale/NumberInput/InputField\" 0.5\nsubmit {Panel}UI Scale/NumberInput/InputField\"\n" +
                $"select {Panel}Frame Rate/Dropdown\" 1\n" +
                $"type {Panel}Mouse Sensitivity/NumberInput/InputField\" 0.25\nsubmit {Panel}Mouse Sensitivity/NumberInput/InputField\"\n" +
                $"click {Panel}Advanced Mode/Toggle\"\nkey F11\nframes 2\n");
            string prefs = File.ReadAllText(Path.Combine(data, "persistent", "PlayerPrefs.json"));

            string screen = RunBuilder("settings@example.com", data, "click \"Settings Tab\"\nframes 2\nscreen\n");

            Assert.Contains("Settings(Clone)/UI Scale/Slider [slider 2]", screen);
            Assert.Contains("Settings(Clone)/Frame Rate/Dropdown [dropdown 1 \"Battery Saver\"]", screen);
            Assert.Contains("Settings(Clone)/Mouse Sensitivity/NumberInput/InputField [input \"0.25\"]", screen);
            Assert.Contains("Settings(Clone)/Advanced Mode/Toggle [toggle on]", screen);
            Assert.Contains("\"fullscreen\": \"True\"", prefs);
        }

        /// <summary>
        /// Support > Submit Logs: the current session's log is uploaded to the platform and the receipt
        /// shows its Log ID, under which the server keeps the log (the sign-in token redacted).
        /// </summary>
        [Fact]
        public void SubmitLogsUploadsTheSessionsLogAndShowsItsReceipt()
        {
            LoadBuilderWithNewBook();
            SignIn("logs@example.com");
            string marker = "log line " + Guid.NewGuid();
            Debug.Log(marker + " token " + ApexSystem.CurrentUser.Token);

            Assert.Equal("", Device.Execute("click Builder/Ribbon/RibbonMenuLeft/Support"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click \"Support Menu/Dropdown List/Viewport/Content/Item 1: Submit Logs\""));
            Player.Frames(2);
            ClickDialogButton("Submit");
            FramesUntil(() => Device.Execute("screen").Contains("Log submitted"));
            string id = GameObject.Find("Log ID").GetComponent<TMP_Text>().text;
            string log = File.ReadAllText(Path.Combine(m_Root, "server", "logs", "logs@example.com", id + ".log"));

            Assert.Contains("Log submitted", Device.Execute("screen"));
            Assert.Contains(marker + " token [REDACTED]", log);
            Assert.DoesNotContain(ApexSystem.CurrentUser.Token, log);
        }

        /// <summary>
        /// The Ember code editor loads a script through the file dialog, saves the edited script, and runs
        /// it: with the interpreter a stand-in, the output reports that MiniScript is not available, and
        /// the Builder goes on (the ribbon's New still opens a book).
        /// </summary>
        [Fact]
        public void TheCodeEditorLoadsSavesAndRunsAScript()
        {
            const string Editor = "\"Code Editor(Clone)/";
            LoadBuilderWithNewBook();
            string script = Path.Combine(m_Root, "Greeting.ember");
            Directory.CreateDirectory(m_Root);
            File.WriteAllText(script, "print \"hello\"");
            Assert.Equal("", Device.Execute("click \"Code Editor Tab\""));
            Player.Frames(2);

            Assert.Equal("", Device.Execute("file " + script));
            Assert.Equal("", Device.Execute($"click {Editor}Toolbar/Load\""));
            Player.Frames(2);
            Assert.Contains("Code Editor(Clone)/Source [input \"print \\\"hello\\\"\"]", Device.Execute("screen"));
            Assert.Equal("", Device.Execute($"type {Editor}Source\" print \"bye\""));
            string saved = Path.Combine(m_Root, "Farewell.ember");
            Assert.Equal("", Device.Execute("file " + saved));
            Assert.Equal("", Device.Execute($"click {Editor}Toolbar/Save\""));
            FramesUntil(() => File.Exists(saved) && File.ReadAllText(saved).Length > 0);
            Assert.Equal("", Device.Execute($"click {Editor}Toolbar/Run\""));
            Player.Frames(2);

            Assert.Equal("print \"bye\"", File.ReadAllText(saved));
            Assert.Contains("MiniScript is not available here", Device.Execute("screen"));
            New();
        }

        /// <summary>
        /// Reset Built-In Assets in the Asset Configuration dialog, confirmed: the installed content pack
        /// and its version are removed, the user's own sparks in My Sparks and the content store their models are in are kept.
        /// </summary>
        [Fact]
        public void ResetInTheAssetConfigurationDialogRemovesInstalledPacksAndKeepsMySparks()
        {
            CreateAccount("reset@example.com", "secret123");
            string data = Path.Combine(m_Root, "program");
            string sparks = Path.Combine(data, "persistent", "Assets", "Sparks");
            string pack = Path.Combine(sparks, "Nature", "Readme.txt"), mine = Path.Combine(sparks, "My Sparks", "Lamp.txt");
            string version = Path.Combine(data, "persistent", "Version", "Nature.txt");
            string model = Path.Combine(data, "cas", "objects", "model");
            foreach (string file in new[] { pack, mine, version, model })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "installed");
            }

            // The confirmation's buttons are Reset, then Cancel: the first dialog button is Reset.
            RunBuilder("reset@example.com", data, "click \"Asset Config\"\nframes 30\nclick Launch/Reset\nframes 2\n" +
                "click \"Dialog Button(Clone)\"\nframes 60\n");

            Assert.False(File.Exists(pack));
            Assert.False(File.Exists(version));
            Assert.True(File.Exists(mine));
            Assert.True(File.Exists(model));
        }

        /// <summary>
        /// In the open book, a Localization Config signed in to the translation service and a language
        /// symbol: the symbol lists the module's languages from the endpoint as buttons; the one clicked
        /// becomes the config's language and a text's content comes in it.
        /// </summary>
        [Fact]
        public void TheLanguageSymbolListsTheModulesLanguagesAndAppliesTheOneChosen()
        {
            CreateAccount("translator@example.com", "secret123");
            Directory.CreateDirectory(Path.Combine(m_Root, "server", "localization"));
            File.WriteAllText(Path.Combine(m_Root, "server", "localization", "languages.json"), "{\"En\":\"English\",\"De\":\"Deutsch\"}");
            using (var client = new HttpClient())
            {
                string token = JObject.Parse(client.PostAsync(m_Server.Url + "/localization/auth/login",
                    new StringContent("{\"username\":\"translator@example.com\",\"password\":\"secret123\"}")).Result.Content.ReadAsStringAsync().Result).Value<string>("token");
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                foreach ((string language, string text) in new[] { ("En", "Welcome"), ("De", "Willkommen") })
                {
                    var form = new MultipartFormDataContent { { new StringContent("7"), "moduleId" }, { new StringContent("greeting"), "name" },
                        { new StringContent("text"), "type" }, { new StringContent(language), "languageCode" }, { new StringContent(LocalizationConfig.PublishTarget.ToString()), "status" } };
                    form.Add(new StringContent(text), "file", "text.txt");
                    Assert.True(client.PostAsync(m_Server.Url + "/localization/assets/", form).Result.IsSuccessStatusCode);
                }
            }

            LoadBuilderWithNewBook();
            var config = (LocalizationConfigObderex)Spark.Construct(new GameObject("Localization"), new Texture2D(1, 1),
                new SparkMetadata { Name = "Localization", Type = typeof(LocalizationConfigObderex).FullName }, null, null);
            AssetCache.Instance.LoadedSparks.Add(config);
            TraitAnonymous<string> Text(string label) => config.Traits.OfType<TraitAnonymous<string>>().Single(t => t.Label == label);
            Text("API Endpoint").Value = m_Server.Url + "/localization";
            Text("Username").Value = "translator@example.com";
            Text("Password").Value = "secret123";
            Text("Module Id").Value = "7";
            config.Traits.OfType<TraitAnonymous<Action>>().Single(t => t.Label == "Login").Value();
            FramesUntil(() => !string.IsNullOrEmpty(Text("Auth Token").Value));
            var symbol = Spark.Construct(new GameObject("Languages"), new Texture2D(1, 1),
                new SparkMetadata { Name = "Languages", Type = typeof(LocalizationLanguage).FullName }, null, null);
            AssetCache.Instance.LoadedSparks.Add(symbol);
            FramesUntil(() => GameObject.Find("Language Button Deutsch") != null);

            Assert.Equal("", Device.Execute("click \"Language Button Deutsch\""));
            string link = null;
            config.GetContent("greeting", (ok, found) => link = found ?? "");
            FramesUntil(() => link != null);
            symbol.Destroy();
            config.Destroy();

            Assert.NotNull(GameObject.Find("Language Button English"));
            using var download = new HttpClient();
            Assert.Equal("Willkommen", download.GetStringAsync(link).GetAwaiter().GetResult());
        }

        /// <summary>
        /// Set up and pressed in the inspector as the user does: two texts and an image marked "Do
        /// Localization" are published in "En"; with a "De" text for one text and a "De" image on the
        /// server, Localize in Deutsch changes that text and the image only, and the saved book reopened
        /// in Deutsch shows the translation.
        /// </summary>
        [Fact]
        public void PublishSendsTheMarkedTextsAndLocalizeAndAReopenedChapterShowTheTranslation()
        {
            CreateAccount("translator@example.com", "secret123");
            LoadBuilderWithNewBook();
            var config = AddSpark<LocalizationConfigObderex>("Localization");
            var texts = new[] { AddSpark<TextViewer>("Greeting"), AddSpark<TextViewer>("Farewell") };
            var sign = AddSpark<ImageViewer>("Sign", new SparkPackageGeneratedFile("Assets/Sign.png", new Texture2D(8, 8).EncodeToPNG()));
            Guid[] ids = texts.Select(t => t.GuidInstance).ToArray();
            Inspect(config, ("API Endpoint", m_Server.Url + "/localization"), ("Username", "translator@example.com"), ("Password", "secret123"), ("Login", null),
                ("Module Id", "7"), ("Language Code", "En"));
            Inspect(texts[0], ("Text", "Welcome"), ("Do Localization", null));
            Inspect(texts[1], ("Text", "Goodbye"), ("Do Localization", null));
            Inspect(sign, ("Do Localization", null));
            string Text(Spark text) => text.Traits.OfType<TraitAnonymous<string>>().Single(t => t.Label == "Text").Value;
            string book = Path.Combine(m_Root, "book.pixob");
            Assert.Equal("", Device.Execute("file " + book));
            Assert.Equal("", Device.Execute("click " + Ribbon + "RibbonMenuLeft/Save As"));
            FramesUntil(() => File.Exists(book));

            Inspect(config, ("Publish", null));
            ClickDialogButton("Publish");
            string published = Path.Combine(m_Root, "server", "localization", "7", "release", "En");
            FramesUntil(() => ids.Append(sign.GuidInstance).All(id => File.Exists(Path.Combine(published, id.ToString()))));
            Assert.Equal("Goodbye", File.ReadAllText(Path.Combine(published, ids[1].ToString())));
            Assert.Equal("image/png", (string)JArray.Parse(File.ReadAllText(Path.Combine(m_Root, "server", "localization", "7", "index.json")))
                .Single(e => (string)e["name"] == sign.GuidInstance.ToString())["contentType"]);
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", LocalizationConfigObderex.AuthToken);
                // A "De" translation put where Localize reads it (PublishTarget).
                void PostDe(Guid id, string type, HttpContent file, string fileName)
                {
                    var form = new MultipartFormDataContent { { new StringContent("7"), "moduleId" }, { new StringContent(id.ToString()), "name" },
                        { new StringContent(type), "type" }, { new StringContent("De"), "languageCode" }, { new StringContent(LocalizationConfig.PublishTarget.ToString()), "status" } };
                    form.Add(file, "file", fileName);
                    Assert.True(client.PostAsync(m_Server.Url + "/localization/assets/", form).Result.IsSuccessStatusCode);
                }

                PostDe(ids[0], "text", new StringContent("Willkommen"), "text.txt");
                var image = new ByteArrayContent(new Texture2D(6, 3).EncodeToPNG());
                image.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                PostDe(sign.GuidInstance, "image", image, "Schild.png");
            }

            Inspect(config, ("Language Code", "De"), ("Localize", null));
            Texture Shown() => sign.GetTrait<TraitImageSelected>().MainGraphic.mainTexture;
            FramesUntil(() => Text(texts[0]) == "Willkommen" && Shown().width == 6);
            Assert.Equal(new[] { "Willkommen", "Goodbye" }, texts.Select(Text));
            Assert.Equal(3, Shown().height);

            Assert.Equal("", Device.Execute("file " + book));
            Assert.Equal("", Device.Execute("click " + Ribbon + "RibbonMenuLeft/Open"));
            Player.Frames(2);
            ClickDialogButton("Don't Save");
            FramesUntil(() => AssetCache.Instance.LoadedSparks.Any(s => s.GuidInstance == ids[0] && s != texts[0]) && !ValdeDor.Builder.Manager.BookSessionController.IsBusy);
            Player.Frames(10);
            Assert.Equal("Willkommen", Text(AssetCache.Instance.LoadedSparks.Single(s => s.GuidInstance == ids[0] && s != texts[0])));
        }

        /// <summary>
        /// The spark selected and, in the inspector, each text typed into the control of its label, or
        /// (with none) the control's button or toggle pressed, once the inspector has polled the traits.
        /// </summary>
        static void Inspect(Spark spark, params (string Label, string Text)[] uses)
        {
            SelectionUtility.ClearSelectedSparks<Spark>();
            Assert.True(SelectionUtility.TryAddSelectedSpark(spark));
            Assert.Equal("", Device.Execute("click Traits Inspector Tab"));
            foreach ((string label, string text) in uses)
            {
                Match Control() => Regex.Match(Device.Execute("screen"), "^(.*)/DisplayNameComponent \"" + label + "\"$", RegexOptions.Multiline);
                FramesUntil(() => Control().Success);
                Player.Frames(10);
                string path = Control().Groups[1].Value;
                Assert.Equal("", text != null ? Device.Execute($"type {path}/Input {text}")
                    : Device.Execute("click " + path + (Device.Find(path + "/Button") != null ? "/Button" : "/Toggle")));
            }
        }
    }
}
