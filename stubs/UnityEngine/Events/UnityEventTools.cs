// Stand-in for UnityEditor.Events.UnityEventTools (Unity is not available here): how a prefab, built
// in code, gets the persistent listeners its file would hold.
using UnityEngine.Events;

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        /// <summary>A listener that calls a method taking none of the event's arguments.</summary>
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) => unityEvent.AddVoid(call);
    }
}
