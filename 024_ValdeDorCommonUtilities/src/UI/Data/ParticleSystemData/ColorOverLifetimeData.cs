/*
 * Serializable copy of the color-over-lifetime module's gradient and enabled flag. The constructor
 * wraps the gradient in MinMaxGradientData, and Load converts it back onto the destination module.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class ColorOverLifetimeData
    {
        public MinMaxGradientData color;
        public bool enabled;

        public ColorOverLifetimeData() { }

        public ColorOverLifetimeData(ParticleSystem.ColorOverLifetimeModule source)
        {
            this.color = new MinMaxGradientData(source.color);
            this.enabled = source.enabled;
        }

        public void Load(ParticleSystem.ColorOverLifetimeModule destination)
        {
            destination.color = this.color.Convert();
            destination.enabled = this.enabled;
        }
    }
}
