/*
 * Converts StepPlans to and from indented JSON behind a version gate: only version 2 plans are
 * written, and only documents that declare integer Version 1 or 2 are read. Reading parses the
 * text into a JObject that rejects duplicate property names, checks the version, and binds the
 * object to StepPlan. For version 1 it then rebuilds each step's completion data into a legacy
 * completion graph node with outcomes and edges, and it normalizes the result. Package validation
 * reuses the version check alone, without binding.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Runtime.Steps
{
    /// <summary>
    /// Serializes StepPlans for ZIP sidecar storage with an explicit persisted version gate.
    /// </summary>
    public static class StepPlanJsonSerializer
    {
        /// <summary>
        /// Nulls and default values are written out explicitly, and date-like strings stay strings
        /// when read.
        /// </summary>
        static readonly JsonSerializerSettings _serializerSettings = new()
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Include,
            DefaultValueHandling = DefaultValueHandling.Include,
            DateParseHandling = DateParseHandling.None,
            ContractResolver = new DefaultContractResolver()
        };

        /// <summary>
        /// Normalize mutates the plan that is passed in, so serializing also fills its null fields
        /// and gives outcomes with non-positive alpha a random color.
        /// </summary>
        public static string Serialize(StepPlan plan)
        {
            // A plan at version 1 or any other value throws here. Version 1 plans become version 2
            // only through TryDeserialize.
            if (plan.Version != StepPlanNormalizer.DEFAULT_VERSION)
                throw new InvalidOperationException($"StepPlan version {plan.Version} cannot be saved. Only version {StepPlanNormalizer.DEFAULT_VERSION} is supported.");

            plan = StepPlanNormalizer.Normalize(plan);
            return JsonConvert.SerializeObject(plan, _serializerSettings);
        }

        /// <summary>
        /// Public form that discards the migration flag.
        /// </summary>
        public static bool TryDeserialize(string json, out StepPlan plan)
        {
            return TryDeserialize(json, out plan, out _);
        }

        /// <summary>
        /// Returns false when the text is empty (without logging), when the version is missing or
        /// unsupported (logged), or when binding, converting or normalizing throws (logged). On an
        /// exception, plan may already hold a partly built object, so callers should rely on the
        /// return value alone.
        /// </summary>
        internal static bool TryDeserialize(string json, out StepPlan plan, out bool migratedFromV1)
        {
            plan = default;
            migratedFromV1 = false;
            if (string.IsNullOrWhiteSpace(json))
                return false;

            if (!TryGetPersistedVersion(json, out int persistedVersion, out string error))
            {
                LogUtility.LogError($"[StepPlanChapterRepository.TryDeserialize()] {error}");
                return false;
            }

            try
            {
                var root = ReadRoot(json);
                plan = root.ToObject<StepPlan>(JsonSerializer.Create(_serializerSettings));
                // For example, a document with "Version": 1 is bound with its legacy step fields
                // left in extension data, then converted and stamped as version 2.
                if (persistedVersion == 1)
                {
                    plan = ConvertVersionOnePlan(plan, root);
                    migratedFromV1 = true;
                }
                plan = StepPlanNormalizer.Normalize(plan);
                return true;
            }
            catch
            {
                Utilities.LogUtility.LogError($"[StepPlanChapterRepository.TryDeserialize()] Invalid JSON format.");
                return false;
            }
        }

        /// <summary>
        /// Lets package validation check only the version, without binding a plan.
        /// </summary>
        public static bool TryValidatePersistedVersion(string json, out string error)
        {
            return TryGetPersistedVersion(json, out _, out error);
        }

        /// <summary>
        /// Accepts only an integer token. "Version": 2 passes, but "Version": "2" or 2.0 fails, and
        /// so does a second property whose name differs only in case. Integers other than 1 and 2
        /// fail; for example, 3 yields the unsupported-version error. Parse failures, including a
        /// root that is not an object, are reported as unreadable.
        /// </summary>
        static bool TryGetPersistedVersion(string json, out int version, out string error)
        {
            version = 0;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "StepPlan JSON is empty.";
                return false;
            }

            try
            {
                var root = ReadRoot(json);
                // The indexer matches the name exactly, so a lowercase "version" on its own leaves
                // the token null and fails the check.
                var versionToken = root["Version"];
                if (!PackageSchema.HasUnambiguousVersionProperty(root, "Version") ||
                    versionToken is not { Type: JTokenType.Integer })
                {
                    error = $"StepPlan must explicitly declare integer Version 1 or {StepPlanNormalizer.DEFAULT_VERSION} without case-insensitive duplicate version properties.";
                    return false;
                }

                long raw = versionToken.Value<long>();
                if (raw is not (1 or StepPlanNormalizer.DEFAULT_VERSION))
                {
                    error = $"StepPlan version {raw} is unsupported; supported versions are 1 and {StepPlanNormalizer.DEFAULT_VERSION}.";
                    return false;
                }

                version = (int)raw;
                return true;
            }
            catch (Exception ex)
            {
                error = "StepPlan JSON could not be read: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Pairs bound steps with persisted step objects by index, up to the shorter count, and
        /// reads CompletionMode, NextStepId and Outcomes from the raw JSON case-insensitively. Each
        /// step gets one new LegacyCompletion node holding that data, and its outcome list is
        /// rebuilt from the legacy entries.
        /// </summary>
        static StepPlan ConvertVersionOnePlan(StepPlan plan, JObject root)
        {
            var persistedSteps = GetProperty(root, nameof(StepPlan.Steps)) as JArray;
            // Without a Steps array on either side, only the version stamp changes.
            if (plan.Steps == null || persistedSteps == null)
            {
                plan.Version = StepPlanNormalizer.DEFAULT_VERSION;
                return plan;
            }

            for (var stepIndex = 0; stepIndex < plan.Steps.Count && stepIndex < persistedSteps.Count; stepIndex++)
            {
                var step = plan.Steps[stepIndex];
                var persistedStep = persistedSteps[stepIndex] as JObject;
                if (step == null || persistedStep == null)
                    continue;

                // A missing or unconvertible mode falls back to AnyOutcome.
                var completionMode = ReadEnum(
                    GetProperty(persistedStep, nameof(LegacyCompletionData.CompletionMode)),
                    CompletionModes.AnyOutcome);
                var nextStepId = ReadGuid(GetProperty(persistedStep, nameof(LegacyCompletionData.NextStepId)));
                var legacyOutcomes = ReadLegacyOutcomes(GetProperty(persistedStep, nameof(StepDefinition.Outcomes)) as JArray);
                // Removes the legacy copies from the step's extension data, so the step keeps
                // those values only inside the new node.
                RemoveLegacyStepFields(step.ExtensionData);
                var node = new StepPlanGraphNode
                {
                    NodeId = Guid.NewGuid(),
                    Type = StepPlanGraphNodeType.LegacyCompletion,
                    InputPortIds = new System.Collections.Generic.List<Guid>(),
                    LegacyCompletion = new LegacyCompletionData
                    {
                        CompletionMode = completionMode,
                        NextStepId = nextStepId,
                        LegacyOutcomes = legacyOutcomes
                    }
                };
                step.GraphNodes ??= new System.Collections.Generic.List<StepPlanGraphNode>();
                step.GraphEdges ??= new System.Collections.Generic.List<StepPlanGraphEdge>();
                step.GraphNodes.Add(node);
                step.Outcomes ??= new System.Collections.Generic.List<StepOutcomeDefinition>();
                // Existing outcomes are discarded; the legacy list becomes the only source.
                step.Outcomes.Clear();

                // AllMust collapses to a single "Completed" outcome on output 0 that leads to the
                // step-level NextStepId, ignoring the per-outcome entries.
                if (completionMode == CompletionModes.AllMust)
                {
                    var outcome = new StepOutcomeDefinition
                    {
                        OutcomeId = Guid.NewGuid(),
                        Label = "Completed",
                        NextStepId = node.LegacyCompletion.NextStepId
                    };
                    StepPlanNormalizer.EnsureOutcomeColor(outcome);

                    step.Outcomes.Add(outcome);
                    step.GraphEdges.Add(new StepPlanGraphEdge
                    {
                        SourceType = StepPlanGraphEdgeSourceType.LegacyCompletionOutput,
                        SourceNodeId = node.NodeId,
                        SourceOutputIndex = 0,
                        TargetType = StepPlanGraphEdgeTargetType.Outcome,
                        TargetOutcomeId = outcome.OutcomeId
                    });
                    continue;
                }

                // Each legacy outcome becomes an outcome wired from the output index equal to its
                // position. Null entries are skipped but still use up an index: with entries [A,
                // null, C], C is wired from output 2.
                for (var outcomeIndex = 0; outcomeIndex < legacyOutcomes.Count; outcomeIndex++)
                {
                    var legacyOutcome = legacyOutcomes[outcomeIndex];
                    if (legacyOutcome == null)
                        continue;

                    // An empty id is replaced with a new one and written back into the node's
                    // legacy record, so the node and the outcome share the same id.
                    var outcomeId = legacyOutcome.OutcomeId == Guid.Empty ? Guid.NewGuid() : legacyOutcome.OutcomeId;
                    legacyOutcome.OutcomeId = outcomeId;
                    var outcome = new StepOutcomeDefinition
                    {
                        OutcomeId = outcomeId,
                        Label = legacyOutcome.Label ?? string.Empty,
                        NextStepId = legacyOutcome.NextStepId,
                        r = legacyOutcome.r,
                        g = legacyOutcome.g,
                        b = legacyOutcome.b,
                        a = legacyOutcome.a,
                        ExtensionData = CloneExtensionData(legacyOutcome.ExtensionData)
                    };
                    // Legacy outcomes saved with alpha at or below zero get a random color, which
                    // is mirrored into the legacy record.
                    if (outcome.a <= 0f)
                    {
                        StepPlanNormalizer.EnsureOutcomeColor(outcome);
                        legacyOutcome.r = outcome.r;
                        legacyOutcome.g = outcome.g;
                        legacyOutcome.b = outcome.b;
                        legacyOutcome.a = outcome.a;
                    }
                    step.Outcomes.Add(outcome);
                    step.GraphEdges.Add(new StepPlanGraphEdge
                    {
                        SourceType = StepPlanGraphEdgeSourceType.LegacyCompletionOutput,
                        SourceNodeId = node.NodeId,
                        SourceOutputIndex = outcomeIndex,
                        TargetType = StepPlanGraphEdgeTargetType.Outcome,
                        TargetOutcomeId = outcomeId
                    });
                }
            }

            plan.Version = StepPlanNormalizer.DEFAULT_VERSION;
            return plan;
        }

        /// <summary>
        /// Non-object entries become null placeholders, which keeps indexes aligned with the
        /// persisted array; an entry that binds to null is dropped instead, which shifts later
        /// indexes. Each outcome keeps a deep copy of its raw ConditionGroup, and an absent or
        /// empty typed group is replaced by one default condition.
        /// </summary>
        static System.Collections.Generic.List<LegacyOutcomeData> ReadLegacyOutcomes(JArray persistedOutcomes)
        {
            var outcomes = new System.Collections.Generic.List<LegacyOutcomeData>();
            if (persistedOutcomes == null)
                return outcomes;

            for (var index = 0; index < persistedOutcomes.Count; index++)
            {
                if (persistedOutcomes[index] is not JObject persistedOutcome)
                {
                    outcomes.Add(null);
                    continue;
                }

                var outcome = persistedOutcome.ToObject<LegacyOutcomeData>(JsonSerializer.Create(_serializerSettings));
                if (outcome == null)
                    continue;

                outcome.ConditionGroupRaw = GetProperty(
                    persistedOutcome,
                    nameof(LegacyOutcomeData.ConditionGroup)) is JArray conditionGroup
                        ? (JArray)conditionGroup.DeepClone()
                        : null;

                if (outcome.ConditionGroup == null || outcome.ConditionGroup.Count == 0)
                    outcome.ConditionGroup = new System.Collections.Generic.List<ConditionDefinition> { new() };
                outcomes.Add(outcome);
            }

            return outcomes;
        }

        /// <summary>
        /// Duplicate property names throw instead of the last one winning, dates are not converted,
        /// and a top-level value that is not an object throws.
        /// </summary>
        static JObject ReadRoot(string json)
        {
            using var reader = new JsonTextReader(new StringReader(json))
            {
                DateParseHandling = DateParseHandling.None
            };
            return JObject.Load(reader, new JsonLoadSettings
            {
                DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
            });
        }

        static void RemoveLegacyStepFields(System.Collections.Generic.IDictionary<string, JToken> extensionData)
        {
            if (extensionData == null)
                return;

            // Iterates over a copy of the keys because entries are removed during the loop.
            foreach (var key in new System.Collections.Generic.List<string>(extensionData.Keys))
            {
                if (string.Equals(key, nameof(LegacyCompletionData.CompletionMode), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(key, nameof(LegacyCompletionData.NextStepId), StringComparison.OrdinalIgnoreCase))
                {
                    extensionData.Remove(key);
                }
            }
        }

        static System.Collections.Generic.IDictionary<string, JToken> CloneExtensionData(
            System.Collections.Generic.IDictionary<string, JToken> source)
        {
            if (source == null)
                return null;

            // Deep clones keep the outcome's extension data from sharing tokens with the legacy
            // record.
            var clone = new System.Collections.Generic.Dictionary<string, JToken>(StringComparer.Ordinal);
            foreach (var pair in source)
                clone[pair.Key] = pair.Value?.DeepClone();
            return clone;
        }

        /// <summary>
        /// Case-insensitive lookup; when several names match, the last one wins.
        /// </summary>
        static JToken GetProperty(JObject owner, string name)
        {
            JToken value = null;
            foreach (var property in owner.Properties())
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    value = property.Value;
            return value;
        }

        static TEnum ReadEnum<TEnum>(JToken token, TEnum fallback) where TEnum : struct
        {
            if (token == null)
                return fallback;

            try
            {
                return token.ToObject<TEnum>();
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Null, a JSON null, or text that is not a GUID all give Guid.Empty.
        /// </summary>
        static Guid ReadGuid(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return Guid.Empty;
            return Guid.TryParse(token.ToString(), out var value) ? value : Guid.Empty;
        }
    }
}
