/*
 * Snapshots a book package's member paths, required capabilities, module-owned paths and preserved
 * optional member bytes. It also wraps a data module as two delegates: an ownership test and a
 * preparation step that yields paired apply and restore actions. BookDataModule forwards Owns and
 * Prepare straight to those delegates and adds no logic of its own. BookPackageEnvelope copies its
 * optional members at construction and cloned each byte array, and WritePreservedMembers later
 * writes those bytes beneath a target directory.
 */
using System;
using System.Collections.Generic;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// Holds two actions, Apply and Restore. The constructor throws ArgumentNullException if either
    /// is null, so holders can invoke both without checking.
    /// </summary>
    public sealed class PreparedBookData
    {
        public Action Apply { get; }
        public Action Restore { get; }
        public PreparedBookData(Action apply, Action restore)
        {
            Apply = apply ?? throw new ArgumentNullException(nameof(apply));
            Restore = restore ?? throw new ArgumentNullException(nameof(restore));
        }
    }

    public sealed class BookDataModule : IBookDataModule
    {
        private readonly Func<string, bool> _owns;
        private readonly Func<IReadOnlyDictionary<string, string>, PreparedBookData> _prepare;
        public BookDataModule(Func<string, bool> owns, Func<IReadOnlyDictionary<string, string>, PreparedBookData> prepare)
        {
            _owns = owns;
            _prepare = prepare;
        }
        public bool Owns(string memberPath) => _owns(memberPath);
        public PreparedBookData Prepare(IReadOnlyDictionary<string, string> members) => _prepare(members);
    }

    public sealed class BookPackageEnvelope
    {
        /// <summary>
        /// Keyed by member path with ordinal, case-sensitive comparison. Each value is the
        /// envelope's own copy of the bytes handed to the constructor.
        /// </summary>
        private readonly Dictionary<string, byte[]> _optionalMembers;

        public IReadOnlyList<string> MemberPaths { get; }
        public IReadOnlyList<string> RequiredCapabilities { get; }
        public IReadOnlyList<string> ModuleMemberPaths { get; }

        internal BookPackageEnvelope(PackageManifest manifest, IEnumerable<string> moduleMembers,
            Dictionary<string, byte[]> optionalMembers)
        {
            MemberPaths = Array.AsReadOnly(
                System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(manifest.Members, member => member.Path)));
            RequiredCapabilities = Array.AsReadOnly(manifest.RequiredCapabilities.ToArray());
            ModuleMemberPaths = Array.AsReadOnly(System.Linq.Enumerable.ToArray(moduleMembers));
            // Clone gives each entry its own array, so later writes to the caller's arrays do not
            // change what WritePreservedMembers emits.
            _optionalMembers = new Dictionary<string, byte[]>(System.Linq.Enumerable.ToDictionary(
                    optionalMembers,
                    pair => pair.Key,
                    pair => (byte[])pair.Value.Clone()),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// True only for a path that exactly matches a preserved optional member, including case.
        /// </summary>
        internal bool IsPreservedOptional(string path) => _optionalMembers.ContainsKey(path);

        /// <summary>
        /// Each path is validated before it is combined with the directory. An existing file at the
        /// destination aborts with InvalidDataException rather than being overwritten. Entries
        /// written before a failing one stay on disk.
        /// </summary>
        internal void WritePreservedMembers(string directory)
        {
            foreach (var entry in _optionalMembers)
            {
                if (!PackageSchema.TryValidateMemberPath(entry.Key, out var error))
                    throw new System.IO.InvalidDataException(error);
                var destination = System.IO.Path.Combine(directory, entry.Key);
                if (System.IO.File.Exists(destination))
                    throw new System.IO.InvalidDataException("Preserved optional member '" + entry.Key +
                                                             "' conflicts with generated content.");
                // Creates any intermediate folders that a nested member path needs.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination));
                System.IO.File.WriteAllBytes(destination, entry.Value);
            }
        }
    }
}
