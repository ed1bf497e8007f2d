using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ValdeDor.Builder.Manager;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Start;
using ValdeDor.Start.Scenes;
using Xunit;
using static ValdeDor.Tests.BuilderRun;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The book jobs of the Builder (scene 3) through the device: New, Save through the file dialog,
    /// Open, and the unsaved-changes prompt before New and quit.
    /// </summary>
    public class BookJobsTests
    {
        const string Ribbon = "Builder/Ribbon/RibbonMenuLeft/";
        const string CreateChapter = "Chapter Graph(Clone)/Toolbar/Create Chapter";
        const string Notes = "Book Notes(Clone)/";

        /// <summary>Adds a chapter from the chapter graph's toolbar.</summary>
        static void AddChapter()
        {
            int count = Loaded.Chapters.Count;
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
            Assert.Equal("", Device.Execute("type " + Notes + "PanelAddNote/InputTextName Plan"));
            Assert.Equal("", Device.Execute("type " + Notes + "InputTextNote Two chapters"));
            Assert.Equal("", Device.Execute("click " + Notes + "PanelAddNote/ButtonCreateNote"));
            Player.Frames(2);
            Assert.True(UndoManager.HasUnsavedChanges);
        }

        static string NewBookPath() => Path.Combine(Path.GetTempPath(), "book-" + Guid.NewGuid().ToString("N") + ".pixob");

        [Fact]
        public void NewOpensACopyOfTheDefaultBook()
        {
            Book book = LoadBuilderWithNewBook();

            Assert.Equal("New Book", book.Name);
            Assert.Single(book.Chapters);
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
            Guid[] chapters = Loaded.Chapters.Select(chapter => chapter.Guid).ToArray();
            string path = NewBookPath();

            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Save"));
            FramesUntil(() => !UndoManager.HasUnsavedChanges && !BookSessionController.IsBusy);
            Assert.True(File.Exists(path));
            Assert.Equal(path, BookSessionController.LocalPath);
            Assert.Contains(Ribbon + "Save [button disabled]", Device.Execute("screen"));

            New();
            Assert.Single(Loaded.Chapters);
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "Open"));
            FramesUntil(() => BookSessionController.LocalPath == path && !BookSessionController.IsBusy);
            Assert.Equal(path, BookSessionController.LocalPath);
            Assert.Equal(chapters, Loaded.Chapters.Select(chapter => chapter.Guid));
        }

        [Fact]
        public void NewWithUnsavedChangesAsksToSaveAndCancelDontSaveAndSaveEachDoWhatTheySay()
        {
            Book book = LoadBuilderWithNewBook();
            AddNote();

            // Cancel keeps the book and its changes.
            Assert.Equal("", Device.Execute("click " + Ribbon + "New"));
            Player.Frames(2);
            Assert.Contains("Save your changes before starting a new book?", Device.Execute("screen"));
            ClickDialogButton("Cancel");
            Player.Frames(10);
            Assert.Same(book, Loaded);
            Assert.True(UndoManager.HasUnsavedChanges);

            // Save writes the book through the file dialog, then opens the new one.
            string path = NewBookPath();
            Assert.Equal("", Device.Execute("file " + path));
            Assert.Equal("", Device.Execute("click " + Ribbon + "New"));
            Player.Frames(2);
            ClickDialogButton("Save");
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
            Assert.False(UndoManager.HasUnsavedChanges);
        }

        [Fact]
        public void QuitWithUnsavedChangesAsksFirstAndCancelKeepsTheBuilderOpen()
        {
            LoadBuilderWithNewBook();
            AddNote();

            Assert.Equal("quit refused\n", Device.Execute("quit"));
            Assert.Contains("Save your changes before quitting?", Device.Execute("screen"));
            ClickDialogButton("Cancel");
            Assert.False(Player.HasQuit);
            Assert.True(UndoManager.HasUnsavedChanges);

            Assert.Equal("quit refused\n", Device.Execute("quit"));
            ClickDialogButton("Don't Save");
            FramesUntil(() => Player.HasQuit);
            Assert.True(Player.HasQuit);
        }
    }
}
