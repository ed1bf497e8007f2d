/*
 * Serializable copy of the emission module: the enabled flag, rate-over-time and
 * rate-over-distance curves with their multipliers, and the burst list. The constructor reads the
 * bursts into ParticleSystemBurstData entries. Load writes the scalar settings and then replaces
 * the destination's bursts with the converted list.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public class EmissionData
    {
        public int burstCount;
        public bool enabled;
        public MinMaxCurveData rateOverDistance;
        public float rateOverDistanceMultiplier;
        public MinMaxCurveData rateOverTime;
        public float rateOverTimeMultiplier;
        public ParticleSystemBurstData[] bursts;

        public EmissionData() { }

        public EmissionData(ParticleSystem.EmissionModule source)
        {
            this.burstCount = source.burstCount;
            this.enabled = source.enabled;
            this.rateOverDistance = new MinMaxCurveData(source.rateOverDistance);
            this.rateOverDistanceMultiplier = source.rateOverDistanceMultiplier;
            this.rateOverTime = new MinMaxCurveData(source.rateOverTime);
            this.rateOverTimeMultiplier = source.rateOverTimeMultiplier;

            // The array is sized from burstCount and filled by GetBursts, so the captured bursts
            // follow the module's order; with zero bursts an empty array is stored.
            var sourceBursts = new ParticleSystem.Burst[source.burstCount];
            source.GetBursts(sourceBursts);

            bursts = new ParticleSystemBurstData[sourceBursts.Length];
            for (int i = 0; i < bursts.Length; i++)
            {
                bursts[i] = new ParticleSystemBurstData(sourceBursts[i]);
            }
        }

        public void Load(ParticleSystem.EmissionModule destination)
        {
            // burstCount is assigned first, and SetBursts below then sets the actual burst list
            // from the converted array.
            destination.burstCount = burstCount;
            destination.enabled = enabled;
            destination.rateOverDistance = rateOverDistance.Convert();
            destination.rateOverDistanceMultiplier = rateOverDistanceMultiplier;
            destination.rateOverTime = rateOverTime.Convert();
            destination.rateOverTimeMultiplier = rateOverTimeMultiplier;

            // A null bursts array counts as no bursts, so SetBursts then receives an empty array.
            var convertBursts = new ParticleSystem.Burst[bursts?.Length ?? 0];
            for (int i = 0; i < convertBursts.Length; i++)
            {
                convertBursts[i] = bursts[i].Convert();
            }
            destination.SetBursts(convertBursts);
        }
    }
}
