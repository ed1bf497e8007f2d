/*
 * Connects StepPlan storage to book loading, book saving and chapter import, and keeps the current
 * per-chapter repository in a static field. When a book is read, PreparePlans checks each StepPlan
 * sidecar member and loads it into a fresh repository. It returns a PreparedBookData whose first
 * action installs that repository and whose second restores the earlier one.
 * HandleBookChangeStarted then keeps an installed repository, or else clears the current one and
 * refills it from sidecars collected through Misc entries. Saving emits each chapter's JSON as an
 * auxiliary member, and importing a chapter copies its plan with remapped GUIDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Assets;
using ValdeDor.Common.Assets.Loaders.Gameplay;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;
using Object = System.Object;

namespace ValdeDor.Common.Runtime.Steps
{
    public static class StepPlanDataHandler
    {
        public const string FILE_SUFFIX_STEP_PLAN = ".StepPlan.json";
        /// <summary>
        /// Repository behind every public call. The prepared-data action replaces it wholesale, so
        /// a reference taken from Repository before a book load may point at the replaced instance.
        /// </summary>
        static       StepPlanChapterRepository   _repository     = new();
        /// <summary>
        /// Registration handle from the BookReader; Initialize disposes the previous handle before
        /// it registers again.
        /// </summary>
        private static IDisposable               _moduleRegistration;
        /// <summary>
        /// Guards RegisterAuxWriter. Unlike the events below, that registration is not removed
        /// first, so this flag lets repeated Initialize calls register HandleWriteAux once.
        /// </summary>
        private static bool                      _auxWriterRegistered;
        /// <summary>
        /// Set when a prepared repository has been installed. HandleBookChangeStarted consumes it
        /// once, so it skips clearing the repository that was just swapped in.
        /// </summary>
        private static bool                      _hasPreparedStepPlans;
        /// <summary>
        /// Sidecar JSON gathered from Misc entries for each book, keyed by chapter id. The weak
        /// table lets a Book be collected without its entry being removed.
        /// </summary>
        private static readonly ConditionalWeakTable<Book, Dictionary<Guid, string>> _pendingBookPlans =
            new();

        internal static StepPlanChapterRepository Repository => _repository;

        /// <summary>
        /// Raised with the chapter id and the ids of the steps whose graph edges were changed
        /// outside the Step Manager (behaviour delete, move or flatten), so editors can redraw them.
        /// </summary>
        public static event Action<Guid, IReadOnlyList<Guid>> GraphEdgesChanged;

        /// <summary>
        /// Runs before the first scene loads. Each -= before its += keeps a handler from being
        /// attached twice if this runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Initialize()
        {
            _moduleRegistration?.Dispose();
            _moduleRegistration = Singleton<BookReader>.Instance.RegisterModule(
                new Assets.Packages.BookDataModule(
                    key => key.EndsWith(FILE_SUFFIX_STEP_PLAN, StringComparison.OrdinalIgnoreCase),
                    PreparePlans));

            // Keep the fallback because book-relative Misc values can arrive after chapters. Only books with
            // a StepPlan sidecar and no successfully prepared StepPlanPackage use it.
            Singleton<BookReader>.Instance.MiscellaneousRead -= HandleReadMisc;
            Singleton<BookReader>.Instance.MiscellaneousRead += HandleReadMisc;

            Singleton<Assets.Types.Utilities.AssetCache>.Instance.OnLoadedBookChangeStart -=
                HandleBookChangeStarted;
            Singleton<Assets.Types.Utilities.AssetCache>.Instance.OnLoadedBookChangeStart +=
                HandleBookChangeStarted;

            if(!_auxWriterRegistered)
            {
                ChapterWriter.RegisterAuxWriter(HandleWriteAux);
                _auxWriterRegistered = true;
            }

            ChapterExporter.ChapterImporting -= HandleChapterImport;
            ChapterExporter.ChapterImporting += HandleChapterImport;
        }

        public static StepPlan GetOrCreatePlan(Guid chapterId)
        {
            return _repository.GetOrCreatePlan(chapterId);
        }

        public static void SetPlan(Guid chapterId, StepPlan plan, bool markDirty)
        {
            _repository.SetPlan(chapterId, plan, markDirty);
        }

        /// <summary>
        /// A null stepIds array reaches listeners as an empty list.
        /// </summary>
        public static void NotifyGraphEdgesChanged(Guid chapterId, Guid[] stepIds)
        {
            GraphEdgesChanged?.Invoke(chapterId, stepIds ?? Array.Empty<Guid>());
        }

        private static void HandleChapterImport(string packagePath, Chapter original, Chapter imported, Dictionary<Guid, Guid> guidReplacements)
        {
            ImportChapterPlan(
                packagePath,
                original.Guid,
                imported.Guid,
                guidReplacements);
        }

        /// <summary>
        /// Admits the package and reads the member named after the original chapter id. It rewrites
        /// each old GUID in that JSON string to its replacement, checks that the result parses, and
        /// stores it raw under the imported chapter id. A package without the member leaves the
        /// repository unchanged. A package that fails admission, or whose member cannot be read or
        /// parsed, throws InvalidDataException.
        /// </summary>
        internal static void ImportChapterPlan(
            string packagePath,
            Guid originalChapterId,
            Guid importedChapterId,
            Dictionary<Guid, Guid> guidReplacements)
        {
            PackageAdmissionResult admission = PackageAdmissionService.Admit(packagePath);
            if (!admission.IsSuccess)
            {
                throw new InvalidDataException(admission.DeveloperDiagnostic);
            }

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

            // Each replacement is applied to the whole string, in dictionary enumeration order.
            foreach ((Guid oldReference, Guid newReference) in guidReplacements)
            {
                AssetCloneUtilities.ReplaceGuid(
                    oldReference,
                    newReference,
                    ref json);
            }

            // This only validates: the parsed plan is discarded and the rewritten text itself is
            // stored.
            if (!StepPlanJsonSerializer.TryDeserialize(json, out _))
            {
                throw new InvalidDataException("Imported chapter StepPlan could not be read.");
            }

            _repository.SetRawJson(importedChapterId, json);
        }

        /// <summary>
        /// If a prepared repository was just installed, this resets the flag and returns, so the
        /// package's plans survive. Otherwise it clears the repository and loads any JSON that
        /// HandleReadMisc gathered for each chapter of the new book. Chapters without a sidecar
        /// stay absent and get a blank plan on their first GetOrCreatePlan.
        /// </summary>
        static void HandleBookChangeStarted(Object sender, Book book)
        {
            if(_hasPreparedStepPlans)
            {
                _hasPreparedStepPlans = false;
                return;
            }

            _repository.Clear();
            if(_pendingBookPlans.TryGetValue(book, out Dictionary<Guid, string> paths))
                foreach(Chapter chapter in book.Chapters)
                    if(paths.TryGetValue(chapter.Guid, out string json))
                        _repository.SetRawJson(chapter.Guid, json);

            // Drops the collected sidecars, so a later change to the same book does not reload
            // this text.
            _pendingBookPlans.Remove(book);
        }

        private static void HandleReadMisc(Book book, string key, string val)
        {
            if(string.IsNullOrWhiteSpace(key))
                return;

            if(!key.EndsWith(FILE_SUFFIX_STEP_PLAN, StringComparison.OrdinalIgnoreCase))
                return;

            // Strips the suffix so only the chapter id text remains; keys whose prefix is not a
            // GUID are ignored.
            if(!Guid.TryParse(key[..^FILE_SUFFIX_STEP_PLAN.Length], out Guid chapterId))
                return;

            // A later value for the same chapter overwrites an earlier one.
            _pendingBookPlans.GetOrCreateValue(book)[chapterId] = val;
        }

        /// <summary>
        /// A member whose name minus the suffix is not a GUID, or whose JSON fails version checking
        /// or binding, throws InvalidDataException, and no repository is returned. The caller's key
        /// filter guarantees the suffix, so the slice is always in range.
        /// </summary>
        static Assets.Packages.PreparedBookData PreparePlans(IReadOnlyDictionary<string, string> members)
        {
            var prepared = new StepPlanChapterRepository();
            foreach(var member in members)
            {
                Guid chapterId;
                if(!Guid.TryParse(member.Key[..^FILE_SUFFIX_STEP_PLAN.Length], out chapterId) ||
                    !StepPlanJsonSerializer.TryDeserialize(member.Value, out _))
                    throw new InvalidDataException($"StepPlan '{member.Key}' could not be reconstructed.");

                prepared.SetRawJson(chapterId, member.Value);
            }

            // The first action captures these and the second restores them, so the second puts
            // back whatever was current when the first ran.
            StepPlanChapterRepository previous = null;
            var previousLoaded = false;
            return new Assets.Packages.PreparedBookData(
                () =>
                {
                    previous = _repository;
                    previousLoaded = _hasPreparedStepPlans;
                    _repository = prepared;
                    _hasPreparedStepPlans = true;
                },
                () =>
                {
                    _repository = previous;
                    _hasPreparedStepPlans = previousLoaded;
                });
        }

        /// <summary>
        /// Yields at most one member, named from the chapter id plus the suffix, holding the
        /// chapter's saved JSON or else its loaded JSON. A chapter with no repository entry
        /// produces nothing.
        /// </summary>
        static IEnumerable<(string, string)> HandleWriteAux(Chapter chapter)
        {
            if(chapter == null)
                yield break;

            Guid chapterId = chapter.Guid;
            if(!_repository.TryGetSaveJson(chapterId, out string json))
                yield break;

            string key = $"{chapterId}{FILE_SUFFIX_STEP_PLAN}";
            yield return (key, json);
        }
    }
}
