using System;

namespace ValdeDor.Common.Utilities.ExtensionMethods
{
    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Calls every handler in turn; one that throws is logged and the rest still run.
        /// </summary>
        public static void InvokeSafely<T>(this EventHandler<T> handler, object sender, T args)
        {
            if (handler == null)
            {
                return;
            }

            foreach (EventHandler<T> single in handler.GetInvocationList())
            {
                try
                {
                    single(sender, args);
                }
                catch (Exception ex)
                {
                    LogUtility.LogException(ex);
                }
            }
        }
    }
}
