/*
 * Reads named members of a package that is stored either as a zip archive or as a plain directory,
 * exposing the member paths plus read methods that report failure through an error string instead
 * of throwing. The archive reader opens the file and zip once in its constructor and caches the
 * file entries. It serves each read by finding the entry with that exact name and keeps the stream
 * open until Dispose. The directory reader answers "Manifest.json" from text supplied at
 * construction and maps every other path to a file under its root folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.SharpZipLib.Zip;

namespace ValdeDor.Common.Assets.Packages
{
    internal sealed class ArchivePackageMemberReader : IPackageMemberReader, IDisposable
    {
        /// <summary>
        /// Held open for the reader's whole lifetime because the ZipFile pulls entry data from it
        /// on demand; Dispose releases both.
        /// </summary>
        private readonly FileStream _fileStream;
        private readonly ZipFile _archive;
        private readonly List<ZipEntry> _entries;

        public IReadOnlyList<string> MemberPaths { get; }

        public ArchivePackageMemberReader(string packagePath, string password)
        {
            _fileStream = File.OpenRead(packagePath);
            _archive = new ZipFile(_fileStream);
            // A null or empty password leaves the archive's password setting untouched.
            if (!string.IsNullOrEmpty(password))
            {
                _archive.Password = password;
            }

            // Directory entries are dropped, so MemberPaths and every lookup see only files, in
            // the archive's own entry order.
            _entries = _archive
                .Cast<ZipEntry>()
                .Where(entry => entry.IsFile)
                .ToList();
            MemberPaths = _entries
                .Select(entry => entry.Name)
                .ToArray();
        }

        public bool TryReadText(string memberPath, out string contents, out string error)
        {
            contents = string.Empty;
            error = string.Empty;

            // A linear, case-sensitive scan for an exact name; if two entries share a name, the
            // first one wins.
            var entry = _entries.FirstOrDefault(candidate => candidate.Name == memberPath);
            if (entry == null)
            {
                error = $"Package member '{memberPath}' was not found.";
                return false;
            }

            try
            {
                using var stream = _archive.GetInputStream(entry);
                // Passing true turns on byte-order-mark detection, so a member with a UTF-16 or
                // UTF-32 mark still decodes; a member without a mark is read as UTF-8.
                using var reader = new StreamReader(stream, Encoding.UTF8, true);
                contents = reader.ReadToEnd();
                return true;
            }
            catch (Exception exception)
            {
                error = $"Package member '{memberPath}' could not be read: {exception.Message}";
                return false;
            }
        }

        public bool TryReadBytes(string memberPath, out byte[] contents, out string error)
        {
            contents = Array.Empty<byte>();
            error = string.Empty;

            var entry = _entries.FirstOrDefault(candidate => candidate.Name == memberPath);
            if (entry == null)
            {
                error = $"Package member '{memberPath}' was not found.";
                return false;
            }

            try
            {
                using var stream = _archive.GetInputStream(entry);
                // The whole decompressed entry is buffered in memory before being turned into the
                // returned array.
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                contents = buffer.ToArray();
                return true;
            }
            catch (Exception exception)
            {
                error = $"Package member '{memberPath}' could not be read: {exception.Message}";
                return false;
            }
        }

        public void Dispose()
        {
            // The archive is closed before the file stream it reads from is disposed.
            _archive?.Close();
            _fileStream?.Dispose();
        }
    }

    internal sealed class DirectoryPackageMemberReader : IPackageMemberReader
    {
        private readonly string _rootPath;
        private readonly string _manifestContents;

        public IReadOnlyList<string> MemberPaths { get; }

        public DirectoryPackageMemberReader(
            string rootPath,
            IReadOnlyList<string> memberPaths,
            string manifestContents)
        {
            _rootPath = rootPath;
            MemberPaths = memberPaths;
            _manifestContents = manifestContents;
        }

        public bool TryReadText(string memberPath, out string contents, out string error)
        {
            contents = string.Empty;
            error = string.Empty;

            // The manifest is answered from memory without touching disk; the match is exact and
            // case-sensitive.
            if (memberPath == "Manifest.json")
            {
                contents = _manifestContents;
                return true;
            }

            try
            {
                // Member paths use '/' as their separator, so "Textures/a.png" under root "C:\pkg"
                // on Windows becomes "C:\pkg\Textures\a.png".
                var path = Path.Combine(
                    _rootPath,
                    memberPath.Replace('/', Path.DirectorySeparatorChar));
                contents = File.ReadAllText(path);
                return true;
            }
            catch (Exception exception)
            {
                error = $"Package member '{memberPath}' could not be read: {exception.Message}";
                return false;
            }
        }
    }
}
