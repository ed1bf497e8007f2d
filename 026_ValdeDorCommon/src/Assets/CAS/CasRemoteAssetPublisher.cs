/*
 * Makes sure a locally held content-addressed artifact also exists on the remote CAS service.
 * PublishAsync first calls CheckExistsWithRetryAsync, which calls CheckExistsAsync to send HTTP
 * HEAD requests to the artifact's CDN address with a signed path appended. An existing blob ends
 * the call, a missing one leads to UploadAsync, and every other outcome becomes a failure result.
 * UploadAsync reads the blob bytes through the CAS resolver and posts them as multipart form data
 * with the current user's bearer token and organization id. All requests share one static
 * HttpClient and one static signed-path provider.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;
using Bonfire.CAS.Transport;
using Newtonsoft.Json.Linq;
using TallaVan.Apex;
using ValdeDor.Common.Utilities;


namespace ValdeDor.Common.Assets.CAS
{
    // CAS helper for checking cloud existence of artifacts and uploading the ones that are missing.
    public static class CasRemoteAssetPublisher
    {
        /// <summary>
        /// Checks whether the supplied CAS artifact exists and, when it is missing, uploads its local bytes to the CAS upload endpoint.
        /// </summary>
        /// <param name="uri">The local CAS artifact to verify or publish.</param>
        /// <param name="ct">Cancellation token for the remote operation.</param>
        /// <returns>A result indicating whether the artifact exists after the operation.</returns>
        public static async Task<CasRemoteAssetPublishResult> PublishAsync(CasUri uri, CancellationToken ct = default)
        {
            // A default-valued CasUri is rejected before any network work; no other check of the
            // URI is made here.
            if (uri.Equals(default))
            {
                return CasRemoteAssetPublishResult.Fail("CAS URI is invalid.");
            }

            // Only Missing leads to an upload; Exists returns success with AlreadyExists true and
            // a locally built location, without contacting the upload endpoint.
            CasRemoteAssetHeadResult headResult = await CheckExistsWithRetryAsync(uri, ct).ConfigureAwait(false);
            if (headResult == CasRemoteAssetHeadResult.Exists)
            {
                return CasRemoteAssetPublishResult.Success($"CAS blob already exists: {uri}", GetTargetPath(uri), true);
            }

            if (headResult == CasRemoteAssetHeadResult.Unauthorized)
            {
                return CasRemoteAssetPublishResult.Fail($"Not authorized to verify CAS blob: {uri}");
            }

            if (headResult == CasRemoteAssetHeadResult.Missing)
            {
                return await UploadAsync(uri, ct).ConfigureAwait(false);
            }

            if (headResult == CasRemoteAssetHeadResult.TimedOut)
            {
                return CasRemoteAssetPublishResult.Fail("The CAS artifact verification request timed out. Please try again.");
            }

            // Reached for Unknown, which covers unexpected HTTP statuses and two transient
            // failures in a row.
            return CasRemoteAssetPublishResult.Fail($"Unable to verify CAS blob before upload: {uri}");
        }

        private static async Task<CasRemoteAssetHeadResult> CheckExistsWithRetryAsync(CasUri uri, CancellationToken ct)
        {
            // Repeats the whole existence check only when it ends in TransientFailure (an
            // HttpRequestException). With HEAD_RETRY_COUNT at 2 that is at most two checks, and
            // each check may send two HEAD requests, so up to four in all. Any other result,
            // TimedOut included, returns at once.
            for (int attempt = 0; attempt < HEAD_RETRY_COUNT; attempt++)
            {
                CasRemoteAssetHeadResult result = await CheckExistsAsync(uri, ct).ConfigureAwait(false);
                if (result != CasRemoteAssetHeadResult.TransientFailure)
                {
                    return result;
                }
            }

            // Both attempts failed transiently, so the caller reports that it could not verify the
            // blob.
            return CasRemoteAssetHeadResult.Unknown;
        }

        private static async Task<CasRemoteAssetHeadResult> CheckExistsAsync(CasUri uri, CancellationToken ct)
        {
            string signedPath;
            try
            {
                // A cancellation not requested through ct is taken as a timeout; when ct itself is
                // cancelled, the exception propagates to the caller.
                signedPath = await _signedUrlProvider.GetSignedUriAsync(default, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return CasRemoteAssetHeadResult.TimedOut;
            }

            // A blank signed path is treated as missing authorization, not as a failure worth
            // retrying.
            if (string.IsNullOrWhiteSpace(signedPath))
            {
                return CasRemoteAssetHeadResult.Unauthorized;
            }

            Uri cdnUri;
            try
            {
                // Any mapping failure is logged and reported as Unauthorized, so PublishAsync
                // answers with its not-authorized message.
                cdnUri = CASBootstrapper.MapUriToCdnUri(uri);
            }
            catch (Exception ex)
            {
                LogUtility.LogError($"Failed to map CAS URI '{uri}' for cloud existence check: {ex.Message}");
                return CasRemoteAssetHeadResult.Unauthorized;
            }

            // The signed path is appended to the CDN address as is, with no separator added, so
            // any slash or query delimiter has to come from one of the two parts.
            Uri fullUrl = new Uri($"{cdnUri}{signedPath}");
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, fullUrl);
                using HttpResponseMessage response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);

                // First HEAD: 2xx means the blob exists and 404 means it is missing. Any status
                // other than 401 or 403 becomes Unknown. A 401 or 403 leaves the try block and
                // falls through to a second attempt.
                if (response.IsSuccessStatusCode)
                {
                    return CasRemoteAssetHeadResult.Exists;
                }

                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return CasRemoteAssetHeadResult.Missing;
                }

                if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized
                    && response.StatusCode != System.Net.HttpStatusCode.Forbidden)
                {
                    return CasRemoteAssetHeadResult.Unknown;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // HttpClient reports its own timeout as an OperationCanceledException while ct is
                // still not cancelled, and this filter turns that into TimedOut.
                return CasRemoteAssetHeadResult.TimedOut;
            }
            catch (HttpRequestException ex)
            {
                LogUtility.LogWarning($"Transient CAS HEAD failure for '{uri}': {ex.Message}");
                // Only this result makes CheckExistsWithRetryAsync try again.
                return CasRemoteAssetHeadResult.TransientFailure;
            }

            // Reached only after a 401 or 403: the provider is cleared, then a signed path is
            // fetched again for one more HEAD.
            _signedUrlProvider.Clear();
            try
            {
                signedPath = await _signedUrlProvider.GetSignedUriAsync(default, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return CasRemoteAssetHeadResult.TimedOut;
            }

            if (string.IsNullOrWhiteSpace(signedPath))
            {
                return CasRemoteAssetHeadResult.Unauthorized;
            }

            fullUrl = new Uri($"{cdnUri}{signedPath}");
            try
            {
                using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Head, fullUrl);
                using HttpResponseMessage retryResponse = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);

                if (retryResponse.IsSuccessStatusCode)
                {
                    return CasRemoteAssetHeadResult.Exists;
                }

                if (retryResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return CasRemoteAssetHeadResult.Missing;
                }

                // Unlike the first request, a 401 or 403 here is final and reported as
                // Unauthorized; other failures that are not 404 end as Unknown below.
                if (retryResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    || retryResponse.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    return CasRemoteAssetHeadResult.Unauthorized;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return CasRemoteAssetHeadResult.TimedOut;
            }
            catch (HttpRequestException ex)
            {
                LogUtility.LogWarning($"Transient CAS HEAD retry failure for '{uri}': {ex.Message}");
                return CasRemoteAssetHeadResult.TransientFailure;
            }

            return CasRemoteAssetHeadResult.Unknown;
        }

        private static async Task<CasRemoteAssetPublishResult> UploadAsync(CasUri uri, CancellationToken ct)
        {
            // The upload needs the signed-in user's token and an organization id above zero; if
            // any of these is missing, the method fails before the blob is read.
            LoginResponseContent user = ApexSystem.CurrentUser;
            if (user == null || string.IsNullOrWhiteSpace(user.Token) || user.OrgId <= 0)
            {
                return CasRemoteAssetPublishResult.Fail("A valid Obderex Platform user and organization are required for CAS upload.");
            }

            string authToken = user.Token;
            int orgId = user.OrgId;

            ICasResolver resolver = CASBootstrapper.Resolver;
            if (resolver == null)
            {
                return CasRemoteAssetPublishResult.Fail("CAS resolver is not initialized.");
            }

            byte[] bytes;
            try
            {
                // Any exception while reading the local bytes, cancellation included, becomes a
                // failure result instead of propagating.
                bytes = await resolver.ResolveBytesAsync(uri, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return CasRemoteAssetPublishResult.Fail($"Failed to read local CAS blob {uri}: {ex.Message}");
            }

            if (bytes == null || bytes.Length == 0)
            {
                return CasRemoteAssetPublishResult.Fail($"CAS blob is empty: {uri}");
            }

            string targetPath = GetTargetPath(uri);
            // The settings getter picks the production or development endpoint by mode and trims
            // it; an empty value means no endpoint is configured.
            string uploadUrl = CasSettings.Instance.ArtifactUploadUrl;
            if (string.IsNullOrWhiteSpace(uploadUrl))
            {
                return CasRemoteAssetPublishResult.Fail("The CAS artifact upload endpoint is not configured.");
            }

            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uploadUrl);
            // Disposing the request at the end of the method also disposes the multipart content
            // and the parts attached below.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);

            MultipartFormDataContent content = new MultipartFormDataContent();
            request.Content = content;
            // Form fields are the organization id under orgId, the algorithm/hash target path, and
            // the raw bytes as an octet-stream file part named by the hex hash.
            content.Add(new StringContent(orgId.ToString()), ORGANIZATION_ID_FIELD);
            content.Add(new StringContent(targetPath), "targetPath");

            ByteArrayContent fileContent = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(fileContent, "file", uri.HashHex);

            try
            {
                using HttpResponseMessage response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
                // The body is read before the status is checked, because the message and location
                // are parsed from it in the conflict, success and failure branches alike.
                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // 409 Conflict is treated as success with AlreadyExists true rather than as an
                // error.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    return CasRemoteAssetPublishResult.Success(ParseMessage(responseText), ParseLocation(responseText), true);
                }

                if (response.IsSuccessStatusCode)
                {
                    return CasRemoteAssetPublishResult.Success(ParseMessage(responseText), ParseLocation(responseText), false);
                }

                // The full status and raw body go to the log. The returned message comes from
                // ToUserFacing, given the parsed server message and a fallback built from the
                // status.
                LogUtility.LogError($"CAS upload failed for {uri}: {(int)response.StatusCode} {response.ReasonPhrase}. {responseText}");
                return CasRemoteAssetPublishResult.Fail(
                    ObderexPlatformMessageUtility.ToUserFacing(
                        ParseMessage(responseText),
                        $"CAS upload failed for {uri}: {(int)response.StatusCode} {response.ReasonPhrase}."));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Same timeout rule as the HEAD requests: only a cancellation not requested
                // through ct is caught here.
                return CasRemoteAssetPublishResult.Fail("The CAS artifact upload timed out. Please try again.");
            }
            catch (HttpRequestException ex)
            {
                LogUtility.LogWarning($"CAS upload connection failure for '{uri}': {ex.Message}");
                return CasRemoteAssetPublishResult.Fail("Unable to connect to Obderex Platform for CAS artifact upload. Please try again.");
            }
        }

        /// <summary>
        /// Example: an algorithm that prints as sha256 and hash ab12 give sha256/ab12, the same
        /// form sent as targetPath in the upload.
        /// </summary>
        private static string GetTargetPath(CasUri uri)
        {
            return $"{uri.Algorithm}/{uri.HashHex}";
        }

        /// <summary>
        /// Returns the string message property of a JSON object body when present, otherwise the
        /// raw text. For example, {"message":"stored"} gives stored. A plain-text or JSON-array
        /// body makes parsing throw, so the catch returns it unchanged. An empty body gives the
        /// fixed completion text, even on failure.
        /// </summary>
        private static string ParseMessage(string responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText))
            {
                return "CAS upload completed.";
            }

            try
            {
                JObject json = JObject.Parse(responseText);
                return json.Value<string>("message") ?? responseText;
            }
            catch
            {
                return responseText;
            }
        }

        /// <summary>
        /// Works like ParseMessage but falls back to an empty string, so a body without a location
        /// property yields a success result with an empty Location.
        /// </summary>
        private static string ParseLocation(string responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText))
            {
                return string.Empty;
            }

            try
            {
                JObject json = JObject.Parse(responseText);
                return json.Value<string>("location") ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Used as the shared client's Timeout, so it caps every HEAD and upload request sent
        /// through it.
        /// </summary>
        private const int CAS_REQUEST_TIMEOUT_SECONDS = 60;
        /// <summary>
        /// Counts whole existence checks, not single HEAD requests.
        /// </summary>
        private const int HEAD_RETRY_COUNT = 2;
        private const string ORGANIZATION_ID_FIELD = "orgId";
        /// <summary>
        /// One client serves all calls; HttpClient's Timeout has to be set before its first
        /// request, which this initializer does.
        /// </summary>
        private static readonly HttpClient _httpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(CAS_REQUEST_TIMEOUT_SECONDS)
        };

        private static UserAuthorizationProviderUrl _signedUrlProvider = new();

        /// <summary>
        /// TransientFailure never reaches PublishAsync, because the retry loop returns either a
        /// later attempt's result or Unknown in its place.
        /// </summary>
        private enum CasRemoteAssetHeadResult
        {
            Unknown,
            Exists,
            Missing,
            Unauthorized,
            TimedOut,
            TransientFailure
        }
    }
}
