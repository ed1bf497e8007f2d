using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;

namespace Bonfire.CAS.Transport
{
    /// <summary>
    /// Signs a request by appending the provider's query string to the object URI, for example
    /// ".../sha256/ab12" becoming ".../sha256/ab12?sig=x". No query string leaves the request unsigned.
    /// </summary>
    public sealed class RequestAuthorizerSignedUrl : IRequestAuthorizer
    {
        private readonly IAuthorizationProviderSignedUrl _provider;

        public RequestAuthorizerSignedUrl(IAuthorizationProviderSignedUrl provider)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public async Task AuthorizeAsync(HttpRequestMessage request, RequestAuthorizationContext context, CancellationToken ct)
        {
            var signedQuery = await _provider.GetSignedUriAsync(context, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(signedQuery))
                return;

            request.RequestUri = new Uri(context.BaseUri.AbsoluteUri + signedQuery);
        }
    }
}
