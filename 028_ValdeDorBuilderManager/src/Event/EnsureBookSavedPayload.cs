/*
 * Bundles a completion callback that takes a bool with a force-save flag; both are set once at
 * construction, and the flag defaults to false.
 */
using System;

namespace ValdeDor.Builder.Manager.Event
{
    public sealed class EnsureBookSavedPayload
    {
        public Action<bool> OnCompleted { get; }
        public bool ForceSave { get; }

        public EnsureBookSavedPayload(Action<bool> onCompleted, bool forceSave = false)
        {
            OnCompleted = onCompleted;
            ForceSave = forceSave;
        }
    }
}
