/*
 * Checks the order in which the shared AssetCache raises its book and chapter events when a
 * two-chapter book is committed and its second chapter then selected, and the selection state left
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Xunit;

namespace ValdeDor.Tests
{
    public class BookSessionTests
    {
        [Fact]
        public async Task OpeningABookAndSwitchingChaptersRaisesTheCacheEventsInOrder()
        {
            // AssetCache is a process-wide singleton, so the handlers added below are removed in
            // finally to stop them recording other tests' events.
            var cache = Singleton<AssetCache>.Instance;
            var book = new Book { Name = "Session Book" };
            // A new Book already has a start chapter, which is renamed here rather than added.
            var first = book.ChapterStart;
            first.Name = "First";
            var second = new Chapter { Name = "Second" };
            book.Chapters.Add(second);

            var events = new List<string>();
            // Each handler appends a tagged line, so the list records the exact order of all four
            // events.
            EventHandler<Book> bookStart = (_, b) => events.Add("book start " + b.Name);
            EventHandler<Book> bookDone = (_, b) => events.Add("book done " + b.Name);
            EventHandler<Chapter> chapterStart = (_, c) => events.Add("chapter start " + c.Name);
            EventHandler<Chapter> chapterDone = (_, c) => events.Add("chapter done " + c.Name);
            cache.OnLoadedBookChangeStart += bookStart;
            cache.OnLoadedBookChangeDone += bookDone;
            cache.OnSelectedChapterChangeStart += chapterStart;
            cache.OnSelectedChapterChangeDone += chapterDone;
            try
            {
                // Committing loads the start chapter inside the book change: its start event comes
                // before the book's done event, and its done event after it.
                Assert.Equal(BookLoadOutcome.Complete, (await cache.CommitBookAsync(book)).Outcome);
                // Switching chapters raises only the chapter pair, this time for the second
                // chapter.
                Assert.Equal(BookLoadOutcome.Complete, (await cache.TrySetSelectedChapterAsync(second)).Outcome);
            }
            finally
            {
                cache.OnLoadedBookChangeStart -= bookStart;
                cache.OnLoadedBookChangeDone -= bookDone;
                cache.OnSelectedChapterChangeStart -= chapterStart;
                cache.OnSelectedChapterChangeDone -= chapterDone;
            }

            Assert.Equal(new[]
            {
                "book start Session Book", "chapter start First",
                "book done Session Book", "chapter done First",
                "chapter start Second", "chapter done Second",
            }, events);
            Assert.Same(book, cache.LoadedBook);
            Assert.Same(second, cache.SelectedChapter);
            Assert.True(second.IsSelected);
            Assert.False(first.IsSelected);
            // The chapter left behind loses its selection, and its map is no longer held.
            Assert.Null(first.Map);
        }
    }
}
