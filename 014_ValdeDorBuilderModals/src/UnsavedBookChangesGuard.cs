/*
 * Puts a Save, Don't Save or Cancel prompt in front of actions that would drop an unsaved book,
 * and allows only one request in flight at a time. Request sets a static pending flag, and
 * whichever path ends the request clears it: Continue clears it before running the caller's
 * action, and Cancel clears it without running anything. Save and Don't Save both first leave Play
 * mode through the handler given to RegisterPlayModeStopHandler, and any failure there turns into
 * a cancel. The save itself is done elsewhere: a BookSaveRequest is raised as an event, carrying
 * callbacks that resume or cancel the request.
 */
using System;
using System.Threading.Tasks;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;

namespace ValdeDor.Builder.Modals
{
    /// <summary>
    /// Carries the callbacks that the save handler calls on success or on cancel. BeforePlay
    /// defaults to false, and this guard never sets it.
    /// </summary>
    public sealed class BookSaveRequest
    {
        public Action OnSaved { get; }
        public Action OnCanceled { get; }
        public bool BeforePlay { get; }

        public BookSaveRequest(Action onSaved, Action onCanceled, bool beforePlay = false)
        {
            OnSaved = onSaved;
            OnCanceled = onCanceled;
            BeforePlay = beforePlay;
        }
    }

    public static class UnsavedBookChangesGuard
    {
        private static Func<Task> _stopPlayModeAsync;
        private static bool _requestPending;
        private static bool _quitWithoutSavingApproved;
        public static bool QuitWithoutSavingApproved => _quitWithoutSavingApproved;

        /// <summary>
        /// Only one handler is held, so registering replaces any earlier one.
        /// </summary>
        public static void RegisterPlayModeStopHandler(Func<Task> stopPlayModeAsync)
        {
            _stopPlayModeAsync = stopPlayModeAsync;
        }

        public static void UnregisterPlayModeStopHandler(Func<Task> stopPlayModeAsync)
        {
            // Clears the slot only when the same delegate is passed, so an unregister from a
            // handler that was already replaced leaves the current one in place.
            if (_stopPlayModeAsync == stopPlayModeAsync) _stopPlayModeAsync = null;
        }

        public static void Request(UnsavedBookAction action, Action continueAction)
        {
            // The call is ignored when a request is already pending, when there is no
            // continuation, or while Play mode restoration is pending. In those cases the caller's
            // action does not run.
            if (_requestPending || continueAction == null || Singleton<StateData>.Instance.PlayModeRestorationPending)
                return;
            // Cleared only by Continue or Cancel; closing the prompt with its close button counts
            // as Cancel.
            _requestPending = true;
            if (!UndoManager.HasUnsavedChanges)
            {
                // With no unsaved changes the prompt is skipped, but Play mode is still exited for
                // any action other than Quit.
                ContinueWithoutSaving(action, continueAction);
                return;
            }
            string message = "Save your changes before " + GetActionDescription(action) + "?";
            if (Singleton<StateData>.Instance.PlayModeActive)
                message += "\n\nChanges made during Play mode (layout, Spark placement, etc.) are always discarded when Play mode ends. Saving will exit Play mode first, then store the book as it was just before you entered.";
            ModalDialog prompt = ModalDialogManager.Instance.ShowDialog("Unsaved Changes", message, new()
            {
                new() { Text = "Save", OnButtonPressed = () => SaveAndContinue(continueAction) },
                new() { Text = "Don't Save", OnButtonPressed = () => ContinueWithoutSaving(action, continueAction) },
                new() { Text = "Cancel", OnButtonPressed = Cancel }
            });
            prompt.CloseButton.onClick.AddListener(Cancel);
        }

        /// <summary>
        /// The approval flag is set before Application.Quit, so it is already true when quitting
        /// begins. Nothing here resets it.
        /// </summary>
        public static void QuitWithoutSaving()
        {
            _quitWithoutSavingApproved = true;
            Application.Quit();
        }

        private static async void ContinueWithoutSaving(UnsavedBookAction action, Action continueAction)
        {
            // Quit skips the Play mode restore. For every other action, a failed restore cancels
            // the request instead of continuing.
            if (action != UnsavedBookAction.Quit && !await RestoreAuthoringState())
            {
                Cancel();
                return;
            }
            Continue(continueAction);
        }

        /// <summary>
        /// Play mode is left before the save event is raised, so the save runs in authoring state.
        /// The event's two callbacks then either finish or cancel the pending request.
        /// </summary>
        private static async void SaveAndContinue(Action continueAction)
        {
            if (!await RestoreAuthoringState())
            {
                Cancel();
                return;
            }
            EventManager.TriggerEvent(ValdeDor.Common.Manager.Event.CommonEventCatalog.BookSaveRequested, new BookSaveRequest(() => Continue(continueAction), Cancel));
        }

        private static async Task<bool> RestoreAuthoringState()
        {
            var state = Singleton<StateData>.Instance;
            // Returns true at once when Play mode is not active, not pending restoration and not
            // transitioning.
            if (!state.PlayModeActive && !state.PlayModeRestorationPending && !state.PlayModeTransitioning)
                return true;
            if (_stopPlayModeAsync == null)
            {
                Debug.LogError("Unable to continue because no Play mode stop handler is registered.");
                return false;
            }
            try
            {
                await _stopPlayModeAsync();
                // Success is judged by reading the state again after the handler completes, not by
                // the handler simply finishing. For example, if PlayModeTransitioning is still
                // true afterwards, the result is false.
                return !state.PlayModeActive && !state.PlayModeRestorationPending && !state.PlayModeTransitioning;
            }
            catch (Exception exception)
            {
                // Exceptions from the handler are logged and reported as failure, so the async
                // void callers cancel the request instead of throwing.
                Debug.LogException(exception);
                return false;
            }
        }

        /// <summary>
        /// Any action not listed falls back to "continuing".
        /// </summary>
        private static string GetActionDescription(UnsavedBookAction action) => action switch
        {
            UnsavedBookAction.Quit => "quitting",
            UnsavedBookAction.CreateNewBook => "starting a new book",
            UnsavedBookAction.OpenAnotherBook => "opening another book",
            UnsavedBookAction.LeaveForHome => "returning Home",
            _ => "continuing"
        };

        private static void Continue(Action continueAction)
        {
            // The flag is cleared before the action runs, so the action itself can start a new
            // Request without being ignored.
            _requestPending = false;
            continueAction();
        }

        private static void Cancel() => _requestPending = false;
    }
}
