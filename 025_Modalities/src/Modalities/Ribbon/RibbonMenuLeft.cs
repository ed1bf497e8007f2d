/*
 * Drives the editor's left ribbon. Start wires buttons and hotkeys to book actions (home, new,
 * open, save, save as), spark actions (cut, copy, paste, delete), the asset config dialog and the
 * support menu. RefreshPlayModeAvailability recomputes which buttons can be clicked whenever play
 * mode state, the spark selection, the unsaved-changes flag or the clipboard flag changes. Hotkeys
 * and event requests call the handlers directly rather than through the buttons, so CanChangeBook,
 * CanSaveBook and CanUseSparkClipboard check the same state again when an action runs. Saving goes
 * through the behavior-error confirmation into SaveBook, which writes to the remembered path or
 * falls back to the save-file dialog. Each event-manager listener, state handler and hotkey
 * registered in Start is released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Builder.Manager;
using ValdeDor.Builder.Manager.Event;
using ValdeDor.Builder.Manager.Main;
using ValdeDor.Builder.Modals;
using ValdeDor.Builder.Utilities;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Writers;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using Constants = ValdeDor.Common.Utilities.Constants;
using ValdeDor.Common.Utilities.Files;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using ValdeDor.Common.UI;
using ValdeDor.Common.Framework.Windowing.Utilities;
using NativeFilePickerNamespace;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Modalities.Ribbon
{
    public class RibbonMenuLeft : MonoBehaviour
    {
        /// <summary>
        /// Used as the title of the new-book confirmation. AutoPopulateDefaultBookName renames a
        /// book only while its name still equals this value.
        /// </summary>
        private const string DEFAULT_NEW_BOOK_NAME = "New Book";
        
        [Space(10)]
        [SerializeField] private Button _buttonHome;
        
        [Space(10)]
        [SerializeField] private Button _buttonBookNew;
        [SerializeField] private Button _buttonBookOpen;
        [SerializeField] private Button _buttonBookSave;
        [SerializeField] private Button _buttonBookSaveAs;
        
        [Space(10)]
        [SerializeField] private Button _buttonActionCut;
        [SerializeField] private Button _buttonActionCopy;
        [SerializeField] private Button _buttonActionPaste;
        
        [Space(10)]
        [SerializeField] private Button _buttonAssetConfig;
        
        /// <summary>
        /// Lets Unity fill this field from data stored under the name given in the attribute, so
        /// existing scenes keep their button reference.
        /// </summary>
        [FormerlySerializedAs("_buttonReportBug")]
        [SerializeField] private Button _buttonSupport;
        [SerializeField] private DropdownMenu _supportMenu;
        [SerializeField] private DropdownMenuItems _supportMenuItems;
        [SerializeField] private SubmitLogsDialog _submitLogsDialog;
        /// <summary>
        /// Set while SubmitLogs awaits a submission. Both log entry points return early while it is
        /// true, so only one submission runs at a time.
        /// </summary>
        private bool _submittingLogs;

        [Space(10)]
        [SerializeField] private InputActionReference _inputActionSave;
        [SerializeField] private InputActionReference _inputActionNew;
        [SerializeField] private InputActionReference _inputActionDelete;
        [SerializeField] private InputActionReference _inputActionCopy;
        [SerializeField] private InputActionReference _inputActionCut;
        [SerializeField] private InputActionReference _inputActionPaste;
        
        /// <summary>
        /// Built in Start once the input action references are available, and disposed in
        /// OnDestroy.
        /// </summary>
        private List<Hotkey> _hotkeys = new List<Hotkey>();
        /// <summary>
        /// Holds the last AssetConfig dialog. Unity's overloaded bool check on it turns false once
        /// that dialog object is destroyed.
        /// </summary>
        private ModalDialog _configDialog;
        /// <summary>
        /// Tracks the undo manager's unsaved-changes flag. Together with editing being available,
        /// it is what enables the Save button.
        /// </summary>
        private bool _canSaveBookOutsidePlayMode;
        /// <summary>
        /// Set only from the clipboard event payload. It gates the Paste button and nothing else.
        /// </summary>
        private bool _clipboardPopulated;
        /// <summary>
        /// The responders are kept in fields so OnDestroy can pass the same instances to
        /// RemoveListener.
        /// </summary>
        private EventListenerResponder _bookSaveResponder;
        private EventListenerResponder _unsavedChangesResponder;
        private EventListenerResponder _ensureBookSavedResponder;
        private EventListenerResponder _clipboardResponder;

        /// <summary>
        /// Has no backing field. Reading it returns the session controller's local path, and
        /// writing it records a saved path for the loaded book, so each assignment changes session
        /// state. A null or empty value means the book has no local file yet, and SaveBook then
        /// shows the save dialog.
        /// </summary>
        private string _latestPath
        {
            get => BookSessionController.LocalPath;
            set => BookSessionController.RecordSavedPath(
                Singleton<StateManager>.Instance.Assets.LoadedBook, value);
        }

        private void Start()
        {
            // BUTTON MAIN
            _buttonHome.onClick.AddListener(OnButtonHome);
            
            // BUTTON BOOK
            _buttonBookNew.onClick.AddListener(OnButtonBookNew);
            _buttonBookOpen.onClick.AddListener(OnButtonBookOpen);
            _buttonBookSave.onClick.AddListener(OnButtonBookSave);
            _buttonBookSaveAs.onClick.AddListener(OnButtonBookSaveAs);
            // Seeded before the first refresh so the Save button starts out matching the undo
            // history.
            _canSaveBookOutsidePlayMode = UndoManager.HasUnsavedChanges;
            Singleton<StateData>.Instance.OnPlayModeChanged += HandlePlayModeChanged;
            Singleton<StateData>.Instance.PropertyChanged += HandleStatePropertyChanged;
            RefreshPlayModeAvailability();
            
            // BUTTON ACTION
            _buttonActionCut.onClick.AddListener(OnButtonActionCut);
            _buttonActionCopy.onClick.AddListener(OnButtonActionCopy);
            _buttonActionPaste.onClick.AddListener(OnButtonActionPaste);
            
            // BUTTON CONFIG
            _buttonAssetConfig.onClick.AddListener(OnButtonAssetConfig);
            
            // BUTTONS RIGHT
            _buttonSupport.onClick.AddListener(OnButtonSupport);

            // Payloads that are not a bool are ignored, and the previous flag is kept.
            _unsavedChangesResponder = new EventListenerResponder { ActionOnSuccess = (payload) =>
            {
                if (payload is not bool unsavedState)
                    return;
                _canSaveBookOutsidePlayMode = unsavedState;
                RefreshPlayModeAvailability();
            }};
            EventManager.AddListener(UtilityEventCatalog.UndoManagerUnsavedChangesState, _unsavedChangesResponder);
            
            // A selection change can turn Cut and Copy on or off, so it triggers a refresh.
            Singleton<AssetCache>.Instance.SelectedSparks.CollectionChanged += HandleSelectedSparksChanged;

            _clipboardResponder = new EventListenerResponder
            {
                ActionOnSuccess = payload =>
                {
                    if (payload is not bool populated)
                        return;
                    _clipboardPopulated = populated;
                    RefreshPlayModeAvailability();
                }
            };
            EventManager.AddListener(UtilityEventCatalog.CLIPBOARD_SPARK_ADDED, _clipboardResponder);

            // Accepts two payload shapes. A BookSaveRequest passes its callbacks and beforePlay
            // flag through. Any other payload is cast with as, so a bare Action becomes the
            // onSaved callback and anything else becomes null, which saves with no callback.
            _bookSaveResponder = new EventListenerResponder
            {
                ActionOnSuccess = obj =>
                {
                    if (obj is BookSaveRequest request)
                    {
                        OnButtonBookSave(request.OnSaved, request.OnCanceled, request.BeforePlay);
                        return;
                    }

                    OnButtonBookSave(obj as Action);
                }
            };

            EventManager.AddListener(CommonEventCatalog.BookSaveRequested, _bookSaveResponder);
            
            _ensureBookSavedResponder = new EventListenerResponder
            {
                ActionOnSuccess = OnEnsureBookSaved
            };
            EventManager.AddListener(BuilderEventCatalog.BookEnsureSaveRequested, _ensureBookSavedResponder);
            
            // Applies when a book other than the default one was already selected when this ribbon
            // started. A Head-source book does not record its path, so its first save still opens
            // the file dialog. For other sources, the recorded path lets the Save hotkey write
            // straight to that file.
            if (Singleton<AssetCache>.Instance.SelectedBook != null &&
                Singleton<AssetCache>.Instance.SelectedBook.FilePath != Constants.Files.DefaultBook)
            {
                if (Singleton<StateData>.Instance.AssetSource != StateData.AssetSourceType.Head)
                {
                    _latestPath = Singleton<AssetCache>.Instance.SelectedBook.FilePath;
                }

                // Replaces the value read from the undo manager: a book that has just been loaded
                // starts with nothing to save.
                _canSaveBookOutsidePlayMode = false;
                RefreshPlayModeAvailability();
            }

            // Save uses the parameterless overload because a hotkey needs a delegate with no
            // arguments. Delete has no ribbon button and is reachable only through its hotkey.
            _hotkeys = new List<Hotkey>
            {
                new Hotkey(_inputActionSave, OnButtonBookSave),
                new Hotkey(_inputActionNew, OnButtonBookNew),
                new Hotkey(_inputActionCopy, OnButtonActionCopy),
                new Hotkey(_inputActionCut, OnButtonActionCut),
                new Hotkey(_inputActionPaste, OnButtonActionPaste),
                new Hotkey(_inputActionDelete, OnButtonActionDelete)
            };
        }

        private void OnDestroy()
        {
            EventManager.RemoveListener(BuilderEventCatalog.BookEnsureSaveRequested, _ensureBookSavedResponder);
            Singleton<StateData>.Instance.OnPlayModeChanged -= HandlePlayModeChanged;
            Singleton<StateData>.Instance.PropertyChanged -= HandleStatePropertyChanged;
            EventManager.RemoveListener(CommonEventCatalog.BookSaveRequested, _bookSaveResponder);
            EventManager.RemoveListener(UtilityEventCatalog.UndoManagerUnsavedChangesState, _unsavedChangesResponder);
            EventManager.RemoveListener(UtilityEventCatalog.CLIPBOARD_SPARK_ADDED, _clipboardResponder);
            Singleton<AssetCache>.Instance.SelectedSparks.CollectionChanged -= HandleSelectedSparksChanged;
            // Disposes each hotkey, from the last one created to the first.
            for (int i = _hotkeys.Count - 1; i >= 0; i--)
                _hotkeys[i].Dispose();
        }

        private void HandlePlayModeChanged(object sender, bool isPlayModeActive)
        {
            RefreshPlayModeAvailability();
        }

        private void HandleSelectedSparksChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs eventArgs)
        {
            RefreshPlayModeAvailability();
        }

        private void HandleStatePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
        {
            // Only these two properties affect button availability. Changes to other properties
            // are ignored.
            if (eventArgs.PropertyName is nameof(StateData.PlayModeTransitioning) or nameof(StateData.PlayModeRestorationPending))
            {
                RefreshPlayModeAvailability();
            }
        }

        private void OnButtonHome()
        {
            // CanChangeBook either refuses silently while the session is busy or shows a toast
            // explaining the play-mode state.
            if (!CanChangeBook())
            {
                return;
            }

            // The guard may ask about unsaved changes first. The scene loads only if the guard
            // runs this continuation.
            UnsavedBookChangesGuard.Request(UnsavedBookAction.LeaveForHome, () =>
            {
                SceneManager.LoadSceneAsync(Constants.Scenes.SceneBuildIndexNext);
            });
        }

        private void OnButtonBookNew()
        {
            if (!CanChangeBook())
            {
                return;
            }

            // With unsaved changes, the unsaved-changes guard does the prompting. Without them, a
            // plain yes/no confirmation is shown instead, and Yes still goes through the guard.
            if (UndoManager.HasUnsavedChanges)
            {
                UnsavedBookChangesGuard.Request(UnsavedBookAction.CreateNewBook, NewBookSessionFromRibbon);
                return;
            }

            var buttons = new List<ModalDialogButton>
            {
                new ModalDialogButton
                {
                    Text = "Yes",
                    OnButtonPressed = () =>
                    {
                        UnsavedBookChangesGuard.Request(
                            UnsavedBookAction.CreateNewBook,
                            NewBookSessionFromRibbon);
                    }
                },
                new ModalDialogButton
                {
                    Text = "No"
                }
            };

            ModalDialogManager.Instance.ShowDialog(
                DEFAULT_NEW_BOOK_NAME,
                "Do you want to create a new book?",
                buttons,
                fireAndForget: true);
        }

        /// <summary>
        /// Declared async void so it can be passed where a plain Action is expected. The awaited
        /// result goes to ShowLoadFailure, which stays silent when the load succeeds.
        /// </summary>
        private static async void NewBookSessionFromRibbon()
        {
            ShowLoadFailure(await BookSessionController.NewBook());
        }

        private void OnButtonBookOpen()
        {
            if (!CanChangeBook())
            {
                return;
            }

            // The file browser opens at the user's profile folder and reports the choice through a
            // callback.
            var filePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            FileBrowser.OpenFile(filePath, "Open Book", false, Constants.FileExtensions.Filters(), path =>
            {
                // An empty or null path means the browser was dismissed without a choice.
                if (string.IsNullOrEmpty(path))
                    return;

                // Checked again because play mode or session state may have changed while the
                // browser was open.
                if (!CanChangeBook())
                {
                    return;
                }

                UnsavedBookChangesGuard.Request(UnsavedBookAction.OpenAnotherBook, async () =>
                {
                    // The loading dialog is closed in finally, whether the load returns a failure
                    // result, succeeds or throws.
                    var dialog = ModalDialogManager.Instance.ShowDialog("Loading Book...", null, null, "Loading", false);
                    try
                    {
                        ShowLoadFailure(await BookSessionController.OpenLocal(path));
                    }
                    catch (Exception e)
                    {
                        LogUtility.LogException(e);
                        // Exceptions are logged in full, but the user sees only a generic message.
                        // Failures returned as results are reported by ShowLoadFailure instead.
                        ModalDialogManager.Instance.ShowDialog(
                            "Unable to Open Book",
                            "The book could not be loaded. Check that its required content is valid.",
                            new List<ModalDialogButton> { new() { Text = "OK" } },
                            fireAndForget: true);
                    }
                    finally
                    {
                        if (dialog != null)
                            dialog.CloseDialog();
                    }
                });
            });
        }

        /// <summary>
        /// Shows nothing when the outcome is Loaded. Otherwise the diagnostic is logged, and the
        /// dialog shows the user message followed by a code line. For example, reason code R with
        /// affected member M shows as "R: M", and with no member it shows as just "R".
        /// </summary>
        private static void ShowLoadFailure(BookPackageLoadResult result)
        {
            if (result.Outcome == BookLoadOutcome.Loaded)
                return;

            LogUtility.LogError(result.Failure.DeveloperDiagnostic);
            var code = string.IsNullOrEmpty(result.Failure.AffectedMember)
                ? result.Failure.ReasonCode
                : result.Failure.ReasonCode + ": " + result.Failure.AffectedMember;
            ModalDialogManager.Instance.ShowDialog(
                "Unable to Open Book",
                result.Failure.UserMessage + "\n\n" + code,
                new List<ModalDialogButton> { new() { Text = "OK" } },
                fireAndForget: true);
        }

        /// <summary>
        /// Parameterless entry point for the button listener and the Save hotkey.
        /// </summary>
        private void OnButtonBookSave()
        {
            OnButtonBookSave(null);
        }

        /// <summary>
        /// Every exit either reaches the behavior-error confirmation or calls onCanceled, so
        /// callers waiting on a callback are always answered at this stage. beforePlay relaxes
        /// CanSaveBook for saves requested on the way into play mode.
        /// </summary>
        private void OnButtonBookSave(Action onSaved, Action onCanceled = null, bool beforePlay = false)
        {
            if (!CanSaveBook(beforePlay))
            {
                onCanceled?.Invoke();
                return;
            }

            ConfirmSaveWithBehaviorErrors(
                () => SaveBook(onSaved, onCanceled, beforePlay),
                onCanceled);
        }

        private void SaveBook(Action onSaved, Action onCanceled, bool beforePlay = false)
        {
            // Checked again because this can run later, from the Save button of the behavior-error
            // dialog, after the state has changed.
            if (!CanSaveBook(beforePlay))
            {
                onCanceled?.Invoke();
                return;
            }

            // The spark selection is emptied before any write, including when the save then goes
            // through the file dialog.
            Singleton<AssetCache>.Instance.SelectedSparks.Clear();
            
            if (string.IsNullOrEmpty(_latestPath))
            {
                ShowSaveCurrentBookDialog(onSaved, onCanceled, beforePlay);
            }
            else
            {
                var book = StateManager.Instance.Assets.LoadedBook;
                // Captured before the asynchronous write starts, so MarkSaved receives the history
                // state as it was when the write began.
                var historyState = UndoManager.CaptureCurrentState();
                var dialog = ModalDialogManager.Instance.ShowDialog("Saving Book...", null, null, "Loading", false);
                AssetWriter.SaveBookWithResult(book, _latestPath, result =>
                {
                    // On failure, the loading dialog is closed and onCanceled runs before the
                    // error is shown. The unsaved flag and the path stay unchanged.
                    if (!result.IsSuccess)
                    {
                        if (dialog != null)
                            dialog.CloseDialog();
                        onCanceled?.Invoke();
                        ShowSaveResult(result);
                        return;
                    }

                    var distPath = result.PackagePath;
                    UndoManager.MarkSaved(historyState);
                    // Stores the path the writer reports. Later saves and the recent-books entry
                    // use that path.
                    _latestPath = distPath;
                    
                    Debug.Log($"Book saved to {distPath}");
                    if (dialog != null)
                        dialog.CloseDialog();
                    SaveRecentBook();
                    onSaved?.Invoke();
                    // Called after a success as well, so a cleanup warning still reaches the user.
                    // It shows nothing for a clean success.
                    ShowSaveResult(result);
                });
            }
        }

        /// <summary>
        /// Handles three cases. A clean success shows nothing. A success with a cleanup warning
        /// shows "Book Saved with Warning". A failure shows the error message, followed by the
        /// cleanup warning when there is one.
        /// </summary>
        private static void ShowSaveResult(PackageWriteResult result)
        {
            if (result.IsSuccess && string.IsNullOrEmpty(result.CleanupWarning))
                return;

            var message = result.IsSuccess
                ? $"Your book was saved, but temporary-file cleanup needs attention.\n\n{result.CleanupWarning}"
                : $"Your latest changes have not been confirmed as saved. They remain open in Builder.\n\n{result.ErrorMessage}";
            if (!result.IsSuccess && !string.IsNullOrEmpty(result.CleanupWarning))
                message += $"\n\n{result.CleanupWarning}";
            ModalDialogManager.Instance.ShowDialog(
                result.IsSuccess ? "Book Saved with Warning" : "Unable to Save Book",
                message, new List<ModalDialogButton>
                {
                    new() { Text = "OK" }
                }, fireAndForget: true);
        }
        
        /// <summary>
        /// For a Package-source book, an entry is added with its module id only when TryGetModuleId
        /// succeeds, and otherwise no entry is added. Every other source is added with false and
        /// module id 0.
        /// </summary>
        private void SaveRecentBook()
        {
            if (Singleton<StateData>.Instance.AssetSource == StateData.AssetSourceType.Package)
            {
                var book = StateManager.Instance.Assets.LoadedBook;
                if (book.TryGetModuleId(out var moduleId))
                {
                    Singleton<RecentBooksManager>.Instance.AddRecentBook(
                        book.Name,
                        _latestPath,
                        true,
                        moduleId);
                }
            }
            else
            {
                Singleton<RecentBooksManager>.Instance.AddRecentBook(
                    Singleton<StateManager>.Instance.Assets.LoadedBook.Name,
                    _latestPath,
                    false,
                    0);
            }
        }

        /// <summary>
        /// Always asks for a location, even when a path is already known, and passes no callbacks.
        /// </summary>
        private void OnButtonBookSaveAs()
        {
            if (!CanSaveBook())
            {
                return;
            }

            ConfirmSaveWithBehaviorErrors(SaveBookAs);
        }

        private void SaveBookAs()
        {
            // Checked again because SaveBookAs can run from the behavior-error dialog after the
            // state has changed.
            if (!CanSaveBook())
            {
                return;
            }

            Singleton<AssetCache>.Instance.SelectedSparks.Clear();
            ShowSaveCurrentBookDialog();
        }

        #region Menu Action

        private void OnButtonActionCut()
        {
            // Cut, copy and paste all share this guard, which also covers mixed spark and behavior
            // selections.
            if (!CanUseSparkClipboard())
                return;

            CutCopyPasteManager.CutSelectedSparks();
        }

        private void OnButtonActionCopy()
        {
            if (!CanUseSparkClipboard())
                return;

            CutCopyPasteManager.CopySelectedSparks();
        }

        private void OnButtonActionPaste()
        {
            if (!CanUseSparkClipboard())
                return;

            // Pasting is skipped when the selected UI object, or one of its children, holds a TMP
            // input field, so a text paste there does not also paste sparks.
            var selectedGameObject = EventSystem.current.currentSelectedGameObject;
            if (selectedGameObject != null)
            {
                var inputField = selectedGameObject.GetComponentInChildren<TMP_InputField>();
                if (inputField)
                    return;

                CutCopyPasteManager.PasteSparks();
            }
            else
            {
                CutCopyPasteManager.PasteSparks();
            }
        }

        private void OnButtonActionDelete()
        {
            // Selecting sparks and behaviors together blocks deletion here without any message.
            if (Singleton<AssetCache>.Instance.SelectedSparks.Count > 0 && Singleton<AssetCache>.Instance.SelectedBehaviors.Count > 0)
            {
                return;
            }

            // Returns when a control outside the panels is selected, so Delete pressed in such a
            // control does not destroy sparks.
            if (EventSystemExtensions.IsNonPanelControlSelected(EventSystem.current))
            {
                return;
            }
            
            // A snapshot is taken so the loop does not enumerate the live selection while destroy
            // commands run.
            var sparks = Singleton<AssetCache>.Instance.SelectedSparks.ToList();

            // All destroy commands share one undo group, so one undo brings back every spark
            // deleted by this key press.
            UndoManager.StartGroup("Destroy selected sparks");
            foreach (var sparkToDestroy in sparks)
            {
                // Non-deletable sparks get a toast and are skipped. The remaining sparks are still
                // destroyed.
                if (!sparkToDestroy.IsDeletable)
                {
                    ModalDialogManager.Instance.ShowDialog(
                        $"Can't Delete {sparkToDestroy.NameInstance}",
                        $"The spark {sparkToDestroy.NameInstance} of type {sparkToDestroy.Type} cannot be deleted.", null,
                        "Toast", true, null, ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
                    continue;
                }

                // Not yet done: Do removes the spark with its behaviours, and Undo brings both back.
                // The change is recorded before Do so that it lands inside the open group.
                var cmd = new SparkDestroyCommand(sparkToDestroy, isDone: false);
                UndoManager.RecordChange($"Destroy {sparkToDestroy.NameInstance}", cmd);
                cmd.Do();
            }

            // Submitted even when every spark was skipped and the group holds no changes.
            UndoManager.SubmitGroup();
            
            Singleton<AssetCache>.Instance.SelectedSparks.Clear();
        }
        #endregion

        #region Config

        private void OnButtonAssetConfig()
        {
            // Closes any dialog that is still open, so only one config dialog exists at a time.
            if (_configDialog)
            {
                _configDialog.CloseDialog();
            }
            
            _configDialog = ModalDialogManager.Instance.ShowDialog(null, null, customDialogId: "AssetConfig", fireAndForget: true);
        }

        #endregion

        #region Support

        private void OnButtonSupport()
        {
            // Shows the menu and forwards a pointer click with null event data to the menu items.
            _supportMenu.Show();
            _supportMenuItems.OnPointerClick(null);
        }

        public void OnButtonSubmitLogs()
        {
            if (_submittingLogs)
                return;
            // The picker gets a choice of the previous session's log only when that log file
            // exists on disk.
            var dialog = Instantiate(_submitLogsDialog, ModalDialogManager.Instance.transform, false);
            dialog.ShowPicker(File.Exists(BuilderLogSubmission.GetLogPath(true)), SubmitLogs);
        }

        /// <summary>
        /// The flag and the disabled menu entry are reset only if this object still exists.
        /// destroyCancellationToken is cancelled when it is destroyed, and after that no UI is
        /// touched.
        /// </summary>
        private async void SubmitLogs(bool previous)
        {
            if (_submittingLogs)
                return;
            _submittingLogs = true;
            // Disables the menu item at index 1 for the length of the submission. The finally
            // block enables the same index again.
            _supportMenu.DisableItem(1);
            var lifetime = destroyCancellationToken;
            try
            {
                var log = await BuilderLogSubmission.SubmitAsync(previous, lifetime);
                if (lifetime.IsCancellationRequested)
                    return;
                // A null result means the submission was accepted but no log receipt came back, so
                // only a plain confirmation is shown.
                if (log == null)
                {
                    ModalDialogManager.Instance.ShowDialog(
                        "Log submitted",
                        "The platform accepted the log but did not confirm its Log ID.",
                        new List<ModalDialogButton> { new() { Text = "Done" } },
                        fireAndForget: true);
                    return;
                }

                var dialog = Instantiate(_submitLogsDialog, ModalDialogManager.Instance.transform, false);
                dialog.ShowReceipt(log);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                if (!lifetime.IsCancellationRequested)
                {
                    // The exception message is converted to user-facing text, with the fallback
                    // string used when no conversion applies.
                    ModalDialogManager.Instance.ShowDialog(
                        "Could not submit log",
                        ObderexPlatformMessageUtility.ToUserFacing(e.Message, "The Obderex Platform request failed. Please try again."),
                        new List<ModalDialogButton> { new() { Text = "Close" } },
                        fireAndForget: true);
                }
            }
            finally
            {
                if (!lifetime.IsCancellationRequested)
                {
                    _submittingLogs = false;
                    _supportMenu.Hide();
                    _supportMenu.EnableItem(1);
                }
            }
        }

        public void OnButtonBugReport()
        {
            // Opens the support portal in the system browser.
            Application.OpenURL("https://support.example/servicedesk/customer/portal/100");
        }

        #endregion
        
        private void OnEnsureBookSaved(object payload)
        {
            // A payload of the wrong type is dropped, and the request's completion callback is
            // never invoked.
            if (payload is not EnsureBookSavedPayload request)
            {
                return;
            }

            EnsureBookSaved(request);
        }

        /// <summary>
        /// OnCompleted always receives true or false, except when a dialog is left unanswered.
        /// ForceSave skips both the prompt and the behavior-error confirmation and calls SaveBook
        /// directly. Otherwise a saved, unchanged book completes with true immediately.
        /// </summary>
        private void EnsureBookSaved(EnsureBookSavedPayload request)
        {
            if (request.ForceSave)
            {
                if (!CanSaveBook())
                {
                    request.OnCompleted?.Invoke(false);
                    return;
                }

                SaveBook(
                    onSaved: () => request.OnCompleted?.Invoke(true),
                    onCanceled: () => request.OnCompleted?.Invoke(false));
                return;
            }

            var hasUnsaved = UndoManager.HasUnsavedChanges;
            // Looks for the file on disk. A book saved earlier whose file has since been deleted
            // counts as never saved and gets the "must be saved" message.
            var hasSavedBook = HasSavedBook();
            if (!hasUnsaved && hasSavedBook)
            {
                request.OnCompleted?.Invoke(true);
                return;
            }

            var message = hasSavedBook
                ? "This Book has unsaved changes. Save it before publishing?"
                : "This Book must be saved before it can be published.";

            ModalDialogManager.Instance.ShowDialog(
                "Save Book Before Publishing?",
                message,
                new List<ModalDialogButton>
                {
                    new ModalDialogButton
                    {
                        Text = "Save and Continue",
                        OnButtonPressed = () =>
                        {
                            // Save and Continue goes through OnButtonBookSave, so the
                            // behavior-error confirmation still applies.
                            OnButtonBookSave(
                                onSaved: () => request.OnCompleted?.Invoke(true),
                                onCanceled: () => request.OnCompleted?.Invoke(false));
                        }
                    },
                    new ModalDialogButton
                    {
                        Text = "Cancel",
                        OnButtonPressed = () => request.OnCompleted?.Invoke(false)
                    }
                },
                fireAndForget: false);
        }

        private bool HasSavedBook()
        {
            // Whitespace-only paths count as unsaved, as do paths whose file no longer exists.
            return !string.IsNullOrWhiteSpace(_latestPath) && File.Exists(_latestPath);
        }

        /// <summary>
        /// Returns false while a play mode transition or restoration is pending, and true when
        /// either selection is empty. When both hold items, it never returns true. It returns false
        /// without a message if some selected spark has no selected behavior belonging to it, or if
        /// an input field is focused. Otherwise it shows the Mixed Selection toast and returns
        /// false. For example, one spark plus one of its own behavior nodes, with no input field
        /// focused, produces the toast.
        /// </summary>
        private bool CanUseSparkClipboard()
        {
            var state = Singleton<StateData>.Instance;
            if (state.PlayModeTransitioning || state.PlayModeRestorationPending)
            {
                return false;
            }

            if (Singleton<AssetCache>.Instance.SelectedSparks.Count == 0 ||
                Singleton<AssetCache>.Instance.SelectedBehaviors.Count == 0)
            {
                return true;
            }

            var sameSelection = Singleton<AssetCache>.Instance.SelectedSparks.All(spark =>
                Singleton<AssetCache>.Instance.SelectedBehaviors.Any(behavior =>
                    behavior.Spark is Spark behaviorSpark && behaviorSpark.GuidInstance == spark.GuidInstance));
            if (!sameSelection)
            {
                return false;
            }

            // EventSystem.current can be null, so the null-conditional operator keeps this check
            // from throwing.
            var currentSelectedGameObject = EventSystem.current?.currentSelectedGameObject;
            if (currentSelectedGameObject != null)
            {
                var inputField = currentSelectedGameObject.GetComponentInParent<TMP_InputField>();
                if (inputField != null && inputField.isFocused)
                {
                    return false;
                }
            }

            ModalDialogManager.Instance.ShowDialog(
                "Mixed Selection",
                "Deselect behavior nodes before cutting, copying, or pasting Sparks.", null,
                "Toast", true, null, ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
            return false;
        }

        /// <summary>
        /// Book buttons turn off whenever play mode is active, transitioning or awaiting
        /// restoration. Save also needs the unsaved flag. The clipboard buttons ignore
        /// PlayModeActive. For example, during stable play mode with sparks selected, Cut and Copy
        /// stay enabled while the book buttons are disabled.
        /// </summary>
        private void RefreshPlayModeAvailability()
        {
            var unavailable = IsEditingUnavailable();
            _buttonHome.interactable = !unavailable;
            _buttonBookNew.interactable = !unavailable;
            _buttonBookOpen.interactable = !unavailable;
            _buttonBookSave.interactable = !unavailable && _canSaveBookOutsidePlayMode;
            _buttonBookSaveAs.interactable = !unavailable;
            var hasSelectedSparks = Singleton<AssetCache>.Instance.SelectedSparks.Any();
            var sparkClipboardActionAvailable =
                !Singleton<StateData>.Instance.PlayModeTransitioning &&
                !Singleton<StateData>.Instance.PlayModeRestorationPending;
            _buttonActionCut.interactable = _buttonActionCopy.interactable = sparkClipboardActionAvailable &&
                                                                            hasSelectedSparks;
            _buttonActionPaste.interactable = sparkClipboardActionAvailable && _clipboardPopulated;
        }

        private bool CanChangeBook()
        {
            // A busy session refuses without any message.
            if (BookSessionController.IsBusy)
                return false;
            if (!IsEditingUnavailable())
                return true;

            // The toast explains either the pending restoration or the play mode state, depending
            // on which applies.
            ModalDialogManager.Instance.ShowDialog(
                Singleton<StateData>.Instance.PlayModeRestorationPending
                    ? "Can't Change Books Yet"
                    : "Can't Change Books in Play Mode",
                Singleton<StateData>.Instance.PlayModeRestorationPending
                    ? "Restore the book before changing books. Retry the restoration or quit without saving."
                    : "Finish the Play mode transition before changing books.", null,
                "Toast", true, null, ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
            return false;
        }

        private bool CanSaveBook(bool beforePlay = false)
        {
            // Refuses without any message when the session cannot serialize.
            if (!BookSessionController.CanSerialize)
                return false;

            var state = Singleton<StateData>.Instance;
            // A save requested before entering play mode may go ahead during the transition. For
            // example, with beforePlay true, transitioning true, and play mode active and
            // restoration pending both false, this returns true, whereas a normal save in the same
            // state gets a toast and false.
            if (beforePlay && !state.PlayModeActive && !state.PlayModeRestorationPending)
                return true;
            if (!IsEditingUnavailable())
                return true;

            ModalDialogManager.Instance.ShowDialog(
                Singleton<StateData>.Instance.PlayModeRestorationPending ? "Can't Save Yet" : "Can't Save in Play Mode",
                Singleton<StateData>.Instance.PlayModeRestorationPending
                    ? "Restore the book before saving. Retry the restoration or quit without saving."
                    : "Finish the Play mode transition before saving.", null,
                "Toast", true, null, ModalDialogManager.DefaultTimeToAutoCloseIfEnabled);
            return false;
        }

        private static bool IsEditingUnavailable()
        {
            var state = Singleton<StateData>.Instance;
            // Any one of the three flags is enough to make editing unavailable.
            return state.PlayModeActive || state.PlayModeTransitioning || state.PlayModeRestorationPending;
        }

        private void ConfirmSaveWithBehaviorErrors(Action saveAction, Action onCanceled = null)
        {
            // Only blocking errors in the loaded book's behavior graph trigger the confirmation.
            var hasBehaviorErrors =
                BehaviorGraphValidation.HasBlockingErrors(Singleton<StateManager>.Instance.Assets.LoadedBook);
            if (!hasBehaviorErrors)
            {
                saveAction();
                return;
            }

            ModalDialogManager.Instance.ShowDialog(
                "Behavior Graph Errors",
                "There are errors in your Behavior graph. Do you still want to save this book?",
                new List<ModalDialogButton>
                {
                    new()
                    {
                        // Cancel calls onCanceled, so callers waiting on a callback still get an
                        // answer.
                        Text = "Cancel",
                        OnButtonPressed = () => onCanceled?.Invoke()
                    },
                    new()
                    {
                        Text = "Save",
                        OnButtonPressed = saveAction
                    }
                },
                fireAndForget: false);
        }

        /// <summary>
        /// SaveFile returns the chosen path synchronously, or an empty value when the dialog is
        /// dismissed. The suggested file name is the book's name, or empty when it has none.
        /// </summary>
        private void ShowSaveCurrentBookDialog(Action onSaved = null, Action onCanceled = null, bool beforePlay = false)
        {
            if (!CanSaveBook(beforePlay))
            {
                onCanceled?.Invoke();
                return;
            }

            var filePath = FileBrowser.SaveFile(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Save Book As",
                StateManager.Instance.Assets.LoadedBook.Name ?? "",
                NativeFilePicker.ConvertExtensionToFileType(Constants.FileExtensions.Book.TrimStart('.')));
            if (string.IsNullOrEmpty(filePath))
            {
                onCanceled?.Invoke();
                return;
            }

            var pathChosen = filePath;
            {
                if (string.IsNullOrEmpty(pathChosen))
                {
                    onCanceled?.Invoke();
                    return;
                }
                
                // Checked again after the modal picker closes, in case the play-mode state changed
                // while it was open.
                if (!CanSaveBook(beforePlay))
                {
                    onCanceled?.Invoke();
                    return;
                }

                var dialog = ModalDialogManager.Instance.ShowDialog("Saving Book...", null, null, "Loading", false);

                // The rename happens before the write, so the saved package carries the file-based
                // name.
                AutoPopulateDefaultBookName(pathChosen);

                var book = StateManager.Instance.Assets.LoadedBook;
                var historyState = UndoManager.CaptureCurrentState();
                // Success and failure are handled as in SaveBook: on success the history is marked
                // saved and the path and recent-books entry are updated, then onSaved runs and any
                // warning is shown.
                AssetWriter.SaveBookWithResult(book, pathChosen, result =>
                {
                    if (!result.IsSuccess)
                    {
                        if (dialog != null)
                            dialog.CloseDialog();
                        onCanceled?.Invoke();
                        ShowSaveResult(result);
                        return;
                    }

                    var distPath = result.PackagePath;
                    UndoManager.MarkSaved(historyState);
                    _latestPath = distPath;
                    if (dialog != null)
                        dialog.CloseDialog();
                    SaveRecentBook();

                    Debug.Log($"Book saved to {distPath}");
                    onSaved?.Invoke();
                    ShowSaveResult(result);
                });
            }
        }

        /// <summary>
        /// Renames only a never-saved, Head-source book that still has the default name. For
        /// example, choosing a file named Dragons plus the book extension renames "New Book" to
        /// "Dragons". A blank file name leaves the name unchanged.
        /// </summary>
        private void AutoPopulateDefaultBookName(string pathChosen)
        {
            if (!string.IsNullOrEmpty(_latestPath))
                return;

            if (Singleton<StateData>.Instance.AssetSource != StateData.AssetSourceType.Head)
                return;

            var book = StateManager.Instance.Assets.LoadedBook;
            if (book == null)
                return;

            if (book.Name != DEFAULT_NEW_BOOK_NAME)
                return;

            var fileName = Path.GetFileNameWithoutExtension(pathChosen);
            if (string.IsNullOrWhiteSpace(fileName))
                return;

            book.Name = fileName;
        }

        /// <summary>
        /// Forwards to the rejection reporter, which receives both the admission result and the
        /// file path.
        /// </summary>
        private static void ShowPackageAdmissionFailure(PackageAdmissionResult admission, string filePath)
        {
            PackageRejectionReporter.ShowBookFailure(admission, filePath);
        }
    }
}
