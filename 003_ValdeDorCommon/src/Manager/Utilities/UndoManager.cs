/*
 * Keeps undo and redo history for ICommand edits as two stacks of named entries, each holding its
 * commands plus the state ids before and after it. Edits arrive through RecordChange or a
 * StartGroup/SubmitGroup bracket, and all of them reach PushToStack, which may merge an edit into
 * the previous entry by coalescing key. Every change to the stacks is announced through
 * EventManager. Ids from a growing counter let HasUnsavedChanges compare the current state with
 * the saved one. Generations invalidate saved markers after a book reload, and recording pauses
 * under nested suspensions and during book loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Manager.Utilities
{
    public static class UndoManager
    {
        /// <summary>
        /// A token returned by CaptureCurrentState for a later MarkSaved; the generation lets
        /// MarkSaved ignore a token taken before the last history reset.
        /// </summary>
        public readonly struct HistoryState
        {
            internal int Generation { get; }
            internal long StateId { get; }

            internal HistoryState(int generation, long stateId)
            {
                Generation = generation;
                StateId = stateId;
            }
        }

        static readonly Stack<CommandStackObject> _undoStack = new();
        static readonly Stack<CommandStackObject> _redoStack = new();
        /// <summary>
        /// _nextStateId only grows and gives each pushed entry a fresh id. _currentStateId is the
        /// id of the state now shown, and HasUnsavedChanges compares it with _savedStateId.
        /// Example: push A (after 1), push B (after 2), then save at 2. Undoing B sets the current
        /// id to B's before id 1, so changes are unsaved. Redoing B returns to 2, so they are saved
        /// again.
        /// </summary>
        static long _nextStateId;
        static long _currentStateId;
        static long _savedStateId;
        static int _historyGeneration;
        /// <summary>
        /// Nesting depth of SuspendRecording calls; recording resumes only when every call has been
        /// matched by a ResumeRecording.
        /// </summary>
        static int _recordingSuspensionCount;
        static bool _bookLoadInProgress;
        /// <summary>
        /// The key of the last push, compared by reference with == because it is typed object.
        /// Undo, Redo, capturing, saving, suspending and clearing reset it so that the next push
        /// starts its own entry.
        /// </summary>
        static object _lastCoalescingKey;
        /// <summary>
        /// True while an entry's commands are being undone or redone, so any edits those commands
        /// record are dropped instead of pushed.
        /// </summary>
        static bool _alreadyUndoRedoing;
        /// <summary>
        /// The open group. Because CommandStackObject is a struct, .Value returns a copy, but the
        /// copy shares the same Group list, so AddRange through the copy grows the group in place.
        /// </summary>
        static CommandStackObject? _currentGroup;

        public static event Action<ICommand> CommandAdded;
        /// <summary>
        /// Reports no unsaved changes during a book load, whatever the ids say.
        /// </summary>
        public static bool HasUnsavedChanges => !_bookLoadInProgress && _currentStateId != _savedStateId;
        public static bool IsRecordingSuspended => _recordingSuspensionCount > 0 || _bookLoadInProgress;

        /// <summary>
        /// Undo and Redo events run the matching methods. A chapter change clears both stacks at
        /// its start and at its end, and a book load suspends recording until it is done.
        /// </summary>
        static UndoManager()
        {
            EventManager.AddListener(UtilityEventCatalog.Undo, new EventListenerResponder
            {
                ActionOnSuccess = (object o) =>
                {
                    Undo();
                }
            });
            EventManager.AddListener(UtilityEventCatalog.Redo, new EventListenerResponder
            {
                ActionOnSuccess = (object o) =>
                {
                    Redo();
                }
            });
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeStart += (_, _) =>
            {
                ClearUndoAndRedoIfRecording();
            };
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += (_, _) =>
            {
                ClearUndoAndRedoIfRecording();
            };
            Singleton<AssetCache>.Instance.OnLoadedBookChangeStart += (_, _) => BeginBookLoad();
            Singleton<AssetCache>.Instance.OnLoadedBookChangeDone += (_, _) => CompleteBookLoad();
        }

        /// <summary>
        /// Opening a group while another is open submits the old one first, so groups never nest.
        /// </summary>
        public static void StartGroup(string groupName)
        {
            if (IsRecordingSuspended)
            {
                return;
            }

            if (_currentGroup != null)
            {
                SubmitGroup();
            }
            _currentGroup = new CommandStackObject(groupName);
        }

        public static void SubmitGroup()
        {
            SubmitGroup(null);
        }

        public static void SubmitGroup(object coalescingKey)
        {
            // While recording is suspended the open group is thrown away. An empty group is
            // discarded without touching the stacks or the ids.
            if (IsRecordingSuspended)
            {
                _currentGroup = null;
                return;
            }

            if (_currentGroup == null)
            {
                return;
            }

            if (_currentGroup.Value.Group.Count == 0)
            {
                _currentGroup = null;
                return;
            }

            CommandStackObject toPush = _currentGroup.Value;
            _currentGroup = null;
            PushToStack(toPush, coalescingKey);
        }

        /// <summary>
        /// CommandAdded fires before PushToStack decides what to do, so it is raised even when the
        /// command joins an open group or is dropped during an undo or redo.
        /// </summary>
        public static void RecordChange(string actionName, ICommand command)
        {
            if (IsRecordingSuspended)
            {
                return;
            }

            CommandAdded?.Invoke(command);
            PushToStack(new(actionName, command));
        }

        public static void RecordChange(string actionName, params ICommand[] command)
        {
            if (IsRecordingSuspended)
            {
                return;
            }

            for (int i = 0; i < command.Length; i++)
            {
                CommandAdded?.Invoke(command[i]);
            }

            PushToStack(new CommandStackObject(actionName, command));
        }

        /// <summary>
        /// Inside an open group the commands only join that group and get no ids; the stacks change
        /// only on a push made outside a group.
        /// </summary>
        static void PushToStack(CommandStackObject stackObject, object coalescingKey = null)
        {
            if (_alreadyUndoRedoing || IsRecordingSuspended)
            {
                return;
            }

            if (_currentGroup != null)
            {
                _currentGroup.Value.Group.AddRange(stackObject.Group);
                return;
            }

            long beforeStateId = _currentStateId;
            // Merges only when the key matches the previous push and the top entry ends at the
            // current state. Example: a push with key k creates the entry 4→5. A second push with
            // k pops it, appends its own commands and becomes 4→6, so a single Undo returns to 4.
            if (coalescingKey != null &&
                _lastCoalescingKey == coalescingKey &&
                _undoStack.TryPeek(out CommandStackObject previous) &&
                previous.AfterStateId == _currentStateId)
            {
                _undoStack.Pop();
                previous.Group.AddRange(stackObject.Group);
                stackObject.Group = previous.Group;
                stackObject.BeforeStateId = previous.BeforeStateId;
            }
            else
            {
                stackObject.BeforeStateId = beforeStateId;
            }
            _lastCoalescingKey = coalescingKey;
            stackObject.AfterStateId = ++_nextStateId;
            _currentStateId = stackObject.AfterStateId;

            _undoStack.Push(stackObject);
            // Any new edit invalidates the redo history; IDisposable commands in it are disposed
            // as they are dropped.
            ClearStack(_redoStack);
            EventManager.TriggerEvent(UtilityEventCatalog.UndoStackEmpty, new StackUpdatedPayload(isEmpty: false, latestActionName: stackObject.ActionName));
            EventManager.TriggerEvent(UtilityEventCatalog.RedoStackEmpty, new StackUpdatedPayload(isEmpty: true));
            NotifyUnsavedChangesChanged();
        }

        /// <summary>
        /// Disposes every IDisposable command in every entry before clearing, because the dropped
        /// entries will never run again.
        /// </summary>
        static void ClearStack(Stack<CommandStackObject> stack)
        {
            foreach (var o in stack.SelectMany(cso => cso.Group.OfType<IDisposable>()))
            {
                o.Dispose();
            }
            stack.Clear();
        }

        /// <summary>
        /// Commands are undone in the reverse of their recorded order, so later changes are unwound
        /// before the earlier ones. The finally block resets the reentry flag even if a command
        /// throws. When the stack empties, TryPeek returns the default struct, so the name in the
        /// payload is null.
        /// </summary>
        public static void Undo()
        {
            _lastCoalescingKey = null;
            if (!_undoStack.Any())
            {
                return;
            }

            if (_alreadyUndoRedoing || IsRecordingSuspended)
            {
                return;
            }
            
            _alreadyUndoRedoing = true;
            try
            {
                CommandStackObject objectToUndo = _undoStack.Pop();
                List<ICommand> reversedCommands = objectToUndo.Group.ToList();
                reversedCommands.Reverse();
                foreach (ICommand command in reversedCommands)
                {
                    command.Undo();
                }
                _currentStateId = objectToUndo.BeforeStateId;
                bool hasLatest = _undoStack.TryPeek(out var latestCommand);
                EventManager.TriggerEvent(UtilityEventCatalog.UndoStackEmpty,
                    new StackUpdatedPayload(isEmpty: !hasLatest,
                    latestActionName: latestCommand.ActionName));
                _redoStack.Push(objectToUndo);
                EventManager.TriggerEvent(UtilityEventCatalog.RedoStackEmpty,
                    new StackUpdatedPayload(isEmpty: false,
                    latestActionName: objectToUndo.ActionName));
                NotifyUnsavedChangesChanged();
            }
            finally
            {
                _alreadyUndoRedoing = false;
            }
        }

        /// <summary>
        /// Mirrors Undo: the commands replay in their recorded order, and the current id moves to
        /// the entry's AfterStateId.
        /// </summary>
        public static void Redo()
        {
            _lastCoalescingKey = null;
            if (!_redoStack.Any())
            {
                return;
            }

            if (_alreadyUndoRedoing || IsRecordingSuspended)
            {
                return;
            }

            _alreadyUndoRedoing = true;
            try
            {
                CommandStackObject objectToRedo = _redoStack.Pop();
                foreach (ICommand command in objectToRedo.Group)
                {
                    command.Do();
                }
                _currentStateId = objectToRedo.AfterStateId;
                bool hasLatest = _redoStack.TryPeek(out var latestCommand);
                EventManager.TriggerEvent(UtilityEventCatalog.RedoStackEmpty,
                    new StackUpdatedPayload(isEmpty: !hasLatest,
                    latestActionName: latestCommand.ActionName));
                _undoStack.Push(objectToRedo);
                EventManager.TriggerEvent(UtilityEventCatalog.UndoStackEmpty,
                    new StackUpdatedPayload(isEmpty: false,
                    latestActionName: objectToRedo.ActionName));
                NotifyUnsavedChangesChanged();
            }
            finally
            {
                _alreadyUndoRedoing = false;
            }
        }

        /// <summary>
        /// Clearing the key makes the next edit a new entry, so the captured id stays an entry
        /// boundary that undo and redo can return to.
        /// </summary>
        public static HistoryState CaptureCurrentState()
        {
            _lastCoalescingKey = null;
            return new HistoryState(_historyGeneration, _currentStateId);
        }

        /// <summary>
        /// A token from an earlier generation is ignored, so a token captured before a book reload
        /// cannot mark the fresh history as saved.
        /// </summary>
        public static void MarkSaved(HistoryState historyState)
        {
            if (historyState.Generation != _historyGeneration)
            {
                return;
            }

            _lastCoalescingKey = null;
            _savedStateId = historyState.StateId;
            NotifyUnsavedChangesChanged();
        }

        /// <summary>
        /// Only the outermost suspension submits the open group; nested suspensions just raise the
        /// count.
        /// </summary>
        public static void SuspendRecording()
        {
            _lastCoalescingKey = null;
            if (!IsRecordingSuspended)
            {
                SubmitGroup();
            }

            _recordingSuspensionCount++;
        }

        /// <summary>
        /// Extra calls are ignored, so the count never drops below zero.
        /// </summary>
        public static void ResumeRecording()
        {
            if (_recordingSuspensionCount == 0)
            {
                return;
            }

            _recordingSuspensionCount--;
        }

        public static void ClearUndoAndRedo()
        {
            _lastCoalescingKey = null;
            ClearStack(_undoStack);
            EventManager.TriggerEvent(UtilityEventCatalog.UndoStackEmpty, new StackUpdatedPayload(isEmpty: true));
            ClearStack(_redoStack);
            EventManager.TriggerEvent(UtilityEventCatalog.RedoStackEmpty, new StackUpdatedPayload(isEmpty: true));
        }

        /// <summary>
        /// While recording is suspended, chapter changes leave both stacks intact.
        /// </summary>
        static void ClearUndoAndRedoIfRecording()
        {
            if (IsRecordingSuspended)
            {
                return;
            }
            ClearUndoAndRedo();
        }

        /// <summary>
        /// Raises the generation to invalidate older HistoryState tokens and moves to a fresh id
        /// that counts as saved. Example: with _nextStateId at 7, the current and saved ids both
        /// become 8, and HasUnsavedChanges becomes false.
        /// </summary>
        static void ResetHistory()
        {
            ClearUndoAndRedo();
            _historyGeneration++;
            _currentStateId = _nextStateId = ++_nextStateId;
            _savedStateId = _currentStateId;
            NotifyUnsavedChangesChanged();
        }

        /// <summary>
        /// Empties the stacks when a load starts. The flag keeps recording off and hides unsaved
        /// changes until CompleteBookLoad runs.
        /// </summary>
        static void BeginBookLoad()
        {
            _bookLoadInProgress = true;
            ClearUndoAndRedo();
            NotifyUnsavedChangesChanged();
        }

        static void CompleteBookLoad()
        {
            _bookLoadInProgress = false;
            ResetHistory();
        }

        static void NotifyUnsavedChangesChanged()
        {
            EventManager.TriggerEvent(UtilityEventCatalog.UndoManagerUnsavedChangesState, HasUnsavedChanges);
        }

        /// <summary>
        /// One history entry: its commands in recorded order, the name given to listeners, and the
        /// state ids it moves between.
        /// </summary>
        private struct CommandStackObject
        {
            public string ActionName;
            public List<ICommand> Group;
            public long BeforeStateId;
            public long AfterStateId;

            public CommandStackObject(string actionName)
            {
                this = default;
                ActionName = actionName;
                Group = new();
            }

            /// <summary>
            /// A null sequence leaves Group null.
            /// </summary>
            public CommandStackObject(string actionName, IEnumerable<ICommand> group)
            {
                this = default;
                ActionName = actionName;
                Group = group?.ToList();
            }

            public CommandStackObject(string actionName, ICommand command)
            {
                this = default;
                ActionName = actionName;
                Group = new() { command };
            }
        }
    }
    
    /// <summary>
    /// Payload for the UndoStackEmpty and RedoStackEmpty events; LatestActionName is the top
    /// entry's name, or null when no name is given.
    /// </summary>
    public struct StackUpdatedPayload
    {
        public bool IsEmpty;
        public string LatestActionName;

        public StackUpdatedPayload(bool isEmpty, string latestActionName = null)
        {
            IsEmpty = isEmpty;
            LatestActionName = latestActionName;
        }
    }
}
