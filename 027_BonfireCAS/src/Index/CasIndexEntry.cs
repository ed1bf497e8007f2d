/*
 * Immutable snapshot of one index record, as returned by GetAllAsync and used by the soft-cap
 * eviction to choose which blobs to delete and to size those deletions.
 */
using System;
using Bonfire.CAS.Core;

namespace Bonfire.CAS.Index
{
    public sealed class CasIndexEntry
    {
        public CasIndexEntry(CasUri uri, long sizeBytes, DateTime lastAccessUtc, bool isPinned)
        {
            Uri          = uri;
            SizeBytes    = sizeBytes;
            LastAccessUtc= lastAccessUtc;
            IsPinned     = isPinned;
        }

        public CasUri Uri { get; }
        public long SizeBytes { get; }
        public DateTime LastAccessUtc { get; }
        public bool IsPinned { get; }
    }
}
