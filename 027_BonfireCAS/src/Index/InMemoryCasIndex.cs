/*
 * Keeps an in-memory index keyed by each URI's string form, recording a size, a pin flag and a
 * last-access time per blob. Every method finishes synchronously and returns a completed task;
 * only GetAllAsync checks the cancellation token. Writes go through
 * ConcurrentDictionary.AddOrUpdate, and updates change the stored Entry object in place rather
 * than replacing it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;

namespace Bonfire.CAS.Index
{
    public sealed class InMemoryCasIndex : ICasIndex
    {
        /// <summary>
        /// Mutable, so update delegates can change fields on the existing object and return that
        /// same object.
        /// </summary>
        private sealed class Entry
        {
            public long Size;
            public bool Pinned;
            public DateTime LastAccessUtc;
        }

        private readonly ConcurrentDictionary<string, Entry> _entries = new ConcurrentDictionary<string, Entry>();

        public Task RecordAddAsync(CasUri uri, long sizeBytes, CancellationToken ct = default)
        {
            var key = uri.ToString();

            // Re-adding a URI keeps its pin flag, overwrites its size and sets its last access to
            // now.
            _entries.AddOrUpdate(key,
                _ => new Entry { Size = sizeBytes, LastAccessUtc = DateTime.UtcNow },
                (_, entry) =>
                {
                    entry.Size = sizeBytes;
                    entry.LastAccessUtc = DateTime.UtcNow;
                    return entry;
                });

            return Task.CompletedTask;
        }

        public Task RecordTouchAsync(CasUri uri, DateTime utcNow, CancellationToken ct = default)
        {
            var key = uri.ToString();

            _entries.AddOrUpdate(key,
                _ => new Entry { LastAccessUtc = utcNow },
                (_, entry) =>
                {
                    entry.LastAccessUtc = utcNow;
                    return entry;
                });

            return Task.CompletedTask;
        }

        public Task<bool> IsPinnedAsync(CasUri uri, CancellationToken ct = default)
        {
            var key = uri.ToString();

            if (_entries.TryGetValue(key, out var entry))
                return Task.FromResult(entry.Pinned);

            // Unknown URIs count as unpinned.
            return Task.FromResult(false);
        }

        public Task PinAsync(CasUri uri, CancellationToken ct = default)
        {
            var key = uri.ToString();

            // Pinning an unknown URI creates an entry of size 0 that then appears in GetAllAsync.
            // Pinning an existing entry leaves its last access unchanged.
            _entries.AddOrUpdate(key,
                _ => new Entry { Pinned = true, LastAccessUtc = DateTime.UtcNow },
                (_, entry) =>
                {
                    entry.Pinned = true;
                    return entry;
                });

            return Task.CompletedTask;
        }

        public Task UnpinAsync(CasUri uri, CancellationToken ct = default)
        {
            var key = uri.ToString();

            // Unpinning an unknown URI does nothing and creates no entry.
            if (_entries.TryGetValue(key, out var entry))
                entry.Pinned = false;

            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<CasIndexEntry>> GetAllAsync(CancellationToken ct)
        {
            var results = new List<CasIndexEntry>(_entries.Count);
            // Enumerating a ConcurrentDictionary does not block writers and may or may not see
            // changes made during the loop.
            foreach (var kvp in _entries)
            {
                ct.ThrowIfCancellationRequested();

                // Keys whose string form does not parse back to a CasUri are left out of the
                // result.
                if (!CasUri.TryParse(kvp.Key, out var uri))
                    continue;

                var entry = kvp.Value;
                results.Add(new CasIndexEntry(
                    uri,
                    entry.Size,
                    entry.LastAccessUtc,
                    entry.Pinned));
            }

            return Task.FromResult<IReadOnlyList<CasIndexEntry>>(results);
        }

        // ICasIndex
        public Task RecordRemoveAsync(CasUri uri, CancellationToken ct)
        {
            // Removing an absent URI does nothing.
            _entries.TryRemove(uri.ToString(), out _);
            return Task.CompletedTask;
        }
    }
}
