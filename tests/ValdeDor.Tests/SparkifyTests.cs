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
using ValdeDor.SparkCreationUtility.Building;
using ValdeDor.SparkCreationUtility.Utilities;
using ValdeDor.Start.Scenes;
using Xunit;

namespace ValdeDor.Tests
{
    public class SparkifyTests
    {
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

        private static object Call(SparkifyDialog dialog, string method, params object[] arguments)
            => typeof(SparkifyDialog).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                                     .Invoke(dialog, arguments);
    }
}
