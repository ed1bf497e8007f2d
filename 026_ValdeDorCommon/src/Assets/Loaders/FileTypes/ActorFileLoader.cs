/*
 * Turns glTF or GLB data, given as bundled asset paths or raw bytes, into Unity GameObjects
 * through GLTFast. Each load builds a fresh importer, loads the data, then instantiates its main
 * scene under a new "GLB Root" object and runs every texture through the image loader's Validate.
 * A failure returns one shared fallback object, or throws BookContentException while a chapter is
 * being prepared. A critical memory notification sets an abort flag that is checked between awaits
 * and also loads the last scene. Nothing here clears that flag, so every later load fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Packages;
using static ValdeDor.Common.Assets.Types.Sparks.Spark;
using ValdeDor.Common.Utilities;
using GLTFast;
using GLTFast.Materials;
using UnityEngine;
using UnityEngine.SceneManagement;
using Constants = ValdeDor.Common.Utilities.Constants;
using Logger = GLTFast.Logging.ICodeLogger;

namespace ValdeDor.Common.Assets.Loaders.FileTypes
{
    public static class ActorFileLoaderConfig
    {
        /// <summary>
        /// Read each time InitGltfImporter builds settings, so a change only affects imports
        /// started afterwards.
        /// </summary>
        public static bool DoUseMipmaps = true;
    }

    internal class ActorFileLoader : FileLoader<ActorFileLoader, GameObject>
    {
        /// <summary>
        /// The single object returned for every failed load outside chapter preparation.
        /// DontDestroyOnLoad keeps it across scene loads, and callers use IsFallbackActor to tell
        /// it from a real actor.
        /// </summary>
        private readonly GameObject _defaultActor = new GameObject();
        /// <summary>
        /// Set only by OnMemoryChange and never reset in this class.
        /// </summary>
        private bool _doEmergencyAbort;
        private readonly IDeferAgent _gltfDeferAgent;
        private readonly IMaterialGenerator _gltfMaterialGenerator;

        public ActorFileLoader()
        {
            Application.memoryUsageChanged += OnMemoryChange;
            _gltfDeferAgent = null;
            _gltfMaterialGenerator = null;
            UnityEngine.Object.DontDestroyOnLoad(_defaultActor);
        }

        /// <summary>
        /// Loads still in flight stop at their next abort check, so actors partly built before the
        /// scene switch are discarded.
        /// </summary>
        private void OnMemoryChange(in ApplicationMemoryUsageChange usage)
        {
            if (usage.memoryUsage == ApplicationMemoryUsage.Critical)
            {
                _doEmergencyAbort = true;
                SceneManager.LoadScene(Constants.Scenes.SceneBuildIndexLast);
            }
        }

        internal bool IsFallbackActor(GameObject actor)
        {
            return actor != null && _defaultActor != null && actor == _defaultActor;
        }

        public override async Task<GameObject[]> Load(IEnumerable<BundledAssetInfo> assetInfoPaths)
        {
            var actors = new List<GameObject>();
            // The suffix test is case-sensitive and needs no dot. "hero.glb" and "hero.gltf"
            // match, but "hero.GLB" is skipped.
            var glbs = assetInfoPaths.Where(x => x.Name.EndsWith("glb") || x.Name.EndsWith("gltf"));
            foreach (var actor in glbs)
            {
                // Files load one at a time. A failed file yields the shared fallback, which is
                // added like any other actor.
                var gameObject = await Load(actor);
                if (gameObject != null) actors.Add(gameObject);
            }

            // The result is never empty. With no matching files, a new GameObject named "Empty" is
            // returned.
            if (!actors.Any())
                actors.Add(new GameObject("Empty"));
            return actors.ToArray();
        }

        public override async Task<GameObject> Load(BundledAssetInfo assetInfoPath)
        {
            var assetPath = assetInfoPath.Path;
            // The flag is checked before the import and again after each await, because it can be
            // set while an await is pending.
            if (_doEmergencyAbort) return FailedActor(assetPath);
            var gltf = InitGltfImporter(out var settings);

            var success = await gltf.Load(assetPath, settings);
            if (!success)
            {
                 LogUtility.LogError($"Failed to instantiate GLTF from {assetPath}");
                return FailedActor(assetPath);
            }

            if (_doEmergencyAbort) return FailedActor(assetPath);
            // The root is created only after a successful load, so the finally block below has
            // something to destroy on every later failure path.
            var go = new GameObject("GLB Root");
            if (ChapterPreparation.Current != null)
            {
                go.transform.SetParent(ChapterPreparation.Current.Root, false);
            }
            var completed = false;
            try
            {
                success = await gltf.InstantiateMainSceneAsync(go.transform);
                if (!success)
                {
                    LogUtility.LogError($"Failed to instantiate GLTF from {assetPath}");
                    return FailedActor(assetPath);
                }

                if (_doEmergencyAbort) return FailedActor(assetPath);
                ProcessTextures(go);
                completed = true;
                return go;
            }
            finally
            {
                // When completed is false, the method returned the fallback or threw, and the
                // partly built root is destroyed.
                if (!completed && go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
        }

        /// <summary>
        /// Follows the same steps as the path overload, with "downloaded actor" in place of a path
        /// in errors.
        /// </summary>
        public async Task<GameObject> Load(byte[] bytes)
        {
            if (_doEmergencyAbort) return FailedActor("downloaded actor");
            var gltf = InitGltfImporter(out var settings);

            //Need to pass null URL to Load so that it does not search for adjacent bin or image files
            var success = await gltf.Load(bytes, null, settings);
            if (!success)
            {
                LogUtility.LogError("Failed to instantiate GLTF from stream.");
                return FailedActor("downloaded actor");
            }

            if (_doEmergencyAbort) return FailedActor("downloaded actor");
            var go = new GameObject("GLB Root");
            if (ChapterPreparation.Current != null)
            {
                go.transform.SetParent(ChapterPreparation.Current.Root, false);
            }
            var completed = false;
            try
            {
                success = await gltf.InstantiateMainSceneAsync(go.transform);
                if (!success)
                {
                    LogUtility.LogError("Failed to instantiate GLTF from stream");
                    return FailedActor("downloaded actor");
                }

                if (_doEmergencyAbort) return FailedActor("downloaded actor");
                ProcessTextures(go);
                completed = true;
                return go;
            }
            finally
            {
                if (!completed && go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
        }

        private GltfImport InitGltfImporter(out ImportSettings settings)
        {
            // Both fields stay null, so every importer gets null for all three constructor
            // arguments.
            var gltf = new GltfImport(null, _gltfDeferAgent, _gltfMaterialGenerator);

            settings = new ImportSettings
            {
                AnimationMethod = AnimationMethod.Legacy,
                GenerateMipMaps = ActorFileLoaderConfig.DoUseMipmaps,
            };
            return gltf;
        }

        private GameObject FailedActor(string assetPath)
        {
            if (ChapterPreparation.Current != null)
            {
                // While a chapter is being prepared, a failure throws instead of quietly
                // substituting the fallback.
                throw new BookContentException(
                    reason: "ActorLoadFailed",
                    diagnostic: $"Could not reconstruct actor '{assetPath}'.",
                    member: assetPath,
                    outcome: BookLoadOutcome.Failed);
            }
            return _defaultActor;
        }

        private void ProcessTextures(GameObject actor)
        {
            if (actor == null) return;
            // Inactive renderers are included only during chapter preparation.
            var renderers = actor.GetComponentsInChildren<Renderer>(includeInactive: ChapterPreparation.Current != null);
            foreach (var renderer in renderers)
            {
                // Using sharedMaterials avoids the per-renderer material copies that the materials
                // property would create.
                var sharedMaterials = renderer.sharedMaterials;
                foreach (var material in sharedMaterials)
                {
                    if (material == null)
                    {
                        continue;
                    }
                    var texturePropertyNames = material.GetTexturePropertyNames();
                    foreach (var texturePropertyName in texturePropertyNames)
                    {
                        var texture = material.GetTexture(texturePropertyName);
                        if (texture == null)
                        {
                            continue;
                        }
                        // Every non-null texture goes to the ImageFileLoader singleton. A texture
                        // used by several materials is validated once per use.
                        FileLoader<ImageFileLoader, Texture2D>.Instance.Validate(texture);
                    }
                }
            }
        }
    }
}
