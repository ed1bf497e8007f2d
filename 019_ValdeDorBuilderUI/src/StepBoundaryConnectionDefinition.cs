/*
 * Serializable data that pairs a step sub graph Guid and output index with an effect Guid.
 */
using System;

namespace ValdeDor.Builder.UI
{
    [Serializable]
    public sealed class StepBoundaryConnectionDefinition
    {
        public Guid StepSubGraphGuid;
        public int OutputIndex;
        public Guid EffectGuid;
    }
}
