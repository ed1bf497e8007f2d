/*
 * Sets the scene skybox and ambient lighting from a panoramic image held by this config. ApplySky
 * builds the material once, from a bundled .jpg or .png if one exists and otherwise from the
 * texture of the single child renderer, then reuses it. Render settings change only while the
 * config is active: activation saves the prior ambient mode, intensity, colour and skybox, and
 * deactivation restores them. Changing brightness, ambient source or exposure reruns ApplySky,
 * which also raises SkyExposureChanged once published.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class Sky : Config
    {
        /// <summary>
        /// Static, so listeners hear from any Sky instance.
        /// </summary>
        public static event Action<Sky> SkyExposureChanged;

        /// <summary>
        /// Kept in 0..1 by its trait setter; it scales either the skybox ambient intensity or the
        /// flat ambient colour.
        /// </summary>
        private float _ambientBrightness = 0.9f;
        private bool _ambientFromSky = false;
        
        const string SHADER = "Skybox/Panoramic";
        
        Trait<float> _exposure;

        /// <summary>
        /// Null until a texture has loaded; once set, ApplySky reapplies it instead of loading
        /// again.
        /// </summary>
        private Material material;

        /// <summary>
        /// Set once the activation handlers are registered, so later ApplySky calls don't register
        /// them again.
        /// </summary>
        private bool _activationRegistered;
        /// <summary>
        /// True between activation and deactivation; changes made while inactive only update the
        /// material's exposure.
        /// </summary>
        private bool _skyActive;

        protected override void Initialize()
        {
            base.Initialize();
            IsDeletable = false;
            
            EnforceMutualExclusivity<Sky>();

            AddTrait(typeof(Sky), new TraitAnonymous<float>("Ambient Brightness", 
                ()=> _ambientBrightness,
                (value) =>
                {
                    // Out-of-range input is clamped, so 1.4 becomes 1.
                    _ambientBrightness = Mathf.Clamp(value, 0.0f, 1.0f);
                    ApplySky();
                }, _ambientBrightness));
            
            AddTrait(typeof(Sky), new TraitAnonymous<bool>("Ambient from Sky",
                () => _ambientFromSky,
                (value) =>
                {
                    _ambientFromSky = value;
                    ApplySky();
                }, _ambientFromSky));

            
            // Exposure is kept within 0 to 10 and starts at 1; its setter also calls ApplySky.
            _exposure = new TraitExposure(this, 0, 10, "Exposure", 1);
            AddTrait(typeof(Sky), _exposure);

            ApplySky();
        }

        protected override void DeInitialize() { }

        private void ApplySky()
        {
            if (material)
            {
                AssignSkyboxMaterial(material);
            }
            else
            {
                // False while the texture loads; the callback sets true, and null marks that
                // neither source worked.
                IsInitialized = false;

                // Bundled images take priority; the renderer is tried only when no bundled .jpg or
                // .png is found.
                if (!TryGetSkyboxTextureFromBundledAssets(ApplySkyboxTextureToRenderSettings) &&
                    !TryGetSkyboxTextureFromRenderer(ApplySkyboxTextureToRenderSettings))
                {
                    Debug.LogError($"Unable to create skybox from bundled .glb renderer or bundled texture.");
                    IsInitialized = null;
                }
            }

            WhenPublished(() =>
            {
                SkyExposureChanged?.Invoke(this);
            });

            void ApplySkyboxTextureToRenderSettings(Texture2D texture)
            {
                // Copies into a new texture without mipmaps and destroys the loaded one, so the
                // material holds only the copy.
                var writableTexture = new Texture2D(texture.width, texture.height, texture.format, false);
                Graphics.CopyTexture(texture, 0, 0, writableTexture, 0, 0);
                Object.Destroy(texture);
                
                material = CreateSkyboxMaterial(writableTexture);
                AssignSkyboxMaterial(material);
                IsInitialized = true;
            }
        }

        private bool TryGetSkyboxTextureFromRenderer(Action<Texture2D> callback)
        {
            Log();
            // Fails on null; any count other than exactly one renderer is logged and fails.
            var renderers = Actor.GetCandidateComponentsInChildren<Renderer>();
            if (renderers == null)
                return false;

            if (renderers.Length == 1)
            {
                var tex = renderers[0].material.GetTexture() as Texture2D;
                callback?.Invoke(tex);
                return true;
            }
            else
            {
                Debug.LogError($"Encountered invalid number of Sky renderers: {renderers.Length}");
                return false;
            }
        }

        private bool TryGetSkyboxTextureFromBundledAssets(Action<Texture2D> callback)
        {
            Log();
            
            // Search bundled assets for .jpg or .png, load first
            var bundledFile = BundledAssetInfos.FirstOrDefault(x =>
            {
                var ext = System.IO.Path.GetExtension(x.Name).ToLower();
                return ext == ".jpg" || ext == ".png";
            });

            // An entry with no path is treated as no bundled image.
            if (string.IsNullOrEmpty(bundledFile.Path))
                return false;

            var path = "file://" + bundledFile.Path;
            // Returning true means the load was started; the texture reaches the callback through
            // AssetUtility.
            AssetUtility.LoadTexture(path, callback);
            return true;
        }

        private static Material CreateSkyboxMaterial(Texture texture)
        {
            Log();
            var shader = Shader.Find(SHADER);
            // Returns null after logging when the shader isn't found.
            if (shader != null)
            {
                return new Material(shader)
                {
                    mainTexture = texture
                };
            }
            else
            {
                Debug.LogError($"Failed to locate shader: '{SHADER}'");
                return null;
            }
        }

        private void AssignSkyboxMaterial(Material material)
        {
            // Exposure is written to the material on every call, so it updates even when render
            // settings are not reapplied.
            material.SetFloat("_Exposure", _exposure.Value);

            // Handlers are registered once; later changes reapply the settings while active.
            if (_activationRegistered)
            {
                if (_skyActive)
                    ApplySkyRenderSettings(material);
                return;
            }
            _activationRegistered = true;

            // Store and cache default skybox settings to restore them before deinitializing.
            var previousMode = AmbientMode.Skybox;
            var previousIntensity = 0.0f;
            var previousLight = new Color();
            Material previousSkybox = null;

            // The locals are captured by both handlers, so deactivation restores exactly the
            // settings saved at the last activation.
            WhenActivated(() =>
            {
                previousMode = RenderSettings.ambientMode;
                previousIntensity = RenderSettings.ambientIntensity;
                previousLight = RenderSettings.ambientLight;
                previousSkybox = RenderSettings.skybox;
                _skyActive = true;
                ApplySkyRenderSettings(material);
            }, () =>
            {
                _skyActive = false;
                RenderSettings.ambientMode = previousMode;
                RenderSettings.ambientIntensity = previousIntensity;
                RenderSettings.ambientLight = previousLight;
                RenderSettings.skybox = previousSkybox;
                DynamicGI.UpdateEnvironment();
            });
        }

        private void ApplySkyRenderSettings(Material material)
        {
            // Skybox mode lights the scene from the sky at this intensity; flat mode uses white
            // scaled by brightness, so 0.9 gives RGB 0.9.
            if (_ambientFromSky)
            {
                RenderSettings.ambientMode = AmbientMode.Skybox;
                RenderSettings.ambientIntensity = _ambientBrightness;
            }
            else
            {
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = Color.white * _ambientBrightness;
            }

            RenderSettings.skybox = material;
            DynamicGI.UpdateEnvironment();
        }

        
        /// <summary>
        /// Prints only when doLog is true; every call in this class uses the defaults, so nothing
        /// is printed.
        /// </summary>
        private static void Log(bool doLog = false, string message = "", [CallerMemberName] string memberName = "")
        {
            if (doLog) Debug.Log($"[Sky] [{memberName}] {message}");
        }

        
        /// <summary>
        /// Exposure trait that clamps into its min..max range and reapplies the sky on every set.
        /// </summary>
        private class TraitExposure : Trait<float>
        {
            public override Guid Guid { get; } = new Guid("ea52fd1b-d71b-4914-a041-636d17f7401f");
        
            readonly Sky sky;
            readonly float min, max;

            public TraitExposure(Sky sky, float min, float max, string label, float initialValue = 0) : base(label, initialValue)
            {
                this.sky = sky;
                this.min = min;
                this.max = max;
            }

            protected override float OnGet() { return _value; }

            protected override void OnSet(float value)
            {
                _value = Mathf.Clamp(value, min, max);
                sky.ApplySky();
            }
        }
    }
}
