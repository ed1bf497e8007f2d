/*
 * Supplies the step choices to step editors, plus object choices filtered by reference type and
 * condition type, and raises events when the options or the object collection change.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    public interface IStepOptionSource
    {
        IEnumerable<StepDefinition> Steps { get; }
        event Action OptionsChanged;
        event Action ObjectCollectionChanged;
        IEnumerable<StepObjectOption> GetObjectOptions(RefTypes refType, ConditionTypes conditionType);
    }
}
