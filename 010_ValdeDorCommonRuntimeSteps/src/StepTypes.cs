/*
 * Serializable data shapes for authored step plans: target references, conditions with comparison
 * operators, completion modes and the plan itself. The JsonExtensionData dictionaries let Json.NET
 * keep JSON properties that have no matching field and write them back when saving.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValdeDor.Common.Runtime.Steps
{
    public enum RefTypes
    {
        Guid,
        Instance,
    }

    [Serializable]
    public struct TargetRef
    {
        public Guid GuidId;
        public RefTypes RefType;

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData;
    }

    public enum ConditionTypes
    {
        Collided,
        Grabbed,
        Interacted,
        StateEquals,
    }

    /// <summary>
    /// The numeric values are fixed explicitly. StepRunnerService treats AllMust as one completion
    /// output and AnyOutcome as one output per outcome.
    /// </summary>
    public enum CompletionModes
    {
        AnyOutcome = 0,
        AllMust = 1,
    }

    [Serializable]
    public struct ConditionDefinition
    {
        public ConditionTypes ConditionType;
        public Operators Operator;
        public string Value;

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData;
    }

    public enum Operators
    {
        /// <summary>
        /// Each Description attribute holds the symbol for its operator.
        /// </summary>
        [Description("==")]
        Equal,

        [Description("!=")]
        NotEqual,

        [Description("<=")]
        LessOrEqual,

        [Description(">=")]
        GreaterOrEqual,
    }

    /// <summary>
    /// StepPlan — authored step configuration.
    /// PlanId, Version, Steps, Metadata.
    /// </summary>
    [Serializable]
    public struct StepPlan
    {
        public int PlanId;
        public int Version;
        public ObservableCollection<StepDefinition> Steps;
        public string Metadata;

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData;
    }
}
