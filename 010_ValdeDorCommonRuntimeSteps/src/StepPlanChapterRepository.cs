using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Runtime.Steps
{
    /// <summary>
    /// Stores StepPlans per chapter independently from the book-info JSON payload.
    /// </summary>
    internal sealed class StepPlanChapterRepository
    {
        /// <summary>
        /// Entries and manifest hashes are keyed by chapter id; each chapter has at most one entry.
        /// </summary>
        [SuppressMessage("CodeQuality", "IDE0090:Use 'new(...)'", Justification = "This avoids the file scoped namespace tooshort type conflict.")]
        readonly Dictionary<Guid, StepPlanStorageEntry> _entriesByChapterId = new Dictionary<Guid, StepPlanStorageEntry>();
        readonly Dictionary<Guid, string> _manifestHashesByChapterId = new Dictionary<Guid, string>();
        internal int ManifestHashCount => _manifestHashesByChapterId.Count;

        internal StepPlan GetOrCreatePlan(Guid chapterId)
        {
            if (!_entriesByChapterId.TryGetValue(chapterId, out StepPlanStorageEntry entry))
            {
                var emptyPlan = StepPlanNormalizer.CreateBlankPlan();
                // The plan id is derived deterministically from the chapter id, so a blank plan
                // for the same chapter always gets the same id.
                emptyPlan.PlanId = chapterId.ToDataUID().GetDeterministicHashCode(typeof(StepPlan).Name);
                var json = StepPlanJsonSerializer.Serialize(emptyPlan);
                entry = StepPlanStorageEntry.FromPlan(chapterId, emptyPlan, json, dirty: true);
                _entriesByChapterId[chapterId] = entry;
            }

            // Raw entries are parsed lazily on first access; unparseable JSON is replaced by a
            // blank plan instead of failing.
            if (entry.Plan == null)
            {
                if (entry.TryParseRaw(out var parsedPlan))
                {
                    entry.Plan = StepPlanNormalizer.Normalize(parsedPlan);
                    entry.SaveJson = StepPlanJsonSerializer.Serialize(entry.Plan);
                }
                else
                {
                    var fallbackPlan = StepPlanNormalizer.CreateBlankPlan();
                    fallbackPlan.PlanId = chapterId.ToDataUID().GetDeterministicHashCode(typeof(StepPlan).Name);
                    entry.Plan = fallbackPlan;
                    entry.SaveJson = StepPlanJsonSerializer.Serialize(entry.Plan);
                }
            }

            return entry.Plan;
        }

        internal void SetPlan(Guid chapterId, StepPlan plan, bool markDirty)
        {
            // The plan is serialized here so save paths return its current JSON for this chapter.
            _entriesByChapterId[chapterId] = StepPlanStorageEntry.FromPlan(chapterId, plan, StepPlanJsonSerializer.Serialize(plan), markDirty);
        }

        internal void SetRawJson(Guid chapterId, string json)
        {
            _entriesByChapterId[chapterId] = StepPlanStorageEntry.FromRaw(chapterId, json);
        }

        /// <summary>
        /// Sets raw JSON and records the ZIP manifest SHA-256 for the loaded member.
        /// Call only for BookDataModule-loaded members directly from the manifest reader.
        /// Do not use this for separate *.StepPlan.json asset-cache or legacy reads:
        /// those must reload later instead of using or mutating this manifest hash.
        /// </summary>
        /// <param name="chapterId">Chapter ID from the validated *.StepPlan.json key.</param>
        /// <param name="json">JSON text already read from a validated ZIP manifest member.</param>
        /// <param name="sha256">Lowercase hex SHA-256 of that same manifest member. Empty/null is a no-op.</param>
        internal void SetManifestMemberRaw(Guid chapterId, string json, string sha256)
        {
            // A blank hash leaves both the entry and the hash map untouched.
            if (string.IsNullOrWhiteSpace(sha256))
                return;

            SetRawJson(chapterId, json);
            _manifestHashesByChapterId[chapterId] = sha256;
        }

        internal bool TryGetManifestMemberSha256(Guid chapterId, out string sha256)
        {
            return _manifestHashesByChapterId.TryGetValue(chapterId, out sha256);
        }

        internal bool TryGetRawJson(Guid chapterId, out string json)
        {
            if (_entriesByChapterId.TryGetValue(chapterId, out StepPlanStorageEntry entry))
            {
                // Serialized output takes precedence; the untouched loaded text is used only when
                // nothing has been serialized.
                json = entry.SaveJson ?? entry.LoadJson;
                return json != null;
            }

            json = null;
            return false;
        }

        /// <summary>
        /// Exports an independently edited plan or the untouched loaded member.
        /// Used only by the authoring tools' Save Asset JSON path.
        /// Touched and missing chapters write their current normalized serialization
        /// so blank or corrected StepPlan sidecars remain complete.
        /// </summary>
        internal bool TryGetAssetExportJson(Guid chapterId, out string json)
        {
            if (_entriesByChapterId.TryGetValue(chapterId, out StepPlanStorageEntry entry) && !entry.AssetExportDirty)
            {
                json = entry.SaveJson ?? entry.LoadJson;
                return json != null;
            }

            // A missing chapter gets a plan created and stored as a side effect of exporting.
            json = StepPlanJsonSerializer.Serialize(GetOrCreatePlan(chapterId));
            return true;
        }

        /// <summary>
        /// Returns StepPlan JSON for final package save without normalizing a
        /// loaded, untouched member. This preserves its existing bytes and avoids
        /// expanding omitted defaults just because an edit happened.
        /// </summary>
        internal bool TryGetSaveJson(Guid chapterId, out string json)
        {
            return TryGetRawJson(chapterId, out json);
        }

        /// <summary>
        /// Clears cached StepPlans without losing original loaded JSON by serializing/normalizing.
        /// </summary>
        internal void Clear()
        {
            _entriesByChapterId.Clear();
            _manifestHashesByChapterId.Clear();
        }
    }
}
