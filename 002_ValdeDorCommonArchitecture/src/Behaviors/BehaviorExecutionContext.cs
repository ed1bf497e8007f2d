/*
 * Immutable value holding a run's Guid and a step entry generation count, both set once by the
 * constructor and read-only afterwards.
 */
using System;
using UnityEngine;
using UnityEngine.Profiling;

namespace ValdeDor.Common.Architecture.Behaviors
{
    public readonly struct BehaviorExecutionContext
    {
        public Guid RunId { get; }
        public long StepEntryGeneration { get; }

        public BehaviorExecutionContext(Guid runId, long stepEntryGeneration)
        {
            RunId = runId;
            StepEntryGeneration = stepEntryGeneration;
        }
    }
}
