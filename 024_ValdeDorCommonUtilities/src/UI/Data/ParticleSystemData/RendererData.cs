/*
 * Captures the ParticleSystemRenderer attached to a particle system and restores it. The
 * constructor fetches the renderer with GetComponent and reads its active vertex streams into
 * vertexStreams. It turns the shared and trail materials into MaterialSettings when present and
 * copies the scalar, enum and vector settings. Load fetches the target system's renderer the same
 * way and writes everything back. It rebuilds a material only when settings with a shader name
 * exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class RendererData
    {
        /// <summary>
        /// Null when the source renderer had no shared material; Load then leaves the destination's
        /// material as it is.
        /// </summary>
        public MaterialSettings materialSettings;
        public ParticleSystemRenderSpace alignment;
        public bool allowRoll;
        public float cameraVelocityScale;
        public bool enableGPUInstancing;
        public Vector3Data flip;
        public bool freeformStretching;
        public float lengthScale;
        public SpriteMaskInteraction maskInteraction;
        public float maxParticleSize;
        public ParticleSystemMeshDistribution meshDistribution;
        public float minParticleSize;
        public float normalDirection;
        public Vector3Data pivot;
        public ParticleSystemRenderMode renderMode;
        public bool rotateWithStretchDirection;
        public float shadowBias;
        public float sortingFudge;
        public ParticleSystemSortMode sortMode;
        public MaterialSettings trailMaterialSettings;
        public float velocityScale;
        /// <summary>
        /// Starts as an empty list, so a default-constructed instance still passes a non-null list
        /// to SetActiveVertexStreams.
        /// </summary>
        public List<ParticleSystemVertexStream> vertexStreams = new List<ParticleSystemVertexStream>();
        public List<ParticleSystemVertexStream> trailVertexStreams = new List<ParticleSystemVertexStream>();

        public RendererData()
        {
        }

        /// <summary>
        /// The system's GameObject must carry a ParticleSystemRenderer; otherwise GetComponent
        /// returns null and the first call on it throws.
        /// </summary>
        public RendererData(ParticleSystem particle)
        {
            var refRenderer = particle.GetComponent<ParticleSystemRenderer>();
            // GetActiveVertexStreams fills the supplied list, which is why vertexStreams must
            // already exist before this call.
            refRenderer.GetActiveVertexStreams(this.vertexStreams);

            // UnityEngine.Object's bool conversion is false for a missing or destroyed material,
            // so no MaterialSettings is made in that case.
            if (refRenderer.sharedMaterial)
            {
                this.materialSettings = new MaterialSettings(refRenderer.sharedMaterial);
            }

            this.alignment = refRenderer.alignment;
            this.allowRoll = refRenderer.allowRoll;
            this.cameraVelocityScale = refRenderer.cameraVelocityScale;
            this.enableGPUInstancing = refRenderer.enableGPUInstancing;
            // flip, and pivot below, go from Vector3 to Vector3Data through a conversion defined
            // on that type.
            this.flip = refRenderer.flip;
            this.freeformStretching = refRenderer.freeformStretching;
            this.lengthScale = refRenderer.lengthScale;
            this.maskInteraction = refRenderer.maskInteraction;
            this.maxParticleSize = refRenderer.maxParticleSize;
            this.meshDistribution = refRenderer.meshDistribution;
            this.minParticleSize = refRenderer.minParticleSize;
            this.normalDirection = refRenderer.normalDirection;
            this.pivot = refRenderer.pivot;
            this.renderMode = refRenderer.renderMode;
            this.rotateWithStretchDirection = refRenderer.rotateWithStretchDirection;
            this.shadowBias = refRenderer.shadowBias;
            this.sortingFudge = refRenderer.sortingFudge;
            this.sortMode = refRenderer.sortMode;

            if (refRenderer.trailMaterial)
            {
                this.trailMaterialSettings = new MaterialSettings(refRenderer.trailMaterial);
            }

            this.velocityScale = refRenderer.velocityScale;
        }

        public void Load(ParticleSystem particle)
        {
            var renderer = particle.GetComponent<ParticleSystemRenderer>();

            // The material is replaced only when settings exist with a non-empty shader name and
            // ToMaterial yields a live material. In every other case the renderer keeps its
            // current material.
            if (!string.IsNullOrEmpty(this.materialSettings?.shaderName))
            {
                var material = this.materialSettings.ToMaterial();

                if (material)
                {
                    renderer.sharedMaterial = material;
                }
            }

            // Replaces whatever streams the destination had with the captured list; a
            // default-constructed instance passes its empty list.
            renderer.SetActiveVertexStreams(this.vertexStreams);
            renderer.alignment = this.alignment;
            renderer.allowRoll = this.allowRoll;
            renderer.cameraVelocityScale = this.cameraVelocityScale;
            renderer.enableGPUInstancing = this.enableGPUInstancing;
            renderer.flip = this.flip;
            renderer.freeformStretching = this.freeformStretching;
            renderer.lengthScale = this.lengthScale;
            renderer.maskInteraction = this.maskInteraction;
            renderer.maxParticleSize = this.maxParticleSize;
            renderer.meshDistribution = this.meshDistribution;
            renderer.minParticleSize = this.minParticleSize;
            renderer.normalDirection = this.normalDirection;
            renderer.pivot = this.pivot;
            renderer.renderMode = this.renderMode;
            renderer.rotateWithStretchDirection = this.rotateWithStretchDirection;
            renderer.shadowBias = this.shadowBias;
            renderer.sortingFudge = this.sortingFudge;
            renderer.sortMode = this.sortMode;

            // Same rule as the shared material: the trail material changes only when trail
            // settings with a shader name produce a material.
            if (!string.IsNullOrEmpty(this.trailMaterialSettings?.shaderName))
            {
                var material = this.trailMaterialSettings.ToMaterial();

                if (material)
                {
                    renderer.trailMaterial = material;
                }
            }

            renderer.velocityScale = this.velocityScale;
        }
    }
}
