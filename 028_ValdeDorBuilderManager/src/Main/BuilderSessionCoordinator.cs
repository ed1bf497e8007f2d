/*
 * Ties an Apex platform session to the Builder's run: after a successful login it checks module
 * access, joins a session and records the join time. When the application asks to quit, it cancels
 * that first request, may route through the unsaved-changes guard, blocks input, shows a closing
 * dialog, reports the session duration and then quits for real. All state is static: a state enum,
 * a lifetime cancellation source that late callbacks check, a join task that completion waits on
 * while the join is still running, and two flags that let the second quit request through. Reset
 * runs at SubsystemRegistration, before Initialize at BeforeSceneLoad, so handlers are
 * unsubscribed and state cleared before they are subscribed again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Builder.Modals;
using ValdeDor.Common.Architecture;
using ValdeDor.Common.Manager.Login;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using ValdeDor.Common.Manager.Utilities;
using TallaVan.Apex;
using TallaVan.Apex.XAPI;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValdeDor.Builder.Manager.Main
{
    internal static class BuilderSessionCoordinator
    {
        /// <summary>
        /// Only NotStarted lets a login start a join, so a session begins at most once per Reset;
        /// Completed and Failed are end states.
        /// </summary>
        private enum SessionState { NotStarted, Joining, Active, Completing, Completed, Failed }

        private static SessionState _state;
        /// <summary>
        /// Every async path and SDK callback checks this token; Reset and OnApplicationQuitting
        /// cancel it so late callbacks change nothing.
        /// </summary>
        private static CancellationTokenSource _lifetime;
        /// <summary>
        /// Set to true by a successful join and to false by FailJoin; CompleteSessionAsync waits on
        /// it while the state is still Joining.
        /// </summary>
        private static TaskCompletionSource<bool> _joinCompletion;
        /// <summary>
        /// Set once FinishQuitAsync starts; blocks new joins and swallows further quit requests.
        /// </summary>
        private static bool _quitPending;
        /// <summary>
        /// Set just before Application.Quit so the re-entered wantsToQuit handler returns true.
        /// </summary>
        private static bool _allowQuit;
        /// <summary>
        /// Realtime seconds at the moment of the join, used as the base for the reported duration.
        /// </summary>
        private static double _joinedAt;
        private static bool _inputBlocked;
        /// <summary>
        /// Holds only devices this class disabled, so RestoreInput re-enables those and no others.
        /// </summary>
        private static readonly List<InputDevice> _mutedDevices = new();
        private static ModalDialog _quitDialog;

        /// <summary>
        /// Divided by 1000 with integer division in the timeout message, so it prints 15 seconds.
        /// </summary>
        private const int MODULE_ACCESS_TIMEOUT_MILLISECONDS = 15_000;
        private const int QUIT_TIMEOUT_MILLISECONDS = 5_000;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            LoginManager.LoginSucceeded -= OnLoginSucceeded;
            Application.wantsToQuit -= OnApplicationWantsToQuit;
            Application.quitting -= OnApplicationQuitting;
            // Cancel comes before Dispose so pending delays and callbacks see the cancellation;
            // cancelling the join task also ends any CompleteSessionAsync waiting on it.
            _lifetime?.Cancel();
            _joinCompletion?.TrySetCanceled();
            _lifetime?.Dispose();
            // Re-enables devices left muted by a quit that was cut short.
            RestoreInput();
            if (_quitDialog != null)
                _quitDialog.CloseDialog();
            _quitDialog = null;
            // A fresh source is needed because the Token of a disposed source can no longer be
            // read.
            _lifetime = new CancellationTokenSource();
            _joinCompletion = null;
            _state = SessionState.NotStarted;
            _quitPending = false;
            _allowQuit = false;
            _joinedAt = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            LoginManager.LoginSucceeded += OnLoginSucceeded;
            Application.wantsToQuit += OnApplicationWantsToQuit;
            Application.quitting += OnApplicationQuitting;
        }

        // Last-resort path for quit sources that do not enter wantsToQuit (editor stop, etc.).
        private static void OnApplicationQuitting()
        {
            // Cancels without disposing, so code still awaiting can read the token; cancelling the
            // join task turns a pending wait into an OperationCanceledException.
            _lifetime.Cancel();
            _joinCompletion?.TrySetCanceled();
            RestoreInput();
        }

        private static void OnLoginSucceeded()
        {
            // Repeated login events, or a login after a quit has begun, do nothing.
            if (_state != SessionState.NotStarted || _quitPending || _allowQuit)
                return;
            _state = SessionState.Joining;
            // Created before the async join starts so FailJoin and CompleteSessionAsync always
            // have a task to resolve or await.
            _joinCompletion = new TaskCompletionSource<bool>();
            // Not awaited; StartSessionAsync catches its own exceptions and reports failures
            // through FailJoin.
            StartSessionAsync(_lifetime.Token);
        }

        private static async void StartSessionAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A missing user or a non-positive module ID fails the join at once and leaves the
                // state Failed.
                if (ApexSystem.CurrentUser == null || ApexSystem.ModuleID <= 0)
                {
                    FailJoin("Authenticated user or Builder module configuration is missing.");
                    return;
                }
                ApexSystem.ModuleVersion = Application.version;

                // The remote access check runs only when the SDK does not already report access.
                if (!ApexSystem.UserHasAccess)
                {
                    int moduleId = ApexSystem.ModuleID;
                    // A null result means access was granted; a string result is the failure
                    // reason. Both callbacks stay silent once cancelled, so the timeout or cancel
                    // path decides instead.
                    var accessCompletion = new TaskCompletionSource<string>();
                    bool requestStarted = ApexSystem.CheckModuleAccess(
                        moduleId,
                        (HttpResponseMessage response, ActiveUserInformation _) =>
                        {
                            if (!cancellationToken.IsCancellationRequested)
                                accessCompletion.TrySetResult(ApexSystem.UserHasAccess
                                    ? null
                                    : $"Module access denied for Builder module {moduleId}: the SDK reported no access.");
                        },
                        (HttpResponseMessage response, FailureResponse _) =>
                        {
                            if (!cancellationToken.IsCancellationRequested)
                            {
                                string status = response == null
                                    ? "no HTTP response"
                                    : $"HTTP {(int)response.StatusCode}";
                                accessCompletion.TrySetResult(
                                    $"Module access verification request failed for Builder module {moduleId} ({status}).");
                            }
                        });
                    // When the request could not be started, no callback will arrive, so waiting
                    // would only end in the timeout.
                    if (!requestStarted)
                    {
                        FailJoin("Module access verification could not start.");
                        return;
                    }

                    // With the lifetime token, cancellation ends this delay early, WhenAny returns
                    // it, and the next line turns that into an OperationCanceledException caught
                    // below.
                    Task timeout = Task.Delay(
                        MODULE_ACCESS_TIMEOUT_MILLISECONDS,
                        cancellationToken);
                    Task completed = await Task.WhenAny(accessCompletion.Task, timeout);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The timeout won the race; the message reports 15000 / 1000 = 15 seconds.
                    if (completed != accessCompletion.Task)
                    {
                        FailJoin(
                            $"Module access verification timed out after {MODULE_ACCESS_TIMEOUT_MILLISECONDS / 1000} seconds for Builder module {moduleId}.");
                        return;
                    }

                    // The task has already completed, so this only reads its result.
                    string accessFailure = await accessCompletion.Task;
                    if (accessFailure != null)
                    {
                        FailJoin(accessFailure);
                        return;
                    }
                }

                // Checked again because Reset or quitting may have happened during the awaits
                // above.
                cancellationToken.ThrowIfCancellationRequested();
                ApexSystem.JoinSession((string)null, null, (HttpResponseMessage response, JoinSessionResponse joinResponse) =>
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    // The state becomes Active before the join task resolves, so a
                    // CompleteSessionAsync resumed by TrySetResult sees Active.
                    _state = SessionState.Active;
                    _joinedAt = Time.realtimeSinceStartupAsDouble;
                    Debug.Log($"{"[Builder] Apex session ID: "}{joinResponse.SessionId}");
                    _joinCompletion.TrySetResult(true);
                }, (HttpResponseMessage response, FailureResponse _) =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                        FailJoin("The platform rejected the session join.");
                });
            }
            catch (OperationCanceledException)
            {
                // Expected when the application lifetime ends.
            }
            catch (Exception exception)
            {
                // Any other exception fails the join unless the lifetime has ended, in which case
                // it is dropped.
                if (!cancellationToken.IsCancellationRequested)
                    FailJoin($"Session reporting could not start ({exception.GetType().Name}).");
            }
        }

        private static void BlockInput()
        {
            // The flag is set before subscribing, so devices that appear after this point are
            // muted as well.
            _inputBlocked = true;
            InputSystem.onDeviceChange += OnDeviceChange;
            foreach (InputDevice device in InputSystem.devices)
                MuteDevice(device);
        }

        private static void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            // Only changes that bring a device into use are muted again; Disabled and Removed
            // changes are ignored, including those raised by MuteDevice itself.
            if (_inputBlocked &&
                change is InputDeviceChange.Added or
                    InputDeviceChange.Reconnected or
                    InputDeviceChange.Enabled)
            {
                MuteDevice(device);
            }
        }

        private static void MuteDevice(InputDevice device)
        {
            // Devices that were already off are not recorded, so RestoreInput never switches on a
            // device that was disabled before blocking.
            if (!device.enabled)
                return;
            // The Contains check keeps a device listed once even if it is re-enabled and muted
            // again.
            if (!_mutedDevices.Contains(device))
                _mutedDevices.Add(device);
            InputSystem.DisableDevice(device, sendChangeEvent: true);
        }

        private static void RestoreInput()
        {
            // Clearing the flag and unsubscribing first means the Enabled events raised below are
            // not muted again.
            _inputBlocked = false;
            InputSystem.onDeviceChange -= OnDeviceChange;
            foreach (InputDevice device in _mutedDevices)
            {
                // Devices removed in the meantime are skipped; the list is cleared either way, so
                // a second call only unsubscribes.
                if (device.added) InputSystem.EnableDevice(device);
            }
            _mutedDevices.Clear();
        }

        private static void FailJoin(string reason)
        {
            _state = SessionState.Failed;
            // TrySetResult leaves an already resolved task unchanged; CompleteSessionAsync then
            // sees Failed and skips reporting.
            _joinCompletion.TrySetResult(false);
            Debug.LogWarning($"{"[Builder] "}{reason}{" Authoring remains available."}");
        }

        private static bool OnApplicationWantsToQuit()
        {
            // Returning false cancels Unity's quit. The first request starts FinishQuitAsync and
            // returns false; FinishQuitAsync later sets _allowQuit and calls Quit, which passes
            // here.
            if (_allowQuit)
                return true;
            // While a quit is under way, further requests are swallowed.
            if (_quitPending)
                return false;
            // User chose to discard unsaved work from a prior confirmation: do NOT
            // re-prompt, and do NOT begin a redundant save.
            if (UnsavedBookChangesGuard.QuitWithoutSavingApproved)
            {
                FinishQuitAsync();
                return false;
            }
            // Never interrupt an in-flight play-mode restoration.
            if (Singleton<StateData>.Instance.PlayModeRestorationPending)
                return false;
            if (!UndoManager.HasUnsavedChanges)
            {
                FinishQuitAsync();
            }
            else
            {
                // Unsaved work exists: give the user a chance to save rather than
                // silently saving. Confirm continues quitting; cancel keeps the app open.
                UnsavedBookChangesGuard.Request(UnsavedBookAction.Quit, FinishQuitAsync);
            }
            // The real quit is issued later by FinishQuitAsync.
            return false;
        }

        private static async void FinishQuitAsync()
        {
            // Guards against the direct call and the guard callback both starting the sequence.
            if (_quitPending || _allowQuit)
                return;
            _quitPending = true;
            // Captured once, so Reset swapping in a new source cannot hide the cancellation of the
            // old one, which Reset cancels first.
            CancellationToken cancellationToken = _lifetime.Token;
            try
            {
                BlockInput();
                if (ModalDialogManager.Instance != null)
                    _quitDialog = ModalDialogManager.Instance.ShowDialog("Closing Builder...", null, null, "Loading");
                // Everything after this runs once the caller, such as the wantsToQuit handler, has
                // returned.
                await Task.Yield();
                cancellationToken.ThrowIfCancellationRequested();
                Task completion = CompleteSessionAsync(cancellationToken);
                Task timeout = Task.Delay(QUIT_TIMEOUT_MILLISECONDS, cancellationToken);
                // Completion races a 5000 ms delay; a fault in completion is rethrown by the await
                // below and caught as a general exception, after which the quit still goes ahead.
                Task completedBeforeTimeout = await Task.WhenAny(completion, timeout);
                cancellationToken.ThrowIfCancellationRequested();
                if (completedBeforeTimeout == completion)
                    await completion;
                else
                    Debug.LogWarning(
                        "[Builder] Session reporting timed out during exit. Delivery is unconfirmed; the Apex SDK may attempt completion again during shutdown.");
            }
            catch (OperationCanceledException)
            {
                // A cancelled lifetime leaves without quitting; Reset or OnApplicationQuitting,
                // which caused the cancel, has already restored input.
                return;
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    $"[Builder] Session completion failed ({exception.GetType().Name}). Closing without confirmed delivery.");
            }
            if (!cancellationToken.IsCancellationRequested)
            {
                // Must be set before Quit, or the re-entered handler would return false because
                // _quitPending is true.
                _allowQuit = true;
                Application.Quit();
            }
        }

        private static async Task CompleteSessionAsync(CancellationToken cancellationToken)
        {
            // If the join is still running, its outcome decides whether there is anything to
            // report; a cancelled join throws here.
            if (_state == SessionState.Joining)
            {
                await _joinCompletion.Task;
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Failed, NotStarted and Completed all return at once, so the quit goes ahead without
            // reporting.
            if (_state != SessionState.Active)
                return;
            _state = SessionState.Completing;
            var completion = new TaskCompletionSource<bool>();
            // Duration is in whole seconds: joined at 12.4 and now 95.9 gives 83.5, which the cast
            // truncates to 83; Max keeps it from going below zero.
            ApexSystem.CompleteSession(new SessionData
            {
                Complete = true,
                Duration = (int)Math.Max(0, Time.realtimeSinceStartupAsDouble - _joinedAt)
            }, null, null, (HttpResponseMessage response, object _) =>
            {
                // Callbacks arriving after cancellation leave the state and the task alone.
                if (cancellationToken.IsCancellationRequested)
                    return;
                _state = SessionState.Completed;
                Debug.Log("[Builder] Apex session completed.");
                completion.TrySetResult(true);
            }, (HttpResponseMessage response, FailureResponse _) =>
            {
                if (cancellationToken.IsCancellationRequested)
                    return;
                _state = SessionState.Failed;
                Debug.LogWarning(
                    "[Builder] Session completion was rejected. The Apex SDK may attempt completion again during shutdown.");
                completion.TrySetResult(false);
            });
            // The registration cancels the wait when the lifetime ends, even if the SDK never
            // calls back; it runs at once if the token is already cancelled.
            using (cancellationToken.Register(() => completion.TrySetCanceled()))
                await completion.Task;
        }
    }
}
