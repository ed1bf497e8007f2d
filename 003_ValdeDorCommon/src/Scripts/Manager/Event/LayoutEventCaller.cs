/*
 * Parses a string from a UI event case-insensitively into CommonEventCatalog and triggers it with
 * no payload; names that do not match are ignored.
 */
using ValdeDor.Common.Manager.Event;
using System;
using UnityEngine;

namespace ValdeDor.Common.Scripts.Manager.Event
{
    public class LayoutEventCaller : MonoBehaviour
    {
        public void FireEvent(string eventName)
        {
            if (!Enum.TryParse(eventName, ignoreCase: true, out CommonEventCatalog eventType)) return;
            
            EventManager.TriggerEvent(eventType);
        }
    }
}
