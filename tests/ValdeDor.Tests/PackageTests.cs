/*
 * Checks the book package round trip and the admission check on package archives. The first test
 * builds a two-chapter book with maps, a spark and links from start to end. It writes the book
 * with BookWriter, admits the file and reloads it with AssetLoader, then compares names and GUIDs
 * and checks that the links resolve to the loaded chapters. The second test writes a staging
 * folder into a chapter package, then makes tampered copies with an extra or a removed zip entry,
 * and expects admission to report both the reason and the member.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Loaders;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Maps;
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Writers.Gameplay;
using Xunit;
using FileExtensions = ValdeDor.Common.Utilities.Constants.FileExtensions;

namespace ValdeDor.Tests
{
    /// <summary>
    /// Each test writes its own uniquely named files in the temporary folder, so the tests do not
    /// depend on one another.
    /// </summary>
    public class PackageTests
    {
        [Fact]
        public async Task ABookWrittenByBookWriterIsAdmittedAndLoadsBackWithItsChaptersMapsAndSparks()
        {
            var book = new Book { Name = "Packaged Book" };
            var first = book.ChapterStart;
            first.Name = "First";
            first.MapJson = new Map.Json { Guid = Guid.NewGuid(), Name = "First Map" };
            var second = new Chapter { Name = "Second" };
            second.MapJson = new Map.Json { Guid = Guid.NewGuid(), Name = "Second Map" };
            var lamp = new Spark.Json { Guid = Guid.NewGuid(), GuidInstance = Guid.NewGuid(), Name = "Lamp" };
            second.SparksJson.Add(lamp);
            book.Chapters.Add(second);
            // The link is recorded on both sides, as an output of the first chapter and an input
            // of the second, and the second chapter is also marked as an end.
            first.Outputs.Add(second);
            second.Inputs.Add(first);
            book.ChaptersEnd.Add(second);
            // Only a book committed through the session may be saved; the test stands in for that commit.
            typeof(Book).GetProperty(nameof(Book.HasSerializationAuthority)).SetValue(book, true);
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + FileExtensions.Book);

            var written = await BookWriter.Instance.SaveWithResultAsync(book, path);
            Assert.True(written.IsSuccess, written.ErrorMessage);
            // A freshly written book must pass admission before it is loaded.
            Assert.True(PackageAdmissionService.Admit(path).IsSuccess);

            var loaded = await AssetLoader.LoadBook(path);
            Assert.Equal(new[] { "First", "Second" }, loaded.Chapters.Select(chapter => chapter.Name));
            Assert.Equal(first.MapJson.Guid, loaded.Chapters[0].MapJson.Guid);
            Assert.Equal(second.MapJson.Guid, loaded.Chapters[1].MapJson.Guid);
            Assert.Equal(lamp.GuidInstance, loaded.Chapters[1].SparksJson.Single().GuidInstance);
            // Assert.Same shows that the loaded links point to the loaded chapter objects
            // themselves, not to separate copies.
            Assert.Same(loaded.Chapters[1], loaded.Chapters[0].Outputs.Single());
            Assert.Same(loaded.Chapters[1], loaded.ChaptersEnd.Single());
        }

        [Fact]
        public void APackageWithAMissingOrUndeclaredMemberIsRefusedWithItsReason()
        {
            var staging = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The staging folder holds exactly two members, which become the package's contents.
            File.WriteAllText(Path.Combine(staging, "Chapter.json"), "{}");
            File.WriteAllText(Path.Combine(staging, "Notes.txt"), "notes");
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + FileExtensions.Chapter);
            Assert.True(PackageArchiveWriter.Write(staging, path).IsSuccess);
            // The untouched package is admitted first, so the later refusals come from the
            // tampering alone.
            Assert.True(PackageAdmissionService.Admit(path).IsSuccess);

            // Each change is made on its own copy, so the original stays intact and the two
            // refusals do not affect each other.
            var undeclared = Tampered(path, archive => archive.CreateEntry("Extra.txt"));
            var missing = Tampered(path, archive => archive.GetEntry("Notes.txt").Delete());

            var refused = PackageAdmissionService.Admit(undeclared);
            Assert.Equal(PackageAdmissionFailureReason.UndeclaredMember, refused.FailureReason);
            Assert.Equal("Extra.txt", refused.AffectedMember);
            refused = PackageAdmissionService.Admit(missing);
            Assert.Equal(PackageAdmissionFailureReason.MissingRequiredMember, refused.FailureReason);
            Assert.Equal("Notes.txt", refused.AffectedMember);
        }

        /// <summary>
        /// Copies the package to a new temporary file with the same extension and opens the copy as
        /// a zip in update mode. It applies the change, and disposing the archive writes the change
        /// back. Returns the path of the copy.
        /// </summary>
        private static string Tampered(string package, Action<ZipArchive> change)
        {
            var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + Path.GetExtension(package));
            File.Copy(package, copy);
            using (var archive = ZipFile.Open(copy, ZipArchiveMode.Update))
                change(archive);
            return copy;
        }
    }
}
