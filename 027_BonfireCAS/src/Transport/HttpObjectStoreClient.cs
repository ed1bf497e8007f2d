using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;

namespace Bonfire.CAS.Transport
{
    /// <summary>
    /// Fetches blobs from the remote object store at the URI the mapper gives for each address.
    /// </summary>
    public sealed class HttpObjectStoreClient
    {
        private readonly HttpClient _client;
        private readonly Func<CasUri, Uri> _uriMapper;
        private readonly IRequestAuthorizer _requestAuthorizer;

        public HttpObjectStoreClient(HttpClient client, Func<CasUri, Uri> uriMapper, IRequestAuthorizer requestAuthorizer)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _uriMapper = uriMapper ?? throw new ArgumentNullException(nameof(uriMapper));
            _requestAuthorizer = requestAuthorizer;
        }

        /// <summary>
        /// A non-success status throws HttpRequestException. The bytes are returned unchecked; the
        /// caller verifies them.
        /// </summary>
        public async Task<byte[]> GetBytesAsync(CasUri uri, CancellationToken ct)
        {
            var objectUri = _uriMapper(uri);

            using var request = new HttpRequestMessage(HttpMethod.Get, objectUri);
            if (_requestAuthorizer != null)
                await _requestAuthorizer.AuthorizeAsync(request, new RequestAuthorizationContext(objectUri), ct).ConfigureAwait(false);

            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
    }
}
