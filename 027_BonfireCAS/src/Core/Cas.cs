/*
 * Holds the process-wide CAS state: a lazily created local store, one shared index, and a one-time
 * index initialization result with its waiting callbacks. CreateDefault fixes the store first,
 * since a supplied store can be set only once, and then builds a resolver from an HTTP object
 * client, a SHA-256 verifier and the resolved index. When no index is injected, an in-memory index
 * is wrapped so that its operations wait on a background rebuild from the store. The outcome of
 * that rebuild is published once to registered callbacks, and callbacks registered after
 * publication run at once with the stored result. Shared fields are changed only under _sync, and
 * callbacks are always invoked outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Index;
using Bonfire.CAS.Internal;
using Bonfire.CAS.Storage;
using Bonfire.CAS.Transport;

namespace Bonfire.CAS.Core
{
    public static class Cas
    {
        /// <summary>
        /// Set from the platform default when the store is created lazily, or from a
        /// FileSystemStore override's RootDirectory. For other overrides it keeps any earlier
        /// value, or else becomes empty.
        /// </summary>
        private static string _rootPath;

        private static ILocalStore? _store;
        private static ICasIndex? _index = null;
        /// <summary>
        /// True once a caller-supplied store is in place. A later, different override throws, while
        /// passing the same instance again is accepted.
        /// </summary>
        private static bool _hasStoreOverride;

        private static readonly object _sync = new object();
        private static Task<IndexInitializationResult>? _inMemoryInitializationTask;
        /// <summary>
        /// Guards publication: only the first result published is kept, and later publications
        /// return early.
        /// </summary>
        private static bool _hasInitializationResult;
        private static IndexInitializationResult _initializationResult;
        /// <summary>
        /// Callbacks waiting for the first result; the list is emptied when that result is
        /// published.
        /// </summary>
        private static readonly List<Action<IndexInitializationResult>> _initializationCallbacks = new();

        public static string RootPath
        {
            get
            {
                lock (_sync)
                {
                    // Creating the store here also fills _rootPath, so the getter returns an empty
                    // string rather than null when no path is known.
                    EnsureStoreLocked();

                    return _rootPath ?? string.Empty;
                }
            }
        }

        public static ILocalStore Store
        {
            get
            {
                lock (_sync)
                {
                    EnsureStoreLocked();
                    return _store!;
                }
            }
        }

        /// <summary>
        /// Read without taking the lock. It stays null until CreateDefault or RebuildIndex has
        /// resolved an index.
        /// </summary>
        public static ICasIndex? Index => _index;

        public static ICasResolver CreateDefault(Func<CasUri, Uri> cdnMapper)
            => CreateDefault(cdnMapper, null, null);

        public static ICasResolver CreateDefault(Func<CasUri, Uri> cdnMapper, IRequestAuthorizer? requestAuthorizer)
            => CreateDefault(cdnMapper, requestAuthorizer, null);

        public static ICasResolver CreateDefault(Func<CasUri, Uri> cdnMapper, IRequestAuthorizer? requestAuthorizer, ICasIndex? index)
            => CreateDefault(cdnMapper, requestAuthorizer, index, null);
        
        /// <summary>
        /// The override is applied before EnsureStoreLocked, so no default FileSystemStore is
        /// created when a store is supplied. If a default store already exists, the first override
        /// simply replaces it.
        /// </summary>
        public static ICasResolver CreateDefault(Func<CasUri, Uri> cdnMapper, IRequestAuthorizer? requestAuthorizer, ICasIndex? index, ILocalStore localStore)
        {
            if (cdnMapper == null)
                throw new ArgumentNullException(nameof(cdnMapper));

            lock (_sync)
            {
                ConfigureStoreLocked(localStore);
                EnsureStoreLocked();
            }

            var objectStoreClient = new HttpObjectStoreClient(CasHttp.Client, cdnMapper, requestAuthorizer);
            var integrityVerifier = new Sha256IntegrityVerifier();
            // ResolveIndex may start the background rebuild, which reads _store, so the store must
            // already be fixed above.
            var resolvedIndex = ResolveIndex(index);

            return new CasResolver(_store!, objectStoreClient, integrityVerifier, resolvedIndex);
        }

        public static void RegisterIndexInitializedCallback(Action<IndexInitializationResult> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            // The decision is made under the lock and the callback is invoked after the lock is
            // released, so a slow callback never holds _sync.
            bool invokeImmediately = false;
            IndexInitializationResult result = default;

            lock (_sync)
            {
                if (_hasInitializationResult)
                {
                    invokeImmediately = true;
                    result = _initializationResult;
                }
                else
                {
                    // Queued callbacks run later from PublishInitializationResult, on whichever
                    // thread publishes: either the background rebuild or a CreateDefault caller
                    // that injected an index.
                    _initializationCallbacks.Add(callback);
                }
            }

            if (!invokeImmediately)
                return;

            TryInvokeCallback(callback, result);
        }

        /// <summary>
        /// Rebuilds the index by scanning available sources and updating the index accordingly.
        /// Rebuild-only operation; no validation or other side effects.
        /// </summary>
        public static async Task<bool> RebuildIndex()
        {
            ICasIndex? index;
            lock (_sync)
            {
                EnsureStoreLocked();
                index = _index;
                // With no index yet, the same initializing wrapper that CreateDefault would create
                // is installed. The rebuild below then goes through that wrapper, so its first
                // record waits for the background initialization to finish.
                if (index == null)
                {
                    var inner = new InMemoryCasIndex();
                    StartInMemoryInitializationLocked(inner);
                    index = _index;
                }
            }

            var rebuilder = new CasIndexRebuilder(_store!, index);
            // Yields false instead of throwing when the rebuild fails, because CasIndexRebuilder
            // catches its own exceptions.
            return await rebuilder.RebuildAsync().ConfigureAwait(false);
        }
        
        private static void EnsureStoreLocked()
        {
            // Only the first call creates a FileSystemStore, at the root from PlatformPaths. The
            // store's constructor creates that directory.
            if (_store != null)
                return;
         
            _rootPath = PlatformPaths.GetMachineStoreRoot();
            _store    = new FileSystemStore(_rootPath);
        }

        private static void ConfigureStoreLocked(ILocalStore? localStoreOverride)
        {
            if (localStoreOverride == null)
                return;

            // ReferenceEquals lets the same instance be passed on every CreateDefault call without
            // throwing.
            if (_hasStoreOverride && !ReferenceEquals(_store, localStoreOverride))
                throw new InvalidOperationException("CAS store has already been configured and cannot be changed at runtime.");

            _store = localStoreOverride;
            _hasStoreOverride = true;

            if (localStoreOverride is FileSystemStore fsStore)
            {
                _rootPath = fsStore.RootDirectory;
                return;
            }

            _rootPath ??= string.Empty;
        }

        private static ICasIndex ResolveIndex(ICasIndex? injectedIndex)
        {
            bool invokeCallback = false;
            IndexInitializationResult callbackResult = default;
            ICasIndex resolvedIndex;

            lock (_sync)
            {
                // An injected index replaces any current one, including an in-memory wrapper whose
                // rebuild is still running.
                if (injectedIndex != null)
                {
                    _index = injectedIndex;

                    // An injected index counts as ready, so Success(false) is published unless a
                    // result already exists. Publication happens after the lock is released.
                    if (!_hasInitializationResult)
                    {
                        invokeCallback = true;
                        callbackResult = IndexInitializationResult.Success(false);
                    }

                    resolvedIndex = _index;
                }
                else
                {
                    if (_index != null)
                    {
                        resolvedIndex = _index;
                    }
                    else
                    {
                        var inner = new InMemoryCasIndex();
                        StartInMemoryInitializationLocked(inner);
                        // _index is non-null here because StartInMemoryInitializationLocked has
                        // just set it while it was null.
                        resolvedIndex = _index!;
                    }
                }
            }

            if (invokeCallback)
            {
                PublishInitializationResult(callbackResult);
            }

            return resolvedIndex;
        }

        private static void StartInMemoryInitializationLocked(InMemoryCasIndex inner)
        {
            // Register the initializing wrapper synchronously so any
            // operations wait on init.
            if (_index != null)
                return;

            // Task.Run moves the rebuild off the caller's thread; the rebuild reads _store, which
            // every caller has ensured beforehand.
            var task = Task.Run(() => InitializeInMemoryIndexAsync(inner));
            _inMemoryInitializationTask = task;
            // The inner index is reachable only through the wrapper, so outside callers cannot
            // reach it until initialization has finished.
            _index = new InitializingCasIndex(inner, task);
        }

        private static async Task<IndexInitializationResult> InitializeInMemoryIndexAsync(InMemoryCasIndex inner)
        {
            IndexInitializationResult result;

            try
            {
                // The raw inner index is rebuilt rather than the wrapper, because the wrapper's
                // operations wait on this very task and would never complete.
                var rebuilder = new CasIndexRebuilder(_store!, inner);
                var ok = await rebuilder.RebuildAsync().ConfigureAwait(false);

                // A false return from the rebuilder becomes a Failure holding an
                // InvalidOperationException. A true return is marked as rebuilt from disk.
                result = ok
                    ? IndexInitializationResult.Success(true)
                    : IndexInitializationResult.Failure(new InvalidOperationException("CAS index rebuild returned false."));
            }
            catch (Exception ex)
            {
                result = IndexInitializationResult.Failure(ex);
            }

            // Publishing happens before this task completes, so queued callbacks have already run
            // when operations waiting on the wrapper resume.
            PublishInitializationResult(result);

            return result;
        }

        private static void PublishInitializationResult(IndexInitializationResult result)
        {
            Action<IndexInitializationResult>[] callbacksSnapshot;
            lock (_sync)
            {
                // A second result is dropped here, for example an in-memory rebuild that finishes
                // after an injected index has already published Success(false).
                if (_hasInitializationResult)
                    return;

                _hasInitializationResult = true;
                _initializationResult = result;
                // The callbacks are copied and the list cleared under the lock; they then run
                // outside it, in registration order.
                callbacksSnapshot = _initializationCallbacks.ToArray();
                _initializationCallbacks.Clear();
            }

            for (int i = 0; i < callbacksSnapshot.Length; i++)
            {
                TryInvokeCallback(callbacksSnapshot[i], result);
            }
        }

        private static void TryInvokeCallback(Action<IndexInitializationResult> callback, IndexInitializationResult result)
        {
            try
            {
                callback(result);
            }
            catch
            {
                // Callback faults must not break initialization flow.
            }
        }
    }
}
