using System;
using ValdeDor.Common.Architecture.Entities;

namespace ValdeDor.Common.Architecture.Behaviors
{
    /// <summary>
    /// Decides whether a behavior may run now. Without a resolver every behavior may run; the step
    /// runtime installs one so that a behavior bound to a step runs only while that step is active.
    /// </summary>
    public sealed class BehaviorExecutionGate
    {
        private static Func<IBehavior, bool> _canExecuteResolver;

        public static bool CanExecute(IBehavior behavior)
        {
            return _canExecuteResolver?.Invoke(behavior) ?? true;
        }

        public static void SetCanExecuteResolver(Func<IBehavior, bool> resolver)
        {
            _canExecuteResolver = resolver;
        }

        public static void ClearCanExecuteResolver()
        {
            _canExecuteResolver = null;
        }
    }
}
