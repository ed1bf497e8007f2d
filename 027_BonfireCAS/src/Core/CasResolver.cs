/*
 * Resolves content addresses to bytes, with the local store acting as a cache in front of the
 * remote object store. WriteAsync derives the address from the bytes themselves and stores them
 * under it. ResolveBytesAsync is the one path that the stream and local-path methods also go
 * through, so each of them leaves a verified local copy behind. Every local hit records a touch in
 * the index, and every store records an add and then runs the soft-cap collection.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Exceptions;
using Bonfire.CAS.Transport;
using static Bonfire.CAS.Exceptions.CasIntegrityException;

namespace Bonfire.CAS.Core
{
    /// <summary>
    /// Local first: a blob is read from the local store when there, else fetched from the object
    /// store and kept locally. Every blob handed out has been verified against its address.
    /// </summary>
    public sealed class CasResolver : ICasResolver
    {
        private readonly ILocalStore _store;
        private readonly HttpObjectStoreClient _objectStoreClient;
        private readonly Sha256IntegrityVerifier _integrityVerifier;
        private readonly ICasIndex _index;

        public CasResolver(ILocalStore store, HttpObjectStoreClient objectStoreClient, Sha256IntegrityVerifier integrityVerifier, ICasIndex index)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _objectStoreClient = objectStoreClient ?? throw new ArgumentNullException(nameof(objectStoreClient));
            _integrityVerifier = integrityVerifier ?? throw new ArgumentNullException(nameof(integrityVerifier));
            _index = index ?? throw new ArgumentNullException(nameof(index));
        }

        public async Task<CasUri> WriteAsync(byte[] bytes, CancellationToken ct = default)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));

            // The address comes from the content, so identical bytes always map to the same
            // lowercase-hex sha256 URI.
            var uri = _integrityVerifier.ComputeUri(bytes);
            await StoreLocallyAsync(uri, bytes, ct).ConfigureAwait(false);

            return uri;
        }

        public async Task<byte[]> ResolveBytesAsync(CasUri uri, CancellationToken ct = default)
        {
            // default(CasUri) has null parts, so it is rejected before the store or network is
            // touched.
            if (uri.Equals(default(CasUri)))
                throw new ArgumentException("CAS URI is empty.", nameof(uri));

            var bytes = await TryReadLocalAsync(uri, ct).ConfigureAwait(false);
            if (bytes != null)
            {
                // A local hit only stamps its access time in UTC; nothing is written.
                await _index.RecordTouchAsync(uri, DateTime.UtcNow, ct).ConfigureAwait(false);
                return bytes;
            }

            // Reached only when no local copy exists. A corrupt local copy makes the call above
            // throw, so this call fails rather than falling back here.
            bytes = await _objectStoreClient.GetBytesAsync(uri, ct).ConfigureAwait(false);
            // Remote bytes are checked before they are stored, so content that fails Verify never
            // enters the local store.
            _integrityVerifier.Verify(uri, bytes);
            await StoreLocallyAsync(uri, bytes, ct).ConfigureAwait(false);

            return bytes;
        }

        public async Task<Stream> ResolveStreamAsync(CasUri uri, CancellationToken ct = default)
        {
            var bytes = await ResolveBytesAsync(uri, ct).ConfigureAwait(false);

            // A read-only stream over the resolved array; no file handle stays open.
            return new MemoryStream(bytes, writable: false);
        }

        public async Task<string> EnsureLocalPathAsync(CasUri uri, CancellationToken ct = default)
        {
            // Called only for its side effect: a verified copy is in the store before its path is
            // returned.
            await ResolveBytesAsync(uri, ct).ConfigureAwait(false);

            return _store.GetPathFor(uri);
        }

        /// <summary>
        /// Null when there is no local copy. A local copy whose hash does not match is deleted and
        /// dropped from the index before the exception goes on, so the next resolve fetches it anew.
        /// </summary>
        private async Task<byte[]> TryReadLocalAsync(CasUri uri, CancellationToken ct)
        {
            byte[] bytes;
            using (var stream = await _store.TryOpenReadAsync(uri, ct).ConfigureAwait(false))
            {
                if (stream == null)
                    return null;

                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer, ct).ConfigureAwait(false);
                bytes = buffer.ToArray();
            }

            try
            {
                _integrityVerifier.Verify(uri, bytes);
            }
            catch (CasIntegrityException ex) when (ex.ErrorCode == CasIntegrityErrorCode.HashMismatch)
            {
                // Only HashMismatch triggers deletion; an UnsupportedAlgorithm error propagates
                // and leaves the local copy in place.
                await _store.DeleteAsync(uri, ct).ConfigureAwait(false);
                await _index.RecordRemoveAsync(uri, ct).ConfigureAwait(false);
                throw;
            }

            return bytes;
        }

        /// <summary>
        /// Records the blob in the index, then enforces the store's soft cap, sparing this blob.
        /// </summary>
        private async Task StoreLocallyAsync(CasUri uri, byte[] bytes, CancellationToken ct)
        {
            // Writing the same bytes twice stores one file, but RecordAddAsync and the soft-cap
            // check still run on each call.
            if (!await _store.ExistsAsync(uri, ct).ConfigureAwait(false))
            {
                using var content = new MemoryStream(bytes, writable: false);
                (await _store.WriteAsync(uri, content, ct).ConfigureAwait(false))?.Dispose();
            }

            await _index.RecordAddAsync(uri, bytes.LongLength, ct).ConfigureAwait(false);
            await CasGc.EnforceSoftCapAsync(_store, _index, uri, ct).ConfigureAwait(false);
        }
    }
}
