/*
 * Holds the editor's current book, selected chapter, player and selection collections as a
 * singleton, and raises property-change notifications for them. Book changes and chapter changes
 * both go through ChangeSessionAsync. It checks the request, prepares the chapter, applies shell
 * then content, moves session state and modules, and only then swaps _loadedBook and
 * _selectedChapter at one commit point before raising the change events. Failures come back as a
 * rejected BookPackageLoadResult rather than as an exception, and the fire-and-forget entry points
 * hand them to ReportLoadFailure. IsLoadingChapter is shared by every switch, the play-mode unload
 * and restore paths, and the obsolete SelectedChapter setter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ValdeDor.Common.Architecture;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.ExtensionMethods;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using Newtonsoft.Json;
using UnityEngine;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Players;

namespace ValdeDor.Common.Assets.Types.Utilities
{
    public class AssetCache : Singleton<AssetCache>, INotifyPropertyChanged
    {
        #region Member Fields

        /// <summary>
        /// Set once a session change passes validation, and cleared both on success and in finally.
        /// The obsolete SelectedChapter setter ignores requests while it is set, and
        /// UnloadChapterForPlayModeRestorationAsync polls until it clears.
        /// </summary>
        public bool IsLoadingChapter;

        private Book _loadedBook;
        private Chapter _selectedChapter;

        private Player _loadedPlayer;
        private Preview _selectedPlayer;

        private Preview _selectedBook;

        /// <summary>
        /// The last started delete, which DeleteChapter awaits before starting the next one so that
        /// deletes run one after another.
        /// </summary>
        private Task _deleteChapterTask;

        /// <summary>
        /// Both selections are cleared before every chapter commit and restore, and they are
        /// readonly so observers keep the same instance across switches.
        /// </summary>
        private readonly ClearableObservableCollection<Spark> _selectedSparks;
        private readonly ClearableObservableCollection<IBehavior> _selectedBehaviors;

        private readonly ClearableObservableCollection<Chapter> _chaptersSelectedInUI;

        #endregion

        #region Book
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<Book> OnLoadedBookChangeDone;
        public event EventHandler<Book> OnLoadedBookChangeStart;

        /// <summary>
        /// While a ChapterPreparation is current and has a book, that book is returned instead of
        /// the cached one. Otherwise a null or invalid cached book is logged but still returned, so
        /// callers get no exception here.
        /// </summary>
        public Book LoadedBook
        {
            get
            {
                if (ChapterPreparation.Current?.Book != null)
                    return ChapterPreparation.Current.Book;

                if (_loadedBook == null || !_loadedBook.IsValid)
                {
                    Debug.LogError("Attempted to access invalid LoadedBook");
                }

                return _loadedBook;
            }
            // The task is discarded, so the setter returns before the switch finishes and failures
            // surface only through ReportLoadFailure.
            set => _ = SetLoadedBook(value);
        }

        private async Task SetLoadedBook(Book value)
        {
            ReportLoadFailure(await CommitBookAsync(value));
        }

        /// <summary>
        /// Passing the already loaded instance returns Complete without reloading. Any other value
        /// switches to its ChapterStart, and a null value reaches ChangeSessionAsync with a null
        /// chapter, where it is rejected as invalid-chapter-request.
        /// </summary>
        public async Task<BookPackageLoadResult> CommitBookAsync(
            Book value,
            PreparedBookData sessionState = null)
        {
            if (ReferenceEquals(value, _loadedBook))
                return BookPackageLoadResult.Complete(value);

            return await ChangeSessionAsync(
                value,
                value?.ChapterStart,
                changeBook: true,
                sessionState: sessionState);
        }

        private async Task<BookPackageLoadResult> ChangeSessionAsync(
            Book book,
            Chapter chapter,
            bool changeBook,
            PreparedBookData sessionState = null,
            bool reload = false)
        {
            // Captured before any await, because the outgoing chapter is needed after the commit
            // to snapshot and release its content.
            Chapter previousChapter = _selectedChapter;
            // Every rejection from this method uses the Failed outcome and the same user message,
            // tagged with the requested chapter's guid, or null when there is no chapter.
            BookPackageLoadResult rejected(string reason, string diagnostic) =>
                BookPackageLoadResult.Rejected(
                    BookLoadOutcome.Failed,
                    new BookLoadFailure(
                        reason,
                        diagnostic,
                        "The chapter could not be loaded completely. Your current content has been kept.",
                        chapter?.Guid.ToString()));

            // Calls each subscriber on its own, so one throwing handler neither skips the rest nor
            // aborts a switch that has already passed its commit point.
            void NotifyPropertyChangedSafely(string propertyName)
            {
                if (PropertyChanged == null)
                    return;

                foreach (PropertyChangedEventHandler observer in PropertyChanged.GetInvocationList())
                    RunSafely(() => observer(this, new PropertyChangedEventArgs(propertyName)));
            }

            static void RunSafely(Action action)
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            // Rejects a missing book or chapter, a chapter outside the book, a preparation already
            // in progress, or a pending play-mode restoration. It returns before IsLoadingChapter
            // is set, so there is nothing to undo.
            if (book == null || chapter == null || !book.Chapters.Contains(chapter) ||
                ChapterPreparation.Current != null ||
                Singleton<StateData>.Instance.PlayModeRestorationPending)
            {
                return rejected(
                    "invalid-chapter-request",
                    "Book, chapter membership, or preparation preconditions were invalid.");
            }
            IsLoadingChapter = true;

            // Declared outside the try so that the catch blocks and finally can see how far the
            // switch got. preparation is nulled after the handoff so finally no longer disposes
            // it.
            ChapterPreparation preparation = null;
            Book stagedBook = null;
            Stack<PreparedBookData> stagedSessionStates = null;
            bool moduleSwitchStarted = false;
            IDisposable reloadFreeze = null;
            ModalDialog dialog = null;
            BookPackageLoadResult deniedResult = default;

            try
            {
                // The freeze lasts for the whole switch and is released in finally. Its reason
                // depends only on the reload flag.
                reloadFreeze = ReloadFreeze.Acquire(reload
                    ? ReloadFreezeReason.ChapterReload
                    : ReloadFreezeReason.ChapterChange);
                // A book opened through BookFileLoader.Prepare already holds its prepared start
                // chapter, which is taken over instead of being prepared a second time.
                if (book.PreparedChapter?.Source == chapter)
                {
                    preparation = book.PreparedChapter;
                    book.PreparedChapter = null;
                }
                else
                {
                    // Any other chapter is prepared fresh for this book. An exception here lands
                    // in a catch block with moduleSwitchStarted still false.
                    preparation = await ChapterPreparation.Prepare(chapter, book);
                }

                // The loading dialog is shown only for books with more than one chapter and only
                // when a dialog manager exists. finally closes it on every path.
                if (book.Chapters.Count > 1)
                {
                    var modalDialogManager = ModalDialogManager.Instance;
                    if (modalDialogManager != null)
                    {
                        dialog = modalDialogManager.ShowDialog(
                            "LOADING",
                            "LOADING CHAPTER",
                            new List<ModalDialogButton>(),
                            "Chapter Loading Dialog",
                            false,
                            null,
                            -1f);
                    }
                }

                // Order matters: shell first, then content. The staged book is the book the
                // preparation was made for; chapters keep their identity, since the prepared
                // content is handed to the chapter itself at the commit point.
                await ChapterSessionRuntime.ApplyShellAsync(preparation);
                await ChapterSessionRuntime.MaterializeContentAsync(preparation);
                // From here the book being switched to is the preparation's book, not necessarily
                // the book argument.
                stagedBook = preparation.Book;

                // Session states are only reserved here, together with the optional sessionState
                // from CommitBookAsync. They are committed below once the module transition has
                // returned without throwing.
                stagedSessionStates = SessionStateCache.ReserveForBookTransition(
                    _loadedBook,
                    stagedBook,
                    sessionState);

                await ModuleStack.TransitionSessionAsync(
                    _loadedBook,
                    stagedBook,
                    changeBook);

                // Set before the commit, so from here a reload failure no longer matches the
                // reload-only catch and is reported as chapter-preparation-failed.
                moduleSwitchStarted = true;
                SessionStateCache.CommitReservedChapterSwitch(
                    _loadedBook,
                    stagedBook,
                    stagedSessionStates);
                // The chapter takes over the completed preparation, which from here on lives and
                // is disposed with the chapter's content, not with this switch. The old map and
                // sparks JSON are captured after the handoff. The previous chapter is released
                // with them once the new chapter is selected.
                preparation.Complete();
                chapter.TakeCommitHandoff(preparation);
                preparation = null;
                // A chapter that is still selected has its live map and sparks serialized now;
                // otherwise its already stored JSON is reused.
                Map.Json oldMapJson = previousChapter.IsSelected
                    ? new Map.Json(previousChapter.Map)
                    : previousChapter.MapJson;
                List<Spark.Json> oldSparksJson = previousChapter.IsSelected
                    ? previousChapter.Sparks.Select(spark => new Spark.Json(spark)).ToList()
                    : previousChapter.SparksJson;

                // Raised with the incoming book while _loadedBook still holds the previous one.
                if (changeBook)
                    OnLoadedBookChangeStart?.InvokeSafely(this, stagedBook);

                // Clearing before the start event means its handlers already see empty selections
                // and none that still point into the outgoing chapter.
                _selectedBehaviors.Clear();
                _selectedSparks.Clear();

                // Raised while _loadedBook and _selectedChapter still hold the previous book and chapter.
                OnSelectedChapterChangeStart?.InvokeSafely(this, chapter);

                // Commit point. Before these lines, _loadedBook and _selectedChapter still hold the
                // previous content.
                _loadedBook = stagedBook;
                _selectedChapter = chapter;

                // Unlike the start events this uses plain Invoke, so an exception from a handler
                // goes to the general catch even though the commit has already happened.
                if (changeBook)
                    OnLoadedBookChangeDone?.Invoke(this, _loadedBook);

                // Selects the new chapter and passes the callback that releases the previous
                // chapter with the JSON captured above. The reload flag is passed through.
                await chapter.SetSelected(
                    true,
                    () => previousChapter.ReleaseAfterSwitch(oldMapJson, oldSparksJson),
                    reload);

                // LoadedBook is announced only on a book change. Map, SelectedChapter and
                // SelectedSparks are announced on every successful switch.
                if (changeBook)
                    NotifyPropertyChangedSafely(nameof(LoadedBook));
                NotifyPropertyChangedSafely(nameof(Map));
                NotifyPropertyChangedSafely(nameof(SelectedChapter));
                NotifyPropertyChangedSafely(nameof(SelectedSparks));

                // Keeps LoadedSparks change notifications and the selection clean-up flowing for
                // the newly selected chapter only.
                previousChapter.Sparks.CollectionChanged -= OnLoadedSparksChange;
                previousChapter.Sparks.CollectionChanged -= SelectedSparksUpdated;
                chapter.Sparks.CollectionChanged += OnLoadedSparksChange;
                chapter.Sparks.CollectionChanged += SelectedSparksUpdated;

                // The list is copied because the delegates run across awaits and may change it.
                // Each non-null delegate is awaited in order, and the list is cleared afterwards
                // so each registration runs for one switch only.
                foreach (OnSelectedChapterChangeAboutDone twoFrameDelayedDelegate in OnSelectedChapterChangeAboutDoneDels.ToArray())
                {
                    if (twoFrameDelayedDelegate != null)
                        await twoFrameDelayedDelegate.Invoke();
                }

                OnSelectedChapterChangeAboutDoneDels.Clear();
                // Cleared before the done event, so its handlers already see loading as finished.
                IsLoadingChapter = false;
                OnSelectedChapterChangeDone?.InvokeSafely(this, chapter);
                return BookPackageLoadResult.Complete(stagedBook);
            }
            catch (Exception exception) when (
                reload &&
                !moduleSwitchStarted)
            {
                // The prepared assets are unloaded by the finally block, which disposes the
                // preparation.

                return rejected(
                    "chapter-reload-failed",
                    $"Failed to reload the chapter: {exception}");
            }
            catch (Exception exception)
            {
                // Any other failure returns a diagnostic that includes the exception details.
                deniedResult = rejected(
                    "chapter-preparation-failed",
                    $"The chapter could not be loaded completely (module switch started: {moduleSwitchStarted}): {exception}");
                // Kept in deniedResult so that the filter in finally can tell a failure is being
                // returned.
                return deniedResult;
            }
            finally
            {
                // Cleanup order is dialog, loading flag, freeze, then the preparation, which is
                // disposed only if it was never handed to the chapter.
                try
                {
                    dialog?.CloseDialog();
                    IsLoadingChapter = false;
                    reloadFreeze?.Dispose();
                    preparation?.Dispose();
                }
                catch (Exception) when (deniedResult.Outcome != BookLoadOutcome.Complete)
                {
                    // Preserve the original load failure reported to the user.
                }
            }
        }

        /// <summary>
        /// Does nothing for Complete. Otherwise it logs the developer diagnostic and, when a dialog
        /// manager exists, shows the user message with a single OK button.
        /// </summary>
        private static void ReportLoadFailure(BookPackageLoadResult result)
        {
            if (result.Outcome == BookLoadOutcome.Complete)
                return;

            LogUtility.LogError(result.Failure.DeveloperDiagnostic);
            if (ModalDialogManager.Instance != null)
            {
                ModalDialogManager.Instance.ShowDialog(
                    "Unable to Load Content",
                    result.Failure.UserMessage,
                    new List<ModalDialogButton> {new() {Text = "OK"}});
            }
        }

        /// <summary>
        /// Through SetField, PropertyChanged fires only when the new value differs by default
        /// equality.
        /// </summary>
        public Preview SelectedBook
        {
            get => _selectedBook;
            set => SetField(ref _selectedBook, value);
        }

        /// <summary>
        /// One-shot callbacks awaited near the end of each successful switch or restore and then
        /// removed. UnloadChapterForPlayModeRestorationAsync also drops them.
        /// </summary>
        public List<OnSelectedChapterChangeAboutDone> OnSelectedChapterChangeAboutDoneDels = new();

        /// <summary>
        /// Goes through LoadedBook, so during a preparation it yields the prepared book's chapters.
        /// </summary>
        public ObservableCollection<Chapter> LoadedChapters => LoadedBook.Chapters;
        public event EventHandler<Chapter> OnSelectedChapterChangeDone;
        public event EventHandler<Chapter> OnSelectedChapterChangeStart;
        public event EventHandler<Chapter> OnChapterDeleting;
        public delegate Task OnSelectedChapterChangeAboutDone();

        /// <summary>
        /// A current preparation's runtime chapter takes precedence. Otherwise an invalid chapter,
        /// or one not in _loadedBook, is logged but still returned.
        /// </summary>
        public Chapter SelectedChapter
        {
            get
            {
                if (ChapterPreparation.Current?.Runtime != null)
                    return ChapterPreparation.Current.Runtime;

                if (_selectedChapter == null || !_selectedChapter.IsValid)
                {
                    Debug.LogError("Attempted to access invalid SelectedChapter");
                }

                if (!_loadedBook.Chapters.Contains(_selectedChapter))
                {
                    Debug.LogError("Attempted to access non-loaded SelectedChapter");
                }

                return _selectedChapter;
            }
            // While a switch is running the assignment is silently dropped; otherwise it starts an
            // unawaited switch.
            [Obsolete("Use SetSelectedChapterAsync instead.")]
            set
            {
                if (!IsLoadingChapter)
                    _ = SetSelectedChapterAsync(value);
            }
        }

        public ClearableObservableCollection<Chapter> ChaptersSelectedInUI => _chaptersSelectedInUI;

        public async Task SetSelectedChapterAsync(Chapter value)
        {
            ReportLoadFailure(await TrySetSelectedChapterAsync(value));
        }

        /// <summary>
        /// Not async, so a pending restoration throws straight to the caller instead of becoming a
        /// rejected result. The chapter must belong to the current _loadedBook.
        /// </summary>
        public Task<BookPackageLoadResult> TrySetSelectedChapterAsync(Chapter value)
        {
            if (Singleton<StateData>.Instance.PlayModeRestorationPending)
                throw new InvalidOperationException("Restore the authoring state before changing chapters.");

            return ChangeSessionAsync(_loadedBook, value, changeBook: false);
        }

        /// <summary>
        /// Waits in 25 ms steps until no switch is running, then detaches the spark handlers and
        /// deselects the chapter with reload. _selectedChapter keeps pointing at it for the later
        /// restore.
        /// </summary>
        public async Task UnloadChapterForPlayModeRestorationAsync()
        {
            while (IsLoadingChapter)
                await Task.Delay(25);

            _selectedChapter.Sparks.CollectionChanged -= OnLoadedSparksChange;
            _selectedChapter.Sparks.CollectionChanged -= SelectedSparksUpdated;
            OnSelectedChapterChangeAboutDoneDels.Clear();
            await _selectedChapter.SetSelected(false, reload: true);
        }

        public async Task RestoreChapterAfterPlayModeAsync(Chapter chapter)
        {
            // Restoring requires a pending restoration, no switch in progress, and a valid chapter
            // from the loaded book; anything else throws.
            if (
                !Singleton<StateData>.Instance.PlayModeRestorationPending ||
                IsLoadingChapter ||
                chapter == null ||
                !chapter.IsValid ||
                !LoadedChapters.Contains(chapter))
            {
                throw new InvalidOperationException("Cannot restore the authoring chapter in the current state.");
            }

            // There is no catch here, so exceptions reach the caller while finally still clears
            // the flag.
            IsLoadingChapter = true;
            try
            {
                AssetFinder.InvalidateRestorationAssetCache();

                OnSelectedChapterChangeStart?.InvokeSafely(this, chapter);
                // Unlike ChangeSessionAsync there is no preparation, freeze or module transition:
                // the chapter is assigned directly and reselected with reload.
                _selectedChapter = chapter;

                _selectedSparks.Clear();
                _selectedBehaviors.Clear();
                await chapter.SetSelected(reload: true);

                OnPropertyChanged(nameof(Map));
                OnPropertyChanged(nameof(SelectedChapter));
                OnPropertyChanged(nameof(SelectedSparks));

                chapter.Sparks.CollectionChanged += OnLoadedSparksChange;
                chapter.Sparks.CollectionChanged += SelectedSparksUpdated;

                foreach (OnSelectedChapterChangeAboutDone del in OnSelectedChapterChangeAboutDoneDels.ToArray())
                {
                    if (del != null)
                        await del.Invoke();
                }

                OnSelectedChapterChangeAboutDoneDels.Clear();
                IsLoadingChapter = false;
                OnSelectedChapterChangeDone?.InvokeSafely(this, chapter);
            }
            finally
            {
                IsLoadingChapter = false;
            }
        }

        /// <summary>
        /// Reloads the current chapter in place, and silently does nothing while a play-mode
        /// restoration is pending.
        /// </summary>
        public async Task ReloadSelectedChapterAsync()
        {
            if (Singleton<StateData>.Instance.PlayModeRestorationPending)
                return;

            ReportLoadFailure(
                await ChangeSessionAsync(_loadedBook, _selectedChapter, changeBook: false, reload: true));
        }

        public async Task DeleteChapter(Chapter chapter)
        {
            if (_deleteChapterTask != null)
            {
                await _deleteChapterTask;
            }
            
            _deleteChapterTask = DeleteChapterInternal(chapter);

            await _deleteChapterTask;
        }
        
        private async Task DeleteChapterInternal(Chapter chapter)
        {
            Book book = LoadedBook;

            // The last remaining chapter is never deleted.
            if (book.Chapters.Count <= 1) return;

            int indexOfChapterToDelete = book.Chapters.IndexOf(chapter);
            int indexOfCurrentlySelectedChapter = book.Chapters.IndexOf(Singleton<AssetCache>.Instance.SelectedChapter);
            
            // A chapter that is not in the loaded book is ignored.
            if (indexOfChapterToDelete < 0) return;

            if (indexOfChapterToDelete == indexOfCurrentlySelectedChapter)
            {
                // When the selected chapter is deleted, the switch goes to the previous one, or to
                // the next one when it is first. For example, deleting index 0 selects index 1,
                // and deleting index 3 selects index 2. If that switch fails, the failure is
                // reported and the chapter is not destroyed.
                int indexOfChapterToSelect = indexOfChapterToDelete == 0 ? 1 : indexOfChapterToDelete - 1;
                BookPackageLoadResult result =
                    await TrySetSelectedChapterAsync(book.Chapters[indexOfChapterToSelect]);
                if (result.Outcome != BookLoadOutcome.Complete)
                {
                    ReportLoadFailure(result);
                    return;
                }
            }

            // Raised before Destroy, so handlers still see the chapter intact.
            OnChapterDeleting?.InvokeSafely(this, chapter);

            chapter.Destroy();
        }

        /// <summary>
        /// Reads and writes go through SelectedChapter, so during a preparation they reach the
        /// runtime chapter.
        /// </summary>
        public Map Map
        {
            get => SelectedChapter.Map;
            set
            {
                SelectedChapter.Map = value;
                OnPropertyChanged(nameof(Map));
            }
        }
        #endregion

        #region Player

        /// <summary>
        /// The previous player is captured first and destroyed after the field is set.
        /// </summary>
        public Player LoadedPlayer
        {
            get => _loadedPlayer;
            set
            {
                Player prevPlayer = _loadedPlayer;
                SetField(ref _loadedPlayer, value);

                prevPlayer?.Destroy();
            }
        }

        public Preview SelectedPlayer
        {
            get => _selectedPlayer;
            set => SetField(ref _selectedPlayer, value);
        }

        #endregion

        #region Spark

        /// <summary>
        /// Goes through SelectedChapter, so the preparation's runtime chapter wins while one is
        /// current.
        /// </summary>
        public ObservableCollection<Spark> LoadedSparks => SelectedChapter.Sparks;
        
        public ClearableObservableCollection<Spark> SelectedSparks
        {
            get
            {
                // Every selected spark is checked against _selectedChapter's sparks, and problems
                // are only logged; the collection itself is returned unchanged.
                ObservableCollection<Spark> loadedSparks = _selectedChapter.Sparks;
                foreach (Spark spark in _selectedSparks)
                {
                    if (spark == null || !spark.IsValid)
                        Debug.LogError($"Encountered invalid Spark in SelectedSparks: {spark}");

                    if (!loadedSparks.Contains(spark))
                        Debug.LogError($"Encountered non-loaded Spark in SelectedSparks: {spark}");
                }
                return _selectedSparks;
            }
        }
        #endregion

        #region Elements
        /// <summary>
        /// Builds a new array on every read by flattening the CauseInstances of each loaded spark.
        /// </summary>
        public ICause[] LoadedCauses
        {
            get
            {
                List<ICause> returnList = new List<ICause>();

                foreach (Spark spark in LoadedSparks)
                {
                    foreach (ICause cause in spark.CauseInstances)
                    {
                        returnList.Add(cause);
                    }
                }

                return returnList.ToArray();
            }
        }

        /// <summary>
        /// Builds a new array on every read by flattening the EffectInstances of each loaded spark.
        /// </summary>
        public IEffect[] LoadedEffects
        {
            get
            {
                List<IEffect> returnList = new List<IEffect>();

                foreach (Spark spark in LoadedSparks)
                {
                    foreach (IEffect effect in spark.EffectInstances)
                    {
                        returnList.Add(effect);
                    }
                }

                return returnList.ToArray();
            }
        }

        public ClearableObservableCollection<IBehavior> SelectedBehaviors
        {
            get
            {
                // The checks run in order and only the first failing one is logged per behavior. A
                // Cause that is also an Effect is checked only against EffectInstances.
                foreach (IBehavior behavior in _selectedBehaviors)
                {
                    if (behavior == null)
                    {
                        Debug.LogError("Encountered null Behavior in SelectedBehaviors");
                    }
                    else if (behavior.Spark == null)
                    {
                        Debug.LogError($"Encountered Behavior with no Spark in SelectedBehaviors: {behavior?.Name}.");
                    }
                    else if (!Enumerable.Contains(LoadedSparks, behavior.Spark))
                    {
                        Debug.LogError($"Encountered non loaded Behavior in SelectedBehaviors: {behavior?.Name}.");
                    }
                    else if (behavior is Cause cause && cause is not Effect && !behavior.Spark.CauseInstances.Contains(cause))
                    {
                        Debug.LogError($"Encountered orphaned Cause in SelectedBehaviors: {behavior.Name}");
                    }
                    else if (behavior is Effect effect && !behavior.Spark.EffectInstances.Contains(effect))
                    {
                        Debug.LogError($"Encountered orphaned Effect in SelectedBehaviors: {behavior.Name}");
                    }
                }
                return _selectedBehaviors;
            }
        }

        #endregion

        #region Core

        /// <summary>
        /// Starts with a new empty Book and Player and selects the book's ChapterStart. Only
        /// SelectedSparksUpdated is attached here; OnLoadedSparksChange is first attached by a
        /// chapter switch or restore.
        /// </summary>
        private AssetCache() {
            _loadedBook = new Book();
            _loadedPlayer = new Player();

            _selectedChapter = _loadedBook.ChapterStart;
            _selectedSparks = new ClearableObservableCollection<Spark>();
            _selectedBehaviors = new ClearableObservableCollection<IBehavior>();

            _chaptersSelectedInUI = new ClearableObservableCollection<Chapter>();

            // The subscription moves to each newly selected chapter's Sparks.
            _selectedChapter.Sparks.CollectionChanged += SelectedSparksUpdated;
        }
        #endregion

        #region Utility

        /// <summary>
        /// Drops sparks removed from the selected chapter out of the selection.
        /// </summary>
        private void SelectedSparksUpdated(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Only Remove actions drop sparks from the selection; every other action leaves it
            // untouched.
            if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (Spark loadedSpark in args.OldItems)
                {
                    _selectedSparks.Remove(loadedSpark);
                }
            }
        }

        private void OnLoadedSparksChange(object obj, EventArgs args)
        {
            // Any change to the selected chapter's spark collection is reported as a LoadedSparks
            // property change.
            OnPropertyChanged(nameof(LoadedSparks));
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns whether the field changed. propertyName defaults to the calling member, so a
        /// property setter announces itself.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion
    }
}
