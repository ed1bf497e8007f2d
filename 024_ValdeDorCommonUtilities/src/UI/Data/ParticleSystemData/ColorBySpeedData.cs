/*
 * Serializable copy of the color-by-speed module. The constructor captures the gradient as
 * MinMaxGradientData along with the enabled flag and speed range, and Load writes them back,
 * converting the gradient.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class ColorBySpeedData
    {
        public MinMaxGradientData color;
        public bool enabled;
        public Vector2Data range;

        public ColorBySpeedData() { }

        public ColorBySpeedData(ParticleSystem.ColorBySpeedModule source)
        {
            this.color = new MinMaxGradientData(source.color);
            this.enabled = source.enabled;
            // Vector2 and Vector2Data convert implicitly in both directions here.
            this.range = source.range;
        }

        public void Load(ParticleSystem.ColorBySpeedModule destination)
        {
            destination.color = this.color.Convert();
            destination.enabled = this.enabled;
            destination.range = this.range;
        }
    }
}
