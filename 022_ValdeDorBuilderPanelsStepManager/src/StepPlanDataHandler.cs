/*
 * Connects the step plan repository to the book pipeline. Before the first scene loads, Initialize
 * registers the package capability, a reader for misc book entries, an aux writer for saving, a
 * chapter-import handler and a book-loaded listener. Reading stores each
 * "<chapterGuid>.StepPlan.json" entry's text in the repository. Saving emits one such entry per
 * chapter when TryGetSaveJson yields text. Importing copies the sidecar of the original chapter
 * under the imported chapter's id. A book change clears the cache unless plan entries were just
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Builder.Panels.StepManager
{
    public static class StepPlanDataHandler
    {
        internal const string FILE_SUFFIX_STEP_PLAN = ".StepPlan.json";

        private static readonly StepPlanChapterRepository _repository = new StepPlanChapterRepository();
        private static EventListenerResponder _responderBookChanged = null;
        /// <summary>
        /// Set when a plan entry is read and consumed by the next book-changed event. If that event
        /// comes after the reads, the freshly read plans survive it; a book change with no plan
        /// reads in between clears everything.
        /// </summary>
        private static bool _hasJustLoadedStepPlans = false;

        internal static StepPlanChapterRepository Repository => _repository;

        internal static void RegisterPackageCapability()
        {
            PackageCapabilityRegistry.Register(new StepPlanPackageCapabilityHandler());
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Initialize()
        {
            // 1. Register for when a book/chapter loads
            RegisterPackageCapability();
            Singleton<BookReader>.Instance.RegisterReadMisc(HandleReadMisc);

            // 2. Register for when a book/chapter/sparks are saved
            ChapterWriter.RegisterAuxWriter(HandleWriteAux);

            // 3. Register for importing chapters
            ChapterExporter.ChapterImporting -= HandleChapterImport;
            ChapterExporter.ChapterImporting += HandleChapterImport;

            _responderBookChanged = new EventListenerResponder
            {
                ActionOnSuccess = HandleBookChanged
            };
            EventManager.AddListener(CommonEventCatalog.OnBookLoadedChange, _responderBookChanged);
        }

        public static StepPlan GetOrCreatePlan(Guid chapterId)
        {
            return _repository.GetOrCreatePlan(chapterId);
        }

        private static void HandleChapterImport(string packagePath, Chapter original, Chapter imported, Dictionary<Guid, Guid> guidReplacements)
        {
            ImportChapterPlan(
                packagePath,
                original.Guid,
                imported.Guid,
                guidReplacements);
        }

        internal static void ImportChapterPlan(
            string packagePath,
            Guid originalChapterId,
            Guid importedChapterId,
            Dictionary<Guid, Guid> guidReplacements)
        {
            // A package that fails admission aborts the import with its diagnostic. A missing or
            // unreadable sidecar also throws rather than importing a chapter without its plan.
            PackageAdmissionResult admission = PackageAdmissionService.Admit(packagePath);
            if (!admission.IsSuccess)
            {
                throw new InvalidDataException(admission.DeveloperDiagnostic);
            }

            // The sidecar is looked up by the original chapter id, ignoring case.
            string originalPath = $"{originalChapterId}{FILE_SUFFIX_STEP_PLAN}";
            PackageMemberDeclaration member = admission.Manifest.Members.FirstOrDefault(
                candidate => string.Equals(candidate.Path, originalPath, StringComparison.OrdinalIgnoreCase));
            if (member == null)
            {
                return; // backward-compatible chapter packages
            }

            if (!PackageAdmissionService.TryReadMemberText(
                    packagePath,
                    member.Path,
                    out string json,
                    out string error))
            {
                throw new InvalidDataException(error);
            }

            // Each old→new pair from the import's replacement map is applied to the JSON text, so
            // Guids in the plan follow the imported copies.
            foreach ((Guid oldReference, Guid newReference) in guidReplacements)
            {
                AssetCloneUtilities.ReplaceGuid(
                    oldReference,
                    newReference,
                    ref json);
            }

            // The JSON is parsed only to check it; the plan is still stored as raw text and parsed
            // later by GetOrCreatePlan.
            if (!StepPlanSerializer.TryDeserialize(json, out _))
            {
                throw new InvalidDataException("Imported chapter StepPlan could not be read.");
            }

            _repository.SetRawJson(importedChapterId, json);
        }

        private static void HandleBookChanged(object a)
        {
            if (_hasJustLoadedStepPlans)
            {
                _hasJustLoadedStepPlans = false;
            }
            else
            {
                _repository.Clear();
            }
        }

        private static void HandleReadMisc(string key, string val)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            if (!key.EndsWith(FILE_SUFFIX_STEP_PLAN, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // For a key "<guid>.StepPlan.json" the part before the suffix must parse as a Guid.
            // Keys with other suffixes or prefixes are ignored.
            string guidPart = key.Substring(0, key.Length - FILE_SUFFIX_STEP_PLAN.Length);
            if (!Guid.TryParse(guidPart, out Guid chapterId))
            {
                return;
            }

            _repository.SetRawJson(chapterId, val);
            _hasJustLoadedStepPlans = true; // Hacky but yeah it saves a reset so really it isn't that hacky
        }

        /// <summary>
        /// This is an iterator, so TryGetSaveJson runs only when the writer enumerates it. It
        /// yields at most one entry, and none for a null chapter.
        /// </summary>
        private static IEnumerable<(string key, string value)> HandleWriteAux(Chapter chapter)
        {
            if (chapter == null)
            {
                yield break;
            }

            Guid chapterId = chapter.Guid;
            if (!_repository.TryGetSaveJson(chapterId, out string json))
            {
                yield break;
            }

            string key = $"{chapterId}{FILE_SUFFIX_STEP_PLAN}";
            yield return (key, json);
        }
    }
}
