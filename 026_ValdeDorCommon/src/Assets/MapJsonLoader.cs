/*
 * Turns Map JSON into a Map, either by finding and loading the map asset its Guid names and then
 * applying the JSON, or by applying it to a new empty Map. A strict restoration mode replaces the
 * lenient fallbacks with exceptions and destroys a partly built map before rethrowing. The caller
 * can turn it on, and it is always on while ChapterPreparation.Current is set. Analysis calls mark
 * the numbered steps of the load.
 */
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ValdeDor.Common.Assets
{
    class MapJsonLoader : JsonLoader<MapJsonLoader, Map, Map.Json>
    {
        public override Task<Map> Load(Map.Json json)
        {
            return Load(json, false);
        }

        internal async Task<Map> Load(Map.Json json, bool strictRestoration = false)
        {
            // Strictness cannot be turned off while ChapterPreparation.Current is set, so the
            // public Load and the batch Load become strict too.
            strictRestoration |= ChapterPreparation.Current != null;
            Analysis.Start();
            Map map = null;
            try
            {
                if (json == null && strictRestoration)
                    throw new InvalidOperationException("Cannot restore a null Map JSON object.");

                // A null JSON or an empty Guid means there is no asset to look up, so outside
                // strict mode a new Map is configured instead.
                if (json != null && json.Guid != Guid.Empty)
                {
                    var filePath = await AssetFinder.FindMap(json.Guid);
                    // Outside strict mode a missing path is not checked and goes to the loader as
                    // is; a null result falls back to a new Map below.
                    if (strictRestoration)
                    {
                        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                            throw new FileNotFoundException($"Could not find Map asset {json.Guid} during restoration.", filePath);
                    }

                    Analysis.Print("1. Find");
                    map = await AssetLoader.LoadMap(new Spark.BundledAssetInfo(Path.GetFileName(filePath), filePath, "Map"));
                    if (strictRestoration && map == null)
                        throw new InvalidOperationException($"Failed to load Map asset {json.Guid} during restoration.");
                    Analysis.Print("2. Load");
                }
                else
                    map = new Map();

                if (map == null)
                    map = new Map();

                // A null actor or the fallback actor counts as a failed restoration; strict mode
                // reaching here has a non-null json, so reading json.Guid in the message does not
                // hit a null.
                if (strictRestoration)
                {
                    if (map.Actor == null || FileLoader<ActorFileLoader, UnityEngine.GameObject>.Instance.IsFallbackActor(map.Actor))
                    {
                        throw new InvalidOperationException($"Map asset {json.Guid} did not produce a valid actor during restoration.");
                    }
                }

                try
                {
                    json?.Apply(map);
                }
                catch (Exception e)
                {
                    // Lenient mode logs the error and returns the map with whatever Apply managed
                    // to set.
                    if (strictRestoration)
                        throw;

                    UnityEngine.Debug.LogException(e);
                }
                Analysis.Print("3. Config");
                return map;
            }
            catch
            {
                // Only strict mode cleans up, telling DestroyAfterFailedRestoration whether the
                // map holds the fallback actor; in both modes the exception is rethrown.
                if (strictRestoration && map != null)
                {
                    map.DestroyAfterFailedRestoration(
                        FileLoader<ActorFileLoader, UnityEngine.GameObject>.Instance.IsFallbackActor(map.Actor));
                }

                throw;
            }
        }

        /// <summary>
        /// Loads one map at a time in input order through the same path as the single Load, so one
        /// failure stops the batch and the maps built so far are not returned.
        /// </summary>
        public override async Task<IEnumerable<Map>> Load(IEnumerable<Map.Json> jsons)
        {
            var maps = new List<Map>();
            foreach (var json in jsons)
                maps.Add(await Load(json));

            return maps;
        }
    }
}
