/*
 * Drives three shared parts of the program through their public APIs: the undo history and its
 * unsaved-changes event, the event bus with deferred activations and fallbacks, and the JSON form
 * of the window layout. The undo and event managers are reached through static calls, so state
 * persists between tests. Each test therefore removes the listeners it adds in a finally block,
 * and the undo test clears the history before and after it runs. Order matters throughout:
 * listeners are added before events are triggered, a group is submitted before it is undone, and
 * Commit comes before Complete.
 */
using System.Collections.Generic;
using ValdeDor.Common.Framework.Windowing.Elements;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Framework.Windowing.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using Xunit;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The undo history, the event bus and the window layout files, driven through their own APIs.
    /// </summary>
    public class CoreManagerTests
    {
        /// <summary>
        /// Event keys private to these tests, so a trigger reaches only the listeners added here;
        /// Unheard never gets a listener.
        /// </summary>
        private enum TestEvent
        {
            Deferred,
            Unheard
        }

        /// <summary>
        /// A command that only logs each Do and Undo by name, so the asserts can check the exact
        /// order in which the undo manager replays commands.
        /// </summary>
        private sealed class LogCommand : ICommand
        {
            private readonly List<string> _log;
            private readonly string _name;

            public LogCommand(List<string> log, string name)
            {
                _log = log;
                _name = name;
            }

            public void Do() => _log.Add("do " + _name);

            public void Undo() => _log.Add("undo " + _name);
        }

        [Fact]
        public void GroupUndoesAsOneStepAndUnsavedFlagFollowsTheSavedState()
        {
            // Stays null until the unsaved-changes event fires, then holds the last reported
            // state, which the asserts compare with HasUnsavedChanges.
            bool? reported = null;
            var unsavedResponder = new EventListenerResponder { ActionOnSuccess = o => reported = (bool)o };
            EventManager.AddListener(UtilityEventCatalog.UndoManagerUnsavedChangesState, unsavedResponder);
            try
            {
                UndoManager.ClearUndoAndRedo();
                // Marks the empty history as the saved point, so the test starts with no unsaved
                // changes whatever earlier tests left.
                UndoManager.MarkSaved(UndoManager.CaptureCurrentState());
                var log = new List<string>();

                UndoManager.StartGroup("Move two");
                UndoManager.RecordChange("a", new LogCommand(log, "a"));
                UndoManager.RecordChange("b", new LogCommand(log, "b"));
                // Nothing reaches the history until the group is submitted.
                Assert.False(UndoManager.HasUnsavedChanges);
                UndoManager.SubmitGroup();
                Assert.True(UndoManager.HasUnsavedChanges);
                Assert.True(reported);

                // Undoing the group runs its commands in reverse order, b then a, as one step,
                // which brings the history back to the saved point.
                UndoManager.Undo();
                Assert.Equal(new[] { "undo b", "undo a" }, log);
                Assert.False(UndoManager.HasUnsavedChanges);
                Assert.False(reported);

                UndoManager.Redo();
                Assert.Equal(new[] { "undo b", "undo a", "do a", "do b" }, log);
                Assert.True(UndoManager.HasUnsavedChanges);

                // Saving at the redone state moves the saved point, so the earlier save no longer
                // counts as clean.
                UndoManager.MarkSaved(UndoManager.CaptureCurrentState());
                Assert.False(UndoManager.HasUnsavedChanges);
                Assert.False(reported);
                // Undoing past the save is a change again.
                UndoManager.Undo();
                Assert.True(UndoManager.HasUnsavedChanges);
                Assert.True(reported);
            }
            finally
            {
                EventManager.RemoveListener(UtilityEventCatalog.UndoManagerUnsavedChangesState, unsavedResponder);
                UndoManager.ClearUndoAndRedo();
            }
        }

        [Fact]
        public void EventRaisedDuringActivationWaitsForCompletionAndIsDroppedOnDispose()
        {
            var received = new List<object>();
            var responder = new EventListenerResponder { ActionOnSuccess = received.Add };
            EventManager.AddListener(TestEvent.Deferred, responder);
            try
            {
                // This activation goes through Enter, Commit and Complete; its event is held until
                // Complete, not delivered when the scope ends or on Commit.
                var activation = new DeferredActivation();
                using (activation.Enter())
                {
                    EventManager.TriggerEvent(TestEvent.Deferred, "kept");
                }
                Assert.Empty(received);
                activation.Commit();
                Assert.Empty(received);
                activation.Complete();
                Assert.Equal(new object[] { "kept" }, received);

                // This activation is disposed without Commit or Complete, so its held event is
                // never delivered and received still holds only "kept".
                var abandoned = new DeferredActivation();
                using (abandoned.Enter())
                {
                    EventManager.TriggerEvent(TestEvent.Deferred, "lost");
                }
                abandoned.Dispose();
                Assert.Equal(new object[] { "kept" }, received);
            }
            finally
            {
                EventManager.RemoveListener(TestEvent.Deferred, responder);
            }
        }

        [Fact]
        public void AnEventNobodyListensToRunsItsFallback()
        {
            bool fellBack = false;
            // The third argument is the fallback, which runs here because no listener is
            // registered for Unheard.
            EventManager.TriggerEvent(TestEvent.Unheard, null, () => fellBack = true);
            Assert.True(fellBack);
        }

        [Fact]
        public void LayoutSurvivesJsonRoundTrip()
        {
            // A window split into two tab groups; the right group holds one panel, and
            // back-references link the panel to its group and the group to the window.
            var window = new Window { Name = "Window", SplitRatio = 0.3f, CurrentSplitDirection = SplitDirection.Left };
            var right = new TabGroup("Right");
            var inspector = new TabPanel { Name = "Inspector", LayoutType = PanelLayoutType.Expanded };
            right.TabsDocked.Add(inspector);
            inspector.CurrentTabGroup = right;
            right.ContainedIn = window;
            window.Child1 = new TabGroup("Left") { ContainedIn = window };
            window.Child2 = right;

            Window loaded = JsonHelper.FromJson<Window>(JsonHelper.ToJson(window));

            Assert.Equal("Window", loaded.Name);
            Assert.Equal(0.3f, loaded.SplitRatio);
            Assert.Equal(SplitDirection.Left, loaded.CurrentSplitDirection);
            Assert.Equal("Left", Assert.IsType<TabGroup>(loaded.Child1).Name);
            var loadedRight = Assert.IsType<TabGroup>(loaded.Child2);
            // Assert.Same proves that ContainedIn is restored to the loaded window itself rather
            // than to a separately deserialized copy.
            Assert.Same(loaded, loadedRight.ContainedIn);
            TabPanel loadedInspector = Assert.Single(loadedRight.TabsDocked);
            Assert.Equal("Inspector", loadedInspector.Name);
            Assert.Equal(PanelLayoutType.Expanded, loadedInspector.LayoutType);
            Assert.Equal("Right", Assert.IsType<TabGroup>(loadedInspector.CurrentTabGroup).Name);
            // The model is written and read without building any scene objects.
            Assert.False(window.HasInstance());
            Assert.False(loaded.HasInstance());
        }
    }
}
