/*
 * Runs the builder's Play Mode as one current session. Starting snapshots every loaded chapter's
 * map and sparks as serialized JSON, moves the player to a spawn point and begins behavior
 * execution. Stopping cancels execution and, when a reset is wanted, writes the snapshot back and
 * reloads the authoring chapter. Play runs an awaited confirmation path (import drain, graph
 * validation, optional save prompt) tracked by _playModeStartTask, while Stop, StopAsync and
 * Restart share one transition task at a time in _playModeTransitionTask. The StateData.Instance
 * flags carry the state that ToggleIsOn, CanToggle and CanRestart read, ControlsChanged tells
 * listeners to re-read them, and a stop during a pending start sets _stopRequested, which the
 * start path checks after each await.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Builder.Modals;
using ValdeDor.Builder.Utilities;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Entities.Environments;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Builder.Manager
{
    /// <summary>
    /// Instances come only from Current or ReplaceCurrent, since the constructor is private; a
    /// loaded-book change or EndBookSession disposes the old one and its registrations.
    /// </summary>
    public sealed class PlayModeSession
    {
        /// <summary>
        /// Optional hook awaited at the start of Play before any check or snapshot; when null,
        /// nothing is awaited.
        /// </summary>
        static Func<Task> s_drainAuthoringImports;

        /// <summary>
        /// Replaces any earlier hook; Reset clears it at subsystem registration.
        /// </summary>
        public static void RegisterAuthoringImportDrain(Func<Task> drainAuthoringImports)
        {
            s_drainAuthoringImports = drainAuthoringImports;
        }

        static PlayModeSession _current;

        public static PlayModeSession Current
        {
            // Lazily creates the session; after EndBookSession sets _current to null, the next
            // read builds a new one, which registers its handlers again without raising
            // CurrentChanged.
            get { return _current ?? (_current = new PlayModeSession()); }
        }

        /// <summary>
        /// Raised by ReplaceCurrent with the new session, or with null after EndBookSession.
        /// </summary>
        public static event Action<PlayModeSession> CurrentChanged;

        /// <summary>
        /// Fired through RefreshControls whenever a flag that the toggle and restart controls read
        /// may have changed; Dispose drops every listener.
        /// </summary>
        public event Action ControlsChanged;

        /// <summary>
        /// When false, a stop only cancels behavior execution and releases the snapshot, leaving
        /// Play Mode edits in the chapters, unless a restoration is already pending.
        /// </summary>
        public bool ResetOnStop { get; set; } = true;

        /// <summary>
        /// True only when the cancellation coroutine found no resetting dialog to relabel;
        /// ClearCancellationFeedback resets it.
        /// </summary>
        public bool CancellationFeedbackVisible { get; private set; }

        public bool ToggleIsOn
        {
            get
            {
                // On while running or mid-transition, but off as soon as a stop is requested, so
                // the toggle reflects the pending stop.
                return (StateData.Instance.PlayModeActive
                        || StateData.Instance.PlayModeTransitioning)
                    && !_stopRequested;
            }
        }

        public bool CanToggle
        {
            get
            {
                // While a restoration is pending, the toggle is locked unless a transition is
                // running, and a requested stop that is still transitioning cannot be toggled
                // again.
                return (!StateData.Instance.PlayModeRestorationPending || IsTransitioning)
                    && !(_stopRequested && StateData.Instance.PlayModeTransitioning);
            }
        }

        public bool CanRestart
        {
            get
            {
                // Restart needs a settled running session: active, not transitioning and with no
                // restoration left to retry.
                return StateData.Instance.PlayModeActive
                    && !StateData.Instance.PlayModeTransitioning
                    && !StateData.Instance.PlayModeRestorationPending;
            }
        }

        PlayModeSession()
        {
            // Dispose unregisters these same delegates, so each session holds its registrations
            // only while it is current.
            UnsavedBookChangesGuard.RegisterPlayModeStopHandler(StopAsync);
            BookSessionController.RegisterPlayModeSnapshotSparks(GetSnapshotSparks);
            AssetCache.Instance.OnLoadedBookChangeDone += HandleBookChanged;
            // Quitting the application disposes the session.
            Application.quitting += Dispose;
        }

        void RefreshControls()
        {
            // Listeners are never notified after disposal.
            if (!_isDisposed) ControlsChanged?.Invoke();
        }

        public void TogglePlayMode(bool value)
        {
            var now = Time.realtimeSinceStartupAsDouble;
            // Toggles within 0.3 seconds of the last accepted one are dropped, as are toggles
            // while a requested stop is still transitioning; the refresh lets the UI toggle snap
            // back to ToggleIsOn. Example: accepted at 10.0, a toggle at 10.2 gives 0.2 < 0.3 and
            // is ignored, while one at 10.35 passes.
            if (now - _lastToggleTime < TOGGLE_DEBOUNCE_SECONDS
                || (_stopRequested && StateData.Instance.PlayModeTransitioning))
            {
                RefreshControls();
                return;
            }
            // Only accepted toggles move the debounce window.
            _lastToggleTime = now;

            if (value) Play();
            else Stop();
        }

        public void Play()
        {
            if (_isDisposed) return;

            // Refuses to start while a start or stop, a chapter load or a book operation is
            // running; the refresh puts the toggle back.
            if (IsTransitioning || StateData.Instance.PlayModeTransitioning
                || AssetCache.Instance.IsLoadingChapter || BookOperationGate.IsBusy)
            {
                RefreshControls();
                return;
            }

            if (StateData.Instance.PlayModeActive)
            {
                RefreshControls();
                return;
            }

            // Clears a stop left over from an earlier cycle so the new start is not abandoned at
            // its first check.
            _stopRequested = false;
            // A Stop issued during confirmation waits on this task, and a Restart returns it
            // instead of starting its own transition.
            var startCompletion = new TaskCompletionSource<bool>();
            _playModeStartTask = startCompletion.Task;
            // Set before any await so Play, the toggle and CanRestart see a start in progress at
            // once.
            StateData.Instance.PlayModeTransitioning = true;
            RefreshControls();

            // Captured so the path can detect, after each await, that another book or chapter was
            // loaded meanwhile.
            var book = AssetCache.Instance.LoadedBook;
            var chapter = AssetCache.Instance.SelectedChapter;

            async Task ConfirmAndStart()
            {
                try
                {
                    if (s_drainAuthoringImports != null) await s_drainAuthoringImports();
                    // A Stop or disposal during the drain ends the start here; finally does the
                    // cleanup.
                    if (_stopRequested || _isDisposed) return;
                    var currentBook = AssetCache.Instance.LoadedBook;
                    var currentChapter = AssetCache.Instance.SelectedChapter;
                    // Throwing sends the change to the catch, which logs it and shows the start
                    // failure dialog.
                    if (!ReferenceEquals(book, currentBook)
                        || !ReferenceEquals(chapter, currentChapter)
                        || AssetCache.Instance.IsLoadingChapter || BookOperationGate.IsBusy)
                        throw new InvalidOperationException("The authoring destination changed while waiting for imports.");
                    // Blocking Behavior graph errors abort the start with a dialog; finally then
                    // clears the transition flag.
                    if (BehaviorGraphValidation.HasBlockingErrors(book))
                    {
                        ModalDialogManager.Instance.ShowDialog("Behavior Graph Errors",
                            "Play Mode is disabled until Behavior graph errors are resolved.",
                            new List<ModalDialogButton> { new ModalDialogButton { Text = "OK" } }, "Default", false);
                        return;
                    }
                    // The prompt appears only with unsaved changes; a false result from a failed
                    // save, a stop, disposal or a cancelled prompt abandons the start.
                    if (UndoManager.HasUnsavedChanges
                        && !await ConfirmSaveBeforePlayAsync())
                        return;
                    // Checked again because the prompt can stay open for any length of time,
                    // during which a stop, disposal or book change may happen.
                    if (_stopRequested || _isDisposed) return;
                    if (!ReferenceEquals(book, AssetCache.Instance.LoadedBook)
                        || !ReferenceEquals(chapter, AssetCache.Instance.SelectedChapter)
                        || AssetCache.Instance.IsLoadingChapter || BookOperationGate.IsBusy)
                        throw new InvalidOperationException("The authoring destination changed before Play Mode started.");
                    // Failures inside the snapshot step are reported there and come back as false,
                    // so the catch below handles errors from the earlier steps.
                    await DoSnapshotOfBookAndPlay();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    if (!_isDisposed && ModalDialogManager.Instance != null)
                        ModalDialogManager.Instance.ShowDialog("Unable to Start Play Mode",
                            "An authoring import or save could not finish. Check the Console, then try again.",
                            new List<ModalDialogButton> { new ModalDialogButton { Text = "OK" } }, "Default", true);
                }
                finally
                {
                    // Closes any save prompt still open, unless a save it raised is still running.
                    CancelSaveBeforePlay();
                    // If a Stop started a transition meanwhile, that transition owns
                    // PlayModeTransitioning and clears it itself.
                    if (!_isDisposed && !IsTransitioning)
                    {
                        StateData.Instance.PlayModeTransitioning = false;
                        RefreshControls();
                    }
                    // Always completes with true whatever the outcome, releasing a Stop or Restart
                    // waiting on it.
                    startCompletion.TrySetResult(true);
                }
            }
            // Not awaited: Play returns at once, and the outcome shows through _playModeStartTask
            // and the StateData flags.
            ConfirmAndStart();
        }

        // Prompt before Play Mode copies authored book/chapter content into its snapshot.
        // Choosing No still starts Play Mode. Yes raises a BookSaveRequest.
        async Task<bool> ConfirmSaveBeforePlayAsync()
        {
            // Continuations run asynchronously, so a button callback that resolves this source
            // does not run the rest of the start inside the dialog handler.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored so CancelSaveBeforePlay can resolve the prompt with false from a Stop or
            // Dispose.
            _saveBeforePlayCompletion = completion;
            try
            {
                _saveBeforePlayDialog = ModalDialogManager.Instance.ShowDialog(
                    "Save Book?",
                    "You have unsaved changes.\n\nWould you like to save them now before testing?",
                    new List<ModalDialogButton>
                    {
                        new ModalDialogButton
                        {
                            Text = "Yes",
                            OnButtonPressed = () =>
                            {
                                // A press after a stop, disposal or earlier resolution saves
                                // nothing and resolves false.
                                if (_stopRequested || _isDisposed || completion.Task.IsCompleted)
                                {
                                    completion.TrySetResult(false);
                                    return;
                                }
                                // While true, CancelSaveBeforePlay leaves the prompt alone until
                                // one of the save callbacks fires.
                                _saveBeforePlayInProgress = true;
                                // The first callback continues the start unless a stop or disposal
                                // came in while saving; the second abandons it.
                                EventManager.TriggerEvent(CommonEventCatalog.BookSaveRequested, new BookSaveRequest(
                                    () =>
                                    {
                                        _saveBeforePlayInProgress = false;
                                        completion.TrySetResult(!_stopRequested && !_isDisposed);
                                    },
                                    () =>
                                    {
                                        _saveBeforePlayInProgress = false;
                                        completion.TrySetResult(false);
                                    },
                                    true), null);
                            }
                        },
                        new ModalDialogButton { Text = "No", OnButtonPressed = () => completion.TrySetResult(!_stopRequested && !_isDisposed) }
                    },
                    "Default", false);
                // Waits until a button, a save callback or CancelSaveBeforePlay resolves the
                // source.
                return await completion.Task;
            }
            finally
            {
                // Cleans up only if no newer prompt replaced this one, so a later prompt's dialog
                // is not closed.
                if (ReferenceEquals(_saveBeforePlayCompletion, completion))
                {
                    _saveBeforePlayCompletion = null;
                    if (_saveBeforePlayDialog != null)
                    {
                        _saveBeforePlayDialog.CloseDialog();
                        _saveBeforePlayDialog = null;
                    }
                }
            }
        }

        void CancelSaveBeforePlay()
        {
            // While a save raised from the prompt is running, its callbacks own the result; after
            // disposal the prompt is resolved at once anyway.
            if (_saveBeforePlayInProgress && !_isDisposed)
                return;
            var completion = _saveBeforePlayCompletion;
            _saveBeforePlayCompletion = null;
            if (_saveBeforePlayDialog != null)
            {
                _saveBeforePlayDialog.CloseDialog();
                _saveBeforePlayDialog = null;
            }
            // Resolving false makes ConfirmSaveBeforePlayAsync return false, abandoning the start;
            // nothing happens if no prompt is pending or it is already resolved.
            completion?.TrySetResult(false);
        }

        public void Restart()
        {
            // Refused while an earlier restoration still has to be retried.
            if (StateData.Instance.PlayModeRestorationPending) return;
            StartPlayModeTransition(true);
        }

        public void Stop()
        {
            StartPlayModeTransition(false);
        }

        /// <summary>
        /// Awaitable form registered with UnsavedBookChangesGuard; it completes when this stop, or
        /// a transition already running, finishes.
        /// </summary>
        public Task StopAsync()
        {
            return StartPlayModeTransition(false);
        }

        bool IsTransitioning
        {
            // Running until its task completes; ObservePlayModeTransitionAsync then clears the
            // field.
            get { return _playModeTransitionTask != null && !_playModeTransitionTask.IsCompleted; }
        }

        Task StartPlayModeTransition(bool restart)
        {
            if (_isDisposed) return Task.CompletedTask;
            // A stop cancels a pending start when a start confirmation or another transition is
            // still running; a restart never does.
            var cancelsPendingStart = !restart
                && (IsTransitioning || (_playModeStartTask != null && !_playModeStartTask.IsCompleted));
            if (cancelsPendingStart)
            {
                // The start path returns at its next check, and an open save prompt resolves
                // false.
                _stopRequested = true;
                CancelSaveBeforePlay();
                RefreshControls();
            }
            // Only one transition runs at a time: callers during one get the running task, and a
            // cancelling stop also schedules feedback on it.
            if (IsTransitioning)
            {
                if (cancelsPendingStart) ScheduleCancellationFeedback(_playModeTransitionTask);
                return _playModeTransitionTask;
            }
            var startTask = _playModeStartTask;
            bool isStarting = startTask != null && !startTask.IsCompleted;
            // Nothing to stop: not running, not starting and no restoration to retry.
            if (!StateData.Instance.PlayModeActive
                && !isStarting
                && !StateData.Instance.PlayModeRestorationPending)
                return Task.CompletedTask;
            // A restart during a start waits for the start instead of tearing it down.
            if (restart && isStarting) return startTask;

            // During a pending start the flag was already set above; otherwise a stop sets it and
            // a restart clears it so the replay after the restore is not skipped.
            if (!isStarting) _stopRequested = !restart;
            StateData.Instance.PlayModeTransitioning = true;
            RefreshControls();
            // The task is published before RunTransition starts, so IsTransitioning already holds
            // during its synchronous first steps.
            var completion = new TaskCompletionSource<bool>();
            var transitionTask = completion.Task;
            _playModeTransitionTask = transitionTask;
            // Not awaited; it handles failure and clears the transition field and feedback when
            // the task ends.
            ObservePlayModeTransitionAsync(transitionTask);
            if (cancelsPendingStart) ScheduleCancellationFeedback(transitionTask);

            async Task RunTransition()
            {
                try
                {
                    // Passing the start task only while it is pending makes the transition wait
                    // for the start first.
                    await DoPlayModeTransitionAsync(restart, isStarting ? startTask : null);
                    completion.TrySetResult(true);
                }
                catch (Exception exception)
                {
                    // Failures are stored on the task rather than thrown here, so the observer and
                    // StopAsync callers receive them.
                    completion.TrySetException(exception);
                }
            }
            RunTransition();
            return transitionTask;
        }

        async Task DoPlayModeTransitionAsync(bool restart, Task startTask)
        {
            try
            {
                // If the awaited start was cancelled before Play Mode became active, the check
                // below ends with nothing to restore.
                if (startTask != null) await startTask;
                if (_isDisposed
                    || (!StateData.Instance.PlayModeActive
                        && !StateData.Instance.PlayModeRestorationPending)) return;
                StateData.Instance.BehaviorsFrozen = true;
                await DoRestoreBookAndStop();
                // A plain stop ends here, as does a restart when a stop arrived during its
                // restore.
                if (!restart || _stopRequested || _isDisposed) return;
                await DoSnapshotOfBookAndPlay();
                RefreshControls();
            }
            finally
            {
                if (!_isDisposed)
                {
                    // Stays true while a failed restoration is pending, so ToggleIsOn keeps
                    // showing on until a retry succeeds.
                    StateData.Instance.PlayModeTransitioning =
                        StateData.Instance.PlayModeRestorationPending;
                    RefreshControls();
                }
            }
        }

        async Task ObservePlayModeTransitionAsync(Task transitionTask)
        {
            try { await transitionTask; }
            catch (Exception exception)
            {
                if (_isDisposed) return;
                // On failure the scene stays frozen and is marked not active.
                StateData.Instance.BehaviorsFrozen = true;
                StateData.Instance.PlayModeActive = false;
                RefreshControls();
                Debug.LogException(exception);
                // A failed restoration already showed ShowRestorationRecovery and left the pending
                // flag set, so this generic dialog is skipped then.
                if (!_isDisposed && !StateData.Instance.PlayModeRestorationPending
                    && ModalDialogManager.Instance != null)
                    ModalDialogManager.Instance.ShowDialog("Unable to Exit Play Mode",
                        "The authoring scene could not be fully restored. Check the Console for details.",
                        new List<ModalDialogButton> { new ModalDialogButton { Text = "OK" } }, "Default", true);
            }
            finally
            {
                // Feedback and the transition field are cleared only while they still belong to
                // this task, so a newer transition's state survives.
                if (ReferenceEquals(_cancellationFeedbackTask, transitionTask))
                    ClearCancellationFeedback();
                if (ReferenceEquals(_playModeTransitionTask, transitionTask))
                {
                    _playModeTransitionTask = null;
                    RefreshControls();
                }
            }
        }

        Task<bool> DoSnapshotOfBookAndPlay()
        {
            // The pose is kept so a failed start can put the actor back where it stood.
            var player = AssetCache.Instance.LoadedPlayer;
            var playerActor = player?.Actor;
            var actorPosition = playerActor != null ? playerActor.transform.position : Vector3.zero;
            var actorRotation = playerActor != null ? playerActor.transform.rotation : Quaternion.identity;
            // Recording stays suspended for the whole session; ReleaseSnapshot resumes it.
            UndoManager.SuspendRecording();
            _undoRecordingSuspended = true;
            try
            {
                // 1. Snapshot authored data (deep copies; live authored state does not change).
                _authoringChapter = AssetCache.Instance.SelectedChapter;
                // Keyed by chapter Guid; read back by DoRestoreBookAndStop and GetSnapshotSparks.
                _snapshottedChapterData = new Dictionary<Guid, ChapterState>();
                foreach (var chapter in AssetCache.Instance.LoadedChapters)
                {
                    // The selected chapter is serialized from its Map and Sparks objects, the
                    // other chapters from their stored JSON.
                    var mapJson = chapter.IsSelected ? new Map.Json(chapter.Map) : chapter.MapJson;
                    var sparksJson = chapter.IsSelected
                        ? chapter.Sparks.Select(spark => new Spark.Json(spark)).ToList()
                        : chapter.SparksJson;
                    // Add throws on a duplicate chapter Guid, which lands in the catch and aborts
                    // the start.
                    _snapshottedChapterData.Add(chapter.Guid, new ChapterState
                    {
                        Map = Json.Serialize(mapJson),
                        Sparks = Json.Serialize(sparksJson)
                    });
                }

                // 2. Move the player to a spawn point.
                PlayerMovementUtilities.MovePlayerToSpawnPoint(null);

                // 3. Start behavior execution.
                BehaviorExecutionSession.Begin();

                // Set last, so PlayModeActive turns true only after every step succeeded.
                StateData.Instance.PlayModeActive = true;
                return Task.FromResult(true);
            }
            catch (Exception exception)
            {
                // A failing step undoes what it can: the snapshot is cleared, undo recording
                // resumed and the player pose restored.
                StateData.Instance.PlayModeActive = false;
                ReleaseSnapshot();
                if (playerActor != null)
                {
                    var characterController = player.CharacterController;
                    // The controller is disabled while the transform is set, since an enabled
                    // CharacterController can override a direct transform move, and then returned
                    // to its earlier state.
                    bool controllerWasEnabled = characterController != null
                        && characterController.enabled;
                    if (characterController != null) characterController.enabled = false;
                    playerActor.transform.SetPositionAndRotation(
                        actorPosition, actorRotation);
                    if (characterController != null)
                        characterController.enabled = controllerWasEnabled;
                }
                Debug.LogException(exception);
                if (!_isDisposed && ModalDialogManager.Instance != null)
                    ModalDialogManager.Instance.ShowDialog("Unable to Start Play Mode",
                        "The scene could not enter Play Mode. Check the Console, then try again.",
                        new List<ModalDialogButton> { new ModalDialogButton { Text = "OK" } }, "Default", true);
                // Returns false instead of throwing, so the start path treats a failed start as
                // finished.
                return Task.FromResult(false);
            }
        }

        void ScheduleCancellationFeedback(Task transitionTask)
        {
            // Nothing is scheduled for a finished transition or for one that already has feedback.
            if (_isDisposed || transitionTask.IsCompleted
                || ReferenceEquals(_cancellationFeedbackTask, transitionTask)) return;
            ClearCancellationFeedback();
            _cancellationFeedbackTask = transitionTask;
            try
            {
                // This class is not a MonoBehaviour, so the coroutine runs on Lifecycle; a failure
                // to start it clears the feedback state.
                _cancellationFeedbackCoroutine = Lifecycle.StartCoroutine(CancellationFeedbackCoroutine());
            }
            catch (Exception exception)
            {
                ClearCancellationFeedback();
                Debug.LogException(exception);
            }

            IEnumerator CancellationFeedbackCoroutine()
            {
                // Waits one frame, so a cancellation that ends within the frame shows no feedback.
                yield return null;
                // A newer schedule or a clear has replaced this one.
                if (!ReferenceEquals(_cancellationFeedbackTask, transitionTask)) yield break;
                _cancellationFeedbackCoroutine = null;
                if (_isDisposed || transitionTask.IsCompleted
                    || !ReferenceEquals(_playModeTransitionTask, transitionTask)
                    || !_stopRequested) yield break;
                try
                {
                    // An open resetting dialog is relabelled; otherwise the controls are told to
                    // show the inline cancelling state.
                    if (_restoringPlayDialog != null)
                        _restoringPlayDialog.Setup("Cancelling Play Mode...", null, null, false);
                    else
                    {
                        CancellationFeedbackVisible = true;
                        RefreshControls();
                    }
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        void ClearCancellationFeedback()
        {
            var coroutine = _cancellationFeedbackCoroutine;
            _cancellationFeedbackCoroutine = null;
            _cancellationFeedbackTask = null;
            // Stops a coroutine still waiting for its frame; the refresh reports the reset visible
            // flag.
            if (coroutine != null) Lifecycle.StopCoroutine(coroutine);
            CancellationFeedbackVisible = false;
            RefreshControls();
        }

        async Task DoRestoreBookAndStop()
        {
            ModalDialog dialog = null;
            // A restore is needed when reset is on, or when a previous restoration failed and this
            // run is its retry.
            bool mustRestore = ResetOnStop || StateData.Instance.PlayModeRestorationPending;
            try
            {
                if (mustRestore)
                {
                    // Set before any await, so a failed restore leaves it set, which blocks
                    // Restart and marks the retry as a restoring run.
                    StateData.Instance.PlayModeRestorationPending = true;
                    if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                    dialog = ModalDialogManager.Instance.ShowDialog("Resetting book...",
                        null, null, "Loading", false);
                    _restoringPlayDialog = dialog;
                }

                // Behavior execution is cancelled and drained before any chapter is touched.
                await BehaviorExecutionSession.CancelAndDrainAsync();
                if (_isDisposed) return;
                StateData.Instance.PlayModeActive = false;
                if (mustRestore)
                {
                    UndoManager.ClearUndoAndRedo();
                    await AssetCache.Instance.UnloadChapterForPlayModeRestorationAsync();
                    if (_isDisposed) return;
                    foreach (var chapter in AssetCache.Instance.LoadedChapters)
                    {
                        ChapterState state;
                        // Each loaded chapter needs a snapshot entry; a missing one throws and
                        // leads to the recovery dialog.
                        if (!_snapshottedChapterData.TryGetValue(chapter.Guid, out state))
                            throw new InvalidOperationException(
                                $"Missing authoring snapshot for chapter {chapter.Guid}.");
                        chapter.MapJson = Json.Deserialize<Map.Json>(state.Map);
                        chapter.SparksJson = Json.Deserialize<List<Spark.Json>>(state.Sparks);
                    }
                    // Reloads the chapter that was selected when Play Mode started.
                    await AssetCache.Instance.RestoreChapterAfterPlayModeAsync(_authoringChapter);
                }
                if (_isDisposed) return;
                // Reached only when the restore, or the plain stop, completes; the snapshot is
                // released here.
                StateData.Instance.PlayModeRestorationPending = false;
                ReleaseSnapshot();
            }
            catch
            {
                // After disposal the error propagates without dialogs.
                if (_isDisposed) throw;
                // A failed restore keeps the snapshot, so Retry, which calls Stop, can rerun the
                // restore with mustRestore still true.
                if (mustRestore) ShowRestorationRecovery();
                else
                {
                    StateData.Instance.PlayModeActive = false;
                    ReleaseSnapshot();
                }
                throw;
            }
            finally
            {
                // Closes the dialog and clears the reference on every exit path.
                if (dialog != null) dialog.CloseDialog();
                _restoringPlayDialog = null;
            }
        }

        IEnumerable<Spark.Json> GetSnapshotSparks()
        {
            // Deserializes the stored JSON on each enumeration and yields the sparks of every
            // snapshotted chapter; empty when no snapshot is held.
            foreach (var state in _snapshottedChapterData.Values)
                foreach (var spark in Json.Deserialize<List<Spark.Json>>(state.Sparks))
                    yield return spark;
        }

        void ReleaseSnapshot()
        {
            // Undo recording is resumed at most once per suspension, guarded by
            // _undoRecordingSuspended.
            _snapshottedChapterData.Clear();
            _authoringChapter = null;
            if (_undoRecordingSuspended)
            {
                UndoManager.ResumeRecording();
                _undoRecordingSuspended = false;
            }
        }

        void ShowRestorationRecovery()
        {
            // Retry calls Stop, which reruns the restore while PlayModeRestorationPending stays
            // set.
            ModalDialogManager.Instance.ShowDialog(
                "Unable to Restore Book",
                "Your pre-Play state is still held in memory. Editing and saving are disabled until it is restored. Restore any missing assets, then retry. Quitting will discard unsaved changes.",
                new List<ModalDialogButton>
                {
                    new ModalDialogButton { Text = "Retry", OnButtonPressed = Stop },
                    new ModalDialogButton {
                        Text = "Quit Without Saving",
                        OnButtonPressed = UnsavedBookChangesGuard.QuitWithoutSaving }
                },
                "Default", false);
        }

        static void ReplaceCurrent(bool createReplacement)
        {
            // The old session is disposed before the new one registers, so at most one session
            // holds the handlers.
            if (_current != null) _current.Dispose();
            _current = createReplacement ? new PlayModeSession() : null;
            CurrentChanged?.Invoke(_current);
        }

        void HandleBookChanged(object sender, Common.Assets.Types.Books.Book book)
        {
            // Each completed book load gets a fresh session, dropping any snapshot of the old
            // book.
            ReplaceCurrent(true);
        }

        public static void EndBookSession()
        {
            ReplaceCurrent(false);
        }

        /// <summary>
        /// Clears all static state at subsystem registration, before scenes load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            if (_current != null) _current.Dispose();
            _current = null;
            CurrentChanged = null;
            s_drainAuthoringImports = null;
        }

        void Dispose()
        {
            // Runs at most once; the flag is set first so callbacks reached during teardown see
            // the session as disposed.
            if (_isDisposed) return;
            _isDisposed = true;
            // With _isDisposed already true, CancelSaveBeforePlay resolves the prompt even while a
            // save is running.
            CancelSaveBeforePlay();
            _stopRequested = true;
            ClearCancellationFeedback();
            // The resetting dialog is closed directly; DoRestoreBookAndStop returns early when it
            // sees disposal.
            if (_restoringPlayDialog != null) _restoringPlayDialog.CloseDialog();
            ReleaseSnapshot();
            ControlsChanged = null;
            AssetCache.Instance.OnLoadedBookChangeDone -= HandleBookChanged;
            Application.quitting -= Dispose;
            UnsavedBookChangesGuard.UnregisterPlayModeStopHandler(StopAsync);
            BookSessionController.UnregisterPlayModeSnapshotSparks(GetSnapshotSparks);
        }

        /// <summary>
        /// Serialized JSON of one chapter's map and sparks list.
        /// </summary>
        sealed class ChapterState
        {
            public string Map;
            public string Sparks;
        }

        Dictionary<Guid, ChapterState> _snapshottedChapterData = new Dictionary<Guid, ChapterState>();
        /// <summary>
        /// Starting at negative infinity makes the first toggle always pass the debounce check.
        /// </summary>
        double _lastToggleTime = double.NegativeInfinity;
        const double TOGGLE_DEBOUNCE_SECONDS = 0.3;
        Chapter _authoringChapter;
        bool _undoRecordingSuspended;
        /// <summary>
        /// Task of the latest Play confirmation; a completed task stays assigned and counts as
        /// idle.
        /// </summary>
        Task _playModeStartTask;
        Task _playModeTransitionTask;
        ModalDialog _saveBeforePlayDialog;
        TaskCompletionSource<bool> _saveBeforePlayCompletion;
        /// <summary>
        /// True between sending a save request from the prompt and either of its callbacks.
        /// </summary>
        bool _saveBeforePlayInProgress;
        ModalDialog _restoringPlayDialog;
        Coroutine _cancellationFeedbackCoroutine;
        Task _cancellationFeedbackTask;
        /// <summary>
        /// Set by a stop or disposal; the start path and the save prompt check it before going on.
        /// </summary>
        bool _stopRequested;
        bool _isDisposed;
    }
}
