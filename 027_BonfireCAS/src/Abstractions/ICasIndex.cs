/*
 * Bookkeeping contract for stored content. Each entry is keyed by its CAS URI and records a size,
 * a last access time and a pin flag. Its calls add, touch, pin, unpin, list and remove entries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Core;
using Bonfire.CAS.Index;

namespace Bonfire.CAS.Abstractions
{
    public interface ICasIndex
    {
        Task RecordAddAsync(CasUri uri, long sizeBytes, CancellationToken ct = default);
        Task RecordTouchAsync(CasUri uri, DateTime utcNow, CancellationToken ct = default);
        Task<bool> IsPinnedAsync(CasUri uri, CancellationToken ct = default);
        Task PinAsync(CasUri uri, CancellationToken ct = default);
        Task UnpinAsync(CasUri uri, CancellationToken ct = default);
        Task<IReadOnlyList<CasIndexEntry>> GetAllAsync(CancellationToken ct);
        Task RecordRemoveAsync(CasUri uri, CancellationToken ct);
    }
}
