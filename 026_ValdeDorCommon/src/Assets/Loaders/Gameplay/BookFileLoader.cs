/*
 * Loads a book package from disk by two routes. Prepare validates an archive through package
 * admission, reads and cross-checks the book, every chapter with its map and sparks, and routes
 * every other manifest member to exactly one module or keeps it as raw bytes. It can rewrite all
 * identifiers to clone the book, then builds Book and Chapter objects inside a model lifetime and
 * reports any failure as a result value. Load is an older route: it extracts a zip, lets the base
 * loader parse the files, assembles the book from parsed chapters, maps and sparks, then feeds
 * loose .json files to miscellaneous readers in batches.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using UnityEngine;
using Json = ValdeDor.Common.Utilities.Json;

namespace ValdeDor.Common.Assets.Loaders.Gameplay
{
    /// <summary>
    /// Both entry points return a Book, but only Prepare validates member content; Load relies on
    /// admission and logs rather than rejects missing chapters.
    /// </summary>
    internal class BookFileLoader : FileLoader<BookFileLoader, Book>
    {
        /// <summary>
        /// The whole preparation runs inside BookOperationGate and never throws to the caller: a
        /// BookContentException keeps its own outcome, and any other exception becomes a Failed
        /// result that names the last member touched.
        /// </summary>
        internal async Task<BookPackageLoadResult> Prepare(string path, bool cloneAsNewBook = false)
        {
            // These three locals are declared outside the try so the catch blocks can destroy a
            // half-built book, dispose its model lifetime and report the member that was being
            // read when the failure happened.
            var book = null as Book;
            var modelLifetime = null as ChapterPreparation;
            var memberPath = null as string;
            try
            {
                using (BookOperationGate.Enter())
                {
                    path = FileExtensions.ResolveExistingFile(path, FileExtensions.FileExtensionKind.Book);
                    using var reader = new ArchivePackageMemberReader(path, NetworkManager.AuthToken);
                    var admission = PackageAdmissionService.Validate(PackageFormat.Book, reader, true);
                    if (!admission.IsSuccess)
                    {
                        // Format and feature rejections map to Unsupported; every other rejection
                        // kind maps to Failed.
                        var outcome = admission.RejectionKind is ContentRejectionKind.UnsupportedFeatures
                            or ContentRejectionKind.UnsupportedFormat or ContentRejectionKind.OlderFormat
                            or ContentRejectionKind.NewerFormat ? BookLoadOutcome.Unsupported : BookLoadOutcome.Failed;
                        return BookPackageLoadResult.Rejected(outcome, new BookLoadFailure(admission.FailureReason.ToString(),
                            admission.DeveloperDiagnostic, admission.UserMessage, admission.AffectedMember));
                    }

                    // Ordinal set of member paths already consumed by validation, so the module
                    // routing loop below only sees the members that are left over.
                    var claimed = new HashSet<string>(System.StringComparer.Ordinal);
                    string Read(string name)
                    {
                        // memberPath is set before the read so that a failed read is reported
                        // against this member.
                        memberPath = name;
                        if (!reader.TryReadText(name, out var text, out var diagnostic))
                            throw new InvalidDataException(diagnostic);
                        claimed.Add(name);
                        return text;
                    }
                    T ReadJson<T>(string name) where T : class
                    {
                        // A member whose JSON deserializes to null, such as the literal text null,
                        // counts as broken rather than empty.
                        var value = Json.Deserialize<T>(Read(name));
                        if (value == null)
                            throw new InvalidDataException($"Required member '{name}' contains null data.");
                        return value;
                    }

                    var bookJson = ReadJson<Book.Json>("Book.json");
                    // Duplicates are found by comparing the distinct count with the full count;
                    // for example [A, B, A] gives 2 against 3 and is rejected.
                    if (bookJson.Chapters == null || bookJson.Chapters.Count == 0 || bookJson.Chapters.Distinct().Count() != bookJson.Chapters.Count)
                        throw new InvalidDataException("The book must declare a nonempty, unique chapter list.");

                    // Metadata is parsed only to prove it is valid and to mark it claimed; the
                    // parsed value is discarded.
                    if (admission.Manifest.Members.Any(member => member.Path == "Metadata.txt"))
                        ReadJson<Metadata>("Metadata.txt");
                    // Preview images are read only to check that their bytes can be extracted and
                    // to mark them claimed.
                    foreach (var member in admission.Manifest.Members.Where(member => member.Path is "Preview.png" or "Preview.jpg"))
                    {
                        if (!reader.TryReadBytes(member.Path, out _, out var diagnostic)) throw new InvalidDataException(diagnostic);
                        claimed.Add(member.Path);
                    }
                    var chapterJsons = new List<Chapter.Json>();
                    var maps = new Dictionary<System.Guid, Map.Json>();
                    var sparks = new Dictionary<System.Guid, List<Spark.Json>>();
                    // Each chapter is read from a member named after its GUID. Its own GUID must
                    // match that name, its input and output links must point at chapters the book
                    // declares, and it must reference a map and a list of sparks.
                    foreach (var chapterId in bookJson.Chapters)
                    {
                        var chapter = ReadJson<Chapter.Json>($"{chapterId}.json");
                        if (chapter.Guid != chapterId || chapter.Inputs == null || chapter.Outputs == null || chapter.Sparks == null ||
                            chapter.Inputs.Concat(chapter.Outputs).Any(id => !bookJson.Chapters.Contains(id)))
                            throw new InvalidDataException($"Chapter {chapterId} contains invalid chapter references.");
                        // Maps are keyed by chapter id rather than map id, so two chapters may
                        // share one map member.
                        var map = ReadJson<Map.Json>($"{chapter.Map}.json");
                        if (map.Guid != chapter.Map)
                            throw new InvalidDataException($"Chapter {chapterId} references mismatched map data.");
                        maps.Add(chapterId, map);
                        var sparkValues = new List<Spark.Json>();
                        foreach (var sparkId in chapter.Sparks)
                        {
                            var spark = ReadJson<Spark.Json>($"{sparkId}.json");
                            // A spark must carry the GUID it is listed under, and repeats are
                            // rejected only within this chapter's own list.
                            if (spark.GuidInstance != sparkId || sparkValues.Any(value => value.GuidInstance == sparkId))
                                throw new InvalidDataException($"Chapter {chapterId} contains invalid Spark identifiers.");
                            sparkValues.Add(spark);
                        }
                        sparks.Add(chapterId, sparkValues);
                        chapterJsons.Add(chapter);
                    }
                    // End chapters are checked after all chapters load; a null list is rejected,
                    // while an empty one is accepted.
                    if (bookJson.ChaptersEnd == null || bookJson.ChaptersEnd.Any(id => !bookJson.Chapters.Contains(id)))
                        throw new InvalidDataException("The book contains invalid end-chapter references.");

                    var modules = Singleton<BookReader>.Instance.Modules;
                    // Each module gets its own ordinal map from member path to text, so ownership
                    // can be handed over per module.
                    var moduleMembers = modules.ToDictionary(module => module, _ => new Dictionary<string, string>(System.StringComparer.Ordinal));
                    var preserved = new Dictionary<string, byte[]>(System.StringComparer.Ordinal);
                    // Each unclaimed member goes to its single owning module as text. With no
                    // owner it is kept as raw bytes if optional, and rejected as Unsupported if
                    // required. Two or more owners are always an error.
                    foreach (var member in admission.Manifest.Members.Where(member => !claimed.Contains(member.Path)))
                    {
                        memberPath = member.Path;
                        var owners = modules.Where(module => module.Owns(member.Path)).ToArray();
                        if (owners.Length > 1) throw new InvalidDataException($"Multiple modules own '{member.Path}'.");
                        if (owners.Length == 1) moduleMembers[owners[0]].Add(member.Path, Read(member.Path));
                        else if (member.Requirement == PackageMemberRequirement.Optional)
                        {
                            if (!reader.TryReadBytes(member.Path, out var value, out var diagnostic)) throw new InvalidDataException(diagnostic);
                            preserved.Add(member.Path, value);
                        }
                        else throw new BookContentException("UnknownRequiredMember", $"No module understands required member '{member.Path}'.", member.Path, BookLoadOutcome.Unsupported);
                    }

                    // Cloning gives fresh GUIDs to the book, every chapter and every spark,
                    // including contained sparks at any depth. All JSON and module text is then
                    // rewritten by plain GUID substitution.
                    if (cloneAsNewBook)
                    {
                        var replacements = new Dictionary<System.Guid, System.Guid>();
                        AssetCloneUtilities.EnsureGuidReplacement(bookJson.Guid, replacements);
                        foreach (var chapterId in bookJson.Chapters) AssetCloneUtilities.EnsureGuidReplacement(chapterId, replacements);
                        foreach (var spark in sparks.Values.SelectMany(values => values)) EnsureSparkReplacements(spark);
                        // Any mapping for Guid.Empty is dropped, so an empty GUID in the text is
                        // never rewritten.
                        replacements.Remove(System.Guid.Empty);
                        bookJson = Clone(bookJson);
                        chapterJsons = Clone(chapterJsons);
                        // Map and spark dictionaries are re-keyed by the replacement chapter id;
                        // each lookup succeeds because every chapter id was given a replacement
                        // above.
                        maps = maps.ToDictionary(pair => replacements[pair.Key], pair => Clone(pair.Value));
                        sparks = sparks.ToDictionary(pair => replacements[pair.Key], pair => Clone(pair.Value));
                        foreach (var values in moduleMembers.Values)
                        {
                            // Module member paths and contents are both rewritten, so a member
                            // named after a chapter GUID follows that chapter's new identity.
                            var replaced = values.ToDictionary(pair => ReplaceGuids(pair.Key), pair => ReplaceGuids(pair.Value));
                            values.Clear();
                            foreach (var pair in replaced) values.Add(pair.Key, pair.Value);
                        }

                        string ReplaceGuids(string text)
                        {
                            foreach (var pair in replacements) AssetCloneUtilities.ReplaceGuid(pair.Key, pair.Value, ref text);
                            return text;
                        }
                        void EnsureSparkReplacements(Spark.Json spark)
                        {
                            AssetCloneUtilities.EnsureGuidReplacements(spark, replacements);
                            foreach (var child in spark.ContainedSparks) EnsureSparkReplacements(child);
                        }
                        // Cloning round-trips through serialized text so that GUID substitution
                        // reaches every nested field.
                        T Clone<T>(T value) where T : class => Json.Deserialize<T>(ReplaceGuids(Json.Serialize(value)));
                    }

                    // Modules are prepared in their registry order, and memberPath points at each
                    // module's first member, or null if it has none, so a failure in preparation
                    // is attributed to that member.
                    var preparedModules = new List<PreparedBookData>();
                    foreach (var module in modules)
                    {
                        memberPath = moduleMembers[module].Keys.FirstOrDefault();
                        preparedModules.Add(module.Prepare(moduleMembers[module]));
                    }
                    // Every model object created while this lifetime is entered is tied to it, so
                    // disposing it in the catch releases them all.
                    modelLifetime = new ChapterPreparation { Root = { name = "Prepared Book Models" } };
                    using (modelLifetime.Enter())
                    {
                        book = await BookJsonLoader.Instance.Load(bookJson);
                        book.ModelLifetime = modelLifetime;
                        book.HasSerializationAuthority = false;
                        var starter = book.ChapterStart;
                        // The chapter the book loader exposes as ChapterStart is destroyed after
                        // the chapter list is cleared. The real chapters are then added in the
                        // declared order, and ChapterStart is read again below.
                        book.Chapters.Clear();
                        starter.Destroy();
                        // Keyed by chapter GUID, which was checked above to equal the declared id
                        // and, after cloning, was rewritten the same way as the book's chapter
                        // list.
                        var loadedChapters = (await ChapterJsonLoader.Instance.Load(chapterJsons)).ToDictionary(chapter => chapter.Guid);
                        foreach (var chapterId in bookJson.Chapters)
                        {
                            var chapter = loadedChapters[chapterId];
                            chapter.MapJson = maps[chapterId];
                            chapter.SparksJson = sparks[chapterId];
                            book.Chapters.Add(chapter);
                        }
                        foreach (var chapterId in bookJson.ChaptersEnd) book.ChaptersEnd.Add(loadedChapters[chapterId]);
                    }
                    // The envelope records the admitted manifest, the names of members owned by
                    // modules (after any rewrite) and the preserved optional bytes.
                    book.PackageEnvelope = new BookPackageEnvelope(admission.Manifest,
                        moduleMembers.Values.SelectMany(members => members.Keys), preserved);
                    book.PreparedModules = preparedModules;
                    book.PreparedModuleOwners = modules;
                    memberPath = book.ChapterStart.Guid.ToString();
                    // Preparing the start chapter happens outside the lifetime scope; memberPath
                    // names its GUID so a failure here is reported against it.
                    book.PreparedChapter = await ChapterPreparation.Prepare(book.ChapterStart, book, false);
                    return BookPackageLoadResult.Complete(book);
                }
            }
            catch (BookContentException contentException)
            {
                // Partial results are torn down before reporting, so a rejected load leaves
                // nothing behind.
                book?.Destroy();
                modelLifetime?.Dispose();
                return BookPackageLoadResult.Rejected(contentException.Outcome, contentException.Failure);
            }
            catch (System.Exception exception)
            {
                book?.Destroy();
                modelLifetime?.Dispose();
                // The user message states that the current book stays in place, since the prepared
                // book is only handed back on success.
                return BookPackageLoadResult.Rejected(BookLoadOutcome.Failed,
                    new BookLoadFailure("BookPreparationFailed", exception.ToString(), "The book could not be loaded completely. Your current book has not been replaced.", memberPath));
            }
        }

        /// <summary>
        /// Returns null with a logged error when the extension does not match, admission fails or
        /// the archive is empty.
        /// </summary>
        public override async Task<Book> Load(Spark.BundledAssetInfo fileInfoPath)
        {
            var path = FileExtensions.ResolveExistingFile(fileInfoPath.Path, FileExtensions.FileExtensionKind.Book);
            if (!FileExtensions.HasAny(path, FileExtensions.FileExtensionKind.Book))
            {
                LogUtility.LogError($"File {path} is not a Book file and will not be loaded as one.");
                return null;
            }
            var admission = PackageAdmissionService.Admit(path);
            if (!admission.IsSuccess) { PackageAdmissionService.LogFailure(path, admission); return null; }

            var zip = new ZipReader(path);
            var files = zip.Extract().ToList();
            if (files.Any())
            {
                ParseFiles(files);
                var book = await LoadBook();
                // Loose JSON files are only re-read when some miscellaneous reader is registered.
                if (Singleton<BookReader>.Instance.HasMiscellaneousReaders)
                {
                    await LoadMiscellaneous(book, files);
                }

                return book;
            }

            Debug.LogError($"{GetType().Name}: '{path}' is empty");
            return null;
        }

        /// <summary>
        /// Chapters listed in the book but absent from the loaded set are logged and skipped rather
        /// than failing the load.
        /// </summary>
        private async Task<Book> LoadBook()
        {
            var jsonBook = await GetJsonBook();
            var book = await BookJsonLoader.Instance.Load(jsonBook);
            var chapterDict = await LoadChapters(jsonBook.Chapters);

            foreach (var guid in jsonBook.Chapters)
            {
                if (chapterDict.TryGetValue(guid, out var chapter))
                {
                    book.Chapters.Add(chapter);
                }
                else
                {
                    Debug.LogWarning($"Failed to locate Chapter: {guid}");
                }
            }

            foreach (var guid in jsonBook.ChaptersEnd)
            {
                if (chapterDict.TryGetValue(guid, out var chapter))
                {
                    book.ChaptersEnd.Add(chapter);
                }
                else
                {
                    Debug.LogWarning($"Failed to locate Chapter: {guid}");
                }
            }
            
            // The chapter reported by ChapterStart after the lists are filled is removed from
            // Chapters and destroyed before the book is returned.
            var chapterStart = book.ChapterStart;
            book.Chapters.Remove(chapterStart);
            chapterStart.Destroy();

            return book;
        }

        /// <summary>
        /// Chapters are built first; then map and spark reads start for every chapter at once and
        /// are awaited together before their results are attached.
        /// </summary>
        private async Task<Dictionary<System.Guid, Chapter>> LoadChapters(IEnumerable<System.Guid> guids)
        {
            var chapterDict = new Dictionary<System.Guid, Chapter>();
            var jsons = await GetJsonChapters(guids);

            // Load all chapters
            var tasks = (await ChapterJsonLoader.Instance.Load(jsons)).ToList();

            // Assign chapters to dictionary
            foreach (var jsonChapter in tasks)
            {
                // Chapters sharing a GUID overwrite each other, so the last one loaded wins.
                chapterDict[jsonChapter.Guid] = jsonChapter;
            }

            var jsonMap = new Dictionary<System.Guid, Task<Map.Json>>();
            var jsonSparks = new Dictionary<System.Guid, Task<List<Spark.Json>>>();

            // Map task results in dictionary
            foreach (var chapter in jsons)
            {
                // The tasks are stored without awaiting so that map and spark reads for all
                // chapters overlap.
                jsonMap[chapter.Guid] = GetJsonMap(chapter.Map);
                jsonSparks[chapter.Guid] = GetJsonSparks(chapter.Sparks);
            }

            // Wait for all tasks to complete
            await Task.WhenAll(jsonMap.Values);
            await Task.WhenAll(jsonSparks.Values);

            // Assemble chapters
            foreach (var guid in jsonMap.Keys)
            {
                if (jsonMap.TryGetValue(guid, out var task))
                {
                    chapterDict[guid].MapJson = task.Result;
                }
                else
                {
                    Debug.LogWarning($"Failed to locate Map: {guid}");
                }
            }

            foreach (var guid in jsonSparks.Keys)
            {
                if (jsonSparks.TryGetValue(guid, out var task))
                {
                    chapterDict[guid].SparksJson = task.Result;
                }
                else
                {
                    Debug.LogWarning($"Failed to locate Spark: {guid}");
                }
            }

            return chapterDict;
        }

        /// <summary>
        /// Reads .json files in batches of at most 32; for example 70 files run as batches of 32,
        /// 32 and 6.
        /// </summary>
        private static async Task LoadMiscellaneous(Book book, IEnumerable<FileInfo> files)
        {
            var jsons = files.Where(x => x.Extension == ".json").ToArray();
            const int concurrency = 32;
            var offset = 0;
            while (offset < jsons.Length)
            {
                var count = System.Math.Min(concurrency, jsons.Length - offset);
                var reads = new System.Threading.Tasks.Task<string>[count];
                for (var slot = 0; slot < count; slot++) reads[slot] = ReadMisc(jsons[offset + slot]);
                // The empty catch only lets every read in the batch settle; awaiting a faulted
                // read below still throws and ends the remaining batches.
                try { await Task.WhenAll(reads); } catch { }
                for (var slot = 0; slot < count; slot++)
                {
                    // The key is the bare file name with its extension, not the full path.
                    var key = jsons[offset + slot].Name;
                    var value = await reads[slot];
                    // Readers are notified in slot order, first through BookReader and then
                    // through each non-null OnReadMisc callback.
                    Singleton<BookReader>.Instance.NotifyMiscellaneousRead(book, key, value);
                    foreach (var callback in Singleton<BookReader>.Instance.OnReadMisc)
                        callback?.Invoke(key, value);
                }
                // Advancing by the full batch size moves offset past the end after a short final
                // batch, which ends the loop.
                offset += concurrency;
            }

            static async Task<string> ReadMisc(FileInfo json) => await File.ReadAllTextAsync(json.FullName);
        }
    }
}
