/*
 * Repopulates an index by walking the store's directory tree (root, then algorithm folder, then
 * prefix folder, then file) and recording each bare-hash file with its size, using the scan time
 * as its last access. The root comes from a FileSystemStore or, for any other store, the platform
 * default. Any exception ends the walk and returns false, including cancellation and a missing
 * root; entries recorded before that point remain in the index. The walk only adds and touches
 * entries, so index entries for files that are no longer on disk are left in place.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;
using Bonfire.CAS.Internal;
using Bonfire.CAS.Storage;

namespace Bonfire.CAS.Index;

public class CasIndexRebuilder : ICasIndexRebuilder
{
    private readonly ILocalStore _store;
    private readonly ICasIndex _index;

    public CasIndexRebuilder(ILocalStore store, ICasIndex index)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _index = index ?? throw new ArgumentNullException(nameof(index));
    }

    public async Task<bool> RebuildAsync(CancellationToken ct = default)
    {
        try
        {
            if (_store == null) throw new ArgumentNullException(nameof(_store));
            if (_index == null) throw new ArgumentNullException(nameof(_index));

            var fileSystemStore = _store as FileSystemStore;
            // A store that is not a FileSystemStore has no root of its own, so the machine default
            // root is scanned instead.
            var rootPath = fileSystemStore?.RootDirectory ?? PlatformPaths.GetMachineStoreRoot();
            if (string.IsNullOrWhiteSpace(rootPath)) throw new ArgumentNullException(nameof(rootPath));
            // A missing root throws here, and the catch below turns that into false.
            if (!Directory.Exists(rootPath)) throw new ArgumentNullException(nameof(rootPath));

            foreach (var algorithmDirectory in Directory.EnumerateDirectories(rootPath))
            {
                ct.ThrowIfCancellationRequested();

                var algorithmName = Path.GetFileName(algorithmDirectory);
                if (string.IsNullOrWhiteSpace(algorithmName))
                    continue;

                foreach (var prefixDirectory in Directory.EnumerateDirectories(algorithmDirectory))
                {
                    ct.ThrowIfCancellationRequested();

                    // this second level folder layout is a performance optimization done on the front layer
                    // For the rebuild we treat this transparently rather than double nesting to the file path
                    foreach (var filePath in Directory.EnumerateFiles(prefixDirectory))
                    {
                        ct.ThrowIfCancellationRequested();
                        
                        var fileName = Path.GetFileName(filePath);
                        
                        if (string.IsNullOrWhiteSpace(fileName))
                            continue;

                        // A blob is named by its bare hash, so "hash.tmp" (an unfinished write)
                        // and any other name with an extension is skipped, not indexed as "hash".
                        if (Path.HasExtension(fileName))
                            continue;

                        var hash = fileName;
                        if (string.IsNullOrWhiteSpace(hash) || hash.Length < 2)
                            continue;

                        var fileInfo = new FileInfo(filePath);
                        if (!fileInfo.Exists)
                            continue;

                        var size = fileInfo.Length;
                        // The algorithm comes from the top-level folder name and the hash from the
                        // file name. The two-character prefix folder does not appear in the URI.
                        var uri = new CasUri(algorithmName, hash);

                        await _index.RecordAddAsync(uri, size, ct).ConfigureAwait(false);
                        // Touching sets last access to the scan time, so after a rebuild every
                        // entry looks about equally recent to the eviction order.
                        await _index.RecordTouchAsync(uri, DateTime.UtcNow, ct).ConfigureAwait(false);
                    }
                }
            }

            return true;
        }
        catch (Exception)
        {
            // Cancellation is caught here as well, so callers see false rather than an
            // OperationCanceledException.
            return false;
        }
    }
}
