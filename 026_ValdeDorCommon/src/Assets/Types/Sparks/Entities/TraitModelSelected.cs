/*
 * A trait whose value is a DynamicEnum listing models by file name; choosing an entry loads that
 * model under ActorContent. Every constructor calls SetupTrait. SetupTrait maps names to bundled
 * asset paths, fills the enum's display names, runs OnSet once for the current selection and
 * raises OnModelPathsLoaded. OnSet destroys the shown model, starts an async load and keeps only
 * the result of the latest load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    public class TraitModelSelected : TraitAnonymous<DynamicEnum>
    {
        /// <summary>
        /// Receives the model names after each mapping, once the current selection has been passed
        /// to OnSet.
        /// </summary>
        public Action<List<string>> OnModelPathsLoaded;
        private bool _isFetchingModels;
        public Transform ActorContent;
        private GameObject _activeModel;
        private Task<GameObject> _loadingModelTask;

        /// <summary>
        /// Key is the model name, Value is its path
        /// </summary>
        public Dictionary<string, string> ModelNameToPath = new Dictionary<string, string>();

        public TraitModelSelected(string label, string[] bundledAssetPaths, DynamicEnum initialValue = null, Transform actorContent = null) : base(label, initialValue)
        {
            SetupTrait(bundledAssetPaths, actorContent);
        }

        public TraitModelSelected(string label, string[] bundledAssetPaths, DelegateSet onSet, DynamicEnum initialValue = null, Transform actorContent = null) : base(label, onSet, initialValue)
        {
            SetupTrait(bundledAssetPaths, actorContent);
        }

        public TraitModelSelected(string label, string[] bundledAssetPaths, DelegateGet onGet, DelegateSet onSet, DynamicEnum initialValue = null, Transform actorContent = null) : base(label, onGet, onSet, initialValue)
        {
            SetupTrait(bundledAssetPaths, actorContent);
        }

        /// <summary>
        /// Builds the same identifier from a fixed string on every call.
        /// </summary>
        public override Guid Guid => new Guid("a27b09a5-75f3-4217-a841-085ecd77f75c");

        /// <summary>
        /// A fresh value is made only when no initialValue was given; the enum's display names
        /// always come from bundledAssetPaths.
        /// </summary>
        private void SetupTrait(string[] bundledAssetPaths, Transform actorContent)
        {
            if (_value == null)
            {
                Value = new DynamicEnum();
            }
            ActorContent = actorContent;
            FetchModelPaths(bundledAssetPaths);
        }

        protected override void OnSet(DynamicEnum value)
        {
            // With no names yet, the value is stored without loading anything.
            if (value.DisplayNames.Count == 0)
            {
                base.OnSet(value);
                return;
            }

            // An unknown name leaves modelPathChosen null, which is reported below. CurrentIndex
            // must lie within DisplayNames.
            ModelNameToPath.TryGetValue(value.DisplayNames[value.CurrentIndex], out var modelPathChosen);
            if (_isFetchingModels)
            {
                return;
            }

            if (string.IsNullOrEmpty(modelPathChosen))
            {
                LogUtility.LogError($"Could not find model {value.DisplayNames[value.CurrentIndex]} for {ActorContent}");
                return;
            }

            // The old model is removed before the new load starts, so nothing is shown until the
            // load completes.
            if (_activeModel != null)
            {
                UnityEngine.Object.Destroy(_activeModel);
            }

            _loadingModelTask = LoadModel(modelPathChosen);
            _loadingModelTask.ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    LogUtility.LogError($"Could not create model at path {modelPathChosen}: {task.Exception}");
                    return;
                }

                // Another OnSet replaced _loadingModelTask in the meantime. For example, if A and
                // then B is chosen and A finishes first, it finds B's task stored, so A's object
                // is destroyed and only B's stays.
                if (_loadingModelTask != task)
                {
                    UnityEngine.Object.Destroy(task.Result);
                    return;
                }

                _activeModel = task.Result;
                _loadingModelTask = null;
            }, TaskScheduler.FromCurrentSynchronizationContext());
            base.OnSet(value);
        }

        private async Task<GameObject> LoadModel(string modelPath)
        {
            var assetInfo = new Spark.BundledAssetInfo(Path.GetFileName(modelPath), modelPath, "Model");
            var result = await ActorFileLoader.Instance.Load(assetInfo);
            bool doNeedsPartitioning = false;
            ColliderUtility.AddMeshCollider(result, ref doNeedsPartitioning);
            // Passing false keeps the loaded model's local transform relative to ActorContent.
            result.transform.SetParent(ActorContent, false);
            return result;
        }

        /// <summary>
        /// Maps the model names to the given bundled asset paths
        /// </summary>
        private void FetchModelPaths(string[] imagePaths)
        {
            _isFetchingModels = true;
            ModelNameToPath = new Dictionary<string, string>();
            foreach (var imagePath in imagePaths)
            {
                // Keys are file names without extension, so when two paths share a name, only the
                // later one is kept.
                ModelNameToPath[Path.GetFileNameWithoutExtension(imagePath)] = imagePath;
            }

            _isFetchingModels = false;
            _value.DisplayNames.Clear();
            _value.DisplayNames.AddRange(ModelNameToPath.Select(x => x.Key).ToList());
            // Applies the current selection to the new mapping, which loads a model when a name is
            // selected.
            OnSet(_value);
            OnModelPathsLoaded?.Invoke(ModelNameToPath.Select(x => x.Key).ToList());
        }
    }
}
