/*
 * Evicts local blobs when the total size recorded in the index exceeds the soft cap read from
 * CAS_STORE_SOFT_CAP_BYTES; with no valid cap it does nothing. Entries that are neither pinned nor
 * the protected URI are deleted in order of oldest last access, each removed from the store and
 * then from the index, until the running total is at or under the cap. For example, with a cap of
 * 100 and entries of 60, 50 and 40 bytes (total 150), deleting a 60-byte oldest entry leaves 90
 * and the loop stops. Pinned entries can leave the total above the cap.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Index;

namespace Bonfire.CAS.Core;

/// <summary>
/// Initial, minimal GC primitive
/// Only handles blob eviction based on soft cap
/// </summary>
public static class CasGc
{
    public static async Task EnforceSoftCapAsync(ILocalStore store, ICasIndex index, CasUri protectedUri, CancellationToken ct)
    {
        var capBytes = CasConfig.GetStoreSoftCapBytes();
        
        if (!capBytes.HasValue)
            return;

        var entries = await index.GetAllAsync(ct).ConfigureAwait(false);
        var totalBytes = entries.Sum(e => e.SizeBytes);
        
        if (totalBytes <= capBytes.Value)
            return;

        // Evict oldest first (by LastAccessUtc), skip pinned and protected URI
        var candidates = entries
            .Where(e => !e.IsPinned && !e.Uri.Equals(protectedUri))
            .OrderBy(e => e.LastAccessUtc)
            .ToList();

        foreach (var entry in candidates)
        {
            if (totalBytes <= capBytes.Value)
                break;

            ct.ThrowIfCancellationRequested();

            await store.DeleteAsync(entry.Uri, ct).ConfigureAwait(false);
            await index.RecordRemoveAsync(entry.Uri, ct).ConfigureAwait(false);

            // The total is tracked locally; the index is not re-read after each deletion.
            totalBytes -= entry.SizeBytes;
        }
    }
}
