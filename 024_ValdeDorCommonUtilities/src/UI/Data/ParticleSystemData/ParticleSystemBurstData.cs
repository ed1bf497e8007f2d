/*
 * Serializable value copy of a ParticleSystem.Burst, used by EmissionData for each burst entry.
 * The constructor copies the count curve, the min and max counts as shorts, the cycle count,
 * probability, repeat interval and time. Convert builds a new Burst from those fields with an
 * object initializer.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
    [Serializable]
    public struct ParticleSystemBurstData
    {
        public MinMaxCurveData count;
        public int cycleCount;
        public short maxCount;
        public short minCount;
        public float probability;
        public float repeatInterval;
        public float time;

        public ParticleSystemBurstData(ParticleSystem.Burst s)
        {
            count = new MinMaxCurveData(s.count);
            cycleCount = s.cycleCount;
            maxCount= s.maxCount;
            minCount = s.minCount;
            probability = s.probability;
            repeatInterval = s.repeatInterval;
            time = s.time;
        }

        public ParticleSystem.Burst Convert()
        {
            return new ParticleSystem.Burst
            {
                count = count.Convert(),
                cycleCount = cycleCount,
                maxCount = maxCount,
                minCount = minCount,
                probability = probability,
                repeatInterval = repeatInterval,
                time = time
            };
        }
    }
}
