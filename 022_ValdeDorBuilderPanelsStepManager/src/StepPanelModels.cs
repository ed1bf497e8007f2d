/*
 * Value types for the step panel: an option naming a spark object that a step can point at, and a
 * validation report built from warnings tied to a step and an outcome. The report computes its
 * signature hash once, at construction, from each warning's step id, outcome id and message in
 * array order. Per-step counts scan the whole warning array.
 */
using System;
using System.Collections.Generic;

namespace ValdeDor.Builder.Panels.StepManager
{
    public readonly struct StepObjectOption
    {
	    /// <summary>
	    /// The shorter constructors chain to the full one and leave the spark type and source spark
	    /// null.
	    /// </summary>
	    public StepObjectOption(string displayName, string value, Guid sparkGuid, Guid instanceGuid) : this(displayName, value, sparkGuid, instanceGuid, null)
	    {
	    }

	    public StepObjectOption(string displayName, string value, Guid sparkGuid, Guid instanceGuid, Type sparkType) : this(displayName, value, sparkGuid, instanceGuid, sparkType, null)
	    {
	    }

	    public StepObjectOption(string displayName, string value, Guid sparkGuid, Guid instanceGuid, Type sparkType, ValdeDor.Common.Assets.Types.Sparks.Spark sourceSpark)
        {
            // Null text becomes an empty string, so readers of an option never get null names or
            // values.
            DisplayName = displayName ?? string.Empty;
            Value = value ?? string.Empty;
            SparkGuid = sparkGuid;
            InstanceGuid = instanceGuid;
            SparkType = sparkType;
            SourceSpark = sourceSpark;
        }

        public string DisplayName { get; }
        public string Value { get; }
        public Guid SparkGuid { get; }
        public Guid InstanceGuid { get; }
        public Type SparkType { get; }
        public ValdeDor.Common.Assets.Types.Sparks.Spark SourceSpark { get; }
    }

    public sealed class StepPlanValidationReport
    {
        private readonly StepPlanValidationWarning[] _warnings;

        public StepPlanValidationReport(StepPlanValidationWarning[] warnings)
        {
            // A null array counts as no warnings, so Warnings, the counts and the hash work as for
            // an empty report.
            _warnings = warnings ?? Array.Empty<StepPlanValidationWarning>();
            SignatureHash = ComputeSignatureHash(_warnings);
        }

        public IReadOnlyList<StepPlanValidationWarning> Warnings => _warnings;
        public int SignatureHash { get; }

        public int GetWarningCount(Guid stepId)
        {
            // The empty guid means no step and always gives 0, even if some warnings carry it.
            if (stepId == Guid.Empty)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < _warnings.Length; i++)
            {
                if (_warnings[i].StepId == stepId)
                {
                    count++;
                }
            }
            return count;
        }

        private static int ComputeSignatureHash(StepPlanValidationWarning[] warnings)
        {
            // The multiplications may overflow, and unchecked lets them wrap instead of throwing.
            // Warning order changes the result, and an empty array gives 17.
            unchecked
            {
                int hash = 17;
                for (int i = 0; i < warnings.Length; i++)
                {
                    hash = (hash * 31) + warnings[i].StepId.GetHashCode();
                    hash = (hash * 31) + warnings[i].OutcomeId.GetHashCode();
                    // A default warning skips the constructor, so its Message can still be null
                    // and then adds 0.
                    hash = (hash * 31) + (warnings[i].Message?.GetHashCode() ?? 0);
                }
                return hash;
            }
        }

        public static StepPlanValidationReport Empty { get; } = new StepPlanValidationReport(Array.Empty<StepPlanValidationWarning>());
    }

    public readonly struct StepPlanValidationWarning
    {
        public readonly Guid StepId;
        public readonly Guid OutcomeId;
        public readonly string Message;

        public StepPlanValidationWarning(Guid stepId, Guid outcomeId, string message)
        {
            StepId = stepId;
            OutcomeId = outcomeId;
            Message = message ?? string.Empty;
        }
    }
}
