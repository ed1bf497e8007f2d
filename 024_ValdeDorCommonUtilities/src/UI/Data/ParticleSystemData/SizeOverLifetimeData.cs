/*
 * Captures a particle system's size-over-lifetime module into serializable fields and restores it.
 * The constructor wraps the uniform and per-axis size curves in MinMaxCurveData, and Load converts
 * each back and writes it before its multiplier.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class SizeOverLifetimeData
    {
        public bool enabled;
        public bool separateAxes;
        /// <summary>
        /// size is used while separateAxes is false, and x, y and z are used when it is true. All
        /// four are kept, so the flag can change without losing data.
        /// </summary>
        public MinMaxCurveData size;
        public float sizeMultiplier;
        public MinMaxCurveData x;
        public float xMultiplier;
        public MinMaxCurveData y;
        public float yMultiplier;
        public MinMaxCurveData z;
        public float zMultiplier;

        /// <summary>
        /// Leaves all curve fields null, so they must be filled before Load, which dereferences
        /// each one.
        /// </summary>
        public SizeOverLifetimeData()
        {
        }

        public SizeOverLifetimeData(ParticleSystem.SizeOverLifetimeModule source)
        {
            this.enabled = source.enabled;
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

        public void Load(ParticleSystem.SizeOverLifetimeModule destination)
        {
            destination.enabled = this.enabled;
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
