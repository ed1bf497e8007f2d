/*
 * Interface that answers two lookups for a chapter: which effects are bound to a step boundary,
 * and which step owns a behavior. StepRunnerService passes output index 0 for enter and 1 for
 * exit.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Runtime.Steps
{
    public interface IStepBehaviorBindingsProvider
    {
        IEnumerable<Guid> GetBoundaryEffectIds(Chapter chapter, Guid stepId, int outputIndex);

        bool TryGetBehaviorStepId(Chapter chapter, Guid behaviorId, out Guid stepId);
    }
}
