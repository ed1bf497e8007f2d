/*
 * Captures a particle system's rotation-over-lifetime module into serializable fields and restores
 * it. The constructor wraps the X, Y and Z curves in MinMaxCurveData, and Load converts them back
 * and writes them with their multipliers and flags.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class RotationOverLifetimeData
    {
        public bool enabled;
        public bool separateAxes;
        /// <summary>
        /// All three axis curves are stored whatever separateAxes says, so changing that flag after
        /// Load still has values for every axis.
        /// </summary>
        public MinMaxCurveData x;
        public float xMultiplier;
        public MinMaxCurveData y;
        public float yMultiplier;
        public MinMaxCurveData z;
        public float zMultiplier;

        public RotationOverLifetimeData() {}

        public RotationOverLifetimeData(ParticleSystem.RotationOverLifetimeModule source)
        {
            this.enabled = source.enabled;
            this.separateAxes = source.separateAxes;
            this.x = new MinMaxCurveData (source.x);
            this.xMultiplier = source.xMultiplier;
            this.y = new MinMaxCurveData (source.y);
            this.yMultiplier = source.yMultiplier;
            this.z = new MinMaxCurveData (source.z);
            this.zMultiplier = source.zMultiplier;
        }

        /// <summary>
        /// Each curve is written before its multiplier, and a null curve field makes Convert throw
        /// part way through, with earlier settings already applied.
        /// </summary>
        public void Load(ParticleSystem.RotationOverLifetimeModule destination)
        {
            destination.enabled = this.enabled;
            destination.separateAxes = this.separateAxes;
            destination.x = this.x.Convert();
            destination.xMultiplier = this.xMultiplier;
            destination.y = this.y.Convert();
            destination.yMultiplier = this.yMultiplier;
            destination.z = this.z.Convert();
            destination.zMultiplier = this.zMultiplier;
        }
    }
}
