using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Manager
{
    /// <summary>
    /// The Builder's book session: opening a new or local book, where the open book was last
    /// saved, and which Spark files it uses. A book is loaded strictly through
    /// BookFileLoader.Prepare and only then committed through AssetCache, so a failed load leaves
    /// the current book in place.
    /// </summary>
    public static class BookSessionController
    {
        private static readonly List<Func<IEnumerable<Spark.Json>>> _playModeSnapshotSparks = new();
        private static Book _savedPathBook;
        private static string _savedPath;

        /// <summary>
        /// True while a book operation holds the gate or a chapter is loading.
        /// </summary>
        public static bool IsBusy =>
            BookOperationGate.IsBusy || Singleton<AssetCache>.Instance.IsLoadingChapter;

        /// <summary>
        /// Only an idle session whose book was committed through this controller may be saved or
        /// published; a book reached another way (for example by a Change Book behavior) has no
        /// serialization authority.
        /// </summary>
        public static bool CanSerialize =>
            !IsBusy &&
            !Singleton<StateData>.Instance.PlayModeRestorationPending &&
            Singleton<AssetCache>.Instance.LoadedBook is { IsValid: true, HasSerializationAuthority: true };

        /// <summary>
        /// The path the loaded book was opened from or last saved to; null for any other book,
        /// so a path never carries over to the next book.
        /// </summary>
        public static string LocalPath =>
            ReferenceEquals(_savedPathBook, Singleton<AssetCache>.Instance.LoadedBook) ? _savedPath : null;

        public static void RecordSavedPath(Book book, string path)
        {
            _savedPathBook = book;
            _savedPath = path;
        }

        /// <summary>
        /// Opens a copy of the default book with fresh identifiers. It has no local path until it
        /// is saved.
        /// </summary>
        public static Task<BookPackageLoadResult> NewBook()
            => OpenAsync(ValdeDor.Common.Utilities.Constants.Files.DefaultBook, true, null);

        public static Task<BookPackageLoadResult> OpenLocal(string path)
            => OpenAsync(path, false, path);

        private static async Task<BookPackageLoadResult> OpenAsync(string path, bool cloneAsNewBook, string savedPath)
        {
            IDisposable operation;
            try
            {
                operation = BookOperationGate.Enter();
            }
            catch (InvalidOperationException exception)
            {
                return BookPackageLoadResult.Rejected(BookLoadOutcome.Failed, new BookLoadFailure(
                    "BookOperationInProgress", exception.Message,
                    "Another book operation is in progress. Your current book has not been replaced."));
            }

            // The gate is held from the read until the commit, so no save or play-mode start can
            // run in between.
            using (operation)
            {
                var previous = Singleton<AssetCache>.Instance.LoadedBook;
                var prepared = await BookFileLoader.Instance.Prepare(path, cloneAsNewBook);
                if (prepared.Outcome != BookLoadOutcome.Complete)
                    return prepared;

                var committed = await Singleton<AssetCache>.Instance.CommitBookAsync(prepared.Candidate);
                if (committed.Outcome != BookLoadOutcome.Complete)
                {
                    // The rejected candidate and everything prepared for it are torn down; the
                    // current book stays.
                    prepared.Candidate.Destroy();
                    return committed;
                }

                committed.Candidate.HasSerializationAuthority = true;
                RecordSavedPath(committed.Candidate, savedPath);
                if (previous != null && !ReferenceEquals(previous, committed.Candidate) && previous.IsValid)
                    previous.Destroy();

                return committed;
            }
        }

        /// <summary>
        /// While play mode runs, the chapters hold played state; the registered providers give the
        /// authored sparks snapshotted before play, which count as used as well.
        /// </summary>
        public static void RegisterPlayModeSnapshotSparks(Func<IEnumerable<Spark.Json>> provider)
        {
            _playModeSnapshotSparks.Add(provider);
        }

        public static void UnregisterPlayModeSnapshotSparks(Func<IEnumerable<Spark.Json>> provider)
        {
            _playModeSnapshotSparks.Remove(provider);
        }

        /// <summary>
        /// The file Guids of every Spark the open book uses in any chapter, plus those of the
        /// play-mode snapshots, including sparks held by containers in the snapshots.
        /// </summary>
        public static HashSet<Guid> GetUsedSparkFileGuids()
        {
            Singleton<AssetCache>.Instance.LoadedBook.FetchAllAssetGuidsInBook(out List<Guid> sparkGuids, out _);
            var used = new HashSet<Guid>(sparkGuids);

            void AddSnapshot(Spark.Json spark)
            {
                used.Add(spark.GuidFile);
                foreach (var contained in spark.ContainedSparks ?? Enumerable.Empty<Spark.Json>())
                    AddSnapshot(contained);
            }

            foreach (var provider in _playModeSnapshotSparks.ToArray())
                foreach (var spark in provider())
                    AddSnapshot(spark);

            return used;
        }
    }
}
