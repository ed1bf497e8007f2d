/*
 * Caches step plans per chapter id. Each entry holds the raw JSON read from book files, a lazily
 * parsed and normalized plan, and a dirty flag. SetRawJson stores text from loading or importing,
 * GetOrCreatePlan parses it on first request or falls back to a blank plan, and SetPlan records
 * edits. TryGetSaveJson picks what to write: unedited text goes back unchanged, edited plans are
 * reserialized, and empty plans are skipped. One lock guards the dictionary and every entry, and
 * Guid.Empty is never stored as a key.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Panels.StepManager
{
    public sealed class StepPlanChapterRepository
    {
        private readonly Dictionary<Guid, StepPlanEntry> _entries = new Dictionary<Guid, StepPlanEntry>();
        /// <summary>
        /// GetOrCreateEntry doesn't take the lock itself, so it is only called while _lock is held.
        /// </summary>
        private readonly object _lock = new object();

        public void Clear()
        {
            lock (_lock)
            {
                _entries.Clear();
            }
        }

        public void SetRawJson(Guid chapterId, string rawJson)
        {
            if (chapterId == Guid.Empty)
            {
                return;
            }

            lock (_lock)
            {
                StepPlanEntry entry = GetOrCreateEntry(chapterId);
                entry.RawJson = rawJson ?? string.Empty;
                // A dirty entry keeps its edited plan, so new raw text doesn't throw away unsaved
                // edits. An entry that isn't dirty drops its parsed plan, and the next
                // GetOrCreatePlan parses the new text.
                if (!entry.IsDirty)
                {
                    entry.HasPlan = false;
                    entry.Plan = default;
                }
            }
        }

        public StepPlan GetOrCreatePlan(Guid chapterId)
        {
            if (chapterId == Guid.Empty)
            {
                // Guid.Empty gets a fresh blank plan that isn't cached.
                return StepManagerData.GetBlankStepPlan();
            }

            lock (_lock)
            {
                StepPlanEntry entry = GetOrCreateEntry(chapterId);
                if (entry.HasPlan)
                {
                    return entry.Plan;
                }

                if (!string.IsNullOrWhiteSpace(entry.RawJson))
                {
                    if (TryDeserialize(entry.RawJson, out StepPlan loaded))
                    {
                        // When any outcome has alpha ≤ 0, the entry is marked dirty.
                        // TryGetSaveJson then reserializes the plan instead of writing back the
                        // stored raw text.
                        bool needsMigrationBackfill = RequiresOutcomeColorBackfill(loaded);
                        loaded = NormalizePlan(loaded);
                        entry.Plan = loaded;
                        entry.HasPlan = true;
                        // |= keeps an earlier dirty flag set.
                        entry.IsDirty |= needsMigrationBackfill;
                        return entry.Plan;
                    }

                    LogUtility.LogWarning($"[{nameof(StepPlanChapterRepository)}] Failed to deserialize StepPlan JSON for chapter '{chapterId}'. Falling back to blank plan.");
                }

                // Blank or unparseable text caches a blank plan. RawJson and the dirty flag are
                // left as they were, which lets TryGetSaveJson write the unparseable text back
                // unchanged.
                entry.Plan = StepManagerData.GetBlankStepPlan();
                entry.HasPlan = true;
                return entry.Plan;
            }
        }

        public void SetPlan(Guid chapterId, StepPlan plan, bool markDirty)
        {
            if (chapterId == Guid.Empty)
            {
                return;
            }

            // Normalization runs outside the lock. When markDirty is false the existing dirty flag
            // is left as it is; it is never cleared.
            plan = NormalizePlan(plan);
            lock (_lock)
            {
                StepPlanEntry entry = GetOrCreateEntry(chapterId);
                entry.Plan = plan;
                entry.HasPlan = true;
                if (markDirty)
                {
                    entry.IsDirty = true;
                }
            }
        }

        /// <summary>
        /// Returns false when nothing should be written. A loaded, unedited, non-empty plan returns
        /// its original text. After SetPlan with markDirty true the plan is serialized instead, and
        /// a plan with no steps writes nothing.
        /// </summary>
        public bool TryGetSaveJson(Guid chapterId, out string json)
        {
            json = null;
            if (chapterId == Guid.Empty)
            {
                return false;
            }

            lock (_lock)
            {
                if (!_entries.TryGetValue(chapterId, out StepPlanEntry entry))
                {
                    return false;
                }

                if (entry.HasPlan)
                {
                    if (IsPlanEmpty(entry.Plan))
                    {
                        // A blank plan cached after a failed parse keeps the raw JSON written back as-is.
                        if (!entry.IsDirty && !string.IsNullOrWhiteSpace(entry.RawJson)
                            && !StepPlanSerializer.TryDeserialize(entry.RawJson, out StepPlan _))
                        {
                            json = entry.RawJson;
                            return true;
                        }

                        // An empty plan writes nothing when it is dirty, when it has no raw text,
                        // or when the raw text parses.
                        return false;
                    }

                    if (!entry.IsDirty && !string.IsNullOrWhiteSpace(entry.RawJson))
                    {
                        json = entry.RawJson;
                        return true;
                    }

                    json = StepPlanSerializer.Serialize(entry.Plan);
                    return true;
                }

                // For an entry that was never parsed, the raw text is parsed here only to check
                // whether it holds any steps. Text that fails to parse still falls through and is
                // written as-is.
                if (string.IsNullOrWhiteSpace(entry.RawJson))
                {
                    return false;
                }

                if (TryDeserialize(entry.RawJson, out StepPlan loaded))
                {
                    loaded = NormalizePlan(loaded);
                    if (IsPlanEmpty(loaded))
                    {
                        return false;
                    }
                }

                json = entry.RawJson;
                return true;
            }
        }

        private StepPlanEntry GetOrCreateEntry(Guid chapterId)
        {
            if (_entries.TryGetValue(chapterId, out StepPlanEntry entry))
            {
                return entry;
            }

            entry = new StepPlanEntry();
            _entries.Add(chapterId, entry);
            return entry;
        }

        private static bool IsPlanEmpty(StepPlan plan)
        {
            // A null step list counts as empty, the same as zero steps.
            return plan.Steps == null || plan.Steps.Count == 0;
        }

        private static bool TryDeserialize(string json, out StepPlan plan)
        {
            plan = default;
            if (!StepPlanSerializer.TryDeserialize(json, out plan))
            {
                LogUtility.LogError($"[{nameof(StepPlanChapterRepository)}.{nameof(TryDeserialize)}()] Invalid StepPlan JSON format.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// This is the same alpha ≤ 0 test EnsureOutcomeCardColor uses. Null steps and null outcome
        /// lists are skipped.
        /// </summary>
        private static bool RequiresOutcomeColorBackfill(StepPlan plan)
        {
            if (plan.Steps == null)
            {
                return false;
            }

            for (int i = 0; i < plan.Steps.Count; i++)
            {
                StepDefinition step = plan.Steps[i];
                if (step?.Outcomes == null)
                {
                    continue;
                }

                for (int j = 0; j < step.Outcomes.Count; j++)
                {
                    StepOutcomeDefinition outcome = step.Outcomes[j];
                    if (outcome != null && outcome.Color.a <= 0f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static StepPlan NormalizePlan(StepPlan plan)
        {
            return StepPlanValidator.Normalize(plan);
        }
    }

    /// <summary>
    /// HasPlan tells a real cached plan, parsed or blank, apart from the default value of Plan.
    /// RawJson starts empty and SetRawJson never sets it to null.
    /// </summary>
    internal sealed class StepPlanEntry
    {
        public StepPlan Plan;
        public bool HasPlan;
        public bool IsDirty;
        public string RawJson = string.Empty;
    }
}
