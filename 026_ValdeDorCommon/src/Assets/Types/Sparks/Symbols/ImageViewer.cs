/*
 * Displays images on a symbol's UI graphics: ImageViewer finds or adds Graphic components on its
 * actor, wires image, color and localization traits, and marks itself initialized only once the
 * image trait finishes loading. Functions holds a helper that gives a graphic its own chroma-key
 * material.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Hierarchy.UIContainer;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    public static class Functions
    {
        //The shader must match Shader ValdeDor/ChromaKey.shader
        public static void AssignNewChromaKeyMaterial(Graphic graphic)
        {
            // Shader.Find returns null for a shader that is missing or not included in the build;
            // then the graphic's material is left unchanged and an error is logged.
            Shader chromakeyShader = Shader.Find("ValdeDor/ChromaKey");
            if (chromakeyShader)
            {
                graphic.material = new Material(chromakeyShader);
            }
            else
            {
                Debug.LogError("ValdeDor/ChromaKey not found.");
            }
        }
    }


    //Symbol for writing Images to a UI canvas
    public class ImageViewer : Symbol
    {
        protected Graphic[] ActorImages;
        
        TraitImageSelected _traitImageSelected;

        private bool _isDestroyed;

        protected override void Initialize()
        {
            // Set false before base.Initialize so the viewer reads as uninitialized until
            // CompleteInitialization finishes.
            IsInitialized = false;
            base.Initialize();

            ActorImages = Actor.GetCandidateComponentsInChildren<Graphic>();
            if (ActorImages == null || ActorImages.Length == 0)
            {
                // With no graphic found, a RawImage on the actor itself becomes the only target.
                ActorImages = new[] {Actor.AddComponent<RawImage>()};
            }

            var actorImage = ActorImages.Any() ? ActorImages[0] : null;
            _traitImageSelected = new TraitImageSelected("Image Selected", BundledAssetInfos, actorImage);
            
            AddTrait(typeof(ImageViewer), new TraitImageColor(this));
            AddTrait(typeof(ImageViewer), _traitImageSelected);
            AddTrait(typeof(ImageViewer), new TraitLocalization(this));
            AddTrait(typeof(ImageViewer), new TraitLocalizationRequiresUpdate());

            CompleteInitialization();
        }

        private async Task CompleteInitialization()
        {
            try
            {
                // A viewer destroyed while this await is pending is not marked initialized;
                // exceptions are logged rather than thrown.
                await _traitImageSelected.Initialization;
                if (!_isDestroyed)
                {
                    IsInitialized = true;
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public override void Destroy()
        {
            _isDestroyed = true;
            
            _traitImageSelected?.Destroy();

            foreach (Graphic image in ActorImages ?? Array.Empty<Graphic>())
            {
                if (image)
                {
                    // Only the Graphic components are destroyed, not their GameObjects; already
                    // destroyed ones fail the Unity null check and are skipped.
                    Object.Destroy(image);
                }
            }

            base.Destroy();
        }
        
        public async void SetImage(string filePath, bool fromTemp = false)
        {
            var spriteFiles = new[] { new Spark.BundledAssetInfo(System.IO.Path.GetFileName(filePath), filePath, "Image") };
            await _traitImageSelected.FetchImages(spriteFiles);
            // A temporary source file is deleted only after FetchImages completes.
            if(fromTemp)
            {
                System.IO.File.Delete(filePath);
            }
        }
    }
}
