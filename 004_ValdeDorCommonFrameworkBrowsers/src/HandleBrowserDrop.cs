/*
 * Forwards a browser drop to a UnityEvent set up in the inspector, passing on the dropped Preview.
 */
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Events;

namespace ValdeDor.Common.Framework.Browsers
{
    public class HandleBrowserDrop : MonoBehaviour, IHandleBrowserDrop
    {
        public UnityEvent<Preview> OnBrowserDropped;

        public void OnBrowserDrop(DropArgs args)
        {   
            // Any other dropped object is logged as an error and not forwarded. If the event is
            // unassigned, the invoke is skipped.
            if (args.droppedObject is not Preview preview)
            {
                LogUtility.LogError("Cannot handle drop of non-preview object.");
                return;
            }
            
            OnBrowserDropped?.Invoke(preview);
        }
    }
}
