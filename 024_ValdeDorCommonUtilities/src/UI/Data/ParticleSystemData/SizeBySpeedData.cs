/*
 * Captures a particle system's size-by-speed module into serializable fields and restores it. It
 * wraps the uniform size curve and the X, Y and Z curves in MinMaxCurveData and the speed range in
 * Vector2Data. Load writes them back with their multipliers.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class SizeBySpeedData
    {
        public bool enabled;
        public Vector2Data range;
        public bool separateAxes;
        /// <summary>
        /// The uniform size curve and the per-axis curves are both kept regardless of separateAxes,
        /// so either layout has values after a round trip.
        /// </summary>
        public MinMaxCurveData size;
        public float sizeMultiplier;
        public MinMaxCurveData x;
        public float xMultiplier;
        public MinMaxCurveData y;
        public float yMultiplier;
        public MinMaxCurveData z;
        public float zMultiplier;

        public SizeBySpeedData()
        {
        }

        public SizeBySpeedData(ParticleSystem.SizeBySpeedModule source)
        {
            this.enabled = source.enabled;
            this.range = source.range;
            this.separateAxes = source.separateAxes;
            this.size = new MinMaxCurveData(source.size);
            this.sizeMultiplier = source.sizeMultiplier;
            this.x = new MinMaxCurveData(source.x);
            this.xMultiplier = source.xMultiplier;
            this.y = new MinMaxCurveData(source.y);
            this.yMultiplier = source.yMultiplier;
            this.z = new MinMaxCurveData(source.z);
            this.zMultiplier = source.zMultiplier;
        }

        /// <summary>
        /// Writes onto the system behind the module handle. Each curve is set before its
        /// multiplier, and any null curve field makes Convert throw with earlier settings already
        /// applied.
        /// </summary>
        public void Load(ParticleSystem.SizeBySpeedModule destination)
        {
            destination.enabled = this.enabled;
            destination.range = this.range;
            destination.separateAxes = this.separateAxes;
            destination.size = this.size.Convert();
            destination.sizeMultiplier = this.sizeMultiplier;
            destination.x = this.x.Convert();
            destination.xMultiplier = this.xMultiplier;
            destination.y = this.y.Convert();
            destination.yMultiplier = this.yMultiplier;
            destination.z = this.z.Convert();
            destination.zMultiplier = this.zMultiplier;
        }
    }
}
