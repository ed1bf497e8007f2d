using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValdeDor.Common.Utilities
{
    public partial class Constants
    {
        public static class FileExtensions
        {
            /// <summary>
            /// The logical content kind that a managed file path resolves to.
            /// Callers should pick this rather than hard-coding a string.
            /// </summary>
            public enum FileExtensionKind
            {
                Book,
                SelfContainedAssetPackage,
                Map,
                Player,
                Spark,
                Subgraph,
                Preset
            }

            /// <summary>
            /// Legacy extensions, kept for backwards-compatible loading - do not remove or consolidate with
            /// the current extensions below. Loading must continue to accept these extensions
            /// for any content authored before the rebrand. New code must NEVER write to these.
            /// </summary>
            [Deprecated("Legacy file extension retained for backwards-compatible loading only. New writes must use FileExtensions.Book.")]
            public static readonly string LegacyBook = ".dimxb";
            [Deprecated("Legacy file extension retained for backwards-compatible loading only. New writes must use FileExtensions.Chapter.")]
            public static readonly string LegacyChapter = ".dimxc";
            [Deprecated("Legacy file extension retained for backwards-compatible loading only. New writes must use FileExtensions.Map.")]
            public static readonly string LegacyMap = ".dimxm";
            [Deprecated("Legacy file extension retained for backwards-compatible loading only. New writes must use FileExtensions.Player.")]
            public static readonly string LegacyPlayer = ".dimxp";
            [Deprecated("Legacy file extension retained for backwards-compatible loading only. New writes must use FileExtensions.Spark.")]
            public static readonly string LegacySpark = ".dimxs";
            [Deprecated("Legacy file extension retained for backwards-compatible loading only. New writes must use FileExtensions.Subgraph.")]
            public static readonly string LegacySubgraph = ".dimxsubg";
            [Deprecated("Legacy file extension retained for backwards-compatible loading only. New writes must use FileExtensions.Preset.")]
            public static readonly string LegacyPreset = ".dimxx";

            /// <summary>
            /// Current file extensions, the only extensions written for new content.
            /// Single source of truth - add new content kinds here rather than declaring inline string literals.
            /// </summary>
            public static readonly string Book = ".pixob";
            public static readonly string Chapter = ".pixoc";
            public static readonly string Map = ".pixom";
            public static readonly string Player = ".pixop";
            public static readonly string Spark = ".pixos";
            public static readonly string Subgraph = ".pixosubg";
            public static readonly string Preset = ".pixox";

            /// <summary>
            /// Returns the current extension for a content kind.
            /// New writes always use this.
            /// </summary>
            public static string Current(FileExtensionKind kind)
            {
                // Every kind must map here; a new enum member without a case throws
                // ArgumentOutOfRangeException.
                return kind switch
                {
                    FileExtensionKind.Book => Book,
                    FileExtensionKind.SelfContainedAssetPackage => Chapter,
                    FileExtensionKind.Map => Map,
                    FileExtensionKind.Player => Player,
                    FileExtensionKind.Spark => Spark,
                    FileExtensionKind.Subgraph => Subgraph,
                    FileExtensionKind.Preset => Preset,
                    _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
                };
            }

            /// <summary>
            /// Returns the legacy extension for a content kind, used only for backwards-compatible
            /// loading of content authored before the rebrand.
            /// </summary>
            public static string Legacy(FileExtensionKind kind)
            {
                // Must stay in step with Current: every kind needs a legacy entry or loading that
                // kind throws.
                return kind switch
                {
                    FileExtensionKind.Book => LegacyBook,
                    FileExtensionKind.SelfContainedAssetPackage => LegacyChapter,
                    FileExtensionKind.Map => LegacyMap,
                    FileExtensionKind.Player => LegacyPlayer,
                    FileExtensionKind.Spark => LegacySpark,
                    FileExtensionKind.Subgraph => LegacySubgraph,
                    FileExtensionKind.Preset => LegacyPreset,
                    _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
                };
            }

            /// <summary>
            /// Returns every extension accepted when locating content of a given kind:
            /// current first, then legacy. Loaders iterate this list; savers/exporters
            /// use <see cref="Current"/> exclusively.
            /// </summary>
            public static string[] All(FileExtensionKind kind)
            {
                // Current comes first so loaders prefer it. Empty entries are dropped, and
                // duplicates are removed case-insensitively in case a legacy value ever equals the
                // current one.
                return new[] { Current(kind), Legacy(kind) }
                    .Where(ext => !string.IsNullOrEmpty(ext))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            /// <summary>
            /// Search filter strings for file-browser dialogs. Returns unprefixed extensions.
            /// Filter includes the current extension only; legacy extensions are
            /// intentionally excluded so the picker stops surfacing pre-rebrand assets.
            /// </summary>
            public static string[] Filters(FileExtensionKind kind = FileExtensionKind.Book)
            {
                // Unprefixed for file-browser dialogs; ".pixob" becomes "pixob".
                return new[] { Current(kind).TrimStart('.') };
            }

            /// <summary>
            /// Resolves a concrete extension back to its <see cref="FileExtensionKind"/>.
            /// Accepts either the current or the legacy form. Returns <c>false</c> for unknown
            /// extensions (including PNG/JSON/etc.) so callers can route those through
            /// non-managed-kind handling.
            /// </summary>
            /// <param name="extensionOrPattern">
            /// The extension to look up. Leading dots are tolerated,
            /// surrounding whitespace and quotes are stripped, and any embedded "*" is removed
            /// so callers can pass file-browser patterns (e.g. "*.pixop") directly.
            /// </param>
            /// <param name="kind">Receives the resolved kind on success.</param>
            public static bool TryGetKind(string extensionOrPattern, out FileExtensionKind kind)
            {
                // Input such as " '*.PIXOP' " becomes "*.PIXOP" after the trim and ".PIXOP" once
                // "*" is removed, which then matches Player case-insensitively.
                var extension = NormalizeExtension(extensionOrPattern);
                // Enum order decides the winner if two kinds ever shared an extension; the first
                // match is returned.
                foreach (FileExtensionKind candidate in Enum.GetValues(typeof(FileExtensionKind)))
                {
                    if (All(candidate).Any(x => string.Equals(x, extension, StringComparison.OrdinalIgnoreCase)))
                    {
                        kind = candidate;
                        return true;
                    }
                }
                // Book is only a placeholder for the out parameter; callers must check the return
                // value before using kind.
                kind = FileExtensionKind.Book;
                return false;
            }

            /// <summary>
            /// Tests whether a path ends with the managed extension for a given kind,
            /// across both the current and legacy forms. Case-insensitive.
            /// </summary>
            public static bool HasAny(string path, FileExtensionKind kind)
            {
                // Null or empty paths count as no match instead of throwing.
                if (string.IsNullOrEmpty(path)) return false;
                // This is a suffix test, so "foo.pixobak" does not match ".pixob", while a name
                // that merely ends in the extension text does.
                return All(kind).Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Returns <paramref name="path"/> re-pointed at the <b>current</b> extension for the
            /// given kind, replacing only the trailing extension. Returns the input unchanged when
            /// the path is null/empty so the caller can chain without extra null checks.
            /// </summary>
            public static string WithCurrentExtension(string path, FileExtensionKind kind)
            {
                if (string.IsNullOrEmpty(path)) return path;
                // Only the last extension is replaced; for example "a/b.dimxb" becomes
                // "a/b.pixob".
                return Path.ChangeExtension(path, Current(kind));
            }

            /// <summary>
            /// Returns the first candidate path under <paramref name="path"/>'s base name that
            /// actually exists on disk, checking the current extension first and falling back
            /// through legacy extensions. If nothing on disk matches, returns the original
            /// <paramref name="path"/> unchanged so callers can branch on <see cref="File.Exists"/>.
            /// </summary>
            public static string ResolveExistingFile(string path, FileExtensionKind kind = FileExtensionKind.Book)
            {
                if (string.IsNullOrEmpty(path)) return path;
                // A path that already exists is returned as given, even if it uses a legacy
                // extension.
                if (File.Exists(path)) return path;
                // Current extension is tried before legacy, so when both files exist the current
                // one wins.
                foreach (var extension in GetExtensionFallbacks(kind))
                {
                    var candidate = Path.ChangeExtension(path, extension);
                    if (File.Exists(candidate)) return candidate;
                }
                // Falls back to the input so the caller can test File.Exists on the result.
                return path;
            }

            /// <summary>
            /// Yields each "*.ext"-style search pattern for a content kind, current extension
            /// first. Lazily enumerated so the directory walk can stop early on the first match.
            /// </summary>
            public static IEnumerable<string> SearchPatterns(FileExtensionKind kind)
            {
                foreach (var extension in All(kind))
                {
                    yield return $"*{extension}";
                }
            }

            private static IEnumerable<string> GetExtensionFallbacks(FileExtensionKind kind)
            {
                yield return Current(kind);
                yield return Legacy(kind);
            }

            private static string NormalizeExtension(string extensionOrPattern)
            {
                // Null or empty input is returned unchanged; it then matches no kind in TryGetKind
                // because All never yields empty entries.
                if (string.IsNullOrEmpty(extensionOrPattern)) return extensionOrPattern;
                var trimmed = extensionOrPattern.Trim().Trim('\'', '"').Replace("*", string.Empty);
                // A dot is added so "pixop" and ".pixop" compare the same way.
                if (!trimmed.StartsWith(".")) return "." + trimmed;
                return trimmed;
            }
        }
    }

    public static class FileExtensionsExtensions
    {
        /// <summary>
        /// <see cref="Constants.FileExtensions.HasAny"/> for calls written on the path.
        /// </summary>
        public static bool HasAny(this string path, Constants.FileExtensions.FileExtensionKind kind)
        {
            return Constants.FileExtensions.HasAny(path, kind);
        }
    }
}
