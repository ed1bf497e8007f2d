/*
 * Fetches and caches a read-only query-string signature for public CDN downloads.
 * GetSignedUriAsync checks the signed-in user's token, the signing endpoint and the requested base
 * URI against settings. While the cached grant still matches, it returns that grant. Otherwise it
 * calls the endpoint with a bearer token, validates the JSON reply and caches the result. The
 * cache is emptied when the user or the URIs fail the checks, before each fetch, and by Clear.
 * Failures other than cancellation are rethrown as a generic HttpRequestException.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Transport;
using Newtonsoft.Json.Linq;
using TallaVan.Apex;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.CAS
{
    /// <summary>
    /// Obtains a read-only CDN signature for the public prefix from the
    /// authenticated platform signing endpoint.
    /// </summary>
    internal sealed class PublicAuthorizationProviderUrl : IAuthorizationProviderSignedUrl
    {
        /// <summary>
        /// Grants are treated as expired this many seconds before their stated expiration.
        /// </summary>
        private const int CACHE_EXPIRATION_SAFETY_SECONDS = 60;
        private const int REQUEST_TIMEOUT_SECONDS = 60;
        /// <summary>
        /// Shared by all instances. A redirect response is not followed; being a non-success
        /// status, it fails the request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(
            new HttpClientHandler
            {
                AllowAutoRedirect = false
            })
        {
            Timeout = TimeSpan.FromSeconds(REQUEST_TIMEOUT_SECONDS)
        };
        /// <summary>
        /// Holds at most one grant, tied to the token, endpoint and prefix it was issued for.
        /// </summary>
        private AuthorizationGrant _cachedGrant;

        public async Task<string> GetSignedUriAsync(RequestAuthorizationContext context, CancellationToken ct)
        {
            var user = ApexSystem.CurrentUser;
            if (user == null || string.IsNullOrWhiteSpace(user.Token))
            {
                _cachedGrant = null;
                throw new InvalidOperationException(
                    "A signed-in Obderex Platform user is required for public CAS downloads.");
            }

            var token = user.Token;
            var settings = SingletonScriptableObject<CasSettings>.Instance;
            var endpoint = settings.SignedPrefixUrl;
            var expectedPrefix = settings.CDNBaseUrl + "/public/";
            // The endpoint must be absolute, HTTPS or loopback, and free of query, fragment and
            // user info. The public prefix must also be HTTPS or loopback and must be a base of
            // the requested URI. For example, prefix <cdn>/public/ accepts a BaseUri of
            // <cdn>/public/sha256/<hash>.
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri) ||
                (endpointUri.Scheme != Uri.UriSchemeHttps && !endpointUri.IsLoopback) ||
                !string.IsNullOrEmpty(endpointUri.Query) ||
                !string.IsNullOrEmpty(endpointUri.Fragment) ||
                !string.IsNullOrEmpty(endpointUri.UserInfo) ||
                !Uri.TryCreate(expectedPrefix, UriKind.Absolute, out var expectedPrefixUri) ||
                (expectedPrefixUri.Scheme != Uri.UriSchemeHttps && !expectedPrefixUri.IsLoopback) ||
                context.BaseUri == null ||
                !expectedPrefixUri.IsBaseOf(context.BaseUri))
            {
                _cachedGrant = null;
                throw new InvalidOperationException(
                    "Public CAS requires an unscoped signing endpoint and a matching public download URL.");
            }

            // Copied to a local so that the check and the returned value use the same grant even
            // if another call replaces the field.
            var cachedGrant = _cachedGrant;
            if (cachedGrant != null && cachedGrant.Matches(token, endpoint, expectedPrefix))
            {
                return cachedGrant.QueryString;
            }
            // A stale or mismatched grant is dropped before the request, so a failed fetch leaves
            // nothing cached.
            _cachedGrant = null;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, endpointUri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _httpClient
                    .SendAsync(request, ct)
                    .ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(
                        "Public CAS authorization failed. HTTP status: " +
                        ((int)response.StatusCode) + ".");
                }

                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // ReadAsStringAsync takes no token here, so cancellation is checked once the body
                // has arrived.
                ct.ThrowIfCancellationRequested();
                var json = JObject.Parse(body);
                var prefix = json.Value<string>("prefix");
                var queryString = json.Value<string>("queryString");
                var expiration = json.Value<long?>("expiration");
                // The reply must echo exactly the expected prefix and carry a non-blank query
                // string. It must also have an expiration, in Unix seconds, still in the future.
                // Otherwise a FormatException is thrown, which is turned into an
                // HttpRequestException below.
                if (!string.Equals(prefix, expectedPrefix, StringComparison.Ordinal) ||
                    string.IsNullOrWhiteSpace(queryString) ||
                    !expiration.HasValue ||
                    expiration.Value <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                {
                    throw new FormatException(
                        "The Obderex Platform response did not contain valid public CAS authorization.");
                }

                // A leading '?' is added when missing, so "sig=x" and "?sig=x" both return
                // "?sig=x".
                var normalizedQuery = queryString.StartsWith("?", StringComparison.Ordinal)
                    ? queryString
                    : "?" + queryString;
                _cachedGrant = new AuthorizationGrant(
                    token,
                    endpoint,
                    expectedPrefix,
                    normalizedQuery,
                    expiration.Value);
                return normalizedQuery;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A cancellation while the caller's token is not cancelled is taken as the
                // HttpClient timeout; it is logged and rethrown unchanged.
                Debug.LogWarning("Public CAS authorization timed out.");
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation by the caller passes through without logging.
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and the new exception carries neither the
                // original message nor an inner exception.
                Debug.LogWarning(
                    "Public CAS authorization failed. Failure type: " + ex.GetType().Name + ".");
                throw new HttpRequestException("Public CAS authorization could not be obtained.");
            }
        }

        /// <summary>
        /// Forces the next GetSignedUriAsync call to fetch a new grant.
        /// </summary>
        public void Clear()
        {
            _cachedGrant = null;
        }

        private sealed class AuthorizationGrant
        {
            private readonly string _token;
            private readonly string _endpoint;
            private readonly string _prefix;
            private readonly long _expiration;

            internal AuthorizationGrant(
                string token,
                string endpoint,
                string prefix,
                string queryString,
                long expiration)
            {
                _token = token;
                _endpoint = endpoint;
                _prefix = prefix;
                _expiration = expiration;
                QueryString = queryString;
            }

            internal string QueryString { get; }

            /// <summary>
            /// True only when token, endpoint and prefix are identical and more than 60 seconds
            /// remain. For example, expiration 1000 matches at now 939 but not at now 940.
            /// </summary>
            internal bool Matches(string token, string endpoint, string prefix)
            {
                return string.Equals(_token, token, StringComparison.Ordinal) &&
                       string.Equals(_endpoint, endpoint, StringComparison.Ordinal) &&
                       string.Equals(_prefix, prefix, StringComparison.Ordinal) &&
                       _expiration - CACHE_EXPIRATION_SAFETY_SECONDS >
                           DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }
    }
}
