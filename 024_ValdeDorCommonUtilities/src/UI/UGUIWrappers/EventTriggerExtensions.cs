/*
 * Lets code subscribe to and unsubscribe from an EventTrigger by event type, and creates the entry
 * for that type on first use.
 */
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace ValdeDor.Common.Utilities.UI.UGUIWrappers
{
    public static class EventTriggerExtensions
    {
        public static EventTrigger.Entry GetEntry(this EventTrigger eventTrigger, EventTriggerType triggerType)
        {
            // Takes the first entry of this type, or creates and appends one, so the returned
            // entry is never null.
            EventTrigger.Entry entry = eventTrigger.triggers.Find((t) => t.eventID == triggerType);
            if (entry == null)
            {
                entry = new EventTrigger.Entry();
                entry.eventID = triggerType;
                eventTrigger.triggers.Add(entry);
            }
            return entry;
        }

        public static void AddListener(this EventTrigger eventTrigger, EventTriggerType triggerType, UnityAction<BaseEventData> action)
        {
            eventTrigger.GetEntry(triggerType).callback.AddListener(action);
        }

        public static void RemoveListener(this EventTrigger eventTrigger, EventTriggerType triggerType, UnityAction<BaseEventData> action)
        {
            // Removing a listener also creates an empty entry when none existed.
            eventTrigger.GetEntry(triggerType).callback.RemoveListener(action);
        }
    }
}
