/*
 * Checks five separate behaviours of the common spark code, each one built by hand without the
 * Builder scene. The five are: loading a spark whose actor and image live in the CAS store,
 * scoring a multiple-choice quiz, reading an Ember trait's name and type from its script header,
 * round-tripping vectors and colours through MiniScriptUtils, and fitting a wanderer's controller
 * to a scaled cube. Sparks are either made with Spark.Construct from a bare actor and metadata, or
 * packed with PackageArchiveWriter and read back through AssetLoader. Child builds the named
 * objects that the quiz metadata's KeyVals point at. Tests that change global state (culture, time
 * scale) put it back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Obderex.Sparks.Quiz;
using SharpGLTF.Schema2;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using ValdeDor.Common;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Ember;
using ValdeDor.Start.Scenes;
using Xunit;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;
using Image = UnityEngine.UI.Image;

namespace ValdeDor.Tests
{
    public class Common026Tests
    {
        /// <summary>
        /// The package holds no model: its metadata names the actor and an image by CAS URI, and
        /// the loader takes both from the organization's store that CASBootstrapper opened.
        /// </summary>
        [Fact]
        public async Task ASparkWhoseActorAndImageAreInTheCasLoadsThemFromTheStore()
        {
            Player.Paced = false;
            BuildSettings.Register();
            // A CasSettings resource is added only when none can be loaded, so that Init has
            // settings to read.
            if (Resources.LoadAll<CasSettings>("").Length == 0)
                Player.AddResource("CasSettings", () => ScriptableObject.CreateInstance<CasSettings>());
            // Init is non-public and static, so it is invoked through reflection with no target
            // and no arguments. It runs before Resolver is read.
            typeof(CASBootstrapper).GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            var resolver = CASBootstrapper.Resolver;
            var model = ModelRoot.CreateModel();
            model.UseScene("Scene").CreateNode("CasLamp");
            // The model is a glTF scene with one node named CasLamp, written into the store as GLB
            // bytes; the URI returned names it.
            var actorUri = await resolver.WriteAsync(model.WriteGLB().ToArray());
            var badgeUri = await resolver.WriteAsync(new Texture2D(4, 4).EncodeToPNG());

            var staging = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.WriteAllBytes(Path.Combine(staging, "Preview.png"), new Texture2D(8, 8).EncodeToPNG());
            // The staging folder takes the package layout (Preview.png and Metadata.txt) but holds
            // no model. The image entry joins a file name and its URI with a bar.
            File.WriteAllText(Path.Combine(staging, "Metadata.txt"), JsonConvert.SerializeObject(new
            {
                Name = "Cas Lamp",
                Type = typeof(Entity).FullName,
                KeyVals = new Dictionary<string, string>
                {
                    ["PrimaryAssetCasUri"] = actorUri.ToString(),
                    ["ImageAssetCasUris"] = "Badge.png|" + badgeUri,
                },
            }));
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + FileExtensions.Spark);
            Assert.True(PackageArchiveWriter.Write(staging, path).IsSuccess);

            var spark = await AssetLoader.LoadSpark(path);

            // The actor path is the CAS URI itself, not a file inside the package.
            Assert.Equal(actorUri.ToString(), spark.ActorPath);
            // Passing true makes the search include inactive children of the loaded actor.
            Assert.Contains(spark.Actor.GetComponentsInChildren<Transform>(true), t => t.name == "CasLamp");
            // The bundled assets are expected to hold the local path that the resolver gives for
            // the badge.
            Assert.Contains(await resolver.EnsureLocalPathAsync(badgeUri), spark.BundledAssets);
            File.Delete(path);
        }

        /// <summary>
        /// Three answers, two of them correct: picking one correct and one wrong option and
        /// submitting scores the question as partially correct.
        /// </summary>
        [Fact]
        public void AMultipleChoiceQuizWithOneOfTwoCorrectAnswersPickedIsPartiallyCorrect()
        {
            var actor = new GameObject("Quiz Actor");
            // The actor's children carry the names the quiz looks up, and the option template gets
            // an Image and a Text child.
            Child<RectTransform>(actor, "Quiz");
            Child<RectTransform>(actor, "Info");
            Child<TextMeshProUGUI>(actor, "InfoText");
            Child<TextMeshProUGUI>(actor, "QuestionText");
            Child<TextMeshProUGUI>(actor, "Hint");
            var template = Child<Button>(actor, "OptionTemplate");
            template.gameObject.AddComponent<Image>();
            Child<TextMeshProUGUI>(template.gameObject, "Text");
            var submit = Child<Button>(actor, "SubmitButton");
            Child<TextMeshProUGUI>(submit.gameObject, "Text");
            var metadata = new SparkMetadata { Name = "Quiz", Type = typeof(MultipleQuizPopupSpark).FullName };
            // Each KeyVal maps a role to the child of the same name.
            foreach (var name in new[] { "Quiz", "Info", "InfoText", "QuestionText", "Hint", "OptionTemplate", "SubmitButton" })
                metadata.KeyVals[name] = name;

            var quiz = (MultipleQuizPopupSpark)Spark.Construct(actor, new Texture2D(1, 1), metadata, null, null);
            var results = new List<AnswerCorrectness>();
            quiz.OnQuestionAnswered += results.Add;
            ((TraitAnonymous<int>)quiz.Traits.Single(t => t.Label.StartsWith("Answers Count"))).Value = 3;
            // After the answer count is set to 3, the quiz exposes three answer traits, filled
            // here with two correct answers and one wrong one.
            var answers = quiz.Traits.OfType<TraitAnswer>().ToList();
            answers[0].Value = new Answer { AnswerText = "Red", IsCorrect = true };
            answers[1].Value = new Answer { AnswerText = "Blue", IsCorrect = true };
            answers[2].Value = new Answer { AnswerText = "Green" };

            // The option buttons are the template's siblings, minus the template and the submit
            // button, keyed by the text they show.
            var options = template.transform.parent.GetComponentsInChildren<Button>(true)
                                  .Where(b => b != template && b != submit)
                                  .ToDictionary(b => b.GetComponentInChildren<TMP_Text>(true).text);
            options["Red"].onClick.Invoke();
            // With two correct answers, Submit stays hidden after one pick and appears after the
            // second.
            Assert.False(submit.gameObject.activeSelf);
            options["Green"].onClick.Invoke();
            Assert.True(submit.gameObject.activeSelf);
            submit.onClick.Invoke();

            // One correct pick plus one wrong pick raises exactly one result, PartiallyCorrect.
            Assert.Equal(new[] { AnswerCorrectness.PartiallyCorrect }, results);
        }

        /// <summary>
        /// An Ember trait takes its label and value type from the header of its bundled script.
        /// </summary>
        [Fact]
        public void AnEmberTraitTakesItsNameAndTypeFromTheScriptHeader()
        {
            var script = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName, "Brightness.ember");
            // The header gives the name Glow and the type float; a second Type line comes after
            // the function body.
            File.WriteAllText(script, "// Name: Glow\n// Type: float\n\nGlow = function(x)\n  return x * 2\nend function\n// Type: int\n");
            // The trait is named by the script's file name without its extension.
            var metadata = new SparkMetadata { Name = "Lamp", Type = typeof(Entity).FullName, EmberTraits = new[] { "Brightness" } };

            var spark = Spark.Construct(new GameObject("Lamp Actor"), new Texture2D(1, 1), metadata, null, new[] { script });

            var trait = Assert.Single(spark.Traits, t => t.Label == "Glow");
            // The trait is float, so the later "// Type: int" line is not used.
            Assert.Equal(typeof(float), trait.WrappedType);
        }

        /// <summary>
        /// Values handed to Ember scripts come back whole: a Vector4 keeps its w, even under a
        /// culture that writes decimal commas, and a Color32 keeps its channels.
        /// </summary>
        [Fact]
        public void MinifiedVectorsAndColoursComeBackWhole()
        {
            Assert.True(MiniScriptUtils.Minify(new Vector4(1f, 2f, 3f, 4f), out var vector));
            Assert.True(MiniScriptUtils.DeMinify(vector, typeof(Vector4), out object vectorBack));
            Assert.Equal(new Vector4(1f, 2f, 3f, 4f), vectorBack);

            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, numbers are written with decimal commas, such as 1,5 for 1.5. The
            // fractional values check that minifying still reads back each component.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(MiniScriptUtils.Minify(new Vector4(1.5f, -2.25f, 3f, 0.5f), out var fractional));
                Assert.True(MiniScriptUtils.DeMinify(fractional, typeof(Vector4), out object fractionalBack));
                Assert.Equal(new Vector4(1.5f, -2.25f, 3f, 0.5f), fractionalBack);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // An alpha of 128 checks that the fourth channel survives as well as the three colour
            // channels.
            var colour = new Color32(200, 100, 50, 128);
            Assert.True(MiniScriptUtils.Minify(colour, out var minified));
            Assert.True(MiniScriptUtils.DeMinify(minified, typeof(Color32), out object colourBack));
            Assert.Equal(colour, colourBack);
        }

        /// <summary>
        /// A wanderer on a scaled object without a controller gets one of the object's local size,
        /// and it stays where it is while game time is frozen (as a chapter reload freezes it).
        /// </summary>
        [Fact]
        public void AWanderersControllerFitsTheScaledObjectAndFrozenTimeLeavesItInPlace()
        {
            var crate = GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Cube);
            crate.transform.localScale = new Vector3(1f, 2f, 1f);
            // Adding the wanderer to an object without a controller gives it a
            // CharacterController.
            crate.AddComponent<CompWander>();
            try
            {
                // The height matches the cube's local size of 1 rather than its scaled height of
                // 2, to three decimal places.
                Assert.Equal(1f, crate.GetComponent<CharacterController>().height, 3);
                Player.Frames(10);
                Vector3 at = crate.transform.position;
                // A time scale of zero freezes game time, so three more frames must leave the
                // position unchanged.
                Time.timeScale = 0f;
                Player.Frames(3);
                Assert.Equal(at, crate.transform.position);
            }
            finally
            {
                // The global time scale is reset and the cube destroyed even when an assert fails.
                Time.timeScale = 1f;
                UnityEngine.Object.DestroyImmediate(crate);
            }
        }

        /// <summary>
        /// Makes a named child that keeps its local transform (false) and returns the component of
        /// type T, reusing one the new object already has or adding it.
        /// </summary>
        private static T Child<T>(GameObject parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child.GetComponent<T>() ?? child.AddComponent<T>();
        }
    }
}
