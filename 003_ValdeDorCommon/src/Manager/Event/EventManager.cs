using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.InputSystem;
namespace ValdeDor.Common.Manager.Event
{
    
    /// <summary>
    /// A manager for all events happening in the C# Scripts in the framework.
    /// </summary>
    public class EventManager : MonoBehaviour
    {
        /// <summary>
        /// This is static and set from whichever EventManager runs Start last. All input listeners
        /// bind to that PlayerInput.
        /// </summary>
        private static PlayerInput _playerInput;
        [SerializeField] private PlayerInput assignedPlayerInput;
        private void Start()
        {
            _playerInput = assignedPlayerInput;
        }

        #region Input Action
        /// <summary>
        /// Adds and removes are queued and applied in Update, in call order. Calls made before
        /// Start has set _playerInput wait here, and an add followed by a remove in the same frame
        /// cancels out.
        /// </summary>
        private static Queue<Action> buffer = new Queue<Action>();

        private void Update()
        {
            while (buffer.Count > 0)
            {
                var act = buffer.Dequeue();

                act.Invoke();
            }
        }
        
        /// <summary>
        /// Listens to a given in from the current input system actions
        /// </summary>
        /// <param name="inputActionName">The action to listen to</param>
        /// <param name="act">Method that will be triggered with the context</param>
        /// <param name="phase">The phase to listen to. Eg. Performed or cancelled</param>
        public static void AddInputActionListener(string inputActionName, Action<InputAction.CallbackContext> act, InputActionPhase phase = InputActionPhase.Started)
        {
            // While an uncommitted activation is open, the add is held by it together with its
            // undo, a matching remove. It reaches the buffer only when the activation applies it.
            var activation = DeferredActivation.Current;
            if (activation != null && !activation.IsCommitted)
            {
                activation.Enqueue(
                    () => buffer.Enqueue(() =>
                    {
                        // This skips the add if the activation was disposed between queuing and
                        // the next Update.
                        if (activation != null && activation.IsDisposed) return;
                        AddInputActionListenerInternal(inputActionName, act, phase);
                    }),
                    () => RemoveInputActionListener(inputActionName, act, phase));
                return;
            }

            buffer.Enqueue(() =>
            {
                if (activation != null && activation.IsDisposed) return;
                AddInputActionListenerInternal(inputActionName, act, phase);
            });
        }

        public static void RemoveInputActionListener(string inputActionName, Action<InputAction.CallbackContext> act, InputActionPhase phase = InputActionPhase.Started)
        {
            buffer.Enqueue(() => RemoveInputActionListenerInternal(inputActionName, act, phase));
        }

        private static void AddInputActionListenerInternal(string inputActionName, Action<InputAction.CallbackContext> act, InputActionPhase phase)
        {
            var action = _playerInput.actions.FindAction(inputActionName);
            if (action == null)
            {
                Debug.LogError($"Input Action {inputActionName} does not exist in the current map: {_playerInput.actions}.");
                return; 
            }
                
            switch (phase)
            {
                case InputActionPhase.Started:
                    action.started += act;
                    break;
                case InputActionPhase.Performed:
                    action.performed += act;
                    break;
                case InputActionPhase.Canceled:
                    action.canceled += act;
                    break;
                default:
                    // Other phases are not bound. RemoveInputActionListenerInternal ignores them
                    // silently.
                    Debug.LogWarning($"Input Action Phase {phase} is not supported.");
                    break;
            }
        }

        /// <summary>
        /// Removes a listener (if it exists) for a given input
        /// </summary>
        /// <param name="inputActionName">The action to listen to</param>
        /// <param name="act">Method that will be triggered with the context</param>
        /// <param name="phase">The phase to listen to. Eg. Performed or cancelled</param>
        /// <returns>Returns false if current input action is not part of Player Action map.
        /// This means that the action does not exist and the event was not removed. If returns true, the event was removed.</returns>

        private static bool RemoveInputActionListenerInternal(string inputActionName, Action<InputAction.CallbackContext> act, InputActionPhase phase)
        {
            var action = _playerInput.actions.FindAction(inputActionName);
            
            if (action == null) return false;
            
            switch (phase)
            {
                case InputActionPhase.Started:
                    action.started -= act;
                    break;
                
                case InputActionPhase.Performed:
                    action.performed -= act;
                    break;
                
                case InputActionPhase.Canceled:
                    action.canceled -= act;
                    break;
            }

            return true;
        }
        
        #endregion
        
        #region Event

        #region Fields

        /// <summary>
        /// Keys are boxed enums. Enum equality checks the type, so equal numbers from different
        /// catalogs stay separate.
        /// </summary>
        private static Dictionary<Enum, HashSet<EventListenerResponder>> registeredEvents = new();

        #endregion

        /// <summary>
        /// Triggers an event from eventName
        /// </summary>
        /// <param name="eventName">The event to trigger</param>
        /// <param name="value">The payload of the event</param>
        /// <param name="actionOnNoValidSubscribersFound">The action when no subscribers are found</param>
        public static void TriggerEvent(Enum eventName, object value = null, Action actionOnNoValidSubscribersFound = null)
        {
            var activation = DeferredActivation.Current;
            // Triggering is postponed until the activation completes, so listeners it adds are
            // registered before the event fires.
            if (activation != null && !activation.IsCompleted)
            {
                activation.OnCompleted(() => TriggerEvent(eventName, value, actionOnNoValidSubscribersFound));
                return;
            }

            // With no listeners at all, or none that succeed, actionOnNoValidSubscribersFound runs.
            if (!registeredEvents.TryGetValue(eventName, out HashSet<EventListenerResponder> eventResponders))
            {
                actionOnNoValidSubscribersFound?.Invoke();
                return;
            }

            var numberOfSuccessfulExecutions = 0;
            foreach (EventListenerResponder eventResponder in eventResponders)
            {
                var errors = new List<string>();

                // A null Validators array counts as success. Otherwise one passing validator is
                // enough. Any stops at the first pass, so later validators add no errors.
                if (!eventResponder.Validators?.Any(v =>
                    {
                        var valid = v.IsPayloadValid(value, out var errorMessage);
                        if (!string.IsNullOrWhiteSpace(errorMessage))
                        {
                            errors.Add(errorMessage);
                        }
                        return valid;
                    }) ?? false)
                {
                   // ActionOnFailure receives the List<string> of collected messages, boxed as
                   // object.
                   eventResponder.ActionOnFailure?.Invoke(errors);
                }
                else
                {
                    eventResponder.ActionOnSuccess?.Invoke(value);
                    numberOfSuccessfulExecutions++;
                }
            }

            if (numberOfSuccessfulExecutions == 0)
            {
                actionOnNoValidSubscribersFound?.Invoke();
            }
        }

        /// <summary>
        /// Registers a new listener for an event
        /// </summary>
        /// <param name="eventName">The event you want to listen for</param>
        /// <param name="responder">The callbacks and validators for the event</param>
        public static void AddListener(Enum eventName, EventListenerResponder responder)
        {
            var activation = DeferredActivation.Current;
            if (activation != null && !activation.IsCommitted)
            {
                activation.Enqueue(() => RegisterListener(eventName, responder), () => RemoveListener(eventName, responder));
                return;
            }

            RegisterListener(eventName, responder);
        }

        private static void RegisterListener(Enum eventName, EventListenerResponder responder)
        {
            if (registeredEvents.TryGetValue(eventName, out HashSet<EventListenerResponder> eventResponders))
            {
                // This builds a new set instead of mutating the current one. A listener added
                // inside a running TriggerEvent therefore does not disturb that loop. An equal
                // responder is kept only once.
                registeredEvents[eventName] = eventResponders.Append(responder).ToHashSet();
                return;
            }

            registeredEvents[eventName] = new HashSet<EventListenerResponder> { responder };
        }

        /// <summary>
        /// Removes a listener
        /// </summary>
        /// <param name="eventName">The event to be removed</param>
        /// <param name="responder">The registered responder</param>
        public static void RemoveListener(Enum eventName, EventListenerResponder responder)
        {
            // Removal matches by value equality of the responder struct, so the caller must pass
            // the same delegates and validators it registered.
            if (!registeredEvents.TryGetValue(eventName, out HashSet<EventListenerResponder> eventResponders)) return;

            var remainingResponders = new HashSet<EventListenerResponder>(eventResponders, eventResponders.Comparer);
            remainingResponders.Remove(responder);
            registeredEvents[eventName] = remainingResponders;

            if (registeredEvents[eventName].Count == 0)
            {
                registeredEvents.Remove(eventName);
            }
        }
        #endregion
    }
}
