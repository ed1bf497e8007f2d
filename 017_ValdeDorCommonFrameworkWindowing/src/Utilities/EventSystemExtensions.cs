/*
 * Extension that reports whether the event system has a selected object which lacks a
 * PanelMetadata component; it returns false when nothing is selected.
 */
using ValdeDor.Common.Framework.Windowing.Generic;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Framework.Windowing.Utilities
{
    public static class EventSystemExtensions
    {
        public static bool IsNonPanelControlSelected(this EventSystem eventSystem)
        {
            return eventSystem.currentSelectedGameObject != null
                &&
                    eventSystem.currentSelectedGameObject.GetComponent<PanelMetadata>() == null;
        }
    }
}
