using System.IO;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Packages
{
    /// <summary>
    /// The kind of content a package holds; the manifest declares it and the file extension must
    /// agree.
    /// </summary>
    public enum PackageFormat
    {
        Book,
        Chapter,
        Map,
        Spark,
        Preset,
        Player
    }

    public static class PackageFormatUtility
    {
        /// <summary>
        /// Reads the format from the extension, current or legacy. Subgraphs and unmanaged files
        /// (.png, .json, ...) are not packages and give false.
        /// </summary>
        public static bool TryFromPath(string path, out PackageFormat format)
        {
            format = PackageFormat.Book;
            if (string.IsNullOrEmpty(path) ||
                !Constants.FileExtensions.TryGetKind(Path.GetExtension(path), out var kind))
                return false;

            switch (kind)
            {
                case Constants.FileExtensions.FileExtensionKind.Book: format = PackageFormat.Book; return true;
                case Constants.FileExtensions.FileExtensionKind.SelfContainedAssetPackage: format = PackageFormat.Chapter; return true;
                case Constants.FileExtensions.FileExtensionKind.Map: format = PackageFormat.Map; return true;
                case Constants.FileExtensions.FileExtensionKind.Spark: format = PackageFormat.Spark; return true;
                case Constants.FileExtensions.FileExtensionKind.Preset: format = PackageFormat.Preset; return true;
                case Constants.FileExtensions.FileExtensionKind.Player: format = PackageFormat.Player; return true;
                default: return false;
            }
        }
    }
}
