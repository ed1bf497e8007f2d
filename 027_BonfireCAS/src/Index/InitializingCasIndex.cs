/*
 * Defines the outcome of index initialization and a wrapper that makes every index operation wait
 * for an initialization task before delegating to the inner index. Once the task has completed,
 * each call re-awaits it and then passes straight through; a faulted task rethrows its exception
 * on every call. Awaiting does not inspect the IndexInitializationResult value, so a Failure
 * result still lets operations proceed on whatever the inner index holds. While a call is waiting,
 * its cancellation token ends the wait for that call alone and leaves initialization running.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;

namespace Bonfire.CAS.Index
{
    public readonly struct IndexInitializationResult
    {
        public bool IsSuccess { get; }
        /// <summary>
        /// True only for Success(true); Cas publishes an injected index as Success(false).
        /// </summary>
        public bool WasRebuiltFromDisk { get; }
        /// <summary>
        /// Null for every successful result.
        /// </summary>
        public Exception? Exception { get; }

        private IndexInitializationResult(bool isSuccess, bool wasRebuiltFromDisk, Exception? exception)
        {
            IsSuccess = isSuccess;
            WasRebuiltFromDisk = wasRebuiltFromDisk;
            Exception = exception;
        }

        public static IndexInitializationResult Success(bool wasRebuiltFromDisk)
            => new IndexInitializationResult(true, wasRebuiltFromDisk, null);

        /// <summary>
        /// A failure is never marked as rebuilt from disk.
        /// </summary>
        public static IndexInitializationResult Failure(Exception exception)
            => new IndexInitializationResult(false, false, exception);
    }

    /// <summary>
    /// Wraps an inner index and delays all operations until asynchronous initialization (e.g., rebuild from disk) completes.
    /// </summary>
    internal sealed class InitializingCasIndex : ICasIndex
    {
        private readonly ICasIndex _inner;
        private readonly Task<IndexInitializationResult> _initializationTask;

        public InitializingCasIndex(ICasIndex inner, Task<IndexInitializationResult> initializationTask)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _initializationTask = initializationTask ?? throw new ArgumentNullException(nameof(initializationTask));
        }

        public async Task RecordAddAsync(CasUri uri, long sizeBytes, CancellationToken ct = default)
        {
            await EnsureInitializedAsync(ct).ConfigureAwait(false);
            await _inner.RecordAddAsync(uri, sizeBytes, ct).ConfigureAwait(false);
        }

        public async Task RecordTouchAsync(CasUri uri, DateTime utcNow, CancellationToken ct = default)
        {
            await EnsureInitializedAsync(ct).ConfigureAwait(false);
            await _inner.RecordTouchAsync(uri, utcNow, ct).ConfigureAwait(false);
        }

        public async Task<bool> IsPinnedAsync(CasUri uri, CancellationToken ct = default)
        {
            await EnsureInitializedAsync(ct).ConfigureAwait(false);
            return await _inner.IsPinnedAsync(uri, ct).ConfigureAwait(false);
        }

        public async Task PinAsync(CasUri uri, CancellationToken ct = default)
        {
            await EnsureInitializedAsync(ct).ConfigureAwait(false);
            await _inner.PinAsync(uri, ct).ConfigureAwait(false);
        }

        public async Task UnpinAsync(CasUri uri, CancellationToken ct = default)
        {
            await EnsureInitializedAsync(ct).ConfigureAwait(false);
            await _inner.UnpinAsync(uri, ct).ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<CasIndexEntry>> GetAllAsync(CancellationToken ct)
        {
            await EnsureInitializedAsync(ct).ConfigureAwait(false);
            return await _inner.GetAllAsync(ct).ConfigureAwait(false);
        }

        public async Task RecordRemoveAsync(CasUri uri, CancellationToken ct)
        {
            await EnsureInitializedAsync(ct).ConfigureAwait(false);
            await _inner.RecordRemoveAsync(uri, ct).ConfigureAwait(false);
        }

        private async Task EnsureInitializedAsync(CancellationToken ct)
        {
            // This fast path skips registering with the token. Awaiting a completed task still
            // rethrows its fault.
            if (_initializationTask.IsCompleted)
            {
                await _initializationTask.ConfigureAwait(false);
                return;
            }

            await AwaitWithCancellationAsync(_initializationTask, ct).ConfigureAwait(false);
        }

        private static async Task AwaitWithCancellationAsync(Task task, CancellationToken ct)
        {
            if (task.IsCompleted)
            {
                await task.ConfigureAwait(false);
                return;
            }

            // RunContinuationsAsynchronously keeps the waiting code from resuming inline on the
            // thread that triggers cancellation.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // If the token is already cancelled, Register runs the callback at once. Disposing the
            // registration after the wait detaches the callback, so a later cancel has no effect.
            using (ct.Register(static state =>
            {
                var completion = (TaskCompletionSource<bool>)state!;
                completion.TrySetResult(true);
            }, tcs))
            {
                var completed = await Task.WhenAny(task, tcs.Task).ConfigureAwait(false);
                // When the token wins the race, the initialization keeps running; only this caller
                // receives an OperationCanceledException.
                if (!ReferenceEquals(completed, task))
                    throw new OperationCanceledException(ct);
            }

            // Awaiting the finished task again surfaces its exception, which Task.WhenAny does not
            // rethrow.
            await task.ConfigureAwait(false);
        }
    }
}
