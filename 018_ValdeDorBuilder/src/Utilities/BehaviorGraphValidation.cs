/*
 * Detects the blocking error where a Chapter Started behavior connects directly to a Change
 * Chapter that targets its own chapter, and gathers other blocking errors per chapter or book. The
 * selected chapter is checked through its live behavior instances, whose validation status
 * RefreshChapterStartErrors updates. Any other chapter is checked through its serialized
 * SparksJson, which can also report an unreadable chapter reference or missing state or option
 * references. Both public HasBlockingErrors overloads end in TryGetBlockingErrorReason, which
 * returns the first reason found.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Utilities;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeDor.Builder.Utilities
{
    public static class BehaviorGraphValidation
    {
        /// <summary>
        /// Returned when a serialized Change Chapter has a Chapter parameter that is non-empty but
        /// fails to deserialize.
        /// </summary>
        private const string INVALID_CHAPTER_REFERENCE_ERROR =
            "Change Chapter contains an unreadable chapter reference. Repair the chapter reference before entering Play Mode.";

        /// <summary>
        /// Also serves as the marker by which this class recognizes statuses it set itself, so a
        /// behavior's blocking status with any other text is never cleared here.
        /// </summary>
        private const string SAME_CHAPTER_ERROR =
            "Chapter Started cannot connect directly to Change Chapter targeting this chapter. Select a different chapter or remove the connection.";

        /// <summary>
        /// Shape that a serialized Chapter parameter is read into: a JSON object whose Value field
        /// holds the ChapterPtr.
        /// </summary>
        private sealed class ChapterReferenceValue
        {
            public ChapterPtr Value;
        }

        /// <summary>
        /// Acts only on the selected chapter, whose behaviors exist as live instances; other
        /// chapters are left untouched.
        /// </summary>
        public static void RefreshChapterStartErrors(Chapter chapter)
        {
            if (chapter == null || !chapter.IsSelected)
                return;

            // Materialized because the behaviors are walked twice: once to find targets and once
            // in the loop below.
            var behaviors = GetBehaviors(chapter).ToArray();
            var affectedTargets = GetInvalidChapterStartTargets(chapter, behaviors);

            foreach (var changeChapter in behaviors.OfType<ModifierChangeChapter>())
            {
                // Only statuses carrying SAME_CHAPTER_ERROR are cleared, so a Change Chapter that
                // stops targeting this chapter loses that error, while a blocking status set for
                // another reason stays.
                if (affectedTargets.Contains(changeChapter))
                    changeChapter.SetValidationStatus(BehaviorValidationSeverity.Blocking, SAME_CHAPTER_ERROR);
                else if (changeChapter.ErrorReason == SAME_CHAPTER_ERROR)
                    changeChapter.SetValidationStatus(BehaviorValidationSeverity.None, "");
            }
        }

        /// <summary>
        /// Collects Change Chapter behaviors that sit in any output slot of a Chapter Started
        /// behavior; only direct connections count, since nothing past Started's own outputs is
        /// followed.
        /// </summary>
        private static HashSet<IBehavior> GetInvalidChapterStartTargets(Chapter chapter, IEnumerable<IBehavior> behaviors)
        {
            var targets = new HashSet<IBehavior>();

            foreach (var started in behaviors.OfType<ModifierStarted>())
            {
                foreach (var outputSlot in started.Outputs)
                    foreach (var changeChapter in outputSlot.OfType<ModifierChangeChapter>())
                    {
                        // The first parameter is read as the target ChapterPtr; for example, in
                        // chapter A, Started connected to ChangeChapter(A) is added, while Started
                        // connected to ChangeChapter(B) is not.
                        if (changeChapter.GetParams()[0].GetValue<ChapterPtr>().Guid == chapter.Guid)
                            targets.Add(changeChapter);
                    }
            }

            return targets;
        }

        /// <summary>
        /// True as soon as one chapter reports a blocking error; a null book or one with no
        /// chapters gives false.
        /// </summary>
        public static bool HasBlockingErrors(Book book)
        {
            if (book == null)
                return false;

            foreach (var chapter in book.Chapters)
            {
                if (HasBlockingErrors(chapter))
                    return true;
            }

            return false;
        }

        public static bool HasBlockingErrors(Chapter chapter)
        {
            return TryGetBlockingErrorReason(chapter, out _);
        }

        public static bool TryGetBlockingErrorReason(
            Chapter chapter,
            out string reason)
        {
            reason = null;

            if (chapter == null)
                return false;

            // Unselected chapters have no live statuses to consult, so the serialized sparks are
            // checked: first for Change Chapter problems, then recursively for missing state or
            // option references.
            if (!chapter.IsSelected)
            {
                return TryGetSerializedChapterError(chapter, out reason)
                    || HasBlockingErrors(chapter.SparksJson);
            }

            var behaviors = GetBehaviors(chapter).ToArray();
            // Recomputed rather than read from statuses, so the answer holds even if
            // RefreshChapterStartErrors has not run since the last edit.
            if (GetInvalidChapterStartTargets(chapter, behaviors).Count > 0)
            {
                reason = SAME_CHAPTER_ERROR;
                return true;
            }

            foreach (var behavior in behaviors)
            {
                // SAME_CHAPTER_ERROR statuses are skipped because the recomputation above already
                // decided that case; a stale one from an earlier graph would otherwise report an
                // error that no longer exists.
                if (behavior.ValidationSeverity == BehaviorValidationSeverity.Blocking
                    && behavior.ErrorReason != SAME_CHAPTER_ERROR)
                {
                    reason = behavior.ErrorReason;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lazily yields every non-null cause, then every non-null effect, of each non-null
        /// top-level spark; unlike GetSerializedBehaviors, ContainedSparks are not walked here.
        /// </summary>
        public static IEnumerable<IBehavior> GetBehaviors(this Chapter chapter)
        {
            if (chapter == null)
                yield break;

            foreach (var spark in chapter.Sparks)
            {
                if (spark == null)
                    continue;

                foreach (var cause in spark.CauseInstances)
                {
                    if (cause != null)
                        yield return cause;
                }

                foreach (var effect in spark.EffectInstances)
                {
                    if (effect != null)
                        yield return effect;
                }
            }
        }

        /// <summary>
        /// The first pass records the instance Guids of Change Chapter behaviors that target this
        /// chapter, returning at once on the first unreadable Chapter parameter. The second pass
        /// looks for a Chapter Started whose Effects list any recorded Guid.
        /// </summary>
        private static bool TryGetSerializedChapterError(Chapter chapter, out string reason)
        {
            reason = null;

            GuidAttribute.TryGet(typeof(ModifierStarted), out var startedDefinition, false);
            GuidAttribute.TryGet(typeof(ModifierChangeChapter), out var changeChapterDefinition, false);
            var behaviors = GetSerializedBehaviors(chapter.SparksJson).ToArray();
            var targets = new HashSet<Guid>();

            foreach (var behavior in behaviors)
            {
                // Only a Change Chapter with a readable Chapter parameter reaches the Guid
                // comparison; everything else falls into this branch.
                if (behavior.GuidDefinition != changeChapterDefinition
                    || !behavior.Params.TryGetValue("Chapter", out var chapterJson)
                    || !TryReadChapterReference(chapterJson, out var chapterReference))
                {
                    // Among the skipped cases, only a Change Chapter whose Chapter parameter
                    // exists but will not deserialize is an error; a missing parameter is simply
                    // skipped.
                    if (behavior.GuidDefinition == changeChapterDefinition
                        && behavior.Params.TryGetValue("Chapter", out var invalidChapterJson)
                        && !TryReadChapterReference(invalidChapterJson, out _))
                    {
                        reason = INVALID_CHAPTER_REFERENCE_ERROR;
                        return true;
                    }

                    continue;
                }

                if (chapterReference.Guid == chapter.Guid)
                    targets.Add(behavior.GuidInstance);
            }

            // Serialized outputs hold instance Guids, so a Started whose output slot contains a
            // recorded Guid is connected directly to a same-chapter Change Chapter.
            if (behaviors.Any(behavior => behavior.GuidDefinition == startedDefinition
                                          && behavior.Effects.Any(output => output.Any(targets.Contains))))
            {
                reason = SAME_CHAPTER_ERROR;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null or empty string counts as readable and leaves chapter at its default; false comes
        /// only from a JSON exception or a null deserialization result.
        /// </summary>
        private static bool TryReadChapterReference(string json, out ChapterPtr chapter)
        {
            chapter = default;
            if (string.IsNullOrEmpty(json))
                return true;

            try
            {
                var value = Json.Deserialize<ChapterReferenceValue>(json);
                if (value == null)
                    return false;

                chapter = value.Value;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Walks depth-first, yielding each spark's causes and then its effects before recursing
        /// into its ContainedSparks.
        /// </summary>
        private static IEnumerable<Cause.Json> GetSerializedBehaviors(IEnumerable<Spark.Json> sparks)
        {
            if (sparks == null)
                yield break;

            foreach (var spark in sparks)
            {
                if (spark == null)
                    continue;

                foreach (var behavior in spark.CauseInstances.Cast<Cause.Json>().Concat(spark.EffectInstances.Cast<Cause.Json>()))
                    yield return behavior;

                foreach (var behavior in GetSerializedBehaviors(spark.ContainedSparks))
                    yield return behavior;
            }
        }

        /// <summary>
        /// Recurses into ContainedSparks, so a missing state or option reference at any nesting
        /// depth blocks.
        /// </summary>
        private static bool HasBlockingErrors(IEnumerable<Spark.Json> sparks)
        {
            if (sparks == null)
                return false;

            foreach (var spark in sparks)
            {
                if (spark == null)
                    continue;

                if (StateMachineNamed.HasMissingStateReferences(spark)
                    || UtilTraitParam.HasMissingOptionReferences(spark)
                    || HasBlockingErrors(spark.ContainedSparks))
                    return true;
            }

            return false;
        }
    }
}
