/*
 * Serializable value types for step plans, target references and conditions. StepPlan keeps its
 * steps in an ObservableCollection, which the views treat as possibly null or empty, and since
 * these are structs they copy on assignment.
 */
using System;
using System.Collections.ObjectModel;
using UnityEngine;

namespace ValdeDor.Builder.Panels.StepManager
{
    [Serializable]
    public struct StepPlan
    {
        public int PlanId;

        public int Version;

        public ObservableCollection<StepDefinition> Steps;

        public string Metadata;
    }

    [Serializable]
    public struct TargetRef
    {
        public Guid GuidId;
        
        public RefTypes RefType;
    }

    [Serializable]
    public struct ConditionDefinition
    {
        public ConditionTypes ConditionType; 
        public Operators Operator;
        public string Value;
    }
}
