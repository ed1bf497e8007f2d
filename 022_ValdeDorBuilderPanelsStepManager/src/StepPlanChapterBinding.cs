/*
 * Keeps the StepManager on the same GameObject showing the step plan of the chapter selected in
 * AssetCache. It subscribes to the chapter-change-done event while enabled and also applies a plan
 * at once for the chapter already selected. A chapter counts only if it is in AssetCache's
 * LoadedChapters. Its plan comes from the repository's GetOrCreatePlan and is handed to
 * StepManager.LoadPlan.
 */
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using ValdeDor.Common.Runtime.Steps;

namespace ValdeDor.Builder.Panels.StepManager
{
    [RequireComponent(typeof(StepManager))]
    internal sealed class StepPlanChapterBinding : MonoBehaviour
    {
        private StepManager _stepManager;

        private void Awake()
        {
            _stepManager = GetComponent<StepManager>();
        }

        private void OnEnable()
        {
            // The immediate apply covers a chapter that was already selected before this component
            // was enabled.
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += HandleSelectedChapterChangeDone;
            TryApplyPlanForSelectedChapter();
        }

        private void OnDisable()
        {
            // When the AssetCache instance is null, unsubscribing is skipped.
            if (Singleton<AssetCache>.Instance != null)
            {
                Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= HandleSelectedChapterChangeDone;
            }
        }

        private void HandleSelectedChapterChangeDone(object sender, Chapter chapter)
        {
            if (!IsRealChapter(chapter))
            {
                return;
            }

            ApplyPlan(chapter.Guid);
        }

        private void TryApplyPlanForSelectedChapter()
        {
            Chapter chapter = Singleton<AssetCache>.Instance.SelectedChapter;
            if (!IsRealChapter(chapter))
            {
                return;
            }

            ApplyPlan(chapter.Guid);
        }

        private void ApplyPlan(System.Guid chapterId)
        {
            StepPlan plan = StepPlanDataHandler.Repository.GetOrCreatePlan(chapterId);
            _stepManager.LoadPlan(plan);
        }

        /// <summary>
        /// A null chapter, a null loaded list, or a chapter object that isn't in the list is
        /// rejected, so no plan is loaded for it.
        /// </summary>
        private static bool IsRealChapter(Chapter chapter)
        {
            if (chapter == null)
            {
                return false;
            }

            System.Collections.ObjectModel.ObservableCollection<Chapter> loaded = Singleton<AssetCache>.Instance.LoadedChapters;
            if (loaded == null)
            {
                return false;
            }

            return loaded.Contains(chapter);
        }
    }
}
