/*
 * Base for payload checks; EventManager collects each non-blank error message for the failure
 * callback.
 */
namespace ValdeDor.Common.Manager.Event
{
    public abstract class ValidatorBase
    {
        public abstract bool IsPayloadValid(object payloadObj, out string errorMessage);
    }
}
