using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ValdeDor.Common.Architecture.Behaviors
{
    /// <summary>
    /// One run of behaviors (a play session). Work that outlives the call that started it (delays,
    /// tweens, async clones) captures the session's token and context, so it can be dropped when
    /// the session ends and be routed as the step that started it.
    /// </summary>
    public static class BehaviorExecutionSession
    {
        private static CancellationTokenSource _cancellation = new CancellationTokenSource();
        private static readonly List<Task> _trackedTasks = new List<Task>();

        private static Guid _resolverRunId;
        private static Func<BehaviorExecutionContext> _contextResolver;

        /// <summary>
        /// Contexts restored by a deferred output while it dispatches; the innermost wins.
        /// </summary>
        private static readonly Stack<BehaviorExecutionContext> _restoredContexts = new Stack<BehaviorExecutionContext>();

        /// <summary>
        /// Starts a new session. Work captured before it belongs to the previous session and is
        /// cancelled.
        /// </summary>
        public static void Begin()
        {
            _cancellation.Cancel();
            _cancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Cancels the session and waits for all tracked work to finish. The next captures get a
        /// fresh token.
        /// </summary>
        public static async Task CancelAndDrainAsync()
        {
            _cancellation.Cancel();
            Task[] pending;
            lock (_trackedTasks)
            {
                pending = _trackedTasks.ToArray();
            }

            await Task.WhenAll(pending);
            _cancellation = new CancellationTokenSource();
        }

        public static CancellationToken CaptureToken()
        {
            return _cancellation.Token;
        }

        public static BehaviorExecutionContext CaptureContext()
        {
            if (_restoredContexts.Count > 0)
            {
                return _restoredContexts.Peek();
            }

            return _contextResolver?.Invoke() ?? default;
        }

        /// <summary>
        /// Runs asynchronous behavior work under the session's token. Cancellation ends it quietly;
        /// any other failure is logged.
        /// </summary>
        public static void RunTracked(Func<CancellationToken, Task> work)
        {
            Task task;
            try
            {
                task = work(_cancellation.Token);
            }
            catch (Exception exception)
            {
                task = Task.FromException(exception);
            }

            Task tracked = Track(task);
            lock (_trackedTasks)
            {
                _trackedTasks.Add(tracked);
            }

            tracked.ContinueWith(finished =>
            {
                lock (_trackedTasks)
                {
                    _trackedTasks.Remove(finished);
                }
            }, TaskScheduler.Default);
        }

        public static void SetContextResolver(Guid runId, Func<BehaviorExecutionContext> resolver)
        {
            _resolverRunId = runId;
            _contextResolver = resolver;
        }

        /// <summary>
        /// Clears the resolver only if it still belongs to the given run.
        /// </summary>
        public static void ClearContextResolver(Guid runId)
        {
            if (_resolverRunId != runId)
            {
                return;
            }

            _resolverRunId = Guid.Empty;
            _contextResolver = null;
        }

        /// <summary>
        /// Runs an action with a captured context as the current one, so outputs fired late are
        /// seen in the context they were started in.
        /// </summary>
        internal static void RunInContext(BehaviorExecutionContext context, Action action)
        {
            _restoredContexts.Push(context);
            try
            {
                action();
            }
            finally
            {
                _restoredContexts.Pop();
            }
        }

        private static async Task Track(Task task)
        {
            try
            {
                await task;
            }
            catch (OperationCanceledException)
            {
                // The session ended while the work ran.
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
