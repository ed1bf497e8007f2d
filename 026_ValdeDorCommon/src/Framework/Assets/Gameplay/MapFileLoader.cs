/*
 * Builds a Map from a packaged map file. The path is resolved and admitted, the zip is extracted,
 * and its entries are loaded as an actor that is placed under the map hierarchy, with metadata.txt
 * supplying the map's metadata. When the package contains SplatMap.png, the terrain is configured
 * from that image, a terrain material from Resources and the HeightScalar metadata value. If that
 * setup throws, the partly built map is destroyed before the exception propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using File = System.IO.File;

namespace ValdeDor.Common.Framework.Assets.Gameplay
{
    class MapFileLoader : FileLoader<MapFileLoader, Map>
    {
        public override async Task<Map> Load(Spark.BundledAssetInfo assetInfoPath)
        {
            var resolvedPath = Constants.FileExtensions.ResolveExistingFile(
                assetInfoPath.Path,
                Constants.FileExtensions.FileExtensionKind.Map
            );
            var admissionResult = PackageAdmissionService.Admit(resolvedPath);
            if (!admissionResult.IsSuccess)
            {
                PackageAdmissionService.LogFailure(resolvedPath, admissionResult);
                return null;
            }

            var zipReader = new ZipReader(resolvedPath);
            var files = zipReader.Extract()
                .ToList();
            // An empty extraction logs an error and returns null.
            if (files.Any())
			{
                var paths = files
                    .Select(x => new Spark.BundledAssetInfo(x.Name, x.FullName, "LegacyEmbedded"))
                    .ToList();

                var actors = await ActorFileLoader.Instance.Load(paths);
                var actor = actors.First();
                actor.transform.SetParent(Singleton<ActorHierarchy>.Instance.Maps);

                // The entry name is compared after lower-casing; the text is given to the Map
                // constructor and later cast to Metadata for the height value.
                var metadataJson = await File.ReadAllTextAsync(files.FirstOrDefault(x => x.Name.ToLower().Equals("metadata.txt"))!.FullName);
                var map = new Map(actor, metadataJson);
                try
                {
                    // Unlike the metadata lookup, this name match is case-sensitive.
                    var splatMapFileInfo = files.FirstOrDefault(f => f.Name.Equals("SplatMap.png"));

                    if (splatMapFileInfo != null)
                    {
                        var fileData = File.ReadAllBytes(splatMapFileInfo.FullName);
                        var meshRenderer = actor.GetCandidateComponentInChildren<MeshRenderer>();
                        var terrainMaterial = Resources.Load<Material>(@"Materials/TerrainShaderGraph");

                        // HeightScalar must be an integer string: "20" parses to 20, while "2.5"
                        // throws FormatException, which is handled by the catch below.
                        map.ConfigureTerrain(meshRenderer, terrainMaterial, fileData, int.Parse(((Metadata)metadataJson).KeyVals["HeightScalar"]));
                    }
                    return map;
                }
                catch
                {
                    // Destroys the partly configured map, then `throw;` rethrows with the original
                    // stack trace.
                    map.Destroy();
                    throw;
                }
			}
			else
			{
				Debug.LogError($"{GetType().Name}: '{assetInfoPath}' is empty");
			}

            return null;
        }

        public override Task<Map[]> Load(IEnumerable<Spark.BundledAssetInfo> assetPaths)
        {
            throw new NotImplementedException("Maps do not support loading multiple at once.");
        }
    }
}
