/*
 * Holds step plans per chapter Guid in memory. Each entry keeps the raw JSON last supplied, the
 * parsed plan once available, and a dirty flag. Plans are parsed lazily by GetOrCreatePlan and
 * normalized before caching, and SetPlan replaces them and can mark them dirty. TryGetSaveJson
 * picks what to write: nothing for empty plans, the untouched raw JSON while nothing changed,
 * otherwise freshly serialized plan JSON. Every entry access happens under one lock.
 */
namespace ValdeDor.Common.Runtime.Steps
{
    using System;
    using System.Collections.Generic;
    using Assets.Types.Utilities;
    using Utilities;
    /// <summary>
    /// In-memory repository for step plans, keyed by chapter.
    /// </summary>
    public sealed class StepPlanChapterRepository
    {
        private readonly Dictionary<Guid, StepPlanEntry> _entries = new Dictionary<Guid, StepPlanEntry>();
        private readonly object _lock = new object();

        public void Clear()
        {
            lock (_lock)
            {
                _entries.Clear();
            }
        }

        /// <summary>
        /// Guid.Empty is ignored, and null JSON is stored as empty text.
        /// </summary>
        public void SetRawJson(Guid chapterId, string rawJson)
        {
            if (chapterId == Guid.Empty)
            {
                return;
            }

            lock (_lock)
            {
                var entry = GetOrCreateEntry(chapterId);
                entry.RawJson = rawJson ?? string.Empty;

                // Re-read for a fresh parse next time we access StepPlan
                if (!entry.IsDirty)
                {
                    // A dirty entry keeps its edited plan, so new raw JSON does not overwrite
                    // unsaved changes. TryGetSaveJson then serializes that plan rather than
                    // returning this text.
                    entry.HasPlan = false;
                    entry.Plan = default;
                }
            }
        }

        /// <summary>
        /// Guid.Empty gets a fresh blank plan that is not stored. A cached plan is returned as is,
        /// without re-reading RawJson.
        /// </summary>
        public StepPlan GetOrCreatePlan(Guid chapterId)
        {
            if (chapterId == Guid.Empty)
            {
                return StepPlanNormalizer.CreateBlankPlan();
            }

            lock (_lock)
            {
                var entry = GetOrCreateEntry(chapterId);
                if (entry.HasPlan)
                {
                    return entry.Plan;
                }

                if (!string.IsNullOrWhiteSpace(entry.RawJson))
                {
                    if (TryDeserialize(entry.RawJson, out var loadedPlan, out var migratedFromV1))
                    {
                        // Checked before NormalizePlan so it sees the plan exactly as loaded. A
                        // plan needing colour backfill, or one migrated on load, is marked dirty
                        // so the next save writes new JSON. The |= never clears an earlier dirty
                        // flag.
                        var needsOutcomeColorBackfill = StepPlanNormalizer.RequiresOutcomeColorBackfill(loadedPlan);
                        loadedPlan = NormalizePlan(loadedPlan);
                        entry.Plan = loadedPlan;
                        entry.HasPlan = true;
                        entry.IsDirty |= needsOutcomeColorBackfill || migratedFromV1;
                        return entry.Plan;
                    }

                    LogUtility.LogWarning($"[{nameof(StepPlanChapterRepository)}] Failed to deserialize StepPlan JSON for chapter '{chapterId}'. Falling back to blank plan.");
                    // The blank plan is not cached, so the unreadable raw JSON is still saved as is.
                    return StepPlanNormalizer.CreateBlankPlan();
                }

                // Missing JSON is replaced by a blank plan and cached. It stays not dirty, so
                // TryGetSaveJson reports nothing to save for it.
                entry.Plan = StepPlanNormalizer.CreateBlankPlan();
                entry.HasPlan = true;
                return entry.Plan;
            }
        }

        /// <summary>
        /// The plan is normalized outside the lock. Passing markDirty as false leaves an existing
        /// dirty flag set, so earlier edits are still saved.
        /// </summary>
        public void SetPlan(Guid chapterId, StepPlan plan, bool markDirty)
        {
            if (chapterId == Guid.Empty)
            {
                return;
            }

            plan = NormalizePlan(plan);

            lock (_lock)
            {
                var entry = GetOrCreateEntry(chapterId);
                entry.Plan = plan;
                entry.HasPlan = true;
                if (markDirty)
                {
                    entry.IsDirty = true;
                }
            }
        }

        public bool TryGetSaveJson(Guid chapterId, out string json)
        {
            json = null;

            if (chapterId == Guid.Empty)
            {
                return false;
            }

            lock (_lock)
            {
                if (!_entries.TryGetValue(chapterId, out var entry))
                {
                    return false;
                }

                // With a plan in memory, no steps means nothing to save. An unchanged entry
                // returns its original text unchanged, and otherwise the plan is serialized.
                // Example: loaded JSON with two steps and no edits returns RawJson itself.
                if (entry.HasPlan)
                {
                    if (IsPlanEmpty(entry.Plan))
                    {
                        return false;
                    }

                    if (!entry.IsDirty && !string.IsNullOrWhiteSpace(entry.RawJson))
                    {
                        json = entry.RawJson;
                        return true;
                    }

                    json = StepPlanJsonSerializer.Serialize(entry.Plan);
                    return true;
                }

                // Raw JSON that was never parsed is parsed here only to test for an empty plan. If
                // parsing fails, the raw text is still returned, so it is not lost.
                if (string.IsNullOrWhiteSpace(entry.RawJson))
                {
                    return false;
                }

                if (TryDeserialize(entry.RawJson, out var loadedPlan))
                {
                    loadedPlan = NormalizePlan(loadedPlan);
                    if (IsPlanEmpty(loadedPlan))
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
            if (_entries.TryGetValue(chapterId, out var entry))
            {
                return entry;
            }

            entry = new StepPlanEntry();
            _entries.Add(chapterId, entry);
            return entry;
        }

        /// <summary>
        /// Null or zero steps count as empty, so TryGetSaveJson never writes such a plan.
        /// </summary>
        private static bool IsPlanEmpty(StepPlan plan)
        {
            return plan.Steps == null || plan.Steps.Count == 0;
        }

        /// <summary>
        /// Overload for callers that do not need the migration flag.
        /// </summary>
        private static bool TryDeserialize(string json, out StepPlan plan)
        {
            return TryDeserialize(json, out plan, out _);
        }

        private static bool TryDeserialize(string json, out StepPlan plan, out bool migratedFromV1)
        {
            plan = default;
            migratedFromV1 = false;

            // Failures are logged here, so callers only choose the fallback.
            if (!StepPlanJsonSerializer.TryDeserialize(json, out plan, out migratedFromV1))
            {
                LogUtility.LogError("[StepPlanChapterRepository.TryDeserialize()] Invalid StepPlan JSON format.");
                return false;
            }

            return true;
        }

        private static StepPlan NormalizePlan(StepPlan plan)
        {
            return StepPlanNormalizer.Normalize(plan);
        }
    }

    /// <summary>
    /// HasPlan tells whether Plan holds a parsed or set plan, since Plan alone is reset to default.
    /// IsDirty makes TryGetSaveJson serialize Plan instead of returning RawJson.
    /// </summary>
    internal sealed class StepPlanEntry
    {
        public StepPlan Plan;
        public bool HasPlan;
        public bool IsDirty;
        public string RawJson = string.Empty;
    }
}
