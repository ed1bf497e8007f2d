/*
 * Drives the Builder's behaviour graph panel end to end with text commands sent to the device,
 * then checks the model behind it. The helpers load a new book and select a Crate spark, and they
 * follow every click, drag and key with ten frames so the graph has rebuilt before the next
 * lookup. Nodes and sockets are found through UIData's live element map, keyed by each behaviour's
 * instance Guid. The tests create, link, select, delete, copy, cut, group, nest, retarget, export
 * and reroute behaviours, and assert on the sparks' cause and effect lists, the selection, the
 * graph's node count and the files written.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Modalities.Content;
using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.SparkCreationUtility.Building;
using Xunit;
using static ValdeDor.Tests.BuilderRun;
using FileLocations = ValdeDor.Common.Utilities.Constants.FileLocations;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The behaviour graph from the start: the Builder (scene 3) with a new book, its Behavior Graph
    /// panel driven through the device.
    /// </summary>
    public class BehaviourGraphJobsTests
    {
        /// <summary>
        /// Button paths are Toolbar plus the button's name, for example "Behavior
        /// Graph(Clone)/Toolbar/Create Cause".
        /// </summary>
        const string Graph = "Behavior Graph(Clone)";
        const string Toolbar = Graph + "/Toolbar/";

        static AssetCache Cache => AssetCache.Instance;

        /// <summary>The new book, a Crate spark selected and the Behaviors tab open.</summary>
        static Entity OpenGraphOnCrate()
        {
            LoadBuilderWithNewBook();
            var crate = AddSpark<Entity>("Crate");
            Assert.Equal("", Device.Execute("click Behavior Graph Tab"));
            // The selection has to succeed, because the toolbar's create buttons used later put
            // their behaviours on the selected spark.
            Assert.True(SelectionUtility.TryAddSelectedSpark(crate));
            // These frames give the graph time to build the crate's nodes before NodeOf looks them
            // up.
            Player.Frames(10);
            return crate;
        }

        static void Click(string path)
        {
            Assert.Equal("", Device.Execute("click " + path));
            // The graph rebuilds on its timer, ten times a second.
            Player.Frames(10);
        }

        /// <summary>
        /// Takes the live element registered under the behaviour's instance Guid and checks that it
        /// is a Node, so its sockets and RT can be read.
        /// </summary>
        static Node NodeOf(IBehavior behavior) => Assert.IsAssignableFrom<Node>(UIData.Instance.LiveElements[behavior.GuidInstance]);

        /// <summary>
        /// First returns the first matching socket in child order, so with input false this is the
        /// node's first output socket.
        /// </summary>
        static Socket SocketOf(IBehavior behavior, bool input) =>
            NodeOf(behavior).GetComponentsInChildren<Socket>().First(socket => socket.IsInput == input);

        static void Drag(Component from, Vector2 delta)
        {
            // Invariant formatting writes the deltas with a dot as the decimal separator on any
            // culture, for example "drag <path> 300 0".
            Assert.Equal("", Device.Execute(FormattableString.Invariant($"drag {PathOf(from.transform)} {delta.x} {delta.y}")));
            Player.Frames(10);
        }

        /// <summary>A link dragged from the one's output onto the other's input; new nodes spawn at the top of the view, so the other is moved off first.</summary>
        static void Link(ICause from, IEffect to)
        {
            Drag(NodeOf(to), new Vector2(300, 0));
            // The sockets are looked up after the move, so the input's centre is taken from its
            // new place.
            Socket output = SocketOf(from, false), input = SocketOf(to, true);
            // The delta runs from the output's centre to the input's centre, so the drag ends on
            // the input: an output at (100,50) and an input at (400,50) give a drag of (300,0).
            Drag(output, Centre(input.gameObject) - Centre(output.gameObject));
        }

        /// <summary>A cause and an effect made on the crate from the toolbar.</summary>
        static (ICause cause, IEffect effect) CauseAndEffect(Entity crate)
        {
            Click(Toolbar + "Create Cause");
            Click(Toolbar + "Create Effect");
            // Single fails the test unless each click made exactly one behaviour on the crate.
            return (crate.CauseInstances.Single(), crate.EffectInstances.Single());
        }

        /// <summary>The crate's cause wired to its effect, both nodes selected.</summary>
        static (ICause cause, IEffect effect) WiredAndSelected(Entity crate)
        {
            (ICause cause, IEffect effect) = CauseAndEffect(crate);
            // The link on output 0 is made in code rather than by a drag, and the tests later read
            // it back from Outputs[0].
            cause.Register(effect, 0);
            // A click in the graph takes the keyboard focus off the toolbar's buttons.
            Click(PathOf(NodeOf(cause).transform));
            // Select-all takes both nodes; the callers count two selected behaviours.
            Key("ctrl+a");
            return (cause, effect);
        }

        static void Key(string keys)
        {
            Assert.Equal("", Device.Execute("key " + keys));
            Player.Frames(10);
        }

        /// <summary>In the open retargeting dialog, picks the spark for the line showing the name, then submits.</summary>
        static void Retarget(string line, string spark)
        {
            // Single fails if no line, or more than one line, shows this label.
            var item = GameObject.Find("Modal Dialogs").GetComponentsInChildren<ValdeDor.Builder.Modals.Retargeting.RetargetingLineItem>()
                .Single(i => i.InitialItemLabel.text == line);
            string picker = PathOf(item.SparkAutoCompleteBox.transform);
            Assert.Equal("", Device.Execute($"type {picker}/Input {spark}"));
            // The two frames let the autocomplete list fill before its option button, named after
            // the spark, is looked up.
            Player.Frames(2);
            Transform option = item.SparkAutoCompleteBox.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == spark).transform;
            Click(PathOf(option));
            // Submit is looked up in the dialog that holds this line item, not anywhere in the
            // scene.
            Click(PathOf(item.GetComponentInParent<ValdeDor.Builder.Modals.Retargeting.RetargetingDialog>().GetComponentsInChildren<UnityEngine.UI.Button>()
                .First(b => b.name == "Submit").transform));
        }

        [Fact]
        public void CausesEffectsAndModifiersAreMadeOnTheSelectedSparkAndWiredBySockets()
        {
            Entity crate = OpenGraphOnCrate();
            // The Modifiers spark is given ModifierDelay, the type that Create Modifier is
            // expected to add later in this test.
            var modifiers = AddSpark<Modifiers>("Modifiers", typeof(ModifierDelay));
            Player.Frames(40);

            Click(Toolbar + "Create Cause");
            Click(Toolbar + "Create Effect");
            ICause cause = Assert.Single(crate.CauseInstances);
            IEffect effect = Assert.Single(crate.EffectInstances);
            // Each behaviour gets its own node, so one cause and one effect make two.
            Assert.Equal(2, BehaviorGraph.Instance.Count);

            Link(cause, effect);
            Assert.Same(effect, Assert.Single(cause.Outputs[0]));
            // The noodle's end dragged off the input into the empty graph cuts the link.
            Noodle noodle = Assert.Single(UnityEngine.Object.FindObjectsOfType<Noodle>(), n => n.Source != null);
            Drag(noodle, new Vector2(0, 100));
            Assert.Empty(cause.Outputs[0]);

            Click(Toolbar + "Create Modifier");
            // The modifier is added to the Modifiers spark, not to the selected crate, and it adds
            // a third node.
            Assert.IsType<ModifierDelay>(Assert.Single(modifiers.EffectInstances));
            Assert.Equal(3, BehaviorGraph.Instance.Count);
        }

        [Fact]
        public void NodesAreSelectedByClickAndByBoxAndDeletedWithUndo()
        {
            Entity crate = OpenGraphOnCrate();
            (ICause cause, IEffect effect) = CauseAndEffect(crate);

            Click(PathOf(NodeOf(cause).transform));
            // A plain click replaces the selection with just the clicked node.
            Assert.Equal(new IBehavior[] { cause }, Cache.SelectedBehaviors);
            // A box dragged from the middle of the view to the nodes takes both.
            GameObject view = GameObject.Find(Graph + "/Graph View");
            Drag(view.transform, Centre(NodeOf(cause).gameObject) - Centre(view.gameObject));
            // Both sides are sorted by Name, so only the members of the selection are compared,
            // not their order.
            Assert.Equal(new IBehavior[] { cause, effect }.OrderBy(b => b.Name), Cache.SelectedBehaviors.OrderBy(b => b.Name));

            // The Delete button on one node removes every selected behaviour, which is why the
            // effect goes too.
            Click(PathOf(NodeOf(cause).transform) + "/Delete");
            Assert.Empty(crate.CauseInstances);
            Assert.Empty(crate.EffectInstances);
            Assert.Equal(0, BehaviorGraph.Instance.Count);
            // Each behaviour's deletion is an undo step of its own.
            Click(Ribbon + "RibbonMenuRight/Undo");
            Click(Ribbon + "RibbonMenuRight/Undo");
            // Assert.Same shows that undo brings back the same instances, not copies.
            Assert.Same(cause, Assert.Single(crate.CauseInstances));
            Assert.Same(effect, Assert.Single(crate.EffectInstances));
            Assert.Equal(2, BehaviorGraph.Instance.Count);
        }

        [Fact]
        public void DraggedNodesSnapToTheGridWhileSnappingIsOn()
        {
            Entity crate = OpenGraphOnCrate();
            (ICause cause, _) = CauseAndEffect(crate);
            // The screen dump shows that snapping is on from the start.
            Assert.Contains(Toolbar + "Snap To Grid [toggle on]", Device.Execute("screen"));
            RectTransform node = NodeOf(cause).RT;

            // The node's lower left corner lands on the grid (origin 25,0, cells of 25).
            Drag(node, new Vector2(37, 11));
            Vector2 corner = node.anchoredPosition + node.rect.min;
            // Exact float equality holds only while snapping puts the corner on a whole cell: a
            // corner at x=75 gives (75-25)%25 = 0.
            Assert.Equal(0f, (corner.x - 25f) % 25f);
            Assert.Equal(0f, corner.y % 25f);

            Click(Toolbar + "Snap To Grid");
            Assert.False(UIData.Instance.Grid.IsSnapOn);
            Vector2 before = node.anchoredPosition;
            Drag(node, new Vector2(37, 11));
            corner = node.anchoredPosition + node.rect.min;
            // With snapping off the node moves freely; if it moves by the whole 37, a corner at 75
            // goes to 112, and (112-25)%25 is 12.
            Assert.NotEqual(before, node.anchoredPosition);
            Assert.NotEqual(0f, (corner.x - 25f) % 25f);
        }

        [Fact]
        public void SelectedBehavioursAreCopiedAndPastedWithTheirLinks()
        {
            Entity crate = OpenGraphOnCrate();
            (ICause cause, IEffect effect) = WiredAndSelected(crate);
            Assert.Equal(2, Cache.SelectedBehaviors.Count);
            Key("ctrl+c");
            Key("ctrl+v");
            Assert.Equal(2, crate.CauseInstances.Count);
            Assert.Equal(2, crate.EffectInstances.Count);
            // The pasted behaviours are appended after the originals, at index 1.
            ICause pasted = crate.CauseInstances[1];
            IEffect pastedEffect = crate.EffectInstances[1];
            Assert.NotEqual(cause.GuidInstance, pasted.GuidInstance);
            // The link is copied between the copies, while the original pair stays linked.
            Assert.Same(pastedEffect, Assert.Single(pasted.Outputs[0]));
            Assert.Same(effect, Assert.Single(cause.Outputs[0]));
            // The copies are the new selection and have nodes of their own.
            Assert.Equal(new IBehavior[] { pasted, pastedEffect }, Cache.SelectedBehaviors);
            Assert.Equal(4, BehaviorGraph.Instance.Count);
        }

        [Fact]
        public void CutBehavioursLeaveTheirSparkWhenPasted()
        {
            Entity crate = OpenGraphOnCrate();
            (ICause cause, IEffect effect) = WiredAndSelected(crate);
            Key("ctrl+x");
            // A cut leaves the cause on the crate until the paste; only then is the original
            // replaced.
            Assert.Same(cause, Assert.Single(crate.CauseInstances));
            Key("ctrl+v");
            ICause pasted = Assert.Single(crate.CauseInstances);
            Assert.NotSame(cause, pasted);
            // The pasted cause keeps its link to the single remaining effect, and the node count
            // stays at two.
            Assert.Same(Assert.Single(crate.EffectInstances), Assert.Single(pasted.Outputs[0]));
            Assert.Equal(2, BehaviorGraph.Instance.Count);
        }

        [Fact]
        public void CommentsAndGroupsAreMadeFromTheToolbar()
        {
            Entity crate = OpenGraphOnCrate();
            (ICause cause, IEffect effect) = CauseAndEffect(crate);
            // The chapter's UI record is the list that comments, groups' members, sub-graphs and
            // reroutes are read from.
            var chapterUI = UIData.Instance.GetOrCreateSelectedChapterUI();

            Click(Toolbar + "Create Comment");
            Comment comment = Assert.Single(chapterUI.Comments);
            Assert.IsType<CommentElement>(UIData.Instance.LiveElements[comment.Guid]);

            // Select-all also takes the comment, which is why the group holds three Guids.
            Key("ctrl+a");
            Click(Toolbar + "Group");
            UIGroup group = Assert.Single(UIData.Instance.Groups.Values);
            Assert.Contains(cause.GuidInstance, group.elementGuids);
            Assert.Contains(effect.GuidInstance, group.elementGuids);
            Assert.Contains(comment.Guid, group.elementGuids);
            Click(Toolbar + "Ungroup");
            Assert.Empty(UIData.Instance.Groups.Values);
        }

        [Fact]
        public void ASubGraphIsMadeFromTheSelectionOpenedClosedAndFlattened()
        {
            Entity crate = OpenGraphOnCrate();
            (ICause cause, IEffect effect) = CauseAndEffect(crate);
            var chapterUI = UIData.Instance.GetOrCreateSelectedChapterUI();

            Key("ctrl+a");
            Click(Toolbar + "Create Sub Graph");
            SubGraph subGraph = Assert.Single(chapterUI.SubGraphs);
            Assert.Equal(2, subGraph.Behaviors.Count);
            // Its behaviours leave the top level for the sub-graph's card.
            Assert.Equal(0, BehaviorGraph.Instance.Count);
            var card = Assert.IsType<SubGraphElement>(UIData.Instance.LiveElements[subGraph.Guid]);

            Click(PathOf(card.transform) + "/OpenButton");
            // While a sub-graph is open the toolbar shows a Close button.
            Assert.Contains(Toolbar + "Close Sub Graph/Close [button]", Device.Execute("screen"));
            Assert.Equal(2, BehaviorGraph.Instance.Count);
            Click(Toolbar + "Close Sub Graph/Close");
            Assert.Equal(0, BehaviorGraph.Instance.Count);

            Click(PathOf(card.transform) + "/OpenButton");
            // The sub-graph is opened again first; flattening removes it and puts both behaviours
            // back at the top level with no SubGraph.
            Click(Toolbar + "Flatten Sub Graph");
            Assert.Empty(chapterUI.SubGraphs);
            Assert.Equal(2, BehaviorGraph.Instance.Count);
            Assert.All(chapterUI.Behaviors, b => Assert.Null(b.SubGraph));
        }

        [Fact]
        public void AChapterStartedThatChangesToItsOwnChapterIsMarkedAndPlayIsRefused()
        {
            LoadBuilderWithNewBook();
            var modifiers = AddSpark<Modifiers>("Modifiers", typeof(ModifierStarted), typeof(ModifierChangeChapter));
            // The two modifiers are made in code and added straight to the spark's effect list,
            // without the toolbar.
            var started = Modifier.CreateInstance(typeof(ModifierStarted), modifiers);
            var change = Modifier.CreateInstance(typeof(ModifierChangeChapter), modifiers);
            // The first parameter is set to the selected chapter, so the change-chapter modifier
            // points at the chapter it lives in.
            change.GetParams()[0].SetValue((ChapterPtr)Cache.SelectedChapter);
            modifiers.EffectInstances.Add(started);
            modifiers.EffectInstances.Add(change);
            // The tab is opened only after the modifiers exist, so their nodes are built on the
            // first rebuild.
            Assert.Equal("", Device.Execute("click Behavior Graph Tab"));
            Player.Frames(10);
            Link(started, change);
            Assert.Same(change, Assert.Single(started.Outputs[0]));

            Assert.Equal(BehaviorValidationSeverity.Blocking, change.ValidationSeverity);
            // Only the change node shows its Error child, and its tooltip text is the behaviour's
            // ErrorReason.
            Transform error = NodeOf(change).transform.Find("Error");
            Assert.True(error.gameObject.activeSelf);
            Assert.Equal(change.ErrorReason, error.GetComponent<UnityEngine.UI.Extensions.TooltipTrigger>().text);
            Assert.False(NodeOf(started).transform.Find("Error").gameObject.activeSelf);

            System.Threading.Thread.Sleep(350);
            Click(Ribbon + "Play Mode/Play");
            // The test waits frame by frame until the errors dialog appears, then checks its text.
            FramesUntil(() => Device.Execute("screen").Contains("Behavior Graph Errors"));
            Assert.Contains("Play Mode is disabled until Behavior graph errors are resolved.", Device.Execute("screen"));
            ClickDialogButton("OK");
            // After the dialog is dismissed, play mode is still off.
            Assert.False(ValdeDor.Common.Utilities.Singleton<StateData>.Instance.PlayModeActive);
        }

        [Fact]
        public void RetargetingMovesTheSelectedBehavioursToAnotherSpark()
        {
            Entity crate = OpenGraphOnCrate();
            var barrel = AddSpark<Entity>("Barrel");
            WiredAndSelected(crate);
            Click(Toolbar + "Retarget");
            Assert.Contains("Retarget Behaviors", Device.Execute("screen"));
            // The line labelled Crate is mapped to Barrel; both behaviours move there, and their
            // link moves with them.
            Retarget("Crate", "Barrel");

            Assert.Empty(crate.CauseInstances);
            Assert.Empty(crate.EffectInstances);
            ICause moved = Assert.Single(barrel.CauseInstances);
            Assert.Same(Assert.Single(barrel.EffectInstances), Assert.Single(moved.Outputs[0]));
        }

        [Fact]
        public void ASubGraphIsExportedAndImportedOntoTheSparksItsPlaceholdersAreMappedTo()
        {
            Entity crate = OpenGraphOnCrate();
            var barrel = AddSpark<Entity>("Barrel");
            (ICause cause, _) = WiredAndSelected(crate);
            Click(Toolbar + "Create Sub Graph");
            SubGraph subGraph = Assert.Single(UIData.Instance.GetOrCreateSelectedChapterUI().SubGraphs);

            // A fresh temporary path with the sub-graph extension keeps runs apart.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + FileExtensions.Subgraph);
            // A click on the sub-graph's card selects it for the export.
            Click(PathOf(UIData.Instance.LiveElements[subGraph.Guid].RT));
            // The path is handed to the device before pressing the button that asks for a file.
            Assert.Equal("", Device.Execute("file " + file));
            Click(Toolbar + "Export Sub Graph");
            FramesUntil(() => File.Exists(file) && new FileInfo(file).Length > 0);
            // The exported text must contain a placeholder entry in place of the crate.
            Assert.Contains("$PlaceholderID[0]", File.ReadAllText(file));

            Assert.Equal("", Device.Execute("file " + file));
            // The import is started from the toolbar's menu, and the retargeting dialog then maps
            // the placeholder labelled Crate to Barrel.
            Assert.Equal("", Device.Execute("select " + Toolbar + "Behavior Menu 2"));
            FramesUntil(() => Device.Execute("screen").Contains("Retargeting Line"));
            Retarget("Crate", "Barrel");
            Player.Frames(10);

            // The import adds a second sub-graph, and its behaviours land on Barrel while the
            // crate keeps the original cause.
            Assert.Equal(2, UIData.Instance.GetOrCreateSelectedChapterUI().SubGraphs.Count);
            ICause imported = Assert.Single(barrel.CauseInstances);
            Assert.Same(Assert.Single(barrel.EffectInstances), Assert.Single(imported.Outputs[0]));
            Assert.Same(cause, Assert.Single(crate.CauseInstances));
        }

        [Fact]
        public void ADoubleClickOnANoodlePutsARerouteIntoTheLink()
        {
            Entity crate = OpenGraphOnCrate();
            (ICause cause, IEffect effect) = CauseAndEffect(crate);
            cause.Register(effect, 0);
            Player.Frames(10);
            var chapterUI = UIData.Instance.GetOrCreateSelectedChapterUI();

            Noodle noodle = Assert.Single(UnityEngine.Object.FindObjectsOfType<Noodle>(), n => n.Source != null);
            // Two clicks in a row, the first with no frames after it; the second goes through
            // Click so the graph rebuilds before the checks that follow.
            Assert.Equal("", Device.Execute("click " + PathOf(noodle.transform)));
            Click(PathOf(noodle.transform));
            RerouteUI reroute = Assert.Single(chapterUI.Reroutes);
            RerouteRoute route = Assert.Single(chapterUI.RerouteRoutes);
            // The route lists the one reroute point by its Guid.
            Assert.Equal(new[] { reroute.Guid }, route.RerouteGuids);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<RerouteNode>());
            // The link itself stays; the route draws it through the point, in two noodles.
            Assert.Same(effect, Assert.Single(cause.Outputs[0]));
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<Noodle>().Count(n => n.Source != null && n.Destination != null));

            // The saved book keeps the route.
            string book = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pixob");
            Assert.Equal("", Device.Execute("file " + book));
            Click(Ribbon + "RibbonMenuLeft/Save");
            // The test waits until the save has finished and nothing is left unsaved before the
            // package is read.
            FramesUntil(() => !UndoManager.HasUnsavedChanges && !BookSessionController.IsBusy);
            // The UIData.json member is read from the saved package; if reading fails, the error
            // text is shown as the failure message.
            Assert.True(PackageAdmissionService.TryReadMemberText(book, "UIData.json", out string saved, out string error), error);
            Assert.Contains(reroute.Guid.ToString(), saved);
            File.Delete(book);
        }
    }
}
