/*
 * Snapshots a particle system's texture sheet animation settings into plain serializable fields
 * and writes them back later. The constructor copies each setting from a live module, wrapping the
 * two curves in MinMaxCurveData and the speed range in Vector2Data. Load reverses this, converting
 * each wrapped value back before assigning it to the destination module.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class TextureSheetAnimationData
    {
        public ParticleSystemAnimationType animation;
        public int cycleCount;
        public bool enabled;
        public float fps;
        public MinMaxCurveData frameOverTime;
        public float frameOverTimeMultiplier;
        public ParticleSystemAnimationMode mode;
        public int numTilesX;
        public int numTilesY;
        public int rowIndex;
        public ParticleSystemAnimationRowMode rowMode;
        public Vector2Data speedRange;
        public MinMaxCurveData startFrame;
        public float startFrameMultiplier;
        public ParticleSystemAnimationTimeMode timeMode;
        public UVChannelFlags uvChannelMask;

        /// <summary>
        /// Leaves every field at its default, so frameOverTime and startFrame stay null until a
        /// deserializer or caller fills them; Load calls Convert on both and needs them set.
        /// </summary>
        public TextureSheetAnimationData()
        {
        }

        public TextureSheetAnimationData(ParticleSystem.TextureSheetAnimationModule source)
        {
            animation = source.animation;
            cycleCount = source.cycleCount;
            enabled = source.enabled;
            fps = source.fps;
            frameOverTime = new MinMaxCurveData(source.frameOverTime);
            frameOverTimeMultiplier = source.frameOverTimeMultiplier;
            mode = source.mode;
            numTilesX = source.numTilesX;
            numTilesY = source.numTilesY;
            rowIndex = source.rowIndex;
            rowMode = source.rowMode;
            // Assigning a Vector2 to a Vector2Data field needs an implicit conversion, and Load
            // relies on the reverse one when it assigns speedRange back.
            speedRange = source.speedRange;
            startFrame = new MinMaxCurveData(source.startFrame);
            startFrameMultiplier = source.startFrameMultiplier;
            timeMode = source.timeMode;
            uvChannelMask = source.uvChannelMask;
        }

        /// <summary>
        /// Unity module structs forward their property setters to the owning particle system, so
        /// assigning through this by-value copy still changes that system.
        /// </summary>
        public void Load(ParticleSystem.TextureSheetAnimationModule destination)
        {
            // Logs the whole snapshot as indented JSON before any setting is applied.
            LogUtility.Log(JsonConvert.SerializeObject(this, Formatting.Indented));

            destination.animation = animation;
            destination.cycleCount = cycleCount;
            destination.enabled = enabled;
            destination.fps = fps;
            destination.frameOverTime = frameOverTime.Convert();
            destination.frameOverTimeMultiplier = frameOverTimeMultiplier;
            destination.mode = mode;
            destination.numTilesX = numTilesX;
            destination.numTilesY = numTilesY;
            destination.rowIndex = rowIndex;
            destination.rowMode = rowMode;
            destination.speedRange = speedRange;
            destination.startFrame = startFrame.Convert();
            destination.startFrameMultiplier = startFrameMultiplier;
            destination.timeMode = timeMode;
            destination.uvChannelMask = uvChannelMask;
        }
    }
}
