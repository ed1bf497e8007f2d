/*
 * Turns serialized Spark records into loaded Spark instances and wires their effects together.
 * Both Load paths find the asset file by GuidFile, load it, apply the JSON, and wait for each
 * effect to initialize. They collect effects by instance GUID into a dictionary seeded from
 * AssetCache, then connect effects. The collection path loads and gathers effects in parallel
 * under one semaphore, then connects effects serially. In strict restoration mode, which an active
 * ChapterPreparation.Current always forces, missing files, failed loads, fallback actors,
 * uninitialized sparks or effects, and missing or duplicate GUIDs all throw. Any failure destroys
 * the sparks imported so far and then rethrows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets
{
    public class SparkJsonLoader : JsonLoader<SparkJsonLoader, Spark, Spark.Json>
    {
        /// <summary>
        /// Milliseconds each effect may take to report IsInitialized. It is polled in TIMEOUT_STEP
        /// slices, giving at most 3000 / 100 = 30 checks per effect.
        /// </summary>
        private const int TIMEOUT_DURATION = 3000;
        private const int TIMEOUT_STEP = 100;

        /// <summary>
        /// Instance-wide source, linked into every collection load and passed to the single load.
        /// It is cancelled only by the finalizer.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        public override async Task<Spark> Load(Spark.Json json)
        {
            // Seeding with cached effects lets ConnectEffects resolve references to effects that
            // do not belong to this spark.
            ConcurrentDictionary<Guid, IEffect> effects = new();
            foreach (IEffect e in AssetCache.Instance.LoadedEffects)
            {
                effects[e.GuidInstance] = e;
            }

            string path = await AssetFinder.FindSpark(json.GuidFile);
            Spark spark = await AssetLoader.LoadSpark(new Spark.BundledAssetInfo(Path.GetFileName(path), path, "Spark"));
            // The single path always passes strictRestoration false here and to ConnectEffects'
            // default, whether or not a chapter preparation is active.
            await ApplyJsonAndGatherEffectsAfterInitialization(json, spark, effects, false, _cts.Token);
            json.ConnectEffects(spark, effects);
            return spark;
        }

        public override Task<IEnumerable<Spark>> Load(IEnumerable<Spark.Json> jsons)
            => Load(jsons, CancellationToken.None);

        public Task<IEnumerable<Spark>> Load(IEnumerable<Spark.Json> jsons, CancellationToken cancellationToken)
            => Load(jsons, false, cancellationToken);

        /// <summary>
        /// The public overloads end here with strictRestoration false, unless a chapter preparation
        /// forces it on.
        /// </summary>
        internal async Task<IEnumerable<Spark>> Load(IEnumerable<Spark.Json> jsons, bool strictRestoration, CancellationToken cancellationToken = default)
        {
            strictRestoration |= ChapterPreparation.Current != null;
            if (strictRestoration && jsons == null)
            {
                throw new InvalidOperationException("Cannot restore a null Spark JSON collection.");
            }

            // In non-strict mode a null collection becomes empty, and the method returns an empty
            // result.
            Spark.Json[] sparkJsons = jsons?.ToArray() ?? Array.Empty<Spark.Json>();
            if (strictRestoration)
            {
                // This up-front check runs before anything is loaded. For example, records with
                // GUIDs A, A, B give 2 distinct values against a length of 3, so it throws.
                if (sparkJsons.Any(json => json == null || json.GuidInstance == Guid.Empty) ||
                    sparkJsons.Select(json => json.GuidInstance).Distinct().Count() != sparkJsons.Length)
                {
                    throw new BookContentException("InvalidSparkInstances",
                        "The chapter contains missing or duplicate Spark instance identifiers.",
                        outcome: BookLoadOutcome.Failed);
                }
            }

            using CancellationTokenSource requestCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
            // Cancelling either the caller's token or the instance source stops the request. The
            // linked source is disposed when the method exits.
            CancellationToken requestToken = requestCancellation.Token;

            Analysis.Start();

            // Dictionaries for caching settings for Sparks and Effects
            ConcurrentDictionary<Guid, IEffect> effects = new();
            foreach (IEffect e in AssetCache.Instance.LoadedEffects)
            {
                effects[e.GuidInstance] = e;
            }

            ConcurrentDictionary<Guid, (Spark.Json json, Spark spark)> sparks = new();
            // Every non-null loaded spark is recorded here, including ones later rejected, so the
            // catch block can destroy all of them.
            ConcurrentBag<Spark> importedSparks = new();

            // Semaphore to limit parallel threads
            int maxParallelism = ParallelSettings.GetMaxDegreeOfParallelism(
                SparkJsonLoaderConfig.MaxThreadCount);
            using SemaphoreSlim semaphore = new(maxParallelism);

            try
            {
                // Parallel initial load of Sparks
                requestToken.ThrowIfCancellationRequested();
                // Select starts every task at once. Only the semaphore limits how many do work at
                // the same time.
                await Task.WhenAll(sparkJsons.Select(async json =>
                {
                    // If cancellation happens while waiting, this throws before the try block, so
                    // no slot is released that was never taken.
                    await semaphore.WaitAsync(requestToken);
                    try
                    {
                        requestToken.ThrowIfCancellationRequested();
                        if (json == null)
                        {
                            if (strictRestoration)
                            {
                                throw new InvalidOperationException("Cannot restore a null Spark JSON object.");
                            }

                            // In non-strict mode null records are skipped silently.
                            return;
                        }

                        // Find and prepare new asset
                        string path = await AssetFinder.FindSpark(json.GuidFile);
                        requestToken.ThrowIfCancellationRequested();
                        Analysis.Print("1a: Find");

                        // File existence is checked only in strict mode. Otherwise whatever
                        // LoadSpark returns for the path is used.
                        if (strictRestoration && (json.GuidFile == Guid.Empty ||
                            string.IsNullOrWhiteSpace(path) || !File.Exists(path)))
                        {
                            throw new FileNotFoundException(
                                $"Could not find Spark asset {json.GuidFile} during restoration.", path);
                        }

                        Spark spark = await AssetLoader.LoadSpark(new(Path.GetFileName(path), path, "Spark"),
                            strictRestoration);
                        if (spark != null)
                        {
                            // The spark is recorded before the strict checks below, so one
                            // rejected by those checks is still cleaned up.
                            importedSparks.Add(spark);
                        }

                        requestToken.ThrowIfCancellationRequested();
                        Analysis.Print("1b: Load");

                        if (strictRestoration && spark == null)
                        {
                            throw new InvalidOperationException(
                                $"Failed to load Spark asset {json.GuidFile} during restoration.");
                        }

                        if (spark != null)
                        {
                            if (strictRestoration && FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(spark.Actor))
                            {
                                throw new InvalidOperationException(
                                    $"Spark asset {json.GuidFile} loaded with the fallback actor during restoration.");
                            }

                            if (strictRestoration && spark.IsInitialized != true)
                            {
                                throw new TimeoutException(
                                    $"Spark {spark.NameInstance}: {spark.GuidInstance} did not initialize during restoration.");
                            }

                            // Update dictionary with new Spark
                            if (strictRestoration)
                            {
                                // Strict mode keys by the record's GuidInstance and rejects
                                // repeats. Non-strict mode keys by the loaded spark's own
                                // GuidInstance, where a repeat replaces the earlier entry.
                                if (!sparks.TryAdd(json.GuidInstance, (json, spark)))
                                {
                                    throw new InvalidOperationException(
                                        $"Duplicate Spark instance GUID {json.GuidInstance} during restoration.");
                                }
                            }
                            else
                            {
                                sparks[spark.GuidInstance] = (json, spark);
                            }
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));

                Analysis.Print("1: Load");

                // Parallel initial effect archiving
                requestToken.ThrowIfCancellationRequested();
                // This phase starts only after every load has finished, so it sees the complete
                // dictionary. Effects are added from several tasks at once, which is why the
                // effect map is concurrent.
                await Task.WhenAll((sparks as IEnumerable<KeyValuePair<Guid, (Spark.Json json, Spark spark)>>)
                    .Select(async sparkTuple =>
                {
                    await semaphore.WaitAsync(requestToken);
                    try
                    {
                        requestToken.ThrowIfCancellationRequested();
                        (Spark.Json json, Spark spark) = sparkTuple.Value;
                        if (json == null || spark == null)
                        {
                            return;
                        }

                        await ApplyJsonAndGatherEffectsAfterInitialization(json, spark, effects, strictRestoration, requestToken);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));

                // Serial trigger connection
                requestToken.ThrowIfCancellationRequested();
                Analysis.Print("2: Config");
                // Connections run one at a time, and only once every spark's effects are in the
                // dictionary. That lets a trigger refer to an effect from any spark in the batch.
                foreach (var (json, spark) in sparks.Values)
                {
                    requestToken.ThrowIfCancellationRequested();
                    json?.ConnectEffects(spark, effects, strictRestoration);
                }

                requestToken.ThrowIfCancellationRequested();
                Analysis.Print("3: Effects");

                if (strictRestoration)
                {
                    // The comparison uses the loaded sparks' own GuidInstance. A spark stored
                    // under its record's GUID but carrying a different instance GUID therefore
                    // fails here.
                    bool restoredExpectedSparks = sparks.Count == sparkJsons.Length &&
                        sparkJsons.Select(json => json.GuidInstance).ToHashSet()
                            .SetEquals(sparks.Values.Select(pair => pair.spark.GuidInstance));
                    if (!restoredExpectedSparks)
                    {
                        throw new BookContentException("IncompleteChapter",
                            "Not all expected Spark instances were reconstructed.",
                            outcome: BookLoadOutcome.Failed);
                    }

                    // The strict result keeps the input order. The non-strict result follows the
                    // dictionary's enumeration order, which is not specified.
                    return sparkJsons.Select(json => sparks[json.GuidInstance].spark).ToArray();
                }

                return sparks.Values.Select(x => x.spark).ToArray();
            }
            catch (Exception exception)
            {
                List<Exception> cleanupExceptions = new();
                // Distinct makes sure each imported instance is destroyed once.
                foreach (Spark spark in importedSparks.Distinct())
                {
                    try
                    {
                        bool isFallbackActor = spark != null &&
                            FileLoader<ActorFileLoader, GameObject>.Instance.IsFallbackActor(spark.Actor);
                        spark?.DestroyAfterFailedRestoration(isFallbackActor);
                    }
                    catch (Exception cleanupException)
                    {
                        cleanupExceptions.Add(cleanupException);
                        Debug.LogException(cleanupException);
                    }
                }

                if (cleanupExceptions.Count > 0)
                {
                    // When cleanup fails, the original exception is placed first in the
                    // AggregateException, which replaces the plain rethrow.
                    cleanupExceptions.Insert(0, exception);
                    throw new AggregateException(
                        "Failed to clean up partially loaded Sparks.",
                        cleanupExceptions);
                }

                if (exception is OperationCanceledException)
                {
                    LogUtility.LogWarning("Spark loading operation cancelled.");
                }

                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Errors from Apply are logged and swallowed unless strictRestoration is set. The spark's
        /// effects are processed either way: each is polled until it initializes or the timeout
        /// runs out, then registered in the shared dictionary.
        /// </summary>
        private static async Task ApplyJsonAndGatherEffectsAfterInitialization(Spark.Json sparkJson, Spark spark, ConcurrentDictionary<Guid, IEffect> effects, bool strictRestoration, CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                sparkJson?.Apply(spark, strictRestoration);
            }
            catch (Exception exception)
            {
                if (strictRestoration)
                {
                    throw;
                }

                Debug.LogException(exception);
            }

            // Cast throws InvalidCastException if an instance is not an Effect.
            foreach (Effect effect in spark.EffectInstances.Cast<Effect>())
            {
                float effectTimeout = TIMEOUT_DURATION;
                while (effect.IsInitialized != true && effectTimeout > 0)
                {
                    // Task.Delay throws when the token is cancelled, which ends the wait early.
                    await Task.Delay(TIMEOUT_STEP, cancellationToken);
                    effectTimeout -= TIMEOUT_STEP;
                }

                if (effect.IsInitialized != true)
                {
                    if (strictRestoration)
                    {
                        throw new TimeoutException(
                            $"Effect {effect.Name}: {effect.GuidInstance} timed out while trying to initialize during restoration.");
                    }

                    // In non-strict mode a timed-out effect is still registered below.
                    Debug.LogError(
                        $"[Effect Loading] Effect {effect.Name}: {effect.GuidInstance} timed out while trying to initialize.");
                }

                // This duplicate rule depends on ChapterPreparation.Current, not on
                // strictRestoration, so it also applies to the single-spark Load. Because the
                // dictionary is seeded from AssetCache, an effect that shares a GUID with a cached
                // one also throws.
                if (ChapterPreparation.Current != null)
                {
                    if (!effects.TryAdd(effect.GuidInstance, effect))
                    {
                        throw new BookContentException("DuplicateBehavior",
                            $"Multiple effects have identifier {effect.GuidInstance}.",
                            spark.GuidInstance.ToString(), BookLoadOutcome.Failed);
                    }
                }
                else
                {
                    effects[effect.GuidInstance] = effect;
                }
            }
        }

        /// <summary>
        /// When the loader is garbage-collected, the finalizer cancels the shared source if that
        /// has not already happened, then disposes it.
        /// </summary>
        ~SparkJsonLoader()
        {
            if (!_cts.IsCancellationRequested)
            {
                _cts.Cancel();
            }

            _cts.Dispose();
        }
    }
}
