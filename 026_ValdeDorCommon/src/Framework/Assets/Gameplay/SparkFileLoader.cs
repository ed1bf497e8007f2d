/*
 * Loads a Spark package, which is a zip file on disk, and turns it into a Spark object. It
 * resolves and admits the path, then extracts the files and requires a preview image and a
 * metadata file. From the metadata it can pick a cloud (CAS) resolver to fetch extra assets and
 * the primary actor. It builds the actor from an override, an asset bundle, glTF or CAS bytes,
 * with Kindling applied on top, and loads any bundled DLLs. It then constructs the Spark and waits
 * a bounded time for it to initialize. Actor templates are cached per Spark path while a chapter
 * is being prepared or loaded, and a generation counter lets a purge cancel imports that are still
 * running. In strict restoration, fallbacks and missing pieces throw; otherwise they are logged
 * and null is returned, and objects created along the way are destroyed, except the shared
 * fallback actor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;
using Bonfire.CAS.Storage;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Assets.CAS.Abstractions;
using ValdeDor.Common.Assets.CAS.Internal;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Data;
using UnityEngine;

namespace ValdeDor.Common.Framework.Assets.Gameplay
{
    /// <summary>
    /// Loads certain types of Spark files and packages them for use.
    /// </summary>
    internal class SparkFileLoader :
        FileLoader<SparkFileLoader, Spark>
    {
        /// <summary>
        /// Prefix for the CAS-related log lines below, so resolver and cloud-asset messages can be
        /// filtered together.
        /// </summary>
        private const string LOG_TAG = "[SparkFileLoader][CAS]";
        /// <summary>
        /// Total time in milliseconds to wait for a constructed Spark to report initialized; with
        /// TIMEOUT_STEP of 100 this allows at most 30 polls.
        /// </summary>
        private const int TIMEOUT_DURATION = 3000;
        private const int TIMEOUT_STEP = 100;
        
        /// <summary>
        /// Bumped by every purge; each cache import captures the value when it starts and compares
        /// it after its await, so a purge in between turns the finished import into an
        /// OperationCanceledException instead of a stale template.
        /// </summary>
        private int _actorCacheGeneration;
        /// <summary>
        /// The fallback actor returned to every Spark path whose import produced a fallback during
        /// strict restoration; it is shared, so callers must never destroy it, which is why
        /// DestroyUnownedActor and PurgeCache skip fallback actors.
        /// </summary>
        private GameObject _sharedFallbackActor;

        /// <summary>
        /// Actor templates are cached only while a chapter preparation is active or the asset cache
        /// is loading a chapter; at other times every glTF actor is loaded directly from its file.
        /// </summary>
        private bool ShouldUseCache =>
            ChapterPreparation.Current != null ||
            Singleton<AssetCache>.Instance.IsLoadingChapter;

        /// <summary>
        /// Inactive template actors keyed by Spark package path; callers receive clones of these,
        /// never the templates themselves.
        /// </summary>
        private readonly Dictionary<string, GameObject> _actorCacheDefinitions = new Dictionary<string, GameObject>();
        /// <summary>
        /// Imports in progress keyed by Spark path; the Lazy wrapper makes concurrent requests for
        /// the same path share one import task instead of loading the file twice.
        /// </summary>
        private readonly Dictionary<string, Lazy<Task<GameObject>>> _actorCacheImports = new Dictionary<string, Lazy<Task<GameObject>>>();
        /// <summary>
        /// Actors handed out outside a chapter preparation; PurgeCache only clears this list and
        /// does not destroy its entries.
        /// </summary>
        private readonly List<GameObject> _actorCacheInstances = new();
        /// <summary>
        /// Spark paths whose import produced the fallback actor, so later strict requests for them
        /// go straight to the shared fallback.
        /// </summary>
        private readonly HashSet<string> _fallbackActorCacheKeys = new HashSet<string>();

        /// <summary>
        /// Subscribes the purge to both the start and the end of a chapter change, so cached
        /// templates from the old chapter are dropped before and after the switch.
        /// </summary>
        public SparkFileLoader()
        {
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += PurgeCache;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeStart += PurgeCache;
        }

        /// <summary>
        /// Detaches the same handlers from the singleton when the loader is finalized.
        /// </summary>
        ~SparkFileLoader()
        {
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= PurgeCache;
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeStart -= PurgeCache;
        }

        /// <summary>
        /// The public entry point loads in non-strict mode; strictness can still be forced by an
        /// active chapter preparation.
        /// </summary>
        public override Task<Spark> Load(Spark.BundledAssetInfo fileInfoPath)
        {
            return Load(fileInfoPath, false);
        }

        /// <summary>
        /// Returns null for an admission failure, a non-strict resolver-selection failure, a null
        /// Spark.Construct result or a package without preview and metadata; in strict mode the
        /// missing file, selection errors, incomplete CAS assets, DLL failures under preparation
        /// and initialization timeouts throw instead.
        /// </summary>
        internal async Task<Spark> Load(Spark.BundledAssetInfo fileInfoPath, bool strictRestoration)
        {
            // An active chapter preparation always makes the load strict, whatever the caller
            // passed.
            strictRestoration = strictRestoration || ChapterPreparation.Current != null;

            // The resolved path may name a different existing file; only then is the asset info
            // rebuilt, keeping its name and type but replacing the path.
            var resolvedSparkPath = Constants.FileExtensions.ResolveExistingFile(
                fileInfoPath.Path,
                Constants.FileExtensions.FileExtensionKind.Spark);
            if (!string.Equals(resolvedSparkPath, fileInfoPath.Path, StringComparison.Ordinal))
            {
                fileInfoPath = new Spark.BundledAssetInfo(
                    fileInfoPath.Name,
                    resolvedSparkPath,
                    fileInfoPath.Type);
            }

            // A missing or empty path throws in strict mode; otherwise the built-in default Spark
            // package is loaded in its place.
            if (string.IsNullOrEmpty(fileInfoPath.Path) || !File.Exists(fileInfoPath.Path))
            {
                if (strictRestoration)
                {
                    throw new FileNotFoundException(
                        $"Could not find Spark package '{fileInfoPath.Path}' during restoration.",
                        fileInfoPath.Path);
                }

                fileInfoPath =
                    new Spark.BundledAssetInfo(Path.GetFileName(Constants.Files.DefaultSpark), Constants.Files.DefaultSpark, "LegacyEmbedded");
            }

            var pathToFile = fileInfoPath.Path;
            // The package must pass admission before anything is extracted from it; a failure is
            // logged by the service and yields null.
            var admission = PackageAdmissionService.Admit(pathToFile);
            if (!admission.IsSuccess)
            {
                PackageAdmissionService.LogFailure(pathToFile, admission);
                return null;
            }

            // Everything after this, including preview, metadata, assets, scripts, DLLs and actor
            // sources, is looked up in this single extracted file list.
            var extractor = new ZipReader(fileInfoPath.Path);
            var files     = extractor.Extract().ToList();

            // Names are matched case-insensitively; if either the preview or metadata.txt is
            // missing, the whole block is skipped and the package is logged as malformed.
            var filePreview  = files.FirstOrDefault(x => x.Name.ToLower().Equals("preview.jpg") || x.Name.ToLower().Equals("preview.png"));
            var fileMetadata = files.FirstOrDefault(x => x.Name.ToLower().Equals("metadata.txt"));
            
            if (filePreview != null && fileMetadata != null)
            {
                var metadataText = await File.ReadAllTextAsync(fileMetadata.FullName);
                var sparkMetadata = Json.Deserialize<SparkMetadata>(metadataText);
                // Metadata that deserializes to null leaves the adapter and resolver null, so the
                // actor is taken only from files inside the package.
                var casAdapter = sparkMetadata != null
                    ? new SparkCasMetadataAdapter(sparkMetadata)
                    : null;
                ICasResolver resolver = null;
                // A failed resolver selection is fatal: strict mode throws the selection error,
                // and non-strict mode returns null after logging, before any actor or preview work
                // starts.
                if (casAdapter != null &&
                    !casAdapter.TrySelectResolver(out resolver, out var selectionError))
                {
                    LogUtility.LogError($"{LOG_TAG} {selectionError} Spark: {pathToFile}");
                    if (strictRestoration)
                    {
                        throw new InvalidOperationException(selectionError);
                    }

                    return null;
                }

                // Complete CAS assets are demanded in strict restoration or for a public
                // repository; this flag makes supplemental failures throw and makes a null or
                // fallback actor fatal further down.
                var requireCompleteCasAssets =
                    strictRestoration ||
                    (casAdapter != null && casAdapter.IsPublicRepository);

                var bundledAssets = new List<Spark.BundledAssetInfo>();

                // Every extracted path containing "Assets" is listed as a legacy embedded asset;
                // resolved CAS assets are appended after these, so packaged assets come first in
                // the array.
                var assetFiles = files.Where(x => x.FullName.Contains("Assets"));
                if (assetFiles.Any())
                {
                    bundledAssets.AddRange(
                        assetFiles.Select(x => new Spark.BundledAssetInfo(x.Name, x.FullName, "LegacyEmbedded")));
                }

                if (casAdapter != null)
                {
                    // Runs before the actor task starts; in strict mode its exceptions leave Load
                    // before any actor or preview has been created.
                    var supplementalCasAssets = await ResolveSupplementalCasAssetsAsync(
                        casAdapter,
                        resolver,
                        fileInfoPath.Path,
                        requireCompleteCasAssets);

                    if (supplementalCasAssets != null && supplementalCasAssets.Length > 0)
                    {
                        bundledAssets.AddRange(supplementalCasAssets);
                    }
                }

                // Script files are passed on as full paths, matched by "Scripts" anywhere in the
                // path.
                var bundledScripts = files
                    .Where(x => x.FullName.Contains("Scripts"))
                    .Select(x => x.FullName)
                    .ToArray();
                
                // Actors may have a JSON override
                var taskActor = GetAndInitActor(
                    files,
                    fileInfoPath.Path,
                    casAdapter,
                    resolver,
                    requireCompleteCasAssets);

                // By the way, this is very bad now. It will load the preview on every selection.
                var sparkFilePreview = new Spark.BundledAssetInfo(filePreview.Name, filePreview.FullName, "LegacyEmbedded");
                // The preview task is started right away, like the actor task, and awaited with it
                // after the DLL loop.
                var taskPreview =
                    GetAndInitPreview(sparkFilePreview);

                // Declared outside the try so the catch block can tell whether the Spark already
                // owns the actor and preview.
                Spark spark = null;
                try
                {
                    // Dynamically load DLLs, if any
                    foreach (var dll in files.Where(x => x.Extension == ".dll"))
                    {
                        // A bundled Assembly-CSharp.dll is never loaded; it only produces a
                        // warning.
                        if (dll.Name == "Assembly-CSharp.dll")
                        {
                            // Skip trying to load containing the games entire project; that actually DOES NOT WORK AT ALL
                            LogUtility.LogWarning(string.Format("Encountered invalid DLL in Spark at: {0}", fileInfoPath));
                        }
                        else
                        {
                            try
                            {
                                // Loads the assembly by its extracted path; a failure is handled
                                // per DLL, so the other DLLs are still tried.
                                Assembly.LoadFile(dll.FullName);
                            }
                            catch (Exception e)
                            {
                                // While a chapter is being prepared, a DLL that fails to load is
                                // fatal; both tasks are awaited first, so the catch block below
                                // finds them completed and can destroy their results.
                                if (ChapterPreparation.Current != null)
                                {
                                    await Task.WhenAll(taskActor, taskPreview);
                                    throw new BookContentException(
                                        "SparkAssemblyLoadFailed",
                                        $"Required Spark assembly '{dll.Name}' could not load: {e}",
                                        pathToFile,
                                        BookLoadOutcome.Failed);
                                }

                                // Outside chapter preparation the failure is only logged, and
                                // loading continues without that assembly.
                                LogUtility.LogError($"Failed to load {dll.Name} for Spark at: {fileInfoPath}: {e}");
                            }
                        }
                    }

                    // Await for the tasks to complete
                    await Task.WhenAll(taskActor, taskPreview);
                    
                    // Get the results
                    var (actor, actorPath) = taskActor.Result;
                    var preview            = taskPreview.Result;

                    // When complete assets are required, a missing actor or the shared fallback
                    // actor aborts the load; the catch block then destroys the actor unless it is
                    // the fallback, and the preview.
                    if (requireCompleteCasAssets &&
                        (actor == null || FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actor)))
                    {
                        throw new InvalidOperationException(
                            $"Failed to load a valid actor for Spark '{fileInfoPath.Path}' during restoration.");
                    }

                    // The Spark receives the actor, preview, metadata, combined asset list and
                    // script paths; if construction yields null, the actor and preview it would
                    // have owned are destroyed here.
                    spark = Spark.Construct(actor, preview, sparkMetadata, bundledAssets.ToArray(), bundledScripts);
                    if (spark == null)
                    {
                        DestroyUnownedActor(actor);
                        UnityEngine.Object.Destroy(preview);
                        return null;
                    }
                    spark.ActorPath = actorPath;
                    
                    // 3 seconds timeout.
                    // Some Sparks may be waiting for some network calls that will never be reached outside the Bonfire, when in encore mode.
                    var timeLeft = TIMEOUT_DURATION;
                    // Polls every 100 ms until the Spark reports initialized or 3000 ms run out;
                    // for example, a Spark that initializes after 450 ms is seen as ready on the
                    // fifth poll, about 500 ms in.
                    while (spark.IsInitialized != true && timeLeft > 0)
                    {
                        await Task.Delay(TIMEOUT_STEP);
                        timeLeft -= TIMEOUT_STEP;
                    }

                    // In strict mode a Spark that is still not initialized is rejected, and the
                    // catch block tears it down.
                    if (spark.IsInitialized != true && strictRestoration)
                    {
                        throw new BookContentException(
                            "SparkInitializationFailed",
                            $"Spark {spark.NameInstance} did not finish initialization.",
                            pathToFile,
                            BookLoadOutcome.Failed);
                    }
                    
                    // Outside strict mode a timeout is only logged, and the Spark is returned
                    // anyway.
                    if (spark.IsInitialized == false)
                    {
                        LogUtility.LogError($"[Spark Loading] Spark {spark.NameInstance}: {spark.GuidInstance} timed out while trying to initialize.");
                    }

                    return spark;
                }
                catch
                {
                    // Once constructed, the Spark owns its actor and preview and is told whether
                    // the actor is the shared fallback so it can leave that one alive; otherwise
                    // only task results that actually completed are destroyed, and the exception
                    // is rethrown.
                    if (spark != null)
                    {
                        spark.DestroyAfterFailedRestoration(
                            FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(spark.Actor));
                    }
                    else
                    {
                        if (taskActor.Status == TaskStatus.RanToCompletion)
                        {
                            DestroyUnownedActor(taskActor.Result.Item1);
                        }

                        if (taskPreview.Status == TaskStatus.RanToCompletion)
                        {
                            UnityEngine.Object.Destroy(taskPreview.Result);
                        }
                    }

                    throw;
                }
            }

            LogUtility.LogError(string.Format("Malformed Spark: {0}", fileInfoPath));
            return null;
        }

        /// <summary>
        /// Only in the Authoring state is the real preview image loaded, and a copy is returned
        /// through Instantiate; in every other state a blank 1x1 texture stands in, so no image
        /// file is read.
        /// </summary>
        private async Task<Texture2D> GetAndInitPreview(Spark.BundledAssetInfo fileInfoPath)
        {
            if (Singleton<StateData>.Instance.CurrentState == Constants.SystemState.Authoring)
            {
                var original = await ImageFileLoader.Instance.Load(fileInfoPath);
                return original != null ? UnityEngine.Object.Instantiate(original) : null;
            }

            var tex = new Texture2D(1, 1);
            return tex;
        }

        /// <summary>
        /// Builds the actor from files in the package, in this order: the editor override delegate,
        /// then a bundled asset bundle, then glTF with optional Kindling; it returns the actor
        /// together with the path of the file it came from.
        /// </summary>
        private async Task<(GameObject, string)> GetAndInitActor(IReadOnlyCollection<FileInfo> files, string fileSpark, bool strictRestoration)
        {
            // Check for spark-defined actor
            var fileActor     = files?.FirstOrDefault(x => x.Extension == ".glb" || x.Extension == ".gltf");
            // Only the first match of each kind is used if a package holds several.
            var fileKindling  = files?.FirstOrDefault(x => x.Extension == ".kindling");
            var fileAssetBundle = files?.FirstOrDefault(x => x.FullName.EndsWith(AssetBundleUtility.AssetBundleFileEnding()));

            GameObject actor = null;
            // Records whether the package offered any actor source; in strict mode a null result
            // is an error only when such a source existed.
            var hasActorSource = fileActor != null || fileKindling != null || fileAssetBundle != null;

            try
            {
                // A delegate that returns true supplies the actor directly, and no package file is
                // read.
                if (SparkFileLoaderConfig.DoActorOverrideDel != null && SparkFileLoaderConfig.DoActorOverrideDel(fileSpark, out var caseOverride))
                {
                    // Allows for overriding the instantiated actor while working within the editor
                    actor = caseOverride;
                    hasActorSource = true;
                }
                else if (fileAssetBundle != null) // Second priority goes to bundled actors
                {
                    // Asset-bundle prefabs are instantiated under a new "Root" object parented to
                    // the Sparks hierarchy without keeping world position.
                    actor = new GameObject("Root");
                    actor.transform.SetParent(Singleton<ActorHierarchy>.Instance.Sparks, false);
                    AssetBundleUtility.InstantiatePrefabs(fileAssetBundle.FullName, actor.transform, null, strictRestoration: strictRestoration);
                }
                else // Last priority goes to glTF
                {
                    // Get the pristine gameObject
                    actor = await GetActor(fileActor, fileSpark, strictRestoration);
                    // In strict mode, a glTF that loads as null or as the fallback actor returns
                    // immediately, before Kindling is applied; Load then rejects it.
                    if (strictRestoration && fileActor != null &&
                        (actor == null || FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actor)))
                    {
                        return (actor, fileActor.FullName);
                    }

                    // Kindling is applied to the glTF actor, or, when there was no glTF, builds an
                    // actor on its own.
                    actor = await ApplyKindlingAsync(files, fileKindling, actor, strictRestoration);
                }

                // Strict mode returns a missing or fallback actor unvalidated, so no placeholder
                // is created for it and the caller can reject it.
                if (strictRestoration && ((actor == null && hasActorSource) ||
                    FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actor)))
                {
                    return (actor, fileActor?.FullName ?? fileKindling?.FullName);
                }

                // Replaces a null actor with an empty placeholder, reparents it and chooses the
                // reported path.
                var actorPath = ValidateActor(fileActor, fileKindling, ref actor);

                return (actor, actorPath);
            }
            catch
            {
                // On any exception the partly built actor is destroyed unless it is the shared
                // fallback, and the exception is rethrown.
                DestroyUnownedActor(actor);
                throw;
            }
        }

        /// <summary>
        /// Uses the metadata's primary asset load mode to decide whether the actor comes from CAS;
        /// every mode except CasOnly and ConfigurationError delegates to the package-file overload
        /// above.
        /// </summary>
        private async Task<(GameObject, string)> GetAndInitActor(
            IReadOnlyCollection<FileInfo> files,
            string fileSpark,
            ISparkMetadataAdapter casAdapter,
            ICasResolver resolver,
            bool strictRestoration)
        {
            FileInfo fileActor = null;
            FileInfo fileKindling = null;
            var casUri = default(CasUri);
            GameObject actor = null;

            try
            {
                if (SparkFileLoaderConfig.DoActorOverrideDel != null &&
                    SparkFileLoaderConfig.DoActorOverrideDel(fileSpark, out var caseOverride))
                {
                    actor = caseOverride;
                }
                else
                {
                    // Without readable metadata there is no CAS source, so the packaged actor is used.
                    var primaryLoadMode = casAdapter?.GetPrimaryAssetLoadMode(out casUri) ?? PrimaryAssetLoadMode.LegacyOnly;
                    // A malformed primary CAS URI throws in strict mode; otherwise it yields no
                    // actor and no path, and Load continues without an actor.
                    if (primaryLoadMode == PrimaryAssetLoadMode.ConfigurationError)
                    {
                        LogUtility.LogError($"[SparkFileLoader] Invalid PrimaryAssetCasUri in Spark: {fileSpark}");
                        if (strictRestoration)
                        {
                            throw new InvalidOperationException(
                                $"Invalid primary asset CAS URI in Spark: {fileSpark}");
                        }

                        return (null, null);
                    }

                    // In CasOnly mode any glTF inside the package is ignored; only a packaged
                    // Kindling file is still applied to the downloaded actor.
                    if (primaryLoadMode == PrimaryAssetLoadMode.CasOnly)
                    {
                        fileKindling = files?.FirstOrDefault(x => x.Extension == ".kindling");

                        // Returns null on every resolver or import failure instead of throwing, so
                        // the strict check below is what turns a failed download into an error.
                        actor = await GetActorFromCas(casUri, fileSpark, resolver);

                        if (strictRestoration &&
                            (actor == null || FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actor)))
                        {
                            // A missing or fallback CAS actor returns early in strict mode, before
                            // Kindling is applied, and reports the CAS URI as its path.
                            return (actor, casUri.ToString());
                        }

                        actor = await ApplyKindlingAsync(files, fileKindling, actor, strictRestoration);
                    }
                    else
                    {
                        // Legacy modes hand the whole job to the file-based overload, including
                        // its own override and strictness handling.
                        return await GetAndInitActor(files, fileSpark, strictRestoration);
                    }
                }

                // Reports the first non-null of the glTF path, the Kindling path and the CAS URI
                // text for a strict failure.
                if (strictRestoration &&
                    (actor == null || FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actor)))
                {
                    return (
                        actor,
                        fileActor?.FullName ?? fileKindling?.FullName ?? casUri.ToString());
                }

                // This overload does not reparent the actor or add it to the instance list; it
                // only fills in a placeholder and picks the path.
                var actorPath = ValidateActor(fileActor, fileKindling, casUri.ToString(), ref actor);

                return (actor, actorPath);
            }
            catch
            {
                DestroyUnownedActor(actor);
                throw;
            }
        }
        
        /// <summary>
        /// This should be called to make sure our actor is ready to go, and add to our list of cached items to destroy if necessary.
        /// </summary>
        private string ValidateActor(FileInfo fileActor, FileInfo fileKindling, ref GameObject actor)
        {
            // Any later code can rely on a non-null actor after this call.
            if (actor == null)
            {
                // We didn't get an actor from anywhere; create a placeholder
                actor = new GameObject("Empty");
            }

            // Outside chapter preparation the actor is recorded in the loader's instance list,
            // which PurgeCache empties.
            if (ChapterPreparation.Current == null)
            {
                _actorCacheInstances.Add(actor);
            }
            
            // The actor is moved under the Sparks hierarchy, keeping its world position.
            actor.transform.SetParent(Singleton<ActorHierarchy>.Instance.Sparks);
            
            // The glTF path wins over the Kindling path; an actor from the override or an asset
            // bundle with neither file reports null.
            return fileActor?.FullName ?? fileKindling?.FullName;
        }

        /// <summary>
        /// The CAS URI text is returned whenever it is non-empty, so CAS actors report their URI
        /// rather than a file path.
        /// </summary>
        private static string ValidateActor(FileInfo fileActor, FileInfo fileKindling, string casActorPath, ref GameObject actor)
        {
            if (actor == null)
            {
                // We could still not find the actor path; create a placeholder
                actor = new GameObject("Empty");
            }

            if (!string.IsNullOrEmpty(casActorPath))
            {
                return casActorPath;
            }

            return fileActor?.FullName ?? fileKindling?.FullName;
        }

        /// <summary>
        /// Downloads the primary actor bytes and imports them; every failure is logged and becomes
        /// null, so callers check the result instead of catching.
        /// </summary>
        private async Task<GameObject> GetActorFromCas(CasUri kasUri, string fileSpark, ICasResolver resolver)
        {
            var cts = new CancellationTokenSource();
            try
            {
                // Without a resolver there is nothing to download from; this is logged and yields
                // null.
                if (resolver == null)
                {
                    LogUtility.LogError($"{LOG_TAG} CAS resolver is not initialized. Check CASBootstrapper and Settings!");
                    return null;
                }

                byte[] data;
                try
                {
                    // A cancellation from this method's own token logs only a warning, while any
                    // other cancellation, an HTTP error or any other exception is reported as a
                    // failed primary download with a timeout-aware message.
                    data = await resolver.ResolveBytesAsync(kasUri, cts.Token);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    LogUtility.LogWarning($"{LOG_TAG} Operation was canceled.");
                    return null;
                }
                catch (OperationCanceledException ex)
                {
                    LogPrimaryCasResolutionFailure(fileSpark, kasUri, ex);
                    return null;
                }
                catch (HttpRequestException ex)
                {
                    LogPrimaryCasResolutionFailure(fileSpark, kasUri, ex);
                    return null;
                }
                catch (Exception ex)
                {
                    LogPrimaryCasResolutionFailure(fileSpark, kasUri, ex);
                    return null;
                }

                try
                {
                    // The downloaded bytes go through the same actor loader as package files; an
                    // import exception is logged as a processing failure, separate from download
                    // failures.
                    return await FileLoader<ActorFileLoader, GameObject>.Instance.Load(data);
                }
                catch (Exception ex)
                {
                    var sparkName = GetSparkDisplayName(fileSpark);
                    LogCasLoadFailure(
                        $"CAS-enabled Spark '{sparkName}' could not be loaded because its downloaded cloud asset could not be processed. If the problem persists, contact support.",
                        fileSpark,
                        kasUri,
                        "Primary asset processing",
                        ex);
                    return null;
                }
            }
            finally
            {
                // The token source is disposed on every return path.
                cts?.Dispose();
            }
        }

        /// <summary>
        /// Retrieves the actor from the cache or loads it directly from the file system.
        /// </summary>
        /// <param name="fileActor">File system information that indicates the location and metadata of the actor.</param>
        /// <param name="fileSpark">Path of the Spark package, used as the cache key.</param>
        /// <param name="strictRestoration">Whether fallback actors are treated as failures.</param>
        /// <returns>A GameObject representing the actor loaded from cache or from the file system.</returns>
        private async Task<GameObject> GetActor(FileSystemInfo fileActor, string fileSpark, bool strictRestoration)
        {
            // No glTF file means no actor here; a Kindling file may still build one in
            // ApplyKindlingAsync.
            if (fileActor == null)
            {
                return null;
            }

            // The cached route returns clones of a shared template; the direct route loads a fresh
            // actor each time.
            if (ShouldUseCache)
            {
                return await GetActorInCache(fileActor, fileSpark, strictRestoration);
            }

            // Without the cache the glTF is imported straight from its extracted path on every
            // call.
            var bundledAsset = new Spark.BundledAssetInfo(fileActor.Name, fileActor.FullName, "LegacyEmbedded");
            return await FileLoader<ActorFileLoader, GameObject>.Instance.Load(bundledAsset);
        }

        private async Task<GameObject> GetActorInCache(FileSystemInfo fileActor, string fileSpark, bool strictRestoration)
        {
            // A chapter preparation brings its own definition and import tables; without one, the
            // loader's own dictionaries are used.
            var preparation = ChapterPreparation.Current;
            var definitions = preparation?.ActorDefinitions ?? _actorCacheDefinitions;
            var imports = preparation?.ActorImports ?? _actorCacheImports;

            definitions.TryGetValue(fileSpark, out var actorDefinition);

            // Strict restoration outside a preparation returns the shared fallback, never a clone,
            // for a path that is known to fail or whose template is the fallback; a non-fallback
            // template under a known-bad path is destroyed, and the entry is removed from the
            // definitions.
            if (preparation == null && strictRestoration)
            {
                if (_fallbackActorCacheKeys.Contains(fileSpark) ||
                    FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actorDefinition))
                {
                    _fallbackActorCacheKeys.Add(fileSpark);
                    if (FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actorDefinition))
                    {
                        _sharedFallbackActor = actorDefinition;
                    }
                    else if (actorDefinition != null && _fallbackActorCacheKeys.Contains(fileSpark))
                    {
                        UnityEngine.Object.Destroy(actorDefinition);
                    }

                    definitions.Remove(fileSpark);
                    return _sharedFallbackActor;
                }
            }

            // With no template yet, the import is registered once per path, so a second caller
            // awaits the same task; the generation is captured now so a purge during the await can
            // be detected.
            if (actorDefinition == null && fileActor != null)
            {
                var generation = _actorCacheGeneration;
                if (!imports.TryGetValue(fileSpark, out var pendingImport))
                {
                    pendingImport = new Lazy<Task<GameObject>>(() =>
                        ImportActorForCache(fileActor, fileSpark, generation, preparation));
                    imports.Add(fileSpark, pendingImport);
                }

                try
                {
                    actorDefinition = await pendingImport.Value;
                    // A purge that ran during the import leaves the loader's generation ahead of
                    // the captured one, so the result is discarded by throwing.
                    if (preparation == null && generation != _actorCacheGeneration)
                    {
                        throw new OperationCanceledException("The chapter model cache was cleared during import.");
                    }
                }
                finally
                {
                    // Only the entry created by this call is removed, so a newer import registered
                    // after a purge keeps its slot.
                    if (imports.TryGetValue(fileSpark, out var importInProgress) &&
                        ReferenceEquals(importInProgress, pendingImport))
                    {
                        imports.Remove(fileSpark);
                    }
                }
            }
            else if (actorDefinition == null && fileActor == null)
            {
                return null;
            }

            // The same strict fallback check runs again because the import just performed may have
            // produced the fallback actor.
            if (preparation == null && strictRestoration)
            {
                if (_fallbackActorCacheKeys.Contains(fileSpark) ||
                    FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actorDefinition))
                {
                    _fallbackActorCacheKeys.Add(fileSpark);
                    if (FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actorDefinition))
                    {
                        _sharedFallbackActor = actorDefinition;
                    }
                    else if (actorDefinition != null && _fallbackActorCacheKeys.Contains(fileSpark))
                    {
                        UnityEngine.Object.Destroy(actorDefinition);
                    }

                    definitions.Remove(fileSpark);
                    return _sharedFallbackActor;
                }
            }

            // A failed import can store null as the template, and then no clone is made.
            if (actorDefinition == null)
            {
                return null;
            }

            // Clones are placed at the origin, under the preparation root when there is one, and
            // activated because the template was stored inactive.
            var actor = preparation != null
                ? UnityEngine.Object.Instantiate(
                    actorDefinition, Vector3.zero, Quaternion.identity, preparation.Root)
                : UnityEngine.Object.Instantiate(actorDefinition, Vector3.zero, Quaternion.identity);
            actor.SetActive(true);

            return actor;
        }

        /// <summary>
        /// Imports a glTF into a cache template: it throws if a purge ran during the load, records
        /// the fallback actor as shared, otherwise deactivates and renames the template, and then
        /// stores the result under the Spark path.
        /// </summary>
        private async Task<GameObject> ImportActorForCache(FileSystemInfo fileActor, string fileSpark, int generation, ChapterPreparation preparation)
        {
            var actorInfo = new Spark.BundledAssetInfo(fileActor.Name, fileActor.FullName, "LegacyEmbedded");
            var actorObject = await FileLoader<ActorFileLoader, GameObject>.Instance.Load(actorInfo);
            // The freshly loaded actor is destroyed, unless it is the fallback, before cancelling,
            // so a purged generation leaves nothing behind.
            if (preparation == null && generation != _actorCacheGeneration)
            {
                DestroyUnownedActor(actorObject);
                throw new OperationCanceledException("The chapter model cache was cleared during import.");
            }
            
            if (FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actorObject))
            {
                // The path is remembered as a fallback path, and this actor becomes the one shared
                // by all strict fallback requests.
                _fallbackActorCacheKeys.Add(fileSpark);
                _sharedFallbackActor = actorObject;
            }
            else
            {
                // Only the loader's own fallback set is cleared for a successful import; imports
                // made for a preparation leave it untouched.
                if (preparation == null)
                {
                    _fallbackActorCacheKeys.Remove(fileSpark);
                }

                if (actorObject != null)
                {
                    // Templates are kept inactive and renamed with a " Cache" suffix; clones are
                    // activated separately in GetActorInCache.
                    actorObject.SetActive(false);
                    actorObject.name = fileActor.Name + " Cache";
                }
            }

            var definitions = preparation?.ActorDefinitions ?? _actorCacheDefinitions;
            // The indexer overwrites any earlier entry for the path, and null or fallback results
            // are stored as well.
            definitions[fileSpark] = actorObject;
            return actorObject;
        }

        /// <summary>
        /// Destroys an actor unless it is null or the shared fallback, which other Sparks may still
        /// be using.
        /// </summary>
        private static void DestroyUnownedActor(GameObject actor)
        {
            if (actor != null &&
                !FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actor))
            {
                UnityEngine.Object.Destroy(actor);
            }
        }

        /// <summary>
        /// Without a Kindling file the actor is returned unchanged, including null.
        /// </summary>
        private static async Task<GameObject> ApplyKindlingAsync(
            IReadOnlyCollection<FileInfo> files,
            FileInfo fileKindling,
            GameObject actor,
            bool strictRestoration)
        {
            // If this Spark has a custom frontend, we can rebuild it here
            if (fileKindling != null)
            {
                var kindlingText = await File.ReadAllTextAsync(fileKindling.FullName);
                // Kindling receives every extracted path containing "Assets", the same set listed
                // as legacy embedded assets.
                var kindlingAssetPaths = files
                    .Where(x => x.FullName.Contains("Assets"))
                    .Select(x => x.FullName)
                    .ToArray();
                
                // With an actor, Kindling is applied to its first child and no missing objects are
                // created; without one, KindlingUtils builds a new object under the Sparks
                // hierarchy and that object becomes the actor.
                if (actor != null)
                {
                    // Get the child at 0 (the actual actor) and rebuild it as-per-Kindling
                    if (actor.transform.childCount > 0)
                    {
                        var actorChild = actor.transform.GetChild(0).gameObject;
                        KindlingUtils.ApplyJsonToObject(
                            kindlingText,
                            actorChild,
                            kindlingAssetPaths,
                            createMissingGameObjects: false,
                            strictRestoration: strictRestoration);
                    }
                    else
                    {
                        // An actor without children cannot take Kindling; strict mode throws,
                        // while otherwise the hierarchy is logged and the actor is used as is.
                        if (strictRestoration)
                        {
                            throw new InvalidOperationException(
                                $"Cannot restore Kindling for actor '{actor.name}': expected a model child.");
                        }

                        LogUtility.LogHierarchyError(actor.transform, $"Encountered unexpected hierarchy in Actor '{actor.name}'");
                    }
                }
                else
                {
                    // Just spawn something with Kindling info, there isn't a spawnable actor
                    var goParent = Singleton<ActorHierarchy>.Instance.Sparks;

                    // We're technically not responsible for Actor instantiation in this case, KindlingUtils is
                    actor = KindlingUtils.LoadJson(
                        kindlingText,
                        goParent,
                        kindlingAssetPaths,
                        strictRestoration).gameObject;
                }
            }

            return actor;
        }

        /// <summary>
        /// Increments the generation before clearing anything, so imports already awaiting will see
        /// the change; it destroys every template except fallback actors and resets all cache state
        /// before purging ActorUtils.
        /// </summary>
        private async Task PurgeCache()
        {
            _actorCacheGeneration++;
            _actorCacheImports.Clear();

            foreach (var actorCache in _actorCacheDefinitions.Values)
            {
                if (!FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(actorCache))
                {
                    UnityEngine.Object.Destroy(actorCache);
                }
            }
            _actorCacheDefinitions.Clear();
            _actorCacheInstances.Clear();
            _fallbackActorCacheKeys.Clear();
            _sharedFallbackActor = null;

            await ActorUtils.Purge();
        }

        /// <summary>
        /// Starts the purge without awaiting it; the cache fields are reset before the first await
        /// inside, so only ActorUtils.Purge can finish after the handler returns.
        /// </summary>
        private void PurgeCache(object sender, Chapter e)
        {
            // Synchronous version of the purge, for event handlers
            PurgeCache();
        }

        /// <summary>
        /// Resolves audio, image and text CAS references one at a time, in that order, into local
        /// asset entries; strict mode throws on the first failure, while non-strict mode skips
        /// failed references and logs one summary.
        /// </summary>
        private async Task<Spark.BundledAssetInfo[]> ResolveSupplementalCasAssetsAsync(
            ISparkMetadataAdapter adapter,
            ICasResolver resolver,
            string sparkPath,
            bool strictRestoration)
        {
            var output = new List<Spark.BundledAssetInfo>();
            var failureCount = 0;
            var audioReferences = adapter.GetAudioCasRefs();
            var imageReferences = adapter.GetImageCasRefs();
            var textReferences = adapter.GetTextCasRefs();
            // A Spark with no supplemental references returns an empty array without needing a
            // resolver.
            if (audioReferences.Count == 0 && imageReferences.Count == 0 && textReferences.Count == 0)
            {
                return output.ToArray();
            }

            // References exist but there is no resolver: strict mode throws, otherwise everything
            // is skipped with one error.
            if (resolver == null)
            {
                if (strictRestoration)
                {
                    throw new InvalidOperationException(
                        $"Spark '{sparkPath}' requires supplemental cloud assets, but the CAS resolver is unavailable.");
                }

                LogUtility.LogError($"{LOG_TAG} CAS resolver is not initialized.");
                return output.ToArray();
            }

            // A local function so that it can add to output and increment failureCount, which it
            // shares with the enclosing method.
            async Task Resolve(IReadOnlyList<CasAssetRef> refs, string assetType)
            {
                foreach (var r in refs)
                {
                    try
                    {
                        var p = await resolver.EnsureLocalPathAsync(r.Uri);
                        // Only strict mode checks that the resolved path exists; non-strict mode
                        // accepts whatever path the resolver returns.
                        if (strictRestoration &&
                            (string.IsNullOrWhiteSpace(p) || !File.Exists(p)))
                        {
                            throw new FileNotFoundException(
                                $"Supplemental {assetType} did not resolve to an existing file.",
                                p);
                        }

                        // The reference's original name is preferred; otherwise the file name of
                        // the local path is used.
                        var name = string.IsNullOrWhiteSpace(r.OriginalName) ? Path.GetFileName(p) : r.OriginalName;
                        output.Add(new Spark.BundledAssetInfo(name, p, assetType));
                    }
                    catch(Exception ex)
                    {
                        if (strictRestoration)
                        {
                            throw new InvalidOperationException(
                                $"Spark '{sparkPath}' could not resolve required supplemental {assetType} '{r.Uri}'.",
                                ex);
                        }

                        failureCount++;
                        LogCasTechnicalFailure(sparkPath, r.Uri, $"Supplemental {assetType}", ex);
                    }
                }
            }

            await Resolve(audioReferences, "CasEmbeddedAudio");
            await Resolve(imageReferences, "CasEmbeddedImage");
            await Resolve(textReferences, "CasEmbeddedText");

            // One summary error for all skipped references; for example, two failures produce
            // "could not load 2 supplemental cloud assets".
            if (failureCount > 0)
            {
                var sparkName = GetSparkDisplayName(sparkPath);
                var assetWord = failureCount == 1 ? "asset" : "assets";
                LogUtility.LogError(
                    $"{LOG_TAG} CAS-enabled Spark '{sparkName}' could not load {failureCount} supplemental cloud {assetWord}. " +
                    "Some Spark content may be unavailable. Try again. If the problem persists, contact support.");
            }

            return output.ToArray();
        }

        /// <summary>
        /// Picks a timeout message when any exception in the inner chain looks like a timeout, and
        /// a generic download message otherwise, then logs both the message and the technical
        /// detail.
        /// </summary>
        private static void LogPrimaryCasResolutionFailure(string sparkPath, CasUri casUri, Exception exception)
        {
            var sparkName = GetSparkDisplayName(sparkPath);
            var userMessage = IsTimeoutException(exception)
                ? $"CAS-enabled Spark '{sparkName}' could not be loaded because its cloud asset request timed out. Check your network connection and try again."
                : $"CAS-enabled Spark '{sparkName}' could not be loaded because a required cloud asset could not be downloaded. Try again. If the problem persists, contact support.";

            LogCasLoadFailure(
                userMessage,
                sparkPath,
                casUri,
                "Primary asset resolution",
                exception);
        }

        /// <summary>
        /// Writes the message as an error, then the sanitized technical detail at normal log level.
        /// </summary>
        private static void LogCasLoadFailure(string userMessage, string sparkPath, CasUri casUri, string assetRole, Exception exception)
        {
            LogUtility.LogError($"{LOG_TAG} {userMessage}");
            LogCasTechnicalFailure(sparkPath, casUri, assetRole, exception);
        }

        /// <summary>
        /// The full exception text, with its inner exceptions and stack, is sanitized before
        /// logging, so URL query strings and bearer tokens do not reach the log.
        /// </summary>
        private static void LogCasTechnicalFailure(string sparkPath, CasUri casUri, string assetRole, Exception exception)
        {
            var technicalDetails = SanitizeTechnicalDetails(exception.ToString());
            LogUtility.Log(
                $"{LOG_TAG} [Technical] {assetRole} failed. SparkPath='{sparkPath}', CasUri='{casUri}'. {technicalDetails}");
        }

        /// <summary>
        /// Uses the package file name without its extension, or "Unknown Spark" for an empty path
        /// or an empty name.
        /// </summary>
        private static string GetSparkDisplayName(string sparkPath)
        {
            if (string.IsNullOrWhiteSpace(sparkPath))
            {
                return "Unknown Spark";
            }

            var fileName = System.IO.Path.GetFileNameWithoutExtension(sparkPath);
            return string.IsNullOrWhiteSpace(fileName) ? "Unknown Spark" : fileName;
        }

        /// <summary>
        /// Walks the InnerException chain, so a timeout wrapped inside another exception still
        /// counts; a TaskCanceledException anywhere in the chain is treated as a timeout.
        /// </summary>
        private static bool IsTimeoutException(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is TimeoutException || current is TaskCanceledException)
                {
                    return true;
                }

                if (current is System.Net.WebException webException &&
                    webException.Status == System.Net.WebExceptionStatus.Timeout)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces everything after the "?" of an http or https URL with "[REDACTED]", keeping the
        /// base URL, and replaces the token after "Bearer " the same way; both matches ignore case.
        /// </summary>
        private static string SanitizeTechnicalDetails(string technicalDetails)
        {
            if (string.IsNullOrWhiteSpace(technicalDetails))
            {
                return "No exception details were available.";
            }

            var sanitized = System.Text.RegularExpressions.Regex.Replace(
                technicalDetails,
                "(?<baseUri>https?://[^\\s?]+)\\?[^\\s]+",
                "${baseUri}?[REDACTED]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            sanitized = System.Text.RegularExpressions.Regex.Replace(
                sanitized,
                "\\bBearer\\s+\\S+",
                "Bearer [REDACTED]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return sanitized;
        }
    }
}
