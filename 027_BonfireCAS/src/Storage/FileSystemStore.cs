/*
 * Stores blobs as files laid out as root, algorithm, the first two hash characters, then the hash.
 * Every operation resolves its path through GetPathFor, which also creates the algorithm and
 * prefix folders, so even reads and existence checks create directories. A write copies the
 * content to a uniquely named temp file and moves it into place unless the blob already exists,
 * then returns the final file's bytes in a read-only MemoryStream. An existing blob file is never
 * overwritten, so the first completed write wins.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;
using Bonfire.CAS.Internal;

namespace Bonfire.CAS.Storage
{
    /// <summary>
    /// Local, on-disk CAS store.
    /// Layout: <rootDirectory>/<algorithm>/<xx>/<hashhex>
    /// </summary>
    public sealed class FileSystemStore : ILocalStore
    {
        private readonly string _root;
        public string RootDirectory => _root;

        public FileSystemStore(string rootDirectory)
        {
            _root = rootDirectory ?? throw new ArgumentNullException(nameof(rootDirectory));

            Directory.CreateDirectory(_root);
        }

        public string GetPathFor(CasUri uri)
        {
            // A hash shorter than two characters uses the whole hash as its prefix; for example,
            // "a" is stored at algorithm/a/a.
            var prefix = uri.HashHex.Substring(0, Math.Min(2, uri.HashHex.Length));
            
            var algoDir = Path.Combine(_root, uri.Algorithm);
            
            Directory.CreateDirectory(algoDir);
            
            var prefixDir = Path.Combine(algoDir, prefix);
            
            Directory.CreateDirectory(prefixDir);

            return Path.Combine(prefixDir, uri.HashHex);
        }

        public Task<bool> ExistsAsync(CasUri uri, CancellationToken ct = default)
        {
            var path = GetPathFor(uri);
            return Task.FromResult(File.Exists(path));
        }

        /// <summary>
        /// This overload also hands back the computed path, so the caller can use it without
        /// calling GetPathFor again.
        /// </summary>
        public Task<bool> ExistsAsync(CasUri uri, out string path, CancellationToken ct = default)
        {
            path = GetPathFor(uri);

            return Task.FromResult(File.Exists(path));
        }

        public Task<Stream?> TryOpenReadAsync(CasUri uri, CancellationToken ct = default)
        {
            var path = GetPathFor(uri);

            if (!File.Exists(path))
                return Task.FromResult<Stream?>(null);

            // FileShare.Read lets other readers open the same blob while this stream is open; the
            // caller owns the stream and must dispose it.
            var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            
            return Task.FromResult<Stream?>(fs);
        }
        
        public async Task<MemoryStream?> WriteAsync(CasUri uri, Stream content, CancellationToken ct = default)
        {
            var path = GetPathFor(uri);
            // Content goes to a uniquely named sibling ".tmp" file first, so the final path only
            // appears once the copy has finished.
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                using (var file = File.Open(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await content.CopyToAsync(file, 81920, ct).ConfigureAwait(false);
                }
            }
            catch
            {
                // A failed or cancelled copy removes its own temp file, which no later write reuses.
                File.Delete(tmp);
                throw;
            }

            // When the blob is already present, the new copy is discarded without comparing
            // contents.
            if (File.Exists(path))
            {
                File.Delete(tmp);
            }
            else
            { 
                try
                {
                    // File.Move without overwrite throws if another writer's move landed first.
                    // That case is caught below, and the temp file is removed.
                    File.Move(tmp, path);
                }
                catch (IOException) when (File.Exists(path))
                {
                    File.Delete(tmp);
                }
            }

            // The bytes are read from the final path, so they may come from an earlier or
            // concurrent writer rather than this call's content.
            var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);

            return new MemoryStream(bytes, writable: false);
        }

        public Task DeleteAsync(CasUri uri, CancellationToken ct = default)
        {
            var path = GetPathFor(uri);
            
            // Deleting an absent blob does nothing. The index is not touched here; CasGc updates
            // it separately.
            if (File.Exists(path))
                File.Delete(path);

            return Task.CompletedTask;
        }
    }
}
