/*
 * Exercises the node graph's connections, sub-graphs and saved UI data on a book committed through
 * the AssetCache singleton. OpenBook registers the build's resources and commits a new book.
 * AddBehaviors puts a probe spark with one cause and two effects among the loaded sparks. The
 * tests then act through UIManager, SubGraphManager and UIData, check the model and step
 * UndoManager back and forth. The sub-graph test builds its panel by hand, filling the private
 * serialized fields by reflection while the panel is inactive. The UI-data test saves a book with
 * BookWriter, prepares and commits it again, and compares the chapter UI, positions, grid and
 * groups read back, as well as the step bindings the runtime reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Writers.Gameplay;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Runtime.Steps;
using ValdeDor.Common.Utilities;
using ValdeDor.Start.Scenes;
using Xunit;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The behaviour graph's wiring, sub-graphs and saved UI data, driven through the Builder's own
    /// node-graph code on a freshly opened book.
    /// </summary>
    public class NodeGraphTests
    {
        /// <summary>
        /// The same AssetCache instance serves every test, so what one test loads or selects stays
        /// there.
        /// </summary>
        private static AssetCache Cache => Singleton<AssetCache>.Instance;

        /// <summary>
        /// Fails the test unless the commit reports a Complete outcome, and returns the book it
        /// committed.
        /// </summary>
        private static async Task<Book> OpenBook(string name)
        {
            // The build's Resources (the param control prefabs the spark nodes use) are registered.
            BuildSettings.Register();
            var book = new Book { Name = name };
            Assert.Equal(BookLoadOutcome.Complete, (await Cache.CommitBookAsync(book)).Outcome);
            return book;
        }

        /// <summary>
        /// A spark of the open chapter with one cause and two effects.
        /// </summary>
        private static (ICause cause, IEffect first, IEffect second) AddBehaviors()
        {
            var spark = new SparkModelTests.ProbeSpark();
            // The cause and effects are created against the spark and then also added to its
            // instance lists. The spark itself goes into LoadedSparks so that the open chapter
            // holds it.
            var cause = Cause.CreateInstance(typeof(SparkModelTests.ProbeCause), spark);
            var first = Effect.CreateInstance(typeof(SparkModelTests.RecordingEffect), spark);
            var second = Effect.CreateInstance(typeof(SparkModelTests.RecordingEffect), spark);
            spark.CauseInstances.Add(cause);
            spark.EffectInstances.Add(first);
            spark.EffectInstances.Add(second);
            Cache.LoadedSparks.Add(spark);
            return (cause, first, second);
        }

        /// <summary>
        /// Sets a private instance field by name. GetField returns null for a name it cannot find,
        /// so a misspelt name ends in a NullReferenceException.
        /// </summary>
        private static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        [Fact]
        public async Task ConnectingAndDisconnectingBehaviorsIsUndoable()
        {
            await OpenBook("Wiring Book");
            var (cause, effect, _) = AddBehaviors();
            // The cause's second output socket and the effect's input socket, as the nodes show them.
            var output = UILists.GetBindableCause(cause).Connections[1];
            var input = UILists.GetBindableEffect(effect).Input;

            // Socket 1 of the cause's node maps to cause.Outputs[1], which after the connection
            // holds exactly the effect.
            Assert.True(UIManager.RequestConnection(output, input));
            Assert.Same(effect, Assert.Single(cause.Outputs[1]));
            // Undo empties the output, and Redo puts the same effect object back.
            UndoManager.Undo();
            Assert.Empty(cause.Outputs[1]);
            UndoManager.Redo();
            Assert.Same(effect, Assert.Single(cause.Outputs[1]));

            // A disconnection is undone the same way and restores the link.
            Assert.True(UIManager.RequestDisconnection(output, input));
            Assert.Empty(cause.Outputs[1]);
            UndoManager.Undo();
            Assert.Same(effect, Assert.Single(cause.Outputs[1]));
        }

        [Fact]
        public async Task ASubGraphTakesTheSelectedBehaviorsAndFlatteningIsUndoable()
        {
            await OpenBook("Sub-graph Book");
            var (cause, inside, outside) = AddBehaviors();
            // Both effects are wired from output 0, but only the cause and the inside effect are
            // selected. The link to the outside effect therefore crosses the sub-graph's border.
            cause.Register(inside, 0);
            cause.Register(outside, 0);
            Cache.SelectedBehaviors.Add(cause);
            Cache.SelectedBehaviors.Add(inside);

            // The panel as the scene holds it: buttons, a card prefab, the card parent and the view.
            var panel = new GameObject("Sub Graphs", typeof(RectTransform));
            // While the panel is inactive, the components added to it do not run Awake or
            // OnEnable, so they first see the fields filled in below.
            panel.SetActive(false);
            var manager = panel.AddComponent<SubGraphManager>();
            var create = new GameObject("Create").AddComponent<Button>();
            var flatten = new GameObject("Flatten").AddComponent<Button>();
            var cardPrefab = new GameObject("Card", typeof(RectTransform), typeof(CanvasGroup)).AddComponent<SubGraphElement>();
            var view = panel.AddComponent<GraphView>();
            // The view's mask, scale parent and position parent are all the panel's own rect.
            foreach (var field in new[] { "mask", "scaleParent", "positionParent" })
                SetField(view, field, panel.transform as RectTransform);
            SetField(manager, "createButton", create);
            SetField(manager, "flattenButton", flatten);
            SetField(manager, "elementPrefab", cardPrefab);
            SetField(manager, "content", panel.transform);
            SetField(manager, "graphView", view);
            panel.SetActive(true);
            Player.Paced = false;
            // One frame lets the newly active components run Start before the Create button is
            // pressed.
            Player.Frame();

            create.onClick.Invoke();

            var chapterUI = UIData.Instance.GetOrCreateSelectedChapterUI();
            var subGraph = Assert.Single(chapterUI.SubGraphs);
            // The GUIDs are sorted on both sides, so the sub-graph's order of behaviours does not
            // matter.
            Assert.Equal(new[] { cause.GuidInstance, inside.GuidInstance }.OrderBy(g => g),
                subGraph.Behaviors.Select(b => b.Guid).OrderBy(g => g));
            // The link leaving the sub-graph is cut; the one inside it stays.
            Assert.Same(inside, Assert.Single(cause.Outputs[0]));
            // UIData keeps the card for the sub-graph under the sub-graph's GUID.
            Assert.IsType<SubGraphElement>(UIData.Instance.LiveElements[subGraph.Guid]);

            // Flatten acts on whichever sub-graph is open, so the new one is opened first.
            manager.OpenSubGraph = subGraph;
            flatten.onClick.Invoke();

            Assert.Empty(chapterUI.SubGraphs);
            Assert.Null(manager.OpenSubGraph);
            Assert.All(chapterUI.Behaviors, b => Assert.Null(b.SubGraph));

            // Undo brings back the same sub-graph object, reopens it, and points both behaviours
            // back to it.
            UndoManager.Undo();

            Assert.Same(subGraph, Assert.Single(chapterUI.SubGraphs));
            Assert.Same(subGraph, manager.OpenSubGraph);
            Assert.Equal(2, subGraph.Behaviors.Count);
            Assert.All(subGraph.Behaviors, b => Assert.Same(subGraph, b.SubGraph));
            // The hand-built panel is destroyed at once so that it does not linger into later
            // tests.
            UnityEngine.Object.DestroyImmediate(panel);
        }

        [Fact]
        public async Task UIDataIsSavedWithTheBookAndReadBackWhenItOpens()
        {
            // UIData and the step bindings handler are initialized first, because the UI data
            // below is built through UIData.Instance before any book is saved.
            UIData.Initialize();
            StepBehaviorBindingsDataHandler.Initialize();
            var book = new Book { Name = "UI Data Book" };
            var chapter = book.ChapterStart;
            var stepId = Guid.NewGuid();
            var behaviorId = Guid.NewGuid();
            var effectId = Guid.NewGuid();

            var chapterUI = UIData.Instance.GetOrCreateChapterUI(chapter);
            // A step sub-graph has its own Guid and also a StepId. The UI data is keyed by the
            // Guid, while the step bindings are keyed by the StepId.
            var step = new SubGraph { Chapter = chapterUI, Kind = SubGraphKinds.Step, StepId = stepId, Name = "Step 1" };
            chapterUI.SubGraphs.Add(step);
            var behaviorUI = new BehaviorUI { Guid = behaviorId };
            chapterUI.Connect(behaviorUI);
            // The same BehaviorUI is listed by both the chapter and the step.
            step.Connect(behaviorUI);
            // Records effectId on the step's boundary slot 1; the call returns true when the
            // connection is added.
            Assert.True(chapterUI.AddStepBoundaryConnection(step.Guid, 1, effectId));
            UIData.Instance.Positions.Values[step.Guid] = new Vector2(50, -75);
            UIData.Instance.Grid.IsSnapOn = false;
            UIData.Instance.NewGroup(new[] { step.Guid });

            // Only a book that holds serialization authority may be saved, so the flag is set
            // through reflection.
            typeof(Book).GetProperty(nameof(Book.HasSerializationAuthority)).SetValue(book, true);
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + FileExtensions.Book);
            var written = await BookWriter.Instance.SaveWithResultAsync(book, path);
            Assert.True(written.IsSuccess, written.ErrorMessage);

            // Preparing and then committing is the path by which a book is opened, and it replaces
            // the UI data.
            var prepared = await AssetLoader.PrepareBook(path);
            Assert.Equal(BookLoadOutcome.Complete, prepared.Outcome);
            Assert.Equal(BookLoadOutcome.Complete, (await Cache.CommitBookAsync(prepared.Candidate)).Outcome);

            var loadedUI = UIData.Instance.GetOrCreateSelectedChapterUI();
            // The chapter UI read back is a new object, matched to the original only by the
            // chapter's Guid.
            Assert.NotSame(chapterUI, loadedUI);
            Assert.Equal(chapter.Guid, loadedUI.Guid);
            var loadedStep = Assert.Single(loadedUI.SubGraphs);
            // Guid, StepId, name and step kind are compared together as one tuple.
            Assert.Equal((step.Guid, stepId, "Step 1", true), (loadedStep.Guid, loadedStep.StepId, loadedStep.Name, loadedStep.IsStepSubGraph));
            // The behaviour listed by the chapter and by its sub-graph comes back as one object.
            Assert.Same(Assert.Single(loadedUI.Behaviors), Assert.Single(loadedStep.Behaviors));
            Assert.Same(loadedStep, loadedUI.Behaviors[0].SubGraph);
            Assert.True(loadedUI.HasStepBoundaryConnection(step.Guid, 1, effectId));
            Assert.Equal(new Vector2(50, -75), UIData.Instance.Positions.Values[step.Guid]);
            Assert.False(UIData.Instance.Grid.IsSnapOn);
            Assert.Contains(UIData.Instance.Groups.Values, group => group.elementGuids.Contains(step.Guid));

            // The step runtime reads the same file.
            var loadedChapter = Cache.SelectedChapter;
            // The runtime handler reads the same boundary slot 1 by StepId and returns exactly the
            // one effect.
            Assert.Equal(new[] { effectId }, StepBehaviorBindingsDataHandler.Instance.GetBoundaryEffectIds(loadedChapter, stepId, 1));
            // The behaviour's binding resolves to the step's StepId, not to its Guid.
            Assert.True(StepBehaviorBindingsDataHandler.Instance.TryGetBehaviorStepId(loadedChapter, behaviorId, out var boundStep));
            Assert.Equal(stepId, boundStep);
        }
    }
}
