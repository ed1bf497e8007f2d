/*
 * Defines the data that comes with a browser drop and the interface components implement to
 * receive it. DropArgs always exposes a list of dropped objects, wrapping the single object when
 * no list is given.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Framework.Browsers
{
    public class DropArgs
    {
        public readonly object droppedObject;
        public readonly IReadOnlyList<object> droppedObjects;
        public readonly Component droppedOn;
        public readonly Vector2 mousePosition;

        public DropArgs(object droppedObject,
            Component droppedOn,
            Vector2 mousePosition,
            IReadOnlyList<object> droppedObjects = null)
        {
            this.droppedObject = droppedObject;
            // Without a list, droppedObjects holds exactly droppedObject, even when that is null,
            // so the list itself is never null.
            this.droppedObjects = droppedObjects ?? new[] { droppedObject };
            this.droppedOn = droppedOn;
            this.mousePosition = mousePosition;
        }
    }

    public interface IHandleBrowserDrop
    {
        /// <summary>
        ///     Interface strictly for objects that expect to handle dropped objects that came from the NVFS filesystem.
        ///     This is meant to help distinguish import and export behaviors, and any subsequent functionality that might be
        ///     desired based on the drops.
        /// </summary>
        void OnBrowserDrop(DropArgs dropArgs);
    }
}
