/*
 * Serializable copy of the force-over-lifetime module. Each axis keeps a curve and a separate
 * multiplier, alongside the enabled, randomized and simulation-space settings. The constructor
 * captures them, and Load assigns them back to the module, which as a struct proxy updates the
 * owning particle system.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class ForceOverLifetimeData
    {
        public bool enabled;
        public bool randomized;
        public ParticleSystemSimulationSpace space;
        public MinMaxCurveData x;
        public float xMultiplier;
        public MinMaxCurveData y;
        public float yMultiplier;
        public MinMaxCurveData z;
        public float zMultiplier;

        public ForceOverLifetimeData() { }

        public ForceOverLifetimeData(ParticleSystem.ForceOverLifetimeModule source)
        {
            this.enabled = source.enabled;
            this.randomized = source.randomized;
            this.space = source.space;
            this.x = new MinMaxCurveData(source.x);
            this.xMultiplier = source.xMultiplier;
            this.y = new MinMaxCurveData(source.y);
            this.yMultiplier = source.yMultiplier;
            this.z = new MinMaxCurveData(source.z);
            this.zMultiplier = source.zMultiplier;
        }

        public void Load(ParticleSystem.ForceOverLifetimeModule source)
        {
            source.enabled = this.enabled;
            source.randomized = this.randomized;
            source.space = this.space;
            // Each axis curve is assigned before its multiplier, so the stored multiplier is the
            // last value written for that axis.
            source.x = this.x.Convert();
            source.xMultiplier = this.xMultiplier;
            source.y = this.y.Convert();
            source.yMultiplier = this.yMultiplier;
            source.z = this.z.Convert();
            source.zMultiplier = this.zMultiplier;
        }
    }
}
