/*
 * Drives the Builder's chapter graph through the device as a user would, and checks the book's
 * chapter list, links, start and end chapters and the cache's selection after each job. Every test
 * begins from LoadBuilderWithNewBook, directly or through TwoChapters, so each one starts from a
 * freshly booted player and a new book. NodeOf finds a chapter's node by the chapter its binding
 * wraps, and Socket takes the first child of a node's Inputs or Outputs. Connect drags from one
 * socket by the world offset to the other. Every device command is asserted to return an empty
 * string, which these tests take as success, and a few frames are run afterwards so its effects
 * can land.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Host;
using ValdeDor.Builder.Modalities.EntitiesPanel;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using Xunit;
using static ValdeDor.Tests.BuilderRun;
using Object = UnityEngine.Object;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The chapter jobs of the Builder through the device, on the chapter graph: create, rename,
    /// connect (chapters, Start and End), open, delete and duplicate, with undo and redo from the ribbon
    /// and the hotkeys, and the ribbon buttons that follow the history and the clipboard.
    /// </summary>
    public class ChapterJobsTests
    {
        /// <summary>
        /// Path prefix of the buttons on the cloned chapter graph prefab's toolbar, joined to a
        /// button name such as Create Chapter.
        /// </summary>
        const string Toolbar = "Chapter Graph(Clone)/Toolbar/";
        /// <summary>
        /// The ribbon's two menus: Save, Copy, Paste and New are reached under the left one, Undo
        /// and Redo under the right one.
        /// </summary>
        const string Left = Ribbon + "RibbonMenuLeft/", Right = Ribbon + "RibbonMenuRight/";

        static AssetCache Cache => AssetCache.Instance;

        /// <summary>Opens the chapter graph and adds a chapter from its toolbar; the new chapter is returned.</summary>
        static Chapter CreateChapter()
        {
            // The graph tab has to be open, or neither the toolbar nor the chapter nodes exist for
            // the device or NodeOf to find.
            Assert.Equal("", Device.Execute("click Chapter Graph Tab"));
            Player.Frames(2);
            // The count is read before the click so the wait below ends as soon as the new chapter
            // joins the list.
            int count = Loaded.Chapters.Count;
            Assert.Equal("", Device.Execute("click " + Toolbar + "Create Chapter"));
            FramesUntil(() => Loaded.Chapters.Count > count);
            // The extra frames give the new node time to be built, so callers can look it up with
            // NodeOf straight away.
            Player.Frames(12);
            return Loaded.Chapters.Last();
        }

        /// <summary>
        /// Start and End nodes target ChapterStart and ChapterEnd rather than a BindableChapter, so
        /// the cast yields null and they never match; Single throws unless exactly one node shows
        /// the chapter.
        /// </summary>
        static string NodeOf(Chapter chapter) => PathOf(Object.FindObjectsOfType<ChapterNode>()
            .Single(node => (node.Target as BindableChapter)?.Target == chapter).transform);

        static string StartNode() => PathOf(Object.FindObjectsOfType<ChapterNode>().Single(node => node.Target is ChapterStart).transform);

        static string EndNode() => PathOf(Object.FindObjectsOfType<ChapterNode>().Single(node => node.Target is ChapterEnd).transform);

        /// <summary>
        /// GameObject.Find takes the node's path plus the side's name, and the socket itself is
        /// that side's first child.
        /// </summary>
        static Transform Socket(string node, string side) => GameObject.Find(node + "/" + side).transform.GetChild(0);

        /// <summary>Drags a noodle from one socket and drops it on the other.</summary>
        static void Connect(Transform from, Transform to)
        {
            // Only x and y of the world offset are used; Invariant formats them with a decimal
            // point whatever the current culture.
            Vector3 d = to.position - from.position;
            Assert.Equal("", Device.Execute(FormattableString.Invariant($"drag {PathOf(from)} {d.x} {d.y}")));
            Player.Frames(2);
        }

        /// <summary>Two chapters, the new one dragged clear of the first (new nodes open on the same spot).</summary>
        static (Chapter first, Chapter second) TwoChapters()
        {
            LoadBuilderWithNewBook();
            Chapter second = CreateChapter();
            // New nodes open on the same spot, so the second one is moved 400 to the right to keep
            // its sockets clear of the first node's.
            Assert.Equal("", Device.Execute("drag " + NodeOf(second) + " 400 0"));
            Player.Frames(12);
            return (Loaded.Chapters[0], second);
        }

        static string Screen() => Device.Execute("screen");

        [Fact]
        public void CreateChapterAddsAChapterAndItsNodeToTheGraph()
        {
            LoadBuilderWithNewBook();
            Chapter created = CreateChapter();

            // A new book holds one chapter, so a single Create gives two, and the first one stays
            // open.
            Assert.Equal(2, Loaded.Chapters.Count);
            Assert.Equal(Loaded.Chapters[0], Cache.SelectedChapter);
            // The screen lists a name field as its path followed by [input "name"].
            Assert.Contains(NodeOf(created) + "/Contents/Name Input [input \"" + created.Name + "\"]", Screen());
        }

        [Fact]
        public void TypingInANodesNameFieldRenamesItsChapter()
        {
            LoadBuilderWithNewBook();
            Chapter created = CreateChapter();

            Assert.Equal("", Device.Execute("type " + NodeOf(created) + "/Contents/Name Input Cellar"));
            Player.Frames(2);

            Assert.Equal("Cellar", created.Name);
        }

        [Fact]
        public void ConnectingChaptersLinksThemAndUndoAndRedoWorkFromTheRibbonAndTheHotkeys()
        {
            (Chapter first, Chapter second) = TwoChapters();

            Connect(Socket(NodeOf(first), "Outputs"), Socket(NodeOf(second), "Inputs"));
            Assert.Equal(new[] { second }, first.Outputs);
            Assert.Equal(new[] { first }, second.Inputs);

            // The asserts right after the ribbon clicks run with no frames in between, while the
            // hotkeys get two frames before their checks.
            Assert.Equal("", Device.Execute("click " + Right + "Undo"));
            Assert.Empty(first.Outputs);
            Assert.Empty(second.Inputs);
            Assert.Equal("", Device.Execute("key ctrl+y"));
            Player.Frames(2);
            Assert.Equal(new[] { second }, first.Outputs);
            Assert.Equal("", Device.Execute("key ctrl+z"));
            Player.Frames(2);
            Assert.Empty(first.Outputs);
            Assert.Equal("", Device.Execute("click " + Right + "Redo"));
            Assert.Equal(new[] { second }, first.Outputs);
            Assert.Equal(new[] { first }, second.Inputs);
        }

        [Fact]
        public void ConnectingChaptersThatAreAlreadyLinkedLeavesNothingToUndo()
        {
            (Chapter first, Chapter second) = TwoChapters();
            Connect(Socket(NodeOf(first), "Outputs"), Socket(NodeOf(second), "Inputs"));
            Connect(Socket(NodeOf(second), "Outputs"), Socket(EndNode(), "Inputs"));

            // The same link again is refused, so Undo takes back the last link made, to End.
            Connect(Socket(NodeOf(first), "Outputs"), Socket(NodeOf(second), "Inputs"));
            Assert.Equal("", Device.Execute("click " + Right + "Undo"));

            // Had the repeated link been recorded, Undo would have removed it and left second
            // still linked to End.
            Assert.Equal(new[] { second }, first.Outputs);
            Assert.Empty(Loaded.ChaptersEnd);
        }

        [Fact]
        public void ConnectingStartToAChapterMakesItTheBooksFirstChapter()
        {
            (Chapter first, Chapter second) = TwoChapters();

            // Start's output socket leads into second's input.
            Connect(Socket(StartNode(), "Outputs"), Socket(NodeOf(second), "Inputs"));

            Assert.Same(second, Loaded.ChapterStart);
            // The chapter list is reordered to match: [first, second] becomes [second, first].
            Assert.Equal(new[] { second, first }, Loaded.Chapters);
        }

        [Fact]
        public void ConnectingAChapterToEndMakesItOneOfTheBooksLastChaptersAndUndoTakesItBack()
        {
            (_, Chapter second) = TwoChapters();

            Connect(Socket(NodeOf(second), "Outputs"), Socket(EndNode(), "Inputs"));

            Assert.Equal(new[] { second }, Loaded.ChaptersEnd);
            // Undo disconnects it again.
            Assert.Equal("", Device.Execute("click " + Right + "Undo"));
            Assert.Empty(Loaded.ChaptersEnd);
        }

        [Fact]
        public void OpenAsksFirstThenNoKeepsTheChapterAndYesOpensIt()
        {
            (Chapter first, Chapter second) = TwoChapters();

            Assert.Equal("", Device.Execute("click " + NodeOf(second) + "/Open Chapter"));
            Player.Frames(2);
            // The screen escapes quotes, so the expected text holds a backslash before each quote
            // around the name.
            Assert.Contains($"Do you want to open the chapter \\\"{second.Name}\\\"?", Screen());
            ClickDialogButton("No");
            Player.Frames(5);
            // No leaves the chapter that was already open in place.
            Assert.Same(first, Cache.SelectedChapter);

            Assert.Equal("", Device.Execute("click " + NodeOf(second) + "/Open Chapter"));
            Player.Frames(2);
            ClickDialogButton("Yes");
            // Opening is asynchronous, so the wait lasts until the cache has the new chapter and
            // has stopped loading.
            FramesUntil(() => Cache.SelectedChapter == second && !Cache.IsLoadingChapter);
            Assert.Same(second, Cache.SelectedChapter);
            Assert.True(second.IsSelected);
        }

        [Fact]
        public void TheNodesDeleteButtonAndTheToolbarsDeleteRemoveChaptersButNeverTheLastOne()
        {
            LoadBuilderWithNewBook();
            // Three chapters: the book's own first one, then two created from the toolbar.
            Chapter first = Loaded.Chapters[0], second = CreateChapter(), third = CreateChapter();

            Assert.Equal("", Device.Execute("click " + NodeOf(third) + "/Delete"));
            FramesUntil(() => Loaded.Chapters.Count == 2);
            Assert.Equal(new[] { first, second }, Loaded.Chapters);

            // The toolbar deletes the open chapter, opening its neighbour first.
            Assert.Equal("", Device.Execute("click " + Toolbar + "Delete Chapter"));
            // The first chapter was the open one; deleting it opens second, which leaves [second].
            FramesUntil(() => Loaded.Chapters.Count == 1 && !Cache.IsLoadingChapter);
            Assert.Equal(new[] { second }, Loaded.Chapters);
            Assert.Same(second, Cache.SelectedChapter);

            Assert.Equal("", Device.Execute("click " + Toolbar + "Delete Chapter"));
            // Ten frames give a refused delete time to show up; the list must still be [second].
            Player.Frames(10);
            Assert.Equal(new[] { second }, Loaded.Chapters);
        }

        [Fact]
        public void TheDeleteKeyRemovesTheSelectedChapterButNeverTheOpenOneAndUndoBringsItBack()
        {
            LoadBuilderWithNewBook();
            Chapter first = Loaded.Chapters[0], second = CreateChapter(), third = CreateChapter();

            // The first chapter is the open one, so the Delete key must leave all three chapters
            // in place.
            Assert.Equal("", Device.Execute("click " + NodeOf(first)));
            Assert.Equal("", Device.Execute("key Delete"));
            Player.Frames(2);
            Assert.Equal(new[] { first, second, third }, Loaded.Chapters);

            Assert.Equal("", Device.Execute("click " + NodeOf(second)));
            Assert.Equal("", Device.Execute("key Delete"));
            Player.Frames(2);
            Assert.Equal(new[] { first, third }, Loaded.Chapters);
            // Deleting the chapter also clears the graph's selection.
            Assert.Empty(Cache.ChaptersSelectedInUI);

            Assert.Equal("", Device.Execute("key ctrl+z"));
            Player.Frames(2);
            // Undo brings second back at the end of the list, not at its old index.
            Assert.Equal(new[] { first, third, second }, Loaded.Chapters);
            Assert.Equal("", Device.Execute("click " + Right + "Redo"));
            Assert.Equal(new[] { first, third }, Loaded.Chapters);
        }

        [Fact]
        public void DuplicateCopiesTheSelectedChapterUnderANameOfItsOwn()
        {
            LoadBuilderWithNewBook();
            Chapter created = CreateChapter();
            // Clicking the node selects it, and Duplicate copies the selection.
            Assert.Equal("", Device.Execute("click " + NodeOf(created)));

            Assert.Equal("", Device.Execute("click " + Toolbar + "Duplicate"));
            FramesUntil(() => Loaded.Chapters.Count == 3);
            Player.Frames(12);

            // The copy is appended after the two existing chapters, at index 2.
            Chapter copy = Loaded.Chapters[2];
            Assert.NotEqual(created.Guid, copy.Guid);
            // A created chapter named N is copied as "N (0)".
            Assert.Equal(created.Name + " (0)", copy.Name);
            Assert.Contains(NodeOf(copy) + "/Contents/Name Input [input \"" + copy.Name + "\"]", Screen());
        }

        [Fact]
        public void SaveUndoRedoAndPasteFollowTheHistoryAndTheClipboard()
        {
            (Chapter first, Chapter second) = TwoChapters();
            // Each ribbon button appears on the screen as its path plus [button] or [button
            // disabled]. After this Undo the test expects nothing left to save or undo, but one
            // step to redo.
            Assert.Equal("", Device.Execute("click " + Right + "Undo"));
            string screen = Screen();
            Assert.Contains(Left + "Save [button disabled]", screen);
            Assert.Contains(Right + "Undo [button disabled]", screen);
            Assert.Contains(Right + "Redo [button]", screen);

            // A new link enables Save and Undo and clears the redo step.
            Connect(Socket(NodeOf(first), "Outputs"), Socket(NodeOf(second), "Inputs"));
            screen = Screen();
            Assert.Contains(Left + "Save [button]", screen);
            Assert.Contains(Right + "Undo [button]", screen);
            Assert.Contains(Right + "Redo [button disabled]", screen);

            // Paste waits for a copied spark: a row of the entities panel selects one for Copy.
            Assert.Contains(Left + "Paste [button disabled]", screen);
            // AddSpark packs the spark, loads it and adds it to the cache's loaded sparks, which
            // is how it gets a row in the entities panel.
            Entity crate = AddSpark<Entity>("Crate");
            Assert.Equal("", Device.Execute("click Entities Tab"));
            Player.Frames(2);
            // Only active rows are searched, so a row that exists but is hidden is not picked.
            EntitiesPanelInstance row = Object.FindObjectsOfType<EntitiesPanelInstance>().Single(r => r.gameObject.activeInHierarchy && r.SparkShown == crate);
            Assert.Equal("", Device.Execute("click " + PathOf(row.transform)));
            Assert.Equal("", Device.Execute("click " + Left + "Copy"));
            Assert.Contains(Left + "Paste [button]", Screen());
        }
    }
}
