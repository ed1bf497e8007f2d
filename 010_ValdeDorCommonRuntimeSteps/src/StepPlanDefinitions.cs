/*
 * Serializable data model for a step plan, where each step carries display text, outcome presets,
 * and graph nodes and edges. On each type, Newtonsoft collects unknown JSON properties into
 * ExtensionData and writes them back on serialization. Fields this code does not declare therefore
 * survive a load and save.
 */
namespace ValdeDor.Common.Runtime.Steps
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Manager.Event;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using UnityEngine;

    /// <summary>
    /// One semantic step managed by the builder UI.
    /// </summary>
    [Serializable]
    public class StepDefinition : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Guid StepId;
        public string DisplayName;
        public string Description;
        public List<StepOutcomeDefinition> Outcomes;
        public List<StepPlanGraphNode> GraphNodes;
        public List<StepPlanGraphEdge> GraphEdges;
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData;
    }

    /// <summary>
    /// One outcome preset for a step.
    /// </summary>
    [Serializable]
    public class StepOutcomeDefinition : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Guid OutcomeId;
        public string Label;
        public Guid NextStepId;
        /// <summary>
        /// Outcome colour stored as four floats so it serializes as plain numbers. The Color
        /// property below reads and writes them.
        /// </summary>
        public float r;
        public float g;
        public float b;
        public float a;

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData;

        /// <summary>
        /// Excluded from JSON, so the colour is written only once, through r, g, b and a.
        /// </summary>
        [JsonIgnore]
        public Color Color
        {
            get => new Color(r, g, b, this.a);
            set
            {
                r = value.r;
                g = value.g;
                b = value.b;
                a = value.a;
            }
        }
    }

    /// <summary>
    /// Graph node in the simplified builder-owned graph representation.
    /// </summary>
    [Serializable]
    public class StepPlanGraphNode
    {
        public Guid NodeId;
        public StepPlanGraphNodeType Type;
        public List<Guid> InputPortIds;
        /// <summary>
        /// Its LegacyOutcomes are what the step runtime checks: the interaction tracker hooks
        /// collisions from them, and each outcome pairs a target with a condition group.
        /// </summary>
        public LegacyCompletionData LegacyCompletion;

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData;
    }

    [Serializable]
    public class StepPlanGraphEdge
    {
        public StepPlanGraphEdgeSourceType SourceType;
        public Guid SourceBehaviorGuidInstance;
        public Guid SourceNodeId;
        public int SourceOutputIndex;
        public StepPlanGraphEdgeTargetType TargetType;
        public Guid TargetNodeId;
        public Guid TargetInputPortId;
        public Guid TargetOutcomeId;

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData;
    }
}
