using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.SharpZipLib.Zip;
using UnityEngine;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Loaders.Common
{
    /// <summary>
    /// Extracts a package or plain zip into a fresh folder under the temporary cache. Secure
    /// packages are opened with the signed-in user's token, as the package readers do.
    /// </summary>
    public class ZipReader
    {
        private readonly string _path;

        public ZipReader(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The extraction folder is left for the caller's files to be read from.
        /// </summary>
        public IEnumerable<FileInfo> Extract() => Extract(out _);

        /// <summary>
        /// Extracts every file entry into a new folder under tempRoot (the temporary cache path
        /// when null) and returns the extracted files in archive order. Entries that would land
        /// outside the folder are skipped.
        /// </summary>
        public IEnumerable<FileInfo> Extract(out string extractionPath, string tempRoot = null)
        {
            extractionPath = Path.GetFullPath(Path.Combine(
                string.IsNullOrEmpty(tempRoot) ? Application.temporaryCachePath : tempRoot,
                Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(extractionPath);

            var files = new List<FileInfo>();
            using var stream = File.OpenRead(_path);
            using var archive = new ZipFile(stream);
            if (!string.IsNullOrEmpty(NetworkManager.AuthToken))
                archive.Password = NetworkManager.AuthToken;

            foreach (var entry in archive.Cast<ZipEntry>().Where(entry => entry.IsFile))
            {
                var destination = Path.GetFullPath(Path.Combine(extractionPath, entry.Name));
                if (!destination.StartsWith(extractionPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    continue;

                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (var input = archive.GetInputStream(entry))
                using (var output = File.Create(destination))
                    input.CopyTo(output);
                files.Add(new FileInfo(destination));
            }

            return files;
        }
    }
}
