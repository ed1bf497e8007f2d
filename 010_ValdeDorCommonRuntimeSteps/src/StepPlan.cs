/*
 * Carries the version 1 completion data that the serializer's migration reads for each step: the
 * completion mode, the next step, and the outcomes with their label, target, conditions, next step
 * and RGBA color. Any JSON properties that match no field collect in ExtensionData.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValdeDor.Common.Runtime.Steps
{
    [Serializable]
    public class LegacyCompletionData
    {
        public CompletionModes CompletionMode;
        public List<LegacyOutcomeData> LegacyOutcomes;
        public Guid NextStepId;

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData;
    }

    [Serializable]
    public class LegacyOutcomeData
    {
        public Guid OutcomeId;
        public string Label;
        public TargetRef Target;
        public List<ConditionDefinition> ConditionGroup;
        /// <summary>
        /// Untyped deep copy of the persisted ConditionGroup array, set during migration.
        /// </summary>
        public JArray ConditionGroupRaw;
        public Guid NextStepId;
        public float r;
        public float g;
        public float b;
        public float a;

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData;
    }
}
