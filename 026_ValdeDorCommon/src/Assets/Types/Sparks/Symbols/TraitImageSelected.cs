/*
 * A trait whose value is a DynamicEnum of image names, backed by textures loaded from bundled
 * assets. Every constructor ends in SetupTrait, which ensures a value exists, stores the target
 * graphic and starts FetchImages, exposing that task as Initialization. When loading completes,
 * the option names are replaced by the loaded texture names and OnSet reapplies the selection.
 * OnSet finds the texture whose name matches the selected option and shows it on a RawImage
 * directly, or on an Image as a new sprite.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Loaders.FileTypes;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using System;
using System.IO;

#nullable enable

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    /// <summary>
    /// Set <see cref="TraitAnonymous{T}.Value.CurrentIndex"/> to change which image is displayed by <see cref="MainGraphic"/>.
    /// <see cref="TraitAnonymous{T}.Value.DisplayNames"/> lists all the available image names
    /// </summary>
    public class TraitImageSelected : TraitAnonymous<DynamicEnum>
    {
        public Graphic? MainGraphic;

        private bool _isFetchingImages;
        private bool _isDestroyed;

        /// <summary>
        /// Callers that need the images and option names in place can await this; it faults if
        /// loading throws.
        /// </summary>
        internal Task Initialization { get; private set; }

        /// <summary>
        /// Replaced as a whole when a fetch completes. Lookups match on texture name, so the first
        /// of any duplicate names wins.
        /// </summary>
        public List<Texture2D> ImagesSelected = new();

        internal TraitImageSelected(string label, Spark.BundledAssetInfo[] bundledAssets, Graphic mainGraphic) : base(label)
        {
            SetupTrait(bundledAssets, mainGraphic);
        }

        public TraitImageSelected
        (
            string label,
            string[] bundledAssetPaths,
            Graphic? mainGraphic = null,
            DynamicEnum initialValue = null
        ) : base(label, initialValue)
        {
            SetupTrait(bundledAssetPaths, mainGraphic);
        }

        public TraitImageSelected
        (
            string label,
            string[] bundledAssetPaths,
            DelegateSet onSet,
            Graphic? mainGraphic = null,
            DynamicEnum initialValue = null
        ) : base(label, onSet, initialValue)
        {
            SetupTrait(bundledAssetPaths, mainGraphic);
        }

        public TraitImageSelected
        (
            string label,
            string[] bundledAssetPaths,
            DelegateGet onGet,
            DelegateSet onSet,
            Graphic? mainGraphic = null,
            DynamicEnum initialValue = null
        ) : base(label, onGet, onSet, initialValue)
        {
            SetupTrait(bundledAssetPaths, mainGraphic);
        }

        public override Guid Guid => new("9e5d2a56-7331-40fc-be5d-ca47cead64bd");

        private void SetupTrait(string[] bundledAssetPaths, Graphic mainGraphic)
        {
            // Plain paths are wrapped with only the path filled in; the other two fields are null.
            SetupTrait
            (
                bundledAssetPaths
                    .Select(path => new Spark.BundledAssetInfo(null, path, null))
                    .ToArray(),
                mainGraphic
            );
        }

        private void SetupTrait(Spark.BundledAssetInfo[] bundledAssets, Graphic mainGraphic)
        {
            // A value passed to the constructor is kept; only a missing one is replaced by an
            // empty enum.
            if (_value == null)
            {
                Value = new DynamicEnum();
            }

            MainGraphic = mainGraphic;

            // Initialize by fetching images
            Initialization = FetchImages(bundledAssets);
        }

        public override void Destroy()
        {
            // A fetch still in flight checks this flag and discards its result, so it does not
            // touch a destroyed trait.
            _isDestroyed = true;
            base.Destroy();
        }

        protected override void OnSet(DynamicEnum value)
        {
            // With no options, such as before the images load, the graphic is left untouched and
            // the value is only passed on.
            if (value.DisplayNames.Count == 0)
            {
                base.OnSet(value);
                return;
            }

            if (MainGraphic != null)
            {
                // Example: with options [Red, Blue] and CurrentIndex 1, this selects the texture
                // named Blue.
                var cachedTexture = ImagesSelected.FirstOrDefault(x => x.name == value.DisplayNames[value.CurrentIndex]);

                switch (MainGraphic)
                {
                    case RawImage rawImage:
                        // A RawImage receives the match, or null when there is none.
                        rawImage.texture = ImagesSelected.FirstOrDefault(x => x.name == value.DisplayNames[value.CurrentIndex]);
                        break;
                    case Image image:
                        if (cachedTexture != null)
                        {
                            // Each set creates a new sprite that covers the full texture with a
                            // centred pivot.
                            image.sprite = Sprite.Create(
                                cachedTexture,
                                new Rect(0f, 0f, cachedTexture.width, cachedTexture.height), new Vector2(0.5f, 0.5f)
                            );
                        }
                        else if (!_isFetchingImages)
                        {
                            // Reported only once loading has ended, since names may not match
                            // their textures while a fetch is still running.
                            Debug.LogError($"Could not find texture {value.DisplayNames[value.CurrentIndex]} on object {image.gameObject.name}");
                        }
                        break;
                }
            }

            base.OnSet(value);
        }

        public async Task FetchImages(Spark.BundledAssetInfo[] imagePaths)
        {
            _isFetchingImages = true;

            Texture2D[] images;

            try
            {
                images = await FileLoader<ImageFileLoader, Texture2D>
                    .Instance
                    .Load(imagePaths);
            }
            finally
            {
                // Cleared in finally so a failed load does not leave OnSet suppressing its
                // missing-texture errors; the exception still propagates to Initialization.
                _isFetchingImages = false;
            }

            if (_isDestroyed)
            {
                return;
            }

            ImagesSelected = images.ToList();

            // The option names are rebuilt in load order from the texture names while CurrentIndex
            // is kept, so the index now points into the new list.
            _value.DisplayNames.Clear();
            _value.DisplayNames.AddRange(ImagesSelected.Select(x => x.name).ToList());

            // Reapplying the value shows the selected image now that the textures exist.
            OnSet(_value);
        }
    }
}
