using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using ValdeDor.Builder.Panels.StepManager;
using ValdeDor.Common;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Builder.Manager;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Assets.Writers;
using ValdeDor.Common.Runtime.Steps;
using ValdeDor.Common.Utilities;
using Xunit;
using static ValdeDor.Tests.BuilderRun;
using Object = UnityEngine.Object;

namespace ValdeDor.Tests
{
    public class StepPlanTests
    {
        /// <summary>
        /// In the Builder: three steps added are all listed, the first's outcome row leads to the second;
        /// the book saved and opened again in a new run shows its first step in play, the Step Manager unopened.
        /// </summary>
        [Fact]
        public void StepsAreListedAndAReopenedBooksPlanShowsInPlayWithTheStepManagerUnopened()
        {
            LoadBuilderWithNewBook();
            Assert.Equal("", Device.Execute("click Step Manager Tab"));
            for (int i = 0; i < 3; i++)
                Assert.Equal("", Device.Execute("click Add Step"));
            Player.Frames(2);
            Assert.Equal(3, Device.Execute("screen").Split('\n').Count(line => System.Text.RegularExpressions.Regex.IsMatch(line, @"/Step Item\(Clone\)(#\d)? \[button\]$")));
            Assert.Equal("", Device.Execute("click Step Item(Clone)"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("select DropdownNextStepName 2"));
            string path = SaveAndOpenInANewRun();
            StepPlan plan = StepPlanDataHandler.GetOrCreatePlan(Loaded.Chapters.Single().Guid);
            Assert.Equal(plan.Steps[1].StepId, plan.Steps[0].Outcomes.Single().NextStepId);
            Play();
            Assert.Equal("", Device.Execute("click Map Explorer Tab"));
            Assert.Contains("Sequence Text \"Current Step: 1\"", Device.Execute("screen"));
            Assert.DoesNotContain("Step Manager(Clone)/", Device.Execute("screen"));
            PressPlay();
            WaitIdle(false);
            File.Delete(path);
        }

        /// <summary>
        /// A step set to AllMust with a next step and saved: after Open, the Step Manager shown for the
        /// first time reads AllMust, and AnyOutcome chosen there changes the step.
        /// </summary>
        [Fact]
        public void AReopenedStepShowsItsSavedCompletionModeWhenTheStepManagerIsFirstShown()
        {
            LoadBuilderWithNewBook();
            AddTwoStepsAndSelectTheFirst();
            Assert.Equal("", Device.Execute("select Completion Mode 1"));
            Assert.Equal("", Device.Execute("select Next Step 2"));
            string path = SaveAndOpenInANewRun();
            Assert.Equal("", Device.Execute("click Step Manager Tab"));
            Player.Frames(2);
            Assert.Contains("Completion Mode [dropdown 1 \"AllMust\"", Device.Execute("screen"));
            Assert.Equal("", Device.Execute("select Completion Mode 0"));
            Player.Frames(2);
            Assert.Equal(CompletionModes.AnyOutcome, StepPlanDataHandler.GetOrCreatePlan(Loaded.Chapters.Single().Guid)
                .Steps[0].GraphNodes.Single().LegacyCompletion.CompletionMode);
            File.Delete(path);
        }

        /// <summary>
        /// In play, the interact key pressed at an interactable crate on the ground in front of the
        /// player meets the first step's Interacted outcome, which leads to the second step.
        /// </summary>
        [Fact]
        public void InPlayTheInteractKeyAtTheCrateInFrontMovesToTheOutcomesNextStep()
        {
            LoadBuilderWithNewBook();
            var crate = AddSpark<Entity>("Crate", ("ColliderType", "Box"));
            // As the inspector sets them: Is Interactable on, one metre ahead of where the player spawns.
            crate.GetTrait<TraitInteractable>().Value = true;
            crate.GetTrait<TraitPosition>().Value = new Vector2(0f, 1f);
            AddTwoStepsAndSelectTheFirst();
            Assert.Equal("", Device.Execute("select DropdownCondition 2"));
            Assert.Equal("", Device.Execute("select DropdownObject 1"));
            Assert.Equal("", Device.Execute("select DropdownNextStepName 2"));
            // A new book has no ground: with gravity off the player stays where it spawns.
            Assert.Equal("", Device.Execute("click Map Explorer Tab"));
            Assert.Equal("", Device.Execute("click Map Explorer(Clone)/Toolbar/Gravity"));
            Play();
            Assert.Contains("Sequence Text \"Current Step: 1\"", Device.Execute("screen"));

            Assert.Equal("", Device.Execute("key e"));
            Player.Frames(2);
            Assert.Contains("Sequence Text \"Current Step: 2\"", Device.Execute("screen"));
            PressPlay();
            WaitIdle(false);
        }

        [Fact]
        public async Task APlanEditedInThePanelIsSavedWithTheBookAndReadBackByTheRuntime()
        {
            var cache = Singleton<AssetCache>.Instance;
            var book = new Book { Name = "Steps Book" };
            Assert.Equal(BookLoadOutcome.Complete, (await cache.CommitBookAsync(book)).Outcome);
            Guid chapterId = cache.SelectedChapter.Guid;
            GameObject panel = BuildPanel();
            try
            {
                EditTwoStepPlan(withObjectOption: 0);
                StepPlan edited = StepPlanDataHandler.GetOrCreatePlan(chapterId);

                // Saved as the session controller saves a book it owns.
                typeof(Book).GetProperty(nameof(Book.HasSerializationAuthority)).SetValue(book, true);
                string path = await AssetWriter.SaveBookAsync(book, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".book"));
                BookPackageLoadResult loaded = await AssetLoader.PrepareBook(path);
                Assert.Equal(BookLoadOutcome.Complete, (await cache.CommitBookAsync(loaded.Candidate)).Outcome);

                StepPlan readBack = StepPlanDataHandler.GetOrCreatePlan(chapterId);
                Assert.NotSame(edited.Steps, readBack.Steps);
                Assert.Equal(edited.Steps.Select(step => step.StepId), readBack.Steps.Select(step => step.StepId));
                Assert.Equal(readBack.Steps[1].StepId, readBack.Steps[0].Outcomes[0].NextStepId);
                StepPlanGraphEdge edge = Assert.Single(readBack.Steps[0].GraphEdges);
                Assert.Equal(StepPlanGraphEdgeSourceType.LegacyCompletionOutput, edge.SourceType);
                Assert.Equal(readBack.Steps[0].Outcomes[0].OutcomeId, edge.TargetOutcomeId);
            }
            finally
            {
                Object.DestroyImmediate(panel);
            }
        }

        [Fact]
        public async Task InPlayModeTheRunnerFollowsTheOutcomeAndTheOverlayShowsTheCurrentStep()
        {
            var cache = Singleton<AssetCache>.Instance;
            var state = Singleton<StateData>.Instance;
            var book = new Book { Name = "Play Book" };
            Assert.Equal(BookLoadOutcome.Complete, (await cache.CommitBookAsync(book)).Outcome);
            var crate = new Crate();
            cache.SelectedChapter.Sparks.Add(crate);
            GameObject panel = BuildPanel();
            GameObject overlay = Build<StepPlanSequenceUI>("StepOverlay").gameObject;
            StepRuntimeBootstrap.Initialize();
            try
            {
                // The first step's outcome waits for something to hit the crate, then leads on.
                EditTwoStepPlan(withObjectOption: 1);
                Assert.Equal(crate.GuidInstance, StepPlanDataHandler.GetOrCreatePlan(cache.SelectedChapter.Guid)
                    .Steps[0].GraphNodes.Single().LegacyCompletion.LegacyOutcomes.Single().Target.GuidId);

                // Play mode starts as the Builder's PlayModeSession starts it.
                state.PlayModeActive = true;
                Player.Frames(2);
                Assert.Contains("Current Step: 1", Device.Execute("screen"));

                crate.Actor.GetComponent<CompCollision>().OnTriggerEnter(new GameObject("Ball").AddComponent<BoxCollider>());
                Player.Frames(2);
                Assert.Equal(StepPlanDataHandler.GetOrCreatePlan(cache.SelectedChapter.Guid).Steps[1].StepId, StepPlanRuntimeState.ActiveStepId);
                Assert.Contains("Current Step: 2", Device.Execute("screen"));
            }
            finally
            {
                state.PlayModeActive = false;
                StepRuntimeBootstrap.Shutdown();
                Object.DestroyImmediate(overlay);
                Object.DestroyImmediate(panel);
            }
        }

        /// <summary>The Step Manager shown, two steps added with its Add button, and the first selected.</summary>
        private static void AddTwoStepsAndSelectTheFirst()
        {
            Assert.Equal("", Device.Execute("click Step Manager Tab"));
            Assert.Equal("", Device.Execute("click Add Step"));
            Assert.Equal("", Device.Execute("click Add Step"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click Step Item(Clone)"));
            Player.Frames(2);
        }

        /// <summary>The book saved with the ribbon's Save to a new file, and opened with Open in a new run of the Builder.</summary>
        private static string SaveAndOpenInANewRun()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pixob");
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "RibbonMenuLeft/Save"));
            FramesUntil(() => File.Exists(path) && !BookSessionController.IsBusy);

            LoadBuilder();
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "RibbonMenuLeft/Open"));
            FramesUntil(() => BookSessionController.LocalPath == path && !BookSessionController.IsBusy);
            return path;
        }

        /// <summary>
        /// Two steps added with the panel's Add button; in the first step's outcome row the object
        /// option is picked (0 is none) and the next step set to the second step.
        /// </summary>
        private static void EditTwoStepPlan(int withObjectOption)
        {
            Device.Execute("click _buttonStepAdd");
            Device.Execute("click _buttonStepAdd");
            Player.Frames(2);
            Object.FindObjectsByType<StepItemUI>(FindObjectsSortMode.None).OrderBy(item => item.transform.GetSiblingIndex()).First().Select();
            Player.Frames(2);
            if (withObjectOption > 0)
            {
                Device.Execute($"select _dropdownObject {withObjectOption}");
                Player.Frames(2);
            }

            Device.Execute("select _dropdownNextStepName 2");
            Player.Frames(2);
        }

        /// <summary>
        /// The Step Manager panel as its scene holds it: the manager with its views, each
        /// serialized reference filled with a child object (prefabs kept under an inactive holder).
        /// </summary>
        private static GameObject BuildPanel()
        {
            // What the player runs before the scene loads: the plan's package capability and sidecar handler.
            StepPlanPackageCapabilities.Register();
            StepPlanDataHandler.Initialize();
            Player.Paced = false;
            var root = new GameObject("StepManagerPanel", typeof(Canvas));
            root.SetActive(false);
            // The manager and its serializer come with the UI (RequireComponent).
            Fill(root.AddComponent<StepManagerUI>());
            // The binding that shows the selected chapter's plan is internal to the panel.
            root.AddComponent(typeof(StepManager).Assembly.GetType("ValdeDor.Builder.Panels.StepManager.StepPlanChapterBinding"));
            root.SetActive(true);
            return root;
        }

        private static T Build<T>(string name) where T : Component
        {
            var root = new GameObject(name, typeof(Canvas));
            root.SetActive(false);
            T component = Fill(root.AddComponent<T>());
            root.SetActive(true);
            return component;
        }

        private static T Fill<T>(T component) where T : Component
        {
            Transform prefabs = null;
            for (Type type = component.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // A text field holds a TextMeshProUGUI, as in the scene.
                    Type fieldType = field.FieldType == typeof(TMP_Text) ? typeof(TextMeshProUGUI) : field.FieldType;
                    bool isObject = fieldType == typeof(GameObject) || (typeof(Component).IsAssignableFrom(fieldType) && !fieldType.IsAbstract);
                    if (field.GetCustomAttribute<SerializeField>() == null || !isObject)
                        continue;

                    bool isPrefab = field.Name.EndsWith("Prefab", StringComparison.Ordinal);
                    if (isPrefab && prefabs == null)
                    {
                        prefabs = new GameObject("Prefabs").transform;
                        prefabs.SetParent(component.transform, false);
                        prefabs.gameObject.SetActive(false);
                    }

                    // Each control sits in a row of its own, as in the scene (the panel hides a control's row).
                    Transform parent = prefabs;
                    if (!isPrefab)
                    {
                        parent = new GameObject(field.Name + "Row", typeof(RectTransform)).transform;
                        parent.SetParent(component.transform, false);
                    }

                    var child = new GameObject(field.Name, typeof(RectTransform));
                    child.transform.SetParent(parent, false);
                    if (field.FieldType == typeof(GameObject))
                    {
                        field.SetValue(component, child);
                        continue;
                    }

                    Component value = fieldType == typeof(Transform) ? child.transform : child.AddComponent(fieldType);
                    field.SetValue(component, value);
                    if (value is ScrollRect scroll)
                    {
                        scroll.viewport = new GameObject("Viewport", typeof(RectTransform)).GetComponent<RectTransform>();
                        scroll.viewport.SetParent(child.transform, false);
                    }

                    if (field.FieldType.Namespace == typeof(StepManager).Namespace)
                        Fill(value);
                }
            }

            return component;
        }

        private sealed class Crate : Entity
        {
            public Crate()
            {
                Actor = new GameObject("Crate");
            }
        }
    }
}
