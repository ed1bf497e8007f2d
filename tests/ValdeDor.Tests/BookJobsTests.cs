/*
 * Drives the running Builder as a user would. Text commands go to Device.Execute, whose empty
 * reply the tests treat as success, and frames are stepped with Player.Frames or FramesUntil
 * because clicks and dialogs take effect over later frames. Results are read back from shared
 * singletons after each step: the loaded book, UndoManager's unsaved flag, BookSessionController's
 * path and busy flag, and the recent-books manager. A file command comes before each dialog-backed
 * action, so the file dialog answers with a fresh temporary path. Most tests add a note to create
 * unsaved changes, then check which answer to the save question leaves which book loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.UI.BindableAssets;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Builder.Utilities;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.SparkCreationUtility.Building;
using ValdeDor.Start;
using ValdeDor.Start.Scenes;
using Xunit;
using static ValdeDor.Tests.BuilderRun;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The book jobs of the Builder (scene 3) through the device: New, Save through the file dialog,
    /// Save As, Open, Home, the recent-books list, the unsaved-changes prompt before New, Open, Home and
    /// quit, book notes, a chapter exported and imported into another book, and a saved book reopened whole.
    /// </summary>
    public class BookJobsTests
    {
        /// <summary>
        /// Path prefix of the left ribbon's buttons. This class constant is found before any Ribbon
        /// that the static import of BuilderRun supplies.
        /// </summary>
        const string Ribbon = "Builder/Ribbon/RibbonMenuLeft/";
        const string CreateChapter = "Chapter Graph(Clone)/Toolbar/Create Chapter";
        /// <summary>
        /// Root of the book-notes panel; the trailing slash lets child names be appended directly.
        /// </summary>
        const string Notes = "Book Notes(Clone)/";

        /// <summary>Adds a chapter from the chapter graph's toolbar.</summary>
        static void AddChapter()
        {
            // The count is taken before the click so the wait can detect the new chapter. The
            // equality check afterwards shows exactly one was added.
            int count = Loaded.Chapters.Count;
            // The graph tab is opened and given two frames before its toolbar button is clicked.
            Assert.Equal("", Device.Execute("click Chapter Graph Tab"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click " + CreateChapter));
            FramesUntil(() => Loaded.Chapters.Count > count);
            Assert.Equal(count + 1, Loaded.Chapters.Count);
        }

        /// <summary>Adds a book note: an edit the undo history records, so the book has unsaved changes.</summary>
        static void AddNote()
        {
            Assert.Equal("", Device.Execute("click Book Notes Tab"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("click " + Notes + "ButtonAdd"));
            Player.Frames(2);
            // The text after the control's path is what gets typed: the note is named Plan and its
            // body is 'Two chapters'.
            Assert.Equal("", Device.Execute("type " + Notes + "PanelAddNote/InputTextName Plan"));
            Assert.Equal("", Device.Execute("type " + Notes + "InputTextNote Two chapters"));
            Assert.Equal("", Device.Execute("click " + Notes + "PanelAddNote/ButtonCreateNote"));
            Player.Frames(2);
            // Callers rely on this flag to raise the save question or to enable Save.
            Assert.True(UndoManager.HasUnsavedChanges);
        }

        /// <summary>
        /// Single throws unless exactly one node is bound to the chapter, so callers wait several
        /// frames after adding a chapter before looking up its node.
        /// </summary>
        static string NodeOf(Chapter chapter) => PathOf(UnityEngine.Object.FindObjectsOfType<ChapterNode>()
            .Single(node => (node.Target as BindableChapter)?.Target == chapter).transform);

        /// <summary>
        /// A GUID in the name gives every saved book a distinct path, which the Save As and
        /// recent-books checks depend on.
        /// </summary>
        static string NewBookPath() => Path.Combine(Path.GetTempPath(), "book-" + Guid.NewGuid().ToString("N") + ".pixob");

        /// <summary>The ribbon's button asks the question about the unsaved changes, and Cancel answers it.</summary>
        static void CancelTheQuestion(string button, string question)
        {
            Assert.Equal("", Device.Execute("click " + Ribbon + button));
            Player.Frames(2);
            // The screen dump contains the dialog's text, which shows which question the button
            // raised.
            Assert.Contains(question, Device.Execute("screen"));
            ClickDialogButton("Cancel");
            // Ten frames let the dialog close and any reaction to Cancel finish before the caller
            // checks the book.
            Player.Frames(10);
        }

        [Fact]
        public void NewOpensACopyOfTheDefaultBook()
        {
            LoadBuilder();
            var errors = new List<string>();
            // Only error-level messages are collected; warnings and info messages are ignored.
            Application.LogCallback log = (message, _, type) =>
            {
                if (type == LogType.Error)
                    errors.Add(message);
            };
            Application.logMessageReceived += log;
            Book book = New();
            // Unsubscribing right after New limits the check to errors raised while the new book
            // opens.
            Application.logMessageReceived -= log;

            Assert.Empty(errors);

            Assert.Equal("New Book", book.Name);
            Assert.Single(book.Chapters);
            // A new book holds serialization authority but has no local path until it is first
            // saved.
            Assert.True(book.HasSerializationAuthority);
            Assert.Null(BookSessionController.LocalPath);
            Assert.DoesNotContain("Unable to Open Book", Device.Execute("screen"));
        }

        [Fact]
        public void SaveWritesTheBookThroughTheFileDialogAndOpenReopensItWithItsChapters()
        {
            LoadBuilderWithNewBook();
            AddChapter();
            AddNote();
            // The chapter GUIDs, in order, are kept to compare against the reopened book.
            Guid[] chapters = Loaded.Chapters.Select(chapter => chapter.Guid).ToArray();
            string path = NewBookPath();

            // The file command sets the path the save dialog will answer with.
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Save"));
            // The wait needs both conditions: the unsaved flag must clear and the controller must
            // be done before the file and path are checked.
            FramesUntil(() => !UndoManager.HasUnsavedChanges && !BookSessionController.IsBusy);
            Assert.True(File.Exists(path));
            Assert.Equal(path, BookSessionController.LocalPath);
            // With nothing left to save, the ribbon disables Save.
            Assert.Contains(Ribbon + "Save [button disabled]", Device.Execute("screen"));

            New();
            // The fresh book has only its default chapter, so the chapters seen after reopening
            // can't be left over.
            Assert.Single(Loaded.Chapters);
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Open"));
            FramesUntil(() => BookSessionController.LocalPath == path && !BookSessionController.IsBusy);
            Assert.Equal(path, BookSessionController.LocalPath);
            // The same GUIDs in the same order show that Open loaded the saved chapters rather
            // than new ones.
            Assert.Equal(chapters, Loaded.Chapters.Select(chapter => chapter.Guid));
        }

        [Fact]
        public void NewWithUnsavedChangesAsksToSaveAndCancelDontSaveAndSaveEachDoWhatTheySay()
        {
            Book book = LoadBuilderWithNewBook();
            AddNote();

            // Cancel keeps the book and its changes.
            CancelTheQuestion("New", "Save your changes before starting a new book?");
            // Same reference: Cancel neither replaced nor reloaded the book.
            Assert.Same(book, Loaded);
            Assert.True(UndoManager.HasUnsavedChanges);

            // Save writes the book through the file dialog, then opens the new one.
            string path = NewBookPath();
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "New"));
            Player.Frames(2);
            // Choosing Save writes the book through the file dialog, using the path given above,
            // before the new book opens.
            ClickDialogButton("Save");
            // The wait covers both the reference change and the busy flag, since the save and the
            // new book finish over several frames.
            FramesUntil(() => !ReferenceEquals(book, Loaded) && !BookSessionController.IsBusy);
            Assert.True(File.Exists(path));
            Assert.NotSame(book, Loaded);
            Assert.Single(Loaded.Chapters);

            // Don't Save drops the changes and opens the new book.
            book = Loaded;
            AddNote();
            Assert.Equal("", Device.Execute("click " + Ribbon + "New"));
            Player.Frames(2);
            ClickDialogButton("Don't Save");
            FramesUntil(() => !ReferenceEquals(book, Loaded) && !BookSessionController.IsBusy);
            Assert.NotSame(book, Loaded);
            // The discarded note is not carried into the new book's history.
            Assert.False(UndoManager.HasUnsavedChanges);
        }

        /// <summary>Saves the open book through the ribbon's Save, answering the file dialog when it asks.</summary>
        static string Save(string button = "Save")
        {
            // Each call saves to its own new path. The wait requires the controller to report that
            // exact path, so a save that went elsewhere fails the check.
            string path = NewBookPath();
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + button));
            FramesUntil(() => BookSessionController.LocalPath == path && !UndoManager.HasUnsavedChanges && !BookSessionController.IsBusy);
            Assert.Equal(path, BookSessionController.LocalPath);
            return path;
        }

        [Fact]
        public void SaveAsWritesTheBookTheBuilderOpensOn()
        {
            LoadBuilder();

            // LoadBuilder alone, with no edits: Save As still writes the book the Builder starts
            // with.
            Assert.True(File.Exists(Save("Save As")));
        }

        [Fact]
        public void SaveAsWritesTheBookToANewFileAndLaterSavesGoThere()
        {
            LoadBuilderWithNewBook();
            AddNote();
            string first = Save();
            // The first file's length is kept to show that later saves leave that file alone.
            long firstLength = new FileInfo(first).Length;

            AddChapter();
            string second = Save("Save As");
            Assert.True(File.Exists(second));
            // Save As wrote the added chapter to the second file only, so the first keeps its
            // length.
            Assert.Equal(firstLength, new FileInfo(first).Length);

            AddNote();
            Assert.Equal("", Device.Execute("click " + Ribbon + "Save"));
            FramesUntil(() => !UndoManager.HasUnsavedChanges && !BookSessionController.IsBusy);
            // The plain Save after Save As goes to the second path, which is now the session's
            // path.
            Assert.Equal(second, BookSessionController.LocalPath);
        }

        [Fact]
        public void SavedBooksEnterTheRecentBooksListNewestFirstOnceEach()
        {
            LoadBuilderWithNewBook();
            AddNote();
            string first = Save();
            New();
            AddNote();
            string second = Save();

            // Only the first two entries are checked, so books already in the persisted list don't
            // affect the result.
            var recent = RecentBooksManager.Instance.GetRecentBooks().Select(book => book.BookPath).ToList();
            Assert.Equal(new[] { second, first }, recent.Take(2));
            // The list is persisted in PlayerPrefs under this key.
            Assert.Contains(second, PlayerPrefs.GetString("RecentBooksList"));

            AddNote();
            Assert.Equal("", Device.Execute("click " + Ribbon + "Save"));
            FramesUntil(() => !UndoManager.HasUnsavedChanges && !BookSessionController.IsBusy);
            // Saving to the same path again keeps a single entry for it instead of adding a
            // duplicate.
            Assert.Single(RecentBooksManager.Instance.GetRecentBooks(), book => book.BookPath == second);

            // The next run's manager starts with the list this one saved.
            var next = (RecentBooksManager)Activator.CreateInstance(typeof(RecentBooksManager), true);
            Assert.Equal(new[] { second, first }, next.GetRecentBooks().Select(book => book.BookPath).Take(2));
        }

        [Fact]
        public void ClosingTheUnsavedChangesQuestionCountsAsCancel()
        {
            Book book = LoadBuilderWithNewBook();
            AddNote();
            Assert.Equal("", Device.Execute("click " + Ribbon + "New"));
            Player.Frames(2);
            // The dialog's own Close button is used instead of any of its answers.
            Assert.Equal("", Device.Execute("click Modal Dialogs/Default Dialog(Clone)/Window/Close"));
            Player.Frames(10);
            // Closing leaves the same book loaded with its changes, exactly as Cancel does.
            Assert.Same(book, Loaded);
            Assert.True(UndoManager.HasUnsavedChanges);

            // The question is still asked afterwards, so closing didn't drop the pending check.
            CancelTheQuestion("New", "Save your changes before starting a new book?");
        }

        [Fact]
        public void OpenWithUnsavedChangesAsksToSaveAndCancelKeepsTheBookAndDontSaveOpensTheFile()
        {
            LoadBuilderWithNewBook();
            AddNote();
            string path = Save();
            // New returns the book it opened, which is kept to check which book is loaded after
            // each answer.
            Book book = New();
            AddNote();

            Assert.Equal("", Device.Execute("file " + path));
            CancelTheQuestion("Open", "Save your changes before opening another book?");
            Assert.Same(book, Loaded);
            Assert.True(UndoManager.HasUnsavedChanges);

            // The path is given again before the second Open rather than relying on the earlier
            // command.
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Open"));
            Player.Frames(2);
            ClickDialogButton("Don't Save");
            FramesUntil(() => BookSessionController.LocalPath == path && !BookSessionController.IsBusy);
            // Don't Save drops the note and opens the saved file in place of the unsaved book.
            Assert.NotSame(book, Loaded);
            Assert.False(UndoManager.HasUnsavedChanges);
        }

        [Fact]
        public void HomeWithUnsavedChangesAsksToSaveAndDontSaveLoadsTheNextScene()
        {
            LoadBuilderWithNewBook();
            AddNote();
            // The ribbon's object is found while the Builder is loaded and serves as the marker
            // for whether the scene is still up.
            var ribbon = GameObject.Find("RibbonMenuLeft");

            CancelTheQuestion("Home", "Save your changes before returning Home?");
            // Unity's overloaded == treats a destroyed object as null, so these checks compare
            // with null instead of calling Assert.NotNull, which only sees the C# reference.
            Assert.True(ribbon != null);

            Assert.Equal("", Device.Execute("click " + Ribbon + "Home"));
            Player.Frames(2);
            ClickDialogButton("Don't Save");
            // Don't Save unloads the Builder, which destroys the ribbon and turns this comparison
            // true.
            FramesUntil(() => ribbon == null);
            Assert.True(ribbon == null);
        }

        [Fact]
        public void BookNotesAreAddedEditedAndRemovedAndKeptInTheSavedBook()
        {
            LoadBuilderWithNewBook();
            AddNote();
            Assert.Equal("", Device.Execute("click " + Notes + "ButtonAdd"));
            Player.Frames(2);
            Assert.Equal("", Device.Execute("type " + Notes + "PanelAddNote/InputTextName Cast"));
            Assert.Equal("", Device.Execute("type " + Notes + "InputTextNote A hero"));
            Assert.Equal("", Device.Execute("click " + Notes + "PanelAddNote/ButtonCreateNote"));
            Player.Frames(2);
            // After the second note is created, the dropdown shows it at index 1.
            Assert.Contains(Notes + "DropdownNotes [dropdown 1 \"Cast\"]", Device.Execute("screen"));

            // Edit the first note, then remove the second.
            Assert.Equal("", Device.Execute("select " + Notes + "DropdownNotes 0"));
            Assert.Equal("", Device.Execute("type " + Notes + "InputTextNote Three chapters"));
            // Submit commits the typed text as the first note's new body.
            Assert.Equal("", Device.Execute("submit " + Notes + "InputTextNote"));
            Assert.Equal("", Device.Execute("select " + Notes + "DropdownNotes 1"));
            Assert.Equal("", Device.Execute("click " + Notes + "ButtonRemove"));
            Player.Frames(2);
            // Removing a note asks for a confirmation that names it.
            Assert.Contains("Remove 'Cast'?", Device.Execute("screen"));
            ClickDialogButton("Yes");

            string path = Save();
            New();
            Player.Frames(2);
            // The new book has no notes, so the dropdown shows its disabled placeholder at index
            // 0.
            Assert.Contains(Notes + "DropdownNotes [dropdown 0 \"Add a note...\" disabled]", Device.Execute("screen"));
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Open"));
            FramesUntil(() => BookSessionController.LocalPath == path && !BookSessionController.IsBusy);
            // The extra frames let the notes panel refill from the opened book before the dump is
            // read.
            Player.Frames(2);
            string screen = Device.Execute("screen");
            // Only the edited first note comes back, and the removed one appears nowhere on
            // screen.
            Assert.Contains(Notes + "DropdownNotes [dropdown 0 \"Plan\"]", screen);
            Assert.Contains(Notes + "InputTextNote [input \"Three chapters\"]", screen);
            Assert.DoesNotContain("Cast", screen);
        }

        [Fact]
        public void AnExportedChapterImportsIntoAnotherBookAsACopyOfItsOwn()
        {
            LoadBuilderWithNewBook();
            AddChapter();
            Chapter chapter = Loaded.Chapters.Last();
            // Twelve frames let the graph draw the new chapter's node, which NodeOf needs to find.
            Player.Frames(12);
            // Clicking the node selects the chapter that the export then writes.
            Assert.Equal("", Device.Execute("click " + NodeOf(chapter)));
            string path = Path.Combine(Path.GetTempPath(), "chapter-" + Guid.NewGuid().ToString("N") + ".pixoc");

            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click Chapter Graph(Clone)/Toolbar/Export Chapter"));
            // The export finishes over several frames, and the file appearing is the signal that
            // it is done.
            FramesUntil(() => File.Exists(path));
            Assert.True(File.Exists(path));

            // The import target is a new book with a single chapter, so a second chapter means the
            // import landed.
            New();
            Assert.Equal("", Device.Execute("click Chapter Graph Tab"));
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click Chapter Graph(Clone)/Toolbar/Import Chapter"));
            FramesUntil(() => Loaded.Chapters.Count == 2);
            Chapter imported = Loaded.Chapters.Last();
            Assert.Equal(chapter.Name, imported.Name);
            // The copy keeps the name but gets a GUID of its own.
            Assert.NotEqual(chapter.Guid, imported.Guid);
            Assert.DoesNotContain("couldn't be imported", Device.Execute("screen"));
        }

        [Fact]
        public void ASavedBookReopensWithItsChaptersMapsSparksBehavioursGraphLayoutNotesAndPanelOrder()
        {
            LoadBuilderWithNewBook();
            AddChapter();
            Player.Frames(12);
            // Moving the node gives the graph layout a non-default position that has to survive
            // the round trip.
            Assert.Equal("", Device.Execute("drag " + NodeOf(Loaded.Chapters[1]) + " 300 0"));
            // A spark whose Chapter Started waits two seconds: a spark and a behaviour.
            var modifiers = AddSpark<Modifiers>("Modifiers", typeof(ModifierStarted), typeof(ModifierDelay));
            // Two modifier instances are made for the spark and added to its effects. Register
            // links started to delay at index 0, and delay's first parameter is set to 2.
            var started = Modifier.CreateInstance(typeof(ModifierStarted), modifiers);
            var delay = Modifier.CreateInstance(typeof(ModifierDelay), modifiers);
            delay.GetParams()[0].SetValue(2f);
            modifiers.EffectInstances.Add(started);
            modifiers.EffectInstances.Add(delay);
            started.Register(delay, 0);
            AddNote();
            // This first save holds the original contents that the second file is compared against
            // below.
            string first = Save();

            New();
            LetTheFinderSeeNewFiles();
            Assert.Equal("", Device.Execute("file " + first));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Open"));
            FramesUntil(() => BookSessionController.LocalPath == first && !BookSessionController.IsBusy);
            Player.Frames(12);
            // The reopened book has both chapters and exactly one loaded spark.
            Assert.Equal(2, Loaded.Chapters.Count);
            Assert.Single(AssetCache.Instance.LoadedSparks);
            // Saving the reopened book to a second file gives the copy compared member by member
            // with the first.
            string second = Save("Save As");

            // Written again from the reopened book, every member is as it was.
            using ZipArchive before = ZipFile.OpenRead(first), after = ZipFile.OpenRead(second);
            // The member names are compared sorted, so the order of entries in each archive
            // doesn't matter.
            Assert.Equal(before.Entries.Select(entry => entry.FullName).OrderBy(name => name),
                after.Entries.Select(entry => entry.FullName).OrderBy(name => name));
            // Assert.Subset takes the superset first, so all five named members must be in the
            // archive.
            Assert.Subset(before.Entries.Select(entry => entry.FullName).ToHashSet(),
                new[] { "BookNotes.json", "UIData.json", "UIEntitiesOrder.json", "UIItemOrder.json", "UIConfigOrder.json" }.ToHashSet());
            // Every member except Preview.png must match text for text after the round trip.
            foreach (ZipArchiveEntry entry in before.Entries.Where(entry => entry.Name != "Preview.png"))
            {
                using var a = new StreamReader(entry.Open());
                using var b = new StreamReader(after.GetEntry(entry.FullName).Open());
                Assert.Equal(a.ReadToEnd(), b.ReadToEnd());
            }
        }

        [Fact]
        public void QuitWithUnsavedChangesAsksFirstAndCancelKeepsTheBuilderOpen()
        {
            LoadBuilderWithNewBook();
            AddNote();

            // With unsaved changes the quit command is refused, and the save question is shown
            // instead.
            Assert.Equal("quit refused\n", Device.Execute("quit"));
            Assert.Contains("Save your changes before quitting?", Device.Execute("screen"));
            ClickDialogButton("Cancel");
            // Cancel keeps the player running with the changes still pending.
            Assert.False(Player.HasQuit);
            Assert.True(UndoManager.HasUnsavedChanges);

            Assert.Equal("quit refused\n", Device.Execute("quit"));
            // Don't Save lets the quit go through over the following frames.
            ClickDialogButton("Don't Save");
            FramesUntil(() => Player.HasQuit);
            Assert.True(Player.HasQuit);
        }
    }
}
