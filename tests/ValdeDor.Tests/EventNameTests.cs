/*
 * Checks that events raised under catalog names reach RibbonMenuLeft and UndoRedoButtons. Each
 * component is built in code, its private Button fields are filled by reflection, and one frame is
 * run so its start-up code sees them. The tests share the static EventManager and the StateData
 * singleton. RunWhilePlaying sets play mode only for the body and restores it and destroys the
 * ribbon in finally, even when an assert fails.
 */
using System;
using System.Reflection;
using Modalities.Ribbon;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ValdeDor.Builder.Manager.Event;
using ValdeDor.Builder.Modals;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using Xunit;
using Object = UnityEngine.Object;

namespace ValdeDor.Tests
{
    /// <summary>
    /// Each joined save/undo event, raised under its one catalog name, reaches the component that
    /// listens for it.
    /// </summary>
    public class EventNameTests
    {
        /// <summary>
        /// Only non-public instance fields are found. A misspelled name makes GetField return null,
        /// and SetValue then throws NullReferenceException.
        /// </summary>
        private static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        private static Button CreateButton(string name)
        {
            // Each button also gets a TooltipTrigger beside it, as the ribbon and undo buttons
            // carry one.
            var button = new GameObject(name).AddComponent<Button>();
            button.gameObject.AddComponent<TooltipTrigger>();
            return button;
        }

        /// <summary>
        /// The ribbon as the Builder scene holds it: every serialized button set, a dialog manager
        /// for its notices, and Start run by a frame.
        /// </summary>
        private static RibbonMenuLeft CreateRibbon()
        {
            // A second manager would destroy itself, so one is made only while none is alive.
            if (ModalDialogManager.Instance == null)
            {
                var dialogs = new GameObject("ModalDialogManager").AddComponent<ModalDialogManager>();
                // The manager's private defaultDialog gets a ModalDialog, so notices raised
                // through it have a dialog to use.
                SetField(dialogs, "defaultDialog", new GameObject("Dialog").AddComponent<ModalDialog>());
            }
            var ribbon = new GameObject("RibbonMenuLeft").AddComponent<RibbonMenuLeft>();
            // Every non-public instance Button field declared on RibbonMenuLeft gets a button
            // named after the field, such as _buttonBookSave. Private fields of base classes are
            // not returned by this call, and fields of other types stay unset.
            foreach (FieldInfo field in typeof(RibbonMenuLeft).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(Button))
                    field.SetValue(ribbon, CreateButton(field.Name));
            }
            Player.Paced = false;
            // The frame runs only after every field is set, so the ribbon starts with all its
            // buttons in place.
            Player.Frame();
            return ribbon;
        }

        private static void RunWhilePlaying(Action body)
        {
            var ribbon = CreateRibbon();
            // Play mode is switched on after the ribbon exists and only for the body.
            Singleton<StateData>.Instance.PlayModeActive = true;
            try
            {
                body();
            }
            finally
            {
                // Play mode is restored first, so later tests do not run as if playing.
                Singleton<StateData>.Instance.PlayModeActive = false;
                Object.DestroyImmediate(ribbon.gameObject);
            }
        }

        [Fact]
        public void SaveRequestReachesRibbonMenuLeft()
        {
            // While playing, the ribbon refuses the save and answers through OnCanceled.
            RunWhilePlaying(() =>
            {
                bool canceled = false;
                // The first callback does nothing and the second records a cancel. The assert
                // right after expects the cancel during TriggerEvent itself, not on a later frame.
                EventManager.TriggerEvent(CommonEventCatalog.BookSaveRequested,
                    new BookSaveRequest(() => { }, () => canceled = true));
                Assert.True(canceled);
            });
        }

        [Fact]
        public void EnsureSavedRequestReachesRibbonMenuLeft()
        {
            RunWhilePlaying(() =>
            {
                bool? saved = null;
                // forceSave is true, yet while playing the result is expected to be false. If the
                // callback never runs, saved stays null and Assert.False fails.
                EventManager.TriggerEvent(BuilderEventCatalog.BookEnsureSaveRequested,
                    new EnsureBookSavedPayload(result => saved = result, forceSave: true));
                Assert.False(saved);
            });
        }

        [Fact]
        public void UnsavedAndClipboardStatesDriveSaveAndPasteButtons()
        {
            var ribbon = CreateRibbon();
            // These are the same buttons CreateRibbon stored, read back through reflection by
            // their field names.
            var save = (Button)typeof(RibbonMenuLeft).GetField("_buttonBookSave", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ribbon);
            var paste = (Button)typeof(RibbonMenuLeft).GetField("_buttonActionPaste", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ribbon);

            // True for unsaved changes and for a spark on the clipboard should enable Save and
            // Paste; false for each disables them again.
            EventManager.TriggerEvent(UtilityEventCatalog.UndoManagerUnsavedChangesState, true);
            EventManager.TriggerEvent(UtilityEventCatalog.CLIPBOARD_SPARK_ADDED, true);
            Assert.True(save.interactable);
            Assert.True(paste.interactable);

            EventManager.TriggerEvent(UtilityEventCatalog.UndoManagerUnsavedChangesState, false);
            EventManager.TriggerEvent(UtilityEventCatalog.CLIPBOARD_SPARK_ADDED, false);
            Assert.False(save.interactable);
            Assert.False(paste.interactable);
            Object.DestroyImmediate(ribbon.gameObject);
        }

        [Fact]
        public void UndoAndRedoStackEventsDriveUndoRedoButtons()
        {
            // The undo and redo buttons go into the component's private fields before its first
            // frame runs.
            var buttons = new GameObject("UndoRedoButtons").AddComponent<UndoRedoButtons>();
            Button undo = CreateButton("Undo"), redo = CreateButton("Redo");
            SetField(buttons, "undoButton", undo);
            SetField(buttons, "redoButton", redo);
            Player.Paced = false;
            Player.Frame();

            // Each payload says whether its stack is empty; a non-empty undo stack with a latest
            // action enables Undo, and an empty redo stack disables Redo.
            EventManager.TriggerEvent(UtilityEventCatalog.UndoStackEmpty, new StackUpdatedPayload(isEmpty: false, latestActionName: "Move"));
            EventManager.TriggerEvent(UtilityEventCatalog.RedoStackEmpty, new StackUpdatedPayload(isEmpty: true));
            Assert.True(undo.interactable);
            Assert.False(redo.interactable);

            // The states are swapped, so the buttons are expected to swap with them.
            EventManager.TriggerEvent(UtilityEventCatalog.UndoStackEmpty, new StackUpdatedPayload(isEmpty: true));
            EventManager.TriggerEvent(UtilityEventCatalog.RedoStackEmpty, new StackUpdatedPayload(isEmpty: false, latestActionName: "Move"));
            Assert.False(undo.interactable);
            Assert.True(redo.interactable);
            Object.DestroyImmediate(buttons.gameObject);
        }
    }
}
