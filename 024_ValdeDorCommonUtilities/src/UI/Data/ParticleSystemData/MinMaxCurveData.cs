/*
 * Holds a Unity MinMaxCurve in serializable form. The constructor copies the mode, the three
 * constants, the curve multiplier and the three curves, each wrapped in AnimationCurveData.
 * Convert builds a new MinMaxCurve from these fields for the module Data classes' Load methods.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class MinMaxCurveData
    {
        public float constant;
        public float constantMax;
        public float constantMin;
        public AnimationCurveData curve;
        public AnimationCurveData curveMax;
        public AnimationCurveData curveMin;
        public float curveMultiplier;
        public ParticleSystemCurveMode mode;

        public MinMaxCurveData()
        {
        }

        public MinMaxCurveData(ParticleSystem.MinMaxCurve source)
        {
            this.constant = source.constant;
            this.constantMax = source.constantMax;
            this.constantMin = source.constantMin;
            this.curve = new AnimationCurveData(source.curve);
            this.curveMax = new AnimationCurveData(source.curveMax);
            this.curveMin = new AnimationCurveData(source.curveMin);
            this.curveMultiplier = source.curveMultiplier;
            this.mode = source.mode;
        }

        /// <summary>
        /// Every field is written whatever the mode, so unused values travel too. Example: mode
        /// TwoConstants with constantMin 1 and constantMax 3 comes back as the same pair, with the
        /// curves restored alongside but ignored by that mode.
        /// </summary>
        public ParticleSystem.MinMaxCurve Convert()
        {
            ParticleSystem.MinMaxCurve curveData = new ParticleSystem.MinMaxCurve();
            curveData.curveMultiplier = this.curveMultiplier;
            curveData.constant = this.constant;
            curveData.constantMax = this.constantMax;
            curveData.constantMin = this.constantMin;
            curveData.curve = this.curve.ToAnimationCurve();
            curveData.curveMax = this.curveMax.ToAnimationCurve();
            curveData.curveMin = this.curveMin.ToAnimationCurve();
            curveData.mode = this.mode;

            return curveData;
        }
    }
}
