/*
 * Holds a Unity MinMaxGradient in serializable form, mirroring MinMaxCurveData. The constructor
 * stores the three colours as ColorData and the three gradients as GradientData, and Convert
 * rebuilds a new MinMaxGradient for MainData.Load.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class MinMaxGradientData
    {
        public ColorData color;
        public ColorData colorMax;
        public ColorData colorMin;
        public GradientData gradient;
        public GradientData gradientMax;
        public GradientData gradientMin;
        public ParticleSystemGradientMode mode;

        public MinMaxGradientData()
        {
        }

        public MinMaxGradientData(ParticleSystem.MinMaxGradient source)
        {
            // Assigning a Color to a ColorData field relies on a conversion defined on ColorData;
            // Convert uses the reverse direction.
            this.color = source.color;
            this.colorMax = source.colorMax;
            this.colorMin = source.colorMin;
            this.gradient = new GradientData(source.gradient);
            this.gradientMax = new GradientData(source.gradientMax);
            this.gradientMin = new GradientData(source.gradientMin);
            this.mode = source.mode;
        }

        /// <summary>
        /// All three colours and all three gradients are restored along with mode, so a later
        /// change of mode still finds every value. A null GradientData field throws here.
        /// </summary>
        public ParticleSystem.MinMaxGradient Convert()
        {
            var colorData = new ParticleSystem.MinMaxGradient();
            colorData.color = this.color;
            colorData.colorMax = this.colorMax;
            colorData.colorMin = this.colorMin;
            colorData.gradient = this.gradient.ToGradient();
            colorData.gradientMax = this.gradientMax.ToGradient();
            colorData.gradientMin = this.gradientMin.ToGradient();
            colorData.mode = this.mode;
            return colorData;
        }
    }
}
