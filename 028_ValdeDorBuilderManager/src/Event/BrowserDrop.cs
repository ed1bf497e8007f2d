using System;
using System.Collections.Generic;
using System.Linq;
using ValdeDor.Common.Manager.Event;
using UnityEngine;
using Vector2 = ValdeDor.Common.Framework.Windowing.Generic.Vector2;

namespace ValdeDor.Builder.Manager.Event.BrowserDrop
{
    /// <summary>
    /// Payload of the drop events raised once an object dragged from the asset browser has been
    /// loaded: the loaded object, the drop target that received it and the screen point of the drop.
    /// </summary>
    public class OnDropBrowserObjectPayload<T>
    {
        public T BrowserObjectDropped;
        public Component ValidComponentHit;
        public Vector2 MousePosition;
    }

    /// <summary>
    /// Accepts a drop payload of type T that was dropped on the Caller and whose object is one of
    /// ValidPayloadObjectTypes (any T when the list is empty). A drop on another target fails
    /// without a message, so only the listener that received the drop reports problems.
    /// </summary>
    public class DefaultBrowserDropValidator<T> : ValidatorBase
    {
        public object Caller;
        public List<Type> ValidPayloadObjectTypes;

        public override bool IsPayloadValid(object payloadObj, out string errorMessage)
        {
            errorMessage = null;
            if (payloadObj is not OnDropBrowserObjectPayload<T> payload)
                return false;

            if (Caller != null && !ReferenceEquals(payload.ValidComponentHit, Caller))
                return false;

            if (ValidPayloadObjectTypes != null && ValidPayloadObjectTypes.Count > 0
                && !ValidPayloadObjectTypes.Any(type => type.IsInstanceOfType(payload.BrowserObjectDropped)))
            {
                errorMessage = $"'{payload.BrowserObjectDropped?.GetType().Name}' can't be dropped here; expected "
                               + string.Join(" or ", ValidPayloadObjectTypes.Select(type => type.Name)) + ".";
                return false;
            }

            return true;
        }
    }
}
