/*
 * Captures a particle system's rotation-by-speed module into serializable fields and writes it
 * back through Load. It wraps the X, Y and Z curves in MinMaxCurveData and the speed range in
 * Vector2Data.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class RotationBySpeedData
    {
        public bool enabled;
        public Vector2Data range;
        public bool separateAxes;
        public MinMaxCurveData x;
        public float xMultiplier;
        public MinMaxCurveData y;
        public float yMultiplier;
        public MinMaxCurveData z;
        public float zMultiplier;

        public RotationBySpeedData() {}

        public RotationBySpeedData(ParticleSystem.RotationBySpeedModule source)
        {
            this.enabled = source.enabled;
            // range is a Vector2 stored through Vector2Data's conversion. The module maps particle
            // speeds between its two values onto the curves.
            this.range = source.range;
            this.separateAxes = source.separateAxes;
            this.x = new MinMaxCurveData (source.x);
            this.xMultiplier = source.xMultiplier;
            this.y = new MinMaxCurveData (source.y);
            this.yMultiplier = source.yMultiplier;
            this.z = new MinMaxCurveData (source.z);
            this.zMultiplier = source.zMultiplier;
        }

        /// <summary>
        /// The default constructor leaves x, y and z null, so Load throws at the first Convert
        /// unless they were filled. Each curve is set before its multiplier.
        /// </summary>
        public void Load(ParticleSystem.RotationBySpeedModule destination)
        {
            destination.enabled = this.enabled;
            destination.range = this.range;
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
