/*
 * Captures a ParticleSystem's module settings into one serializable data object per module and
 * applies them back onto a particle system. Save builds every module object from the live modules,
 * plus renderer data built from the whole system. Load stops and clears the system and logs one
 * error if any older-format field holds data. It then applies each module object that is present
 * and starts playback unless the saved main module says not to. LoadWithAssets runs Load, then
 * requests each texture named in the renderer's material data and sets it on the renderer's shared
 * material when the callback supplies it.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Utilities.UI.Data
{
    [Serializable]
    public class ParticleSystemSettings : IComponentSettings, ILoadWithAssets
    {
        public Type Type => typeof(ParticleSystem);
        
        /// <summary>
        /// Each field is null until Save runs or data is deserialized into it; Load skips null
        /// fields and leaves that module as it is on the target.
        /// </summary>
        public ParticleSystemData.MainData mainData;
        public ParticleSystemData.EmissionData emissionData;
        public ParticleSystemData.ShapeData shapeData;
        public ParticleSystemData.VelocityOverLifetimeData velocityOverLifetimeData;
        public ParticleSystemData.LimitVelocityOverLifetimeData limitVelocityOverLifetimeData;
        public ParticleSystemData.InheritVelocityData inheritVelocityData;
        public ParticleSystemData.LifetimeByEmitterSpeed lifetimeByEmitterSpeedData;
        public ParticleSystemData.ForceOverLifetimeData forceOverLifetimeData;
        public ParticleSystemData.ColorOverLifetimeData colorOverLifetimeData;
        public ParticleSystemData.ColorBySpeedData colorBySpeedData;
        public ParticleSystemData.SizeOverLifetimeData sizeOverLifetimeData;
        public ParticleSystemData.SizeBySpeedData sizeBySpeedData;
        public ParticleSystemData.RotationOverLifetimeData rotationOverLifetimeData;
        public ParticleSystemData.RotationBySpeedData rotationBySpeedData;
        public ParticleSystemData.ExternalForcesData externalForcesData;
        public ParticleSystemData.NoiseData noiseData;
        public ParticleSystemData.CollisionData collisionData;
        public ParticleSystemData.TextureSheetAnimationData textureSheetAnimationData;
        public ParticleSystemData.RendererData particleSystemRenderData;

        #region Obsolete data fields
        /// <summary>
        /// Load reads these only to detect data in the older format and log an error; their values
        /// are never applied to the particle system.
        /// </summary>
        [Obsolete] public string main;
        [Obsolete] public string emission;
        [Obsolete] public string emissionBursts;
        [Obsolete] public string shape;
        [Obsolete] public string velocityOverLifetime;
        [Obsolete] public string limitVelocityOverLifetime;
        [Obsolete] public string inheritVelocity;
        [Obsolete] public string lifetimeByEmitterSpeed;
        [Obsolete] public string forceOverLifetime;
        [Obsolete] public string colorOverLifetime;
        [Obsolete] public string colorBySpeed;
        [Obsolete] public string sizeOverLifetime;
        [Obsolete] public string sizeBySpeed;
        [Obsolete] public string rotationOverLifetime;
        [Obsolete] public string rotationBySpeed;
        [Obsolete] public string externalForces;
        [Obsolete] public string noise;
        [Obsolete] public string collision;
        [Obsolete] public string triggers;
        [Obsolete] public string subEmitters;
        [Obsolete] public string textureSheetAnimation;
        [Obsolete] public string lights;
        [Obsolete] public string trails;
        [Obsolete] public string customData;
        [Obsolete] public ParticleSystemRendererData rendererData;

        /// <summary>
        /// Converts implicitly to and from Vector3 by copying x, y and z.
        /// </summary>
        [Serializable]
        [Obsolete]
        public struct V3
        {
            public float x;
            public float y;
            public float z;

            public static implicit operator Vector3(V3 v)
            {
                return new Vector3(v.x, v.y, v.z);
            }

            public static implicit operator V3(Vector3 v)
            {
                return new V3
                {
                    x = v.x,
                    y = v.y,
                    z = v.z
                };
            }
        }
        
        /// <summary>
        /// Has no members: only whether rendererData is null matters, since a non-null value makes
        /// Load log the outdated-data error.
        /// </summary>
        [Obsolete]
        public class ParticleSystemRendererData
        {
        }
        #endregion

        /// <summary>
        /// Leaves every module field null; Load on such an instance changes no modules and, because
        /// mainData is null, still calls Play.
        /// </summary>
        public ParticleSystemSettings()
        {
        }

        /// <summary>
        /// Same as creating an empty instance and then calling Save with the given particle system.
        /// </summary>
        public ParticleSystemSettings(ParticleSystem particle)
        {
            Save(particle);
        }

        /// <summary>
        /// Replaces every module field with a fresh snapshot of the component's current modules; a
        /// component that is not a ParticleSystem is logged and leaves all fields unchanged.
        /// </summary>
        public void Save(Component component)
        {
            var particle = component as ParticleSystem;
            if (particle == null)
            {
                LogUtility.LogError($"You are trying to save a component of type {component.GetType()} as a ParticleSystem.");
                return;
            }

            mainData = new ParticleSystemData.MainData(particle.main);
            emissionData = new ParticleSystemData.EmissionData(particle.emission);
            shapeData = new ParticleSystemData.ShapeData(particle.shape);
            velocityOverLifetimeData = new ParticleSystemData.VelocityOverLifetimeData(particle.velocityOverLifetime);
            limitVelocityOverLifetimeData = new ParticleSystemData.LimitVelocityOverLifetimeData(particle.limitVelocityOverLifetime);
            inheritVelocityData = new ParticleSystemData.InheritVelocityData(particle.inheritVelocity);
            lifetimeByEmitterSpeedData = new ParticleSystemData.LifetimeByEmitterSpeed(particle.lifetimeByEmitterSpeed);
            forceOverLifetimeData = new ParticleSystemData.ForceOverLifetimeData(particle.forceOverLifetime);
            colorOverLifetimeData = new ParticleSystemData.ColorOverLifetimeData(particle.colorOverLifetime);
            colorBySpeedData = new ParticleSystemData.ColorBySpeedData(particle.colorBySpeed);
            sizeOverLifetimeData = new ParticleSystemData.SizeOverLifetimeData(particle.sizeOverLifetime);
            sizeBySpeedData = new ParticleSystemData.SizeBySpeedData(particle.sizeBySpeed);
            rotationOverLifetimeData = new ParticleSystemData.RotationOverLifetimeData(particle.rotationOverLifetime);
            rotationBySpeedData = new ParticleSystemData.RotationBySpeedData(particle.rotationBySpeed);
            externalForcesData = new ParticleSystemData.ExternalForcesData(particle.externalForces);
            noiseData = new ParticleSystemData.NoiseData(particle.noise);
            collisionData = new ParticleSystemData.CollisionData(particle.collision);
            textureSheetAnimationData = new ParticleSystemData.TextureSheetAnimationData(particle.textureSheetAnimation);
            // particleSystemRenderData is the one entry built from the whole ParticleSystem rather
            // than from one of its module structs.
            particleSystemRenderData = new ParticleSystemData.RendererData(particle);
        }

        /// <summary>
        /// The texture callbacks look up the ParticleSystemRenderer again when they run and do
        /// nothing if the renderer or its shared material is missing, so a texture is set only when
        /// both exist at that moment.
        /// </summary>
        public void LoadWithAssets(Component component, string[] assetPaths)
        {
            var particle = component as ParticleSystem;
            if (particle == null)
            {
                LogUtility.LogError($"You are trying to load ParticleSystem data into a component of type {component.GetType()}.");
                return;
            }
            // Load runs first, so modules and renderer data are applied before any texture is
            // requested.
            Load(component);
            // particleSystemRenderData may be null, as in Load; there are then no textures to load.
            if (particleSystemRenderData == null)
                return;
            foreach (var textureData in particleSystemRenderData.materialSettings.textures)
            {
                // textureData is a fresh variable in each foreach iteration, so each callback sets
                // the property name of its own entry.
                AssetUtility.TryLoadTexture(textureData.assetName, assetPaths, (tex) =>
                {
                    var particleRenderer = particle.GetComponent<ParticleSystemRenderer>();
                    if (particleRenderer && particleRenderer.sharedMaterial)
                        particleRenderer.sharedMaterial.SetTexture(textureData.propertyName, tex);
                });
            }
        }

        public void Load(Component component)
        {
            var particle = component as ParticleSystem;
            if (particle == null)
            {
                LogUtility.LogError($"You are trying to load ParticleSystem data into a component of type {component.GetType()}.");
                return;
            }

            // Stops emission and removes the live particles of this system only, leaving child
            // systems alone, so particles made under the old settings do not remain once the new
            // settings are applied.
            particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            // A non-empty string in any old field, or any rendererData object, marks older-format
            // data; the error is logged once and the new fields are still applied.
            if(!String.IsNullOrEmpty(main) || 
               !String.IsNullOrEmpty(emission) ||
               !String.IsNullOrEmpty(emissionBursts) || 
               !String.IsNullOrEmpty(shape) ||
               !String.IsNullOrEmpty(velocityOverLifetime) ||
               !String.IsNullOrEmpty(limitVelocityOverLifetime) ||
               !String.IsNullOrEmpty(inheritVelocity) ||
               !String.IsNullOrEmpty(lifetimeByEmitterSpeed) ||
               !String.IsNullOrEmpty(forceOverLifetime) ||
               !String.IsNullOrEmpty(colorOverLifetime) ||
               !String.IsNullOrEmpty(colorBySpeed) ||
               !String.IsNullOrEmpty(sizeOverLifetime) ||
               !String.IsNullOrEmpty(sizeBySpeed) ||
               !String.IsNullOrEmpty(rotationOverLifetime) ||
               !String.IsNullOrEmpty(rotationBySpeed) ||
               !String.IsNullOrEmpty(externalForces) ||
               !String.IsNullOrEmpty(noise) ||
               !String.IsNullOrEmpty(collision) ||
               !String.IsNullOrEmpty(triggers) ||
               !String.IsNullOrEmpty(subEmitters) ||
               !String.IsNullOrEmpty(textureSheetAnimation) ||
               !String.IsNullOrEmpty(lights) ||
               !String.IsNullOrEmpty(trails) ||
               !String.IsNullOrEmpty(customData) ||
               rendererData != null)
            {
                LogObsoleteError();
            }
            
            // Module order follows Save; a null entry, such as one missing from deserialized data,
            // leaves that module's current settings on the target.
            mainData?.Load(particle.main);
            emissionData?.Load(particle.emission);
            shapeData?.Load(particle.shape);
            velocityOverLifetimeData?.Load(particle.velocityOverLifetime);
            limitVelocityOverLifetimeData?.Load(particle.limitVelocityOverLifetime);
            inheritVelocityData?.Load(particle.inheritVelocity);
            lifetimeByEmitterSpeedData?.Load(particle.lifetimeByEmitterSpeed);
            forceOverLifetimeData?.Load(particle.forceOverLifetime);
            colorOverLifetimeData?.Load(particle.colorOverLifetime);
            colorBySpeedData?.Load(particle.colorBySpeed);
            sizeOverLifetimeData?.Load(particle.sizeOverLifetime);
            sizeBySpeedData?.Load(particle.sizeBySpeed);
            rotationOverLifetimeData?.Load(particle.rotationOverLifetime);
            rotationBySpeedData?.Load(particle.rotationBySpeed);
            externalForcesData?.Load(particle.externalForces);
            noiseData?.Load(particle.noise);
            collisionData?.Load(particle.collision);
            textureSheetAnimationData?.Load(particle.textureSheetAnimation);
            particleSystemRenderData?.Load(particle);
            
            // Plays when the saved main module has playOnAwake set, and also when mainData is
            // null; data saved with playOnAwake false stays stopped and cleared after the Stop
            // above.
            if (mainData?.playOnAwake ?? true)
            {
                particle.Play();
            }
        }
        
        /// <summary>
        /// Logs a single fixed message that asks for the data to be rebuilt; Load calls it at most
        /// once per call, however many old fields are set.
        /// </summary>
        private static void LogObsoleteError()
        {
            LogUtility.LogError(
                "This kindling file is outdated. Please rebuild it in the SparkSDK.");
        }
    }
}
