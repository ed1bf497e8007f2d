using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValdeDor.Common.Runtime.Steps
{
    /// <summary>
    /// Values are fixed explicitly because they are stored as numbers in plan data.
    /// </summary>
    public enum StepPlanGraphNodeType
    {
        AllInputs = 0,
        LegacyCompletion = 1,
    }

    public enum StepPlanGraphEdgeSourceType
    {
        BehaviorOutput = 0,
        AllInputsOutput = 1,
        LegacyCompletionOutput = 2,
    }

    public enum StepPlanGraphEdgeTargetType
    {
        AllInputsInput = 0,
        Outcome = 1,
    }
}
