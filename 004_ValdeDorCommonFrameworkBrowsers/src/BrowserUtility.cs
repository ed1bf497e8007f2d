/*
 * Handles previews dropped from the browser by loading them as sparks or maps and placing them in
 * the shared asset cache. TryLoadSpark and TryLoadMap return at once and the load itself runs
 * asynchronously. In authoring state the load is wrapped by RunAuthoringImport, which keeps each
 * import's task in a locked set so callers can poll HasPendingAuthoringImports or await
 * DrainAuthoringImportsAsync. Authoring imports capture the loaded book, selected chapter and drop
 * target before awaiting, check them again afterwards, and discard the loaded asset if any of them
 * changed. Failed loads are logged, and in authoring they are rethrown so the tracked task faults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Manager.Utilities;
using ValdeDor.Common.Utilities;
using Constants = ValdeDor.Common.Utilities.Constants;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using UnityEngine;

namespace ValdeDor.Common.Framework.Browsers
{
    public static class BrowserUtility
    {
        /// <summary>
        /// Guards s_pendingAuthoringImports, which is read by the property and drain callers and
        /// changed from import continuations.
        /// </summary>
        private static readonly object s_authoringImportsLock = new();
        /// <summary>
        /// Holds the completion tasks of imports started by RunAuthoringImport. Each task is added
        /// before its operation starts and removed in its finally block, so a count of zero means
        /// no import is in flight.
        /// </summary>
        private static readonly HashSet<Task> s_pendingAuthoringImports = new();

        /// <summary>
        ///     Whether any authoring import is still running.
        /// </summary>
        public static bool HasPendingAuthoringImports
        {
            get
            {
                lock (s_authoringImportsLock)
                    return s_pendingAuthoringImports.Count > 0;
            }
        }

        /// <summary>
        ///     Authoring drops are blocked while authoring is transitioning into or out of play mode.
        /// </summary>
        public static bool AuthoringDropsBlocked
        {
            get
            {
                StateData state = Singleton<StateData>.Instance;
                // Both conditions must hold, so outside authoring state a play mode transition
                // never blocks drops.
                return state.CurrentState == Constants.SystemState.Authoring
                       && state.PlayModeTransitioning;
            }
        }

        /// <summary>
        ///     Waits for every authoring import queued before this call.
        /// </summary>
        public static Task DrainAuthoringImportsAsync()
        {
            // Copies the set under the lock so Task.WhenAll gets a fixed snapshot. Imports queued
            // after this point are not awaited, an empty set gives an already completed task, and
            // the result faults if any snapshotted import failed.
            Task[] tasks;
            lock (s_authoringImportsLock)
                tasks = s_pendingAuthoringImports.ToArray();

            return Task.WhenAll(tasks);
        }

        /// <summary>
        /// Starts an authoring import without waiting for it. The tracking task is registered
        /// before the operation runs, so a drain issued right after this call already includes it,
        /// and the import's outcome is only visible through that task.
        /// </summary>
        public static void RunAuthoringImport(Func<Task> operation)
        {
            if (operation == null)
                throw new ArgumentNullException(nameof(operation));

            // Waiters on this task have their continuations queued instead of run inline inside
            // TrySetResult or TrySetException on the completing thread.
            TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (s_authoringImportsLock)
                s_pendingAuthoringImports.Add(completion.Task);

            _ = CompleteAuthoringImportAsync(operation, completion);
        }

        private static async Task CompleteAuthoringImportAsync(
            Func<Task> operation,
            TaskCompletionSource<bool> completion)
        {
            try
            {
                await operation();
                completion.TrySetResult(true);
            }
            catch (Exception exception)
            {
                // The exception is both logged here and stored on the tracking task, so callers of
                // DrainAuthoringImportsAsync see the failure too.
                Debug.LogException(exception);
                completion.TrySetException(exception);
                // Reading Task.Exception marks the fault as observed, so if nobody awaits the
                // task, TaskScheduler.UnobservedTaskException is not raised when it is collected.
                _ = completion.Task.Exception;
            }
            finally
            {
                // Removing in finally keeps the set from growing even when the operation throws.
                lock (s_authoringImportsLock)
                    s_pendingAuthoringImports.Remove(completion.Task);
            }
        }

        /// <summary>
        /// Accepts a dropped Preview as a spark of type T or a subclass of it. Returns true when
        /// the drop is taken, which includes silently swallowing it while authoring drops are
        /// blocked. Returns false when the object is not a Preview or no matching type is found.
        /// The load finishes later.
        /// </summary>
        public static bool TryLoadSpark<T>(this DropArgs args, Action<Spark> sparkCreatedCallback = null) where T : Spark
        {
            if (AuthoringDropsBlocked)
                return true;

            if (args.droppedObject is not Preview preview)
                return false;

            // First looks for the type among already loaded ValdeDor assemblies. Only when none
            // matches is the package itself admitted, extracted and searched.
            if (!CheckForKnownType(preview.Metadata.Type, out Type sparkType))
            {
                if (!TryGetType(preview.FilePath, preview.Metadata.Type, out sparkType))
                    return false;

                if (!sparkType.IsSubclassOf(typeof(T)))
                    return false;
            }

            // Needed for the known-type path, which skipped the subclass check above; this check
            // also accepts exactly T.
            if (sparkType == null || (sparkType != typeof(T) && !sparkType.IsSubclassOf(typeof(T))))
                return false;

            // Authoring loads are tracked so they can be drained. Outside authoring the task is
            // discarded, and LoadSparkAsync reports its own failures.
            if (Singleton<StateData>.Instance.CurrentState == Constants.SystemState.Authoring)
                RunAuthoringImport(() => LoadSparkAsync(preview, args, sparkCreatedCallback));
            else
                _ = LoadSparkAsync(preview, args, sparkCreatedCallback);
            return true;
        }

        /// <summary>
        /// Loads the spark behind a loading dialog, adds it to the cache, invokes the callback and
        /// records an undo step. The installed flag separates two kinds of failure: those before
        /// the spark was handed over, which detach and destroy it, and those afterwards such as
        /// recording undo, which keep it and show a different message.
        /// </summary>
        private static async Task LoadSparkAsync(
            Preview preview,
            DropArgs args,
            Action<Spark> sparkCreatedCallback)
        {
            string displayName = preview.Metadata.Name;
            // These values are captured before awaiting, so the checks after the load compare
            // against the state at drop time.
            bool isAuthoring = Singleton<StateData>.Instance.CurrentState == Constants.SystemState.Authoring;
            AssetCache cache = Singleton<StateManager>.Instance.Assets;
            Book originBook = cache.LoadedBook;
            Chapter originChapter = cache.SelectedChapter;
            Component dropTarget = args.droppedOn;
            // Unity's overloaded equality makes a destroyed component compare equal to null. This
            // flag records whether a target existed at all, so EnsureDropTargetIsAlive can tell
            // "no target" apart from "target destroyed".
            bool hadDropTarget = dropTarget != null;

            ModalDialog dialog = null;
            Spark spark = null;
            Exception exception = null;
            bool installed = false;
            try
            {
                dialog = ModalDialogManager.Instance.ShowDialog("Loading spark...");
                spark = await AssetLoader.LoadSpark(new Spark.BundledAssetInfo(
                    Path.GetFileName(preview.FilePath),
                    preview.FilePath,
                    "Spark"));
                if (spark == null)
                    throw new InvalidOperationException($"Loading Spark '{displayName}' returned no Spark.");

                if (isAuthoring)
                {
                    EnsureImportDestinationIsCurrent(cache, originBook, originChapter);
                    EnsureDropTargetIsAlive(dropTarget, hadDropTarget);
                }

                cache.LoadedSparks.Add(spark);
                sparkCreatedCallback?.Invoke(spark);
                installed = true;
                UndoManager.RecordChange("Spawn Object", new SparkCreateCommand(spark, isDone: true));
            }
            catch (Exception caught)
            {
                exception = caught;
                LogUtility.LogException(caught);
                if (spark != null && !installed)
                {
                    // Each cleanup step has its own try, so a failure while detaching still lets
                    // Destroy run.
                    try { spark.ContainedIn?.RemoveFromContainer(spark); }
                    catch (Exception removeException) { LogUtility.LogException(removeException); }
                    try { spark.Destroy(); }
                    catch (Exception destroyException) { LogUtility.LogException(destroyException); }
                }
            }
            finally
            {
                // Closing is guarded so a failure here cannot replace the load exception or skip
                // the error dialog.
                try
                {
                    if (dialog != null)
                        dialog.CloseDialog();
                }
                catch (Exception dialogException) { LogUtility.LogException(dialogException); }
            }

            if (exception != null)
            {
                try
                {
                    // The error dialog opens only after the loading dialog has been closed in
                    // finally. Its wording depends on whether the spark was already installed.
                    ModalDialogManager.Instance.ShowDialog(
                        installed ? "Could not record undo" : "Could not load spark",
                        installed
                            ? $"'{displayName}' was added, but its undo history could not be updated."
                            : $"Could not load '{displayName}'. Please try again.",
                        new List<ModalDialogButton> { new() { Text = "OK" } },
                        "Default");
                }
                catch (Exception dialogException) { LogUtility.LogException(dialogException); }
                // Rethrowing only in authoring faults the task tracked by RunAuthoringImport.
                // Outside authoring the error ends with the log and the dialog.
                if (isAuthoring)
                    throw exception;
            }
        }

        /// <summary>
        /// Scans every type in loaded assemblies whose full name starts with "ValdeDor" and takes
        /// the first whose full name ends with the given string. For example, "Foo" matches both
        /// "Bar.Foo" and "Bar.MyFoo". Returns false when nothing matches.
        /// </summary>
        private static bool CheckForKnownType(string typenamespace, out Type type)
        {
            type = null;

            System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith("ValdeDor")).ToArray();
            foreach (System.Reflection.Assembly assembly in assemblies)
            {
                Type[] types = assembly.GetTypes();
                foreach (Type localType in types)
                {
                    if (string.IsNullOrEmpty(localType.FullName)
                        || !localType.FullName.EndsWith(typenamespace))
                        continue;

                    type = assembly.GetType(localType.FullName!);
                    if (type == null)
                    {
                        LogUtility.LogError($"Invalid spark type detected: {typenamespace}");
                        break;
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Admits the package file first, logging and returning false if admission fails. It then
        /// extracts the archive and loads each extracted .dll except Assembly-CSharp.dll, returning
        /// the first match for the exact full type name. A load error on any library ends the
        /// search with false.
        /// </summary>
        private static bool TryGetType(string filePath, string typename, out Type type)
        {
            type = null;

            PackageAdmissionResult admission = PackageAdmissionService.Admit(filePath);
            if (!admission.IsSuccess)
            {
                PackageAdmissionService.LogFailure(filePath, admission);
                return false;
            }

            ZipReader reader = new(filePath);
            List<FileInfo> extracted = reader
                .Extract()
                .ToList();
            IEnumerable<FileInfo> libraries = extracted
                .Where(x => x.Extension == ".dll");
            foreach (FileInfo library in libraries)
            {
                if (library.Name == "Assembly-CSharp.dll")
                    continue;

                try
                {
                    System.Reflection.Assembly assemblyCSharp
                        = System.Reflection.Assembly.LoadFrom(library.FullName);

                    type = assemblyCSharp.GetType(typename);
                    if (type != null)
                        break;
                }
                catch (Exception exception)
                {
                    LogUtility.LogError($"Error while trying to load assembly {library.Name}:\n{exception.Message}");
                    return false;
                }
            }

            return type != null;
        }

        /// <summary>
        ///     Asynchronously load a dropped map
        /// </summary>
        /// <param name="args">The drop holding the map preview</param>
        /// <param name="mapCreatedCallback">Invoked with the loaded map</param>
        /// <returns>True if the drop was handled</returns>
        public static bool TryLoadMap(DropArgs args, Action<Map> mapCreatedCallback = null)
        {
            if (AuthoringDropsBlocked)
                return true;

            if (args.droppedObject is not Preview preview)
                return false;
            // This is a substring test, so any metadata type containing "Map" passes.
            if (!preview.Metadata.Type.Contains("Map"))
                return false;

            Spark.BundledAssetInfo mapInfo = new(Path.GetFileName(preview.FilePath), preview.FilePath, "Map");

            // Outside authoring, the callback overload of LoadMap is used and the map replaces
            // cache.Map with no destination checks and no import tracking.
            if (Singleton<StateData>.Instance.CurrentState != Constants.SystemState.Authoring)
            {
                ModalDialog dialog = ModalDialogManager.Instance.ShowDialog("Loading map...");
                AssetLoader.LoadMap(mapInfo, map =>
                {
                    Singleton<StateManager>.Instance.Assets.Map = map;
                    mapCreatedCallback?.Invoke(map);

                    dialog.CloseDialog();
                }, true);
                return true;
            }

            // Captured before the import starts, so the checks after loading compare against the
            // state at drop time.
            AssetCache cache = Singleton<StateManager>.Instance.Assets;
            Book originBook = cache.LoadedBook;
            Chapter originChapter = cache.SelectedChapter;
            Component dropTarget = args.droppedOn;
            bool hadDropTarget = dropTarget != null;
            RunAuthoringImport(async () =>
            {
                ModalDialog dialog = null;
                Map map = null;
                bool installed = false;
                try
                {
                    dialog = ModalDialogManager.Instance.ShowDialog("Loading map...");
                    map = await AssetLoader.LoadMap(mapInfo);
                    if (map == null)
                        throw new InvalidOperationException($"Failed to load Map at path: {mapInfo}");

                    // These checks run after the await. If the user switched book or chapter, or
                    // the target was destroyed in the meantime, the throw reaches the catch below,
                    // which destroys the unused map.
                    EnsureImportDestinationIsCurrent(cache, originBook, originChapter);
                    EnsureDropTargetIsAlive(dropTarget, hadDropTarget);
                    cache.Map = map;
                    installed = true;
                    mapCreatedCallback?.Invoke(map);
                }
                catch
                {
                    if (!installed)
                        DestroyUninstalledAsset(map);
                    // Rethrown so the tracked import task faults. On this path RunAuthoringImport
                    // only logs the failure and shows no error dialog.
                    throw;
                }
                finally
                {
                    if (dialog != null)
                        dialog.CloseDialog();
                }
            });
            return true;
        }

        /// <summary>
        /// Throws unless both captured objects are still valid and are the same instances the cache
        /// now holds. A null book or chapter at drop time therefore always fails an authoring
        /// import.
        /// </summary>
        private static void EnsureImportDestinationIsCurrent(AssetCache cache, Book originBook, Chapter originChapter)
        {
            if (originBook == null
                || !originBook.IsValid
                || originChapter == null
                || !originChapter.IsValid
                || !ReferenceEquals(cache.LoadedBook, originBook)
                || !ReferenceEquals(cache.SelectedChapter, originChapter))
            {
                throw new InvalidOperationException(
                    "The selected book or chapter changed before the dropped asset finished loading.");
            }
        }

        private static void DestroyUninstalledAsset(Asset asset)
        {
            // Skips null and already invalid assets, so it can run even when the load returned
            // nothing.
            if (asset != null && asset.IsValid)
                asset.Destroy();
        }

        private static void EnsureDropTargetIsAlive(Component dropTarget, bool hadDropTarget)
        {
            if (hadDropTarget && dropTarget == null)
                throw new InvalidOperationException(
                    "The authoring drop target was destroyed before the asset finished loading.");
        }
    }
}
