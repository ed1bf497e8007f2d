using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Core;
using ICSharpCode.SharpZipLib.Zip;
using Bonfire.CAS.Index;
using Bonfire.CAS.Storage;
using Bonfire.CAS.Transport;
using TallaVan.Apex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Host;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Utilities;
using ValdeDor.Start;
using ValdeDor.Start.Prefabs;
using ValdeDor.Start.Scenes;
using Xunit;
using static ValdeDor.Tests.BuilderRun;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The content routes through the project's clients against the stand-in server.
    /// </summary>
    public sealed class ServerContentTests : ServerRun
    {
        public ServerContentTests() : base("content")
        {
        }

        string ServerFile(string relative)
        {
            string path = Path.Combine(m_Root, "server", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        /// <summary>Runs frames (the coroutines and the continuations posted to the main thread) until done.</summary>
        static void Until(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Player.Frame();
                Thread.Sleep(1);
            }

            Assert.True(done(), "timed out");
        }

        static T Done<T>(Task<T> task)
        {
            Until(() => task.IsCompleted);
            return task.GetAwaiter().GetResult();
        }

        /// <summary>The program's settings pointed at the server, as the start does with VALDEDOR_SERVER.</summary>
        void Connect()
        {
            Player.Paced = false;
            Player.Attach();
            BuildSettings.Register();
            Program.ConnectServer(m_Server.Url);
            Program.ConnectCas(CasSettings.Instance);
        }

        /// <summary>
        /// A blob written to the local store is published to the organisation's store (a HEAD through
        /// the CDN finds it missing, the upload stores it) and a resolver with an empty local store
        /// reads it back through the CDN with the user's signed prefix; a second publish finds it there.
        /// </summary>
        [Fact]
        public void ACasBlobPublishedThroughThePlatformIsReadBackThroughTheCdn()
        {
            Connect();
            typeof(CASBootstrapper).GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            SignIn("cas@example.com");
            byte[] bytes = RandomNumberGenerator.GetBytes(4096);
            CasUri uri = Done(CASBootstrapper.Resolver.WriteAsync(bytes));

            CasRemoteAssetPublishResult published = Done(CasRemoteAssetPublisher.PublishAsync(uri));
            var remote = new CasResolver(new FileSystemStore(Path.Combine(m_Root, "empty-store")),
                new HttpObjectStoreClient(CasHttp.Client, CASBootstrapper.MapUriToCdnUri, new RequestAuthorizerSignedUrl(new UserAuthorizationProviderUrl())),
                new Sha256IntegrityVerifier(), new InMemoryCasIndex());
            byte[] read = Done(remote.ResolveBytesAsync(uri));
            CasRemoteAssetPublishResult again = Done(CasRemoteAssetPublisher.PublishAsync(uri));

            Assert.True(published.IsValid, published.Message);
            Assert.False(published.AlreadyExists);
            Assert.Equal(bytes, read);
            Assert.True(again.IsValid && again.AlreadyExists, again.Message);
        }

        /// <summary>
        /// The asset routes take the sign-in token from the form: an upload without a valid one is
        /// refused; signed in, the same upload is stored and downloads back.
        /// </summary>
        [Fact]
        public void AnAssetUploadIsRefusedWithoutASignInToken()
        {
            Connect();
            string file = Path.Combine(m_Root, "Lesson.pixob");
            File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(2048));
            string code = "share-" + Guid.NewGuid().ToString("N");
            bool release = Singleton<StateData>.Instance.AssetMode == StateData.AssetModeType.Release;
            NetworkManagerAsset.FileData refused = null, stored = null, downloaded = null;

            NetworkManagerAsset.Instance.Upload(file, code, release, result => refused = result);
            Until(() => refused != null);
            SignIn("author@example.com");
            NetworkManagerAsset.Instance.Upload(file, code, release, result => stored = result);
            Until(() => stored != null);
            string copy = Path.Combine(m_Root, "Download.pixob");
            NetworkManagerAsset.Instance.Download(code, code, copy, null, result => downloaded = result);
            Until(() => downloaded != null);

            Assert.False(refused.isValid);
            Assert.Equal("Not signed in.", refused.message);
            Assert.True(stored.isValid, stored.message);
            Assert.True(downloaded.isValid, downloaded.message);
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
        }

        /// <summary>
        /// From the start: signed in, the Builder's Asset Configuration dialog lists the server's packs;
        /// the one ticked is downloaded, installed into the program's data folder and its version kept.
        /// </summary>
        [Fact]
        public void AnAssetPackIsListedAndDownloadedByTheAssetConfigurationDialog()
        {
            CreateAccount("packs@example.com", "secret123");
            using (var zip = new ZipOutputStream(File.Create(ServerFile("packs/Nature.zip"))))
            {
                // Stored, not deflated: the client takes a download under 1 KB for a failure.
                zip.SetLevel(0);
                zip.PutNextEntry(new ZipEntry("Assets/Sparks/Nature/Readme.txt"));
                byte[] text = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("A pack of trees and rocks. ", 100)));
                zip.Write(text, 0, text.Length);
            }

            string data = Path.Combine(m_Root, "program");
            (string output, _) = StartTests.RunProgram(new Dictionary<string, string>
            {
                ["VALDEDOR_SERVER"] = m_Server.Url,
                ["UNITY_DATA_DIR"] = data,
                ["CAS_STORE_ROOT"] = Path.Combine(data, "cas")
            }, new Func<string>[]
            {
                () => "frames 10\nscroll LicenseAgreement/Agreement -5000\nframes 2\nclick LicenseAgreement/Accept\nframes 2\n" +
                      "click SelectAccountType/AccountLogin\nframes 2\ntype Login/Username packs@example.com\ntype Login/Password secret123\n" +
                      "click Login/LoginButton\nframes 60\nclick AssetServer/Continue\nframes 30\nclick \"Asset Config\"\nframes 90\nscreen\n" +
                      "click \"Pack(Clone)/Toggle\"\nclick Launch/Download\nframes 120\nquit\n"
            });

            Assert.Contains("\"Nature\"", output);
            Assert.True(File.Exists(Path.Combine(data, "persistent", "Assets", "Sparks", "Nature", "Readme.txt")), output);
            Assert.True(File.Exists(Path.Combine(data, "persistent", "Version", "Nature.txt")));
        }

        /// <summary>The Help panel builds one card per entry of the server's help data, with its title, text, image and video.</summary>
        [Fact]
        public void TheHelpPanelShowsTheServersCardsWithTheirImages()
        {
            Connect();
            SignIn("help@example.com");
            File.WriteAllBytes(ServerFile("support/Start.png"), new Texture2D(8, 8).EncodeToPNG());
            byte[] video = RandomNumberGenerator.GetBytes(1024);
            File.WriteAllBytes(ServerFile("support/Publish.mp4"), video);
            File.WriteAllText(ServerFile("support/help.json"),
                "[{\"title\":\"Getting started\",\"linkImg\":\"Start.png\",\"linkVid\":\"\",\"content\":\"Open a book from the ribbon.\"}," +
                "{\"title\":\"Publishing\",\"linkImg\":\"\",\"linkVid\":\"Publish.mp4\",\"content\":\"Publish sends the book to its module.\"}]");
            Transform canvas = Ui.Canvas("Help Test");
            GameObject panel = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Panels/" + PanelPrefabs.Help), canvas);

            Until(() => panel.GetComponentsInChildren<RawImage>().Any(i => i.texture is Texture2D { width: 8 }));
            string[] texts = panel.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();
            UnityEngine.Object.Destroy(canvas.gameObject);

            Assert.Equal(2, panel.GetComponentsInChildren<HelpPanelContainer>().Length);
            Assert.Contains("Getting started", texts);
            Assert.Contains("Publish sends the book to its module.", texts);
            string url = panel.GetComponentsInChildren<UnityEngine.Video.VideoPlayer>().Select(v => v.url).Single(u => !string.IsNullOrEmpty(u));
            using var client = new HttpClient();
            Assert.Equal(video, client.GetByteArrayAsync(url).GetAwaiter().GetResult());
        }
    }
}
