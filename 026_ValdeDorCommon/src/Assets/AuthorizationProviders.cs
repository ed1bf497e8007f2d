/*
 * Supplies CAS request authorization in two forms: a header provider that produces no bearer
 * header, and a signed-URL provider that gets an organization-scoped signed query string for the
 * current user. GetSignedUriAsync reads the user token and org id, then reads the signed-prefix
 * endpoint from CasSettings. It either returns a cached query string or calls that endpoint with
 * the user token as a bearer header. The JSON reply is checked against the expected CDN prefix for
 * that org before its query string and expiration are cached in instance fields. Failed scope
 * lookups, invalid replies, timeouts and other errors clear that cache.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Transport;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json.Linq;
using TallaVan.Apex;
using Debug = UnityEngine.Debug;

namespace ValdeDor.Common.Assets
{
    public class UserAuthorizationProviderHeader : IAuthorizationProviderHeader
    {
        /// <summary>
        /// Because token is fixed to null, the blank check below is always taken and callers get a
        /// completed task holding null, so no Authorization header value is produced.
        /// </summary>
        public Task<string> GetAuthorizationHeaderAsync(RequestAuthorizationContext context, CancellationToken ct)
        {
            // CAS native signed-URL reads are the only CAS access path. Keep the
            // header provider contract available, but never request or emit a
            // Obderex CAS edge bearer token.
            string token = null;
            if (string.IsNullOrWhiteSpace(token))
            {
                // Missing user token isn't always an error.
                // e.g. can return this to get anonymous-access behavior for local asset client
                return Task.FromResult<string>(null);
            }

            // Return the value for the Authorization HTTP header.
            return Task.FromResult($"Bearer {token}");
        }
    }

    public class UserAuthorizationProviderUrl : IAuthorizationProviderSignedUrl
    {
        /// <summary>
        /// Seconds taken off the signed expiration so a cached query string is replaced before it
        /// actually lapses.
        /// </summary>
        private const int CACHE_EXPIRATION_SAFETY_SECONDS = 60;
        private const int CAS_REQUEST_TIMEOUT_SECONDS = 60;
        private const string ORGANIZATIONS_PATH_SEGMENT = "orgs";
        /// <summary>
        /// Static, so every provider instance shares one client and its 60-second timeout; a
        /// timeout surfaces as OperationCanceledException while ct itself is not cancelled.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(CAS_REQUEST_TIMEOUT_SECONDS)
        };

        /// <summary>
        /// Token, endpoint and org id together form the cache key; empty strings and zeros mean
        /// nothing is cached.
        /// </summary>
        private string _cachedAuthToken = string.Empty;
        private string _cachedEndpoint = string.Empty;
        private string _cachedSignedQueryString = string.Empty;
        private int _cachedOrgId = 0;
        private long _cachedExpirationUnixSeconds = 0;

        /// <summary>
        /// Returns the query string, always starting with "?", to append to CAS URLs, or null when
        /// no valid one can be obtained; caller cancellation and timeouts are thrown instead.
        /// </summary>
        public async Task<string> GetSignedUriAsync(RequestAuthorizationContext context, CancellationToken ct)
        {
            // Without a non-blank token and a positive org id there is nothing to authorize, and
            // clearing stops a previous user's query string from being reused.
            if (!TryGetCurrentUserScope(out string authToken, out int orgId))
            {
                Debug.Log("A valid Obderex Platform user and organization are required for CAS access.");
                ClearCache();
                return null;
            }
            var casSettings = CasSettings.Instance;
            var endpoint = casSettings.SignedPrefixUrl;
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                Debug.Log("The CAS signed-prefix endpoint is not configured.");
                ClearCache();
                return null;
            }

            // A cache hit needs the same token, org and endpoint and at least a minute left before
            // expiry, so switching user or org forces a new request.
            if (CanUseCache(authToken, orgId, endpoint))
                return _cachedSignedQueryString;

            try
            {
                var signedPrefixUri = GetSignedPrefixUri(endpoint, orgId);

                using var request = new HttpRequestMessage(HttpMethod.Get, signedPrefixUri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);

                using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Debug.Log($"Not a success status code: {response.StatusCode}");
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Null means the body was blank, had no query string, named a prefix other than
                // this org's CDN path, or had a missing or past expiration; malformed JSON throws
                // instead and lands in the general catch below.
                var signedPrefix = ParseSignedPrefix(json, casSettings.CDNBaseUrl, orgId);
                if (signedPrefix == null)
                {
                    Debug.Log("The Obderex Platform response did not contain a valid organization-scoped CAS prefix.");
                    ClearCache();
                    return null;
                }

                // The fields are written only after validation succeeds, so a rejected reply never
                // becomes a cache entry.
                _cachedAuthToken = authToken;
                _cachedEndpoint = endpoint;
                _cachedSignedQueryString = signedPrefix.QueryString;
                _cachedOrgId = orgId;
                _cachedExpirationUnixSeconds = signedPrefix.ExpirationUnixSeconds;
                return _cachedSignedQueryString;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter sends execution here only when the cancellation did not come from ct,
                // which is how an HttpClient timeout shows up; the cache is cleared and the
                // exception still reaches the caller.
                Debug.LogWarning("CAS authorization timed out.");
                ClearCache();
                throw;
            }
            catch (OperationCanceledException)
            {
                // Cancellation requested through ct is rethrown as is and leaves the cache
                // untouched.
                throw;
            }
            catch (Exception exception)
            {
                // Network errors, malformed JSON and similar failures become a null result after
                // the cache is cleared.
                Debug.LogWarning($"CAS authorization failed: {exception.Message}");
                ClearCache();
                return null;
            }
        }

        public void Clear()
        {
            ClearCache();
        }

        private static Uri GetSignedPrefixUri(string endpoint, int orgId)
        {
            // Adds orgId as another query parameter when the endpoint already has a query; e.g.
            // ".../sign" with org 7 becomes ".../sign?orgId=7", and ".../sign?a=1" becomes
            // ".../sign?a=1&orgId=7".
            var separator = endpoint.Contains("?") ? "&" : "?";
            return new Uri($"{endpoint}{separator}orgId={orgId}");
        }

        private static SignedPrefixResponse ParseSignedPrefix(string responseJson, string cdnBaseUrl, int orgId)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
                return null;

            // JObject.Parse throws on malformed JSON or a non-object root; the exception is left
            // to the caller's catch.
            var response = JObject.Parse(responseJson);
            var queryString = response.Value<string>("queryString");
            if (string.IsNullOrWhiteSpace(queryString))
                return null;

            var prefix = response.Value<string>("prefix");
            if (!IsExpectedPrefix(prefix, cdnBaseUrl, orgId))
                return null;

            // expiration is read as Unix seconds and must lie in the future; a value equal to the
            // current second is already rejected.
            var expiration = response.Value<long?>("expiration");
            if (!expiration.HasValue || expiration.Value <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;

            return new SignedPrefixResponse(NormalizeQueryString(queryString), expiration.Value);
        }

        private static bool IsExpectedPrefix(string prefix, string cdnBaseUrl, int orgId)
        {
            if (!Uri.TryCreate(prefix, UriKind.Absolute, out var prefixUri))
                return false;

            // After TrimEnd plus one slash, ".../orgs/7" and ".../orgs/7/" both match org 7 while
            // ".../orgs/70/" does not; letter case is ignored.
            var expectedPrefix = $"{CasSettings.NormalizeCdnBaseUrl(cdnBaseUrl)}/{ORGANIZATIONS_PATH_SEGMENT}/{orgId}/";
            return string.Equals(
                prefixUri.AbsoluteUri.TrimEnd('/') + "/",
                expectedPrefix,
                StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeQueryString(string queryString)
        {
            // e.g. "sig=abc" becomes "?sig=abc", while "?sig=abc" is kept.
            return queryString.StartsWith("?", StringComparison.Ordinal) ? queryString : $"?{queryString}";
        }

        private bool CanUseCache(string authToken, int orgId, string endpoint)
        {
            if (!string.Equals(_cachedAuthToken, authToken, StringComparison.Ordinal))
                return false;
            if (_cachedOrgId != orgId || !string.Equals(_cachedEndpoint, endpoint, StringComparison.Ordinal))
                return false;
            if (string.IsNullOrWhiteSpace(_cachedSignedQueryString))
                return false;

            // e.g. with an expiration of 1000, the entry is reused up to second 939 and fetched
            // again from second 940 on.
            var safeExpiration = _cachedExpirationUnixSeconds - CACHE_EXPIRATION_SAFETY_SECONDS;
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds() < safeExpiration;
        }

        private static bool TryGetCurrentUserScope(out string authToken, out int orgId)
        {
            authToken = string.Empty;
            orgId = 0;

            var currentUser = ApexSystem.CurrentUser;
            if (currentUser == null)
                return false;

            authToken = currentUser.Token;
            orgId = currentUser.OrgId;
            // Token and OrgId are copied out even on failure, but callers only use them when this
            // returns true.
            return !string.IsNullOrWhiteSpace(authToken) && orgId > 0;
        }

        private void ClearCache()
        {
            // An empty query string alone already makes CanUseCache fail; resetting the other
            // fields keeps the key from matching old values.
            _cachedAuthToken = string.Empty;
            _cachedEndpoint = string.Empty;
            _cachedSignedQueryString = string.Empty;
            _cachedOrgId = 0;
            _cachedExpirationUnixSeconds = 0;
        }

        private sealed class SignedPrefixResponse
        {
            public SignedPrefixResponse(string queryString, long expirationUnixSeconds)
            {
                QueryString = queryString;
                ExpirationUnixSeconds = expirationUnixSeconds;
            }

            public string QueryString { get; }
            public long ExpirationUnixSeconds { get; }
        }
    }
}
