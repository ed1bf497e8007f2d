/*
 * Pairs success and failure callbacks with validators; EventManager.TriggerEvent runs the
 * validators to choose which callback fires.
 */
using System;

namespace ValdeDor.Common.Manager.Event
{
    public struct EventListenerResponder
    {
        public Action<object> ActionOnSuccess;
        public Action<object> ActionOnFailure;
        public ValidatorBase[] Validators;
    }
}
