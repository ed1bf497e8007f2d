/*
 * Option values for the step editor: reference kinds, comparison operators whose Description
 * attribute holds their symbol, condition kinds, and completion modes that decide where next-step
 * routing is set.
 */
using System;

namespace ValdeDor.Builder.Panels.StepManager
{
    public enum RefTypes
    {
        Guid,
        Instance
    }

    public enum Operators
    {
        [System.ComponentModel.Description("==")]
        Equal,
        [System.ComponentModel.Description("!=")]
        NotEqual,
        [System.ComponentModel.Description("<=")]
        LessOrEqual,
        [System.ComponentModel.Description(">=")]
        GreaterOrEqual
    }

    public enum ConditionTypes
    {
        Collided,
        Grabbed,
        Interacted,
        StateEquals
    }

    public enum CompletionModes
    {
        AnyOutcome,
        AllMust
    }
}
