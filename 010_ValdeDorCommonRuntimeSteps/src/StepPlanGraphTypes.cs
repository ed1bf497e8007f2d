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

        /// <summary>Name the Step Manager's graph files use for AllInputs.</summary>
        MultiInputCompletion = AllInputs,
    }

    public enum StepPlanGraphEdgeSourceType
    {
        BehaviorOutput = 0,
        AllInputsOutput = 1,
        LegacyCompletionOutput = 2,

        /// <summary>Names the step graph authoring files use; each is the same stored value as above.</summary>
        Behavior = BehaviorOutput,
        StepSignal = BehaviorOutput,
        AllInputsResult = AllInputsOutput,
        LegacyCompletionResult = LegacyCompletionOutput,
    }

    public enum StepPlanGraphEdgeTargetType
    {
        AllInputsInput = 0,
        Outcome = 1,

        /// <summary>Name the step graph bridge uses for AllInputsInput.</summary>
        AllInputsPort = AllInputsInput,
    }
}
