/*
 * Keeps the ribbon's undo and redo buttons in step with the undo and redo stacks. On Start it
 * builds one responder per stack and registers it with the EventManager under that stack's event.
 * When the event carries a StackUpdatedPayload, the responder enables its button only while the
 * stack is not empty and rewrites the button's tooltip with the latest action's name. OnDestroy
 * removes the same two responder instances.
 */
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Utilities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace Modalities.Ribbon
{
    public class UndoRedoButtons : MonoBehaviour
    {
        [SerializeField] private Button undoButton;
        [SerializeField] private Button redoButton;
        /// <summary>
        /// Taken from the buttons in Start and reused by the responders on every stack update.
        /// </summary>
        private TooltipTrigger _tooltipTriggerUndo;
        private TooltipTrigger _tooltipTriggerRedo;
        /// <summary>
        /// Held in fields so OnDestroy can remove the exact instances that Start added.
        /// </summary>
        private EventListenerResponder _undoEmptyResponder;
        private EventListenerResponder _redoEmptyResponder;

        private void Start()
        {
            _tooltipTriggerUndo = undoButton.GetComponent<TooltipTrigger>();
            _tooltipTriggerRedo = redoButton.GetComponent<TooltipTrigger>();
            _undoEmptyResponder = new EventListenerResponder
                                  {
                                      ActionOnSuccess = o =>
                                                        {
                                                            // this is a lot of steps so that the type is guaranteed to be StackUpdatedPayload
                                                            // otherwise it will throw a cast error sometimes
                                                            if (!(o is StackUpdatedPayload e))
                                                            {
                                                                // Payloads of any other type, null included, are
                                                                // ignored, so the button and tooltip keep their
                                                                // current state.
                                                                return;
                                                            }

                                                            // An empty stack disables the button: IsEmpty true
                                                            // gives interactable false.
                                                            undoButton.interactable = !e.IsEmpty;
                                                            // For example, a LatestActionName of "Move" gives
                                                            // the tooltip "Undo Move".
                                                            _tooltipTriggerUndo.UpdateTooltip("Undo " + e.LatestActionName);
                                                        }
                                  };
            EventManager.AddListener(UtilityEventCatalog.UndoStackEmpty, _undoEmptyResponder);

            _redoEmptyResponder = new EventListenerResponder
                                  {
                                      ActionOnSuccess = o =>
                                                        {
                                                            // this is a lot of steps so that the type is guaranteed to be StackUpdatedPayload
                                                            // otherwise it will throw a cast error sometimes
                                                            if (!(o is StackUpdatedPayload m))
                                                            {
                                                                return;
                                                            }

                                                            // Works like the undo responder, but for the redo
                                                            // stack and with the "Redo " prefix.
                                                            redoButton.interactable = !m.IsEmpty;
                                                            _tooltipTriggerRedo.UpdateTooltip("Redo " + m.LatestActionName);
                                                        }
                                  };
            EventManager.AddListener(UtilityEventCatalog.RedoStackEmpty, _redoEmptyResponder);
        }

        private void OnDestroy()
        {
            // Unregistering here means stack events no longer reach responders that touch this
            // destroyed component's buttons.
            EventManager.RemoveListener(UtilityEventCatalog.UndoStackEmpty, _undoEmptyResponder);
            EventManager.RemoveListener(UtilityEventCatalog.RedoStackEmpty, _redoEmptyResponder);
        }
    }
}
