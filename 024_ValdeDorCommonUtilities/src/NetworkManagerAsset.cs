/*
 * Runs asset transfers for a Unity client as coroutines on one persistent component, which callers
 * reach through Instance. Legacy calls post form data with an auth token to a list of server URLs
 * and try each URL in turn until one gives a valid answer. Completed and in-flight results for
 * Download and IsUpToDate are shared through dictionaries keyed by CacheKey, so concurrent callers
 * start only one request. Module calls use a bearer token against a configured API base: they
 * first fetch a time-limited signed prefix, cached per module, then either upload by multipart
 * POST or download into a temporary file that is copied over the destination. Module failures come
 * back as FileData carrying a kind, a stage, a status code and a user-facing message rather than
 * as exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TallaVan.Apex;

namespace ValdeDor.Common.Utilities {
    /// <summary>
    /// Every public entry point starts a coroutine on this component and reports only through
    /// callbacks, so callers must not expect a result on return. The exceptions are cache hits in
    /// Download and IsUpToDate, which call back at once.
    /// </summary>
    public class NetworkManagerAsset : NetworkManager {
        public enum AssetUseCase {
            Upload,
            Download
        }

        /// <summary>
        /// Unknown is the zero value, so any FileData built without setting FailureKind carries it,
        /// as the early validation failures do. None is set only on module successes.
        /// </summary>
        public enum RequestFailureKind {
            Unknown,
            None,
            NotFound,
            Unauthorized,
            Connection,
            Timeout,
            Server,
            Http,
            InvalidResponse,
            LocalStorage
        }

        /// <summary>
        /// Names the step that produced a module result. Successful uploads and downloads also
        /// carry AssetUpload or AssetDownload, so the stage alone does not mean failure.
        /// </summary>
        public enum RequestFailureStage {
            None,
            Authorization,
            AssetDownload,
            AssetUpload,
            LocalStorage
        }

        public class DefaultData : Data {
            public string[] data = Array.Empty<string>();
        }

        /// <summary>
        /// Shared result type for legacy downloads and module calls. HttpStatusCode stays 0 when no
        /// request was sent, for example when input validation fails before any network call.
        /// </summary>
        public class FileData : Data {
            public int version = 0;
            public long HttpStatusCode { get; set; }
            public RequestFailureKind FailureKind { get; set; }
            public RequestFailureStage FailureStage { get; set; }
            public string location = string.Empty;
        }

        public class HashData : Data {
            public string hash = string.Empty;
        }

        /// <summary>
        /// size starts at -1, which no real byte count can equal; the inner DownloadCoroutine
        /// raises anything below 1 to 1 before use.
        /// </summary>
        public class SizeData : Data {
            public long size = -1;
        }

        /// <summary>
        /// Parsed with JsonUtility from the module upload reply. ParseUploadResponse feeds location
        /// and version into the success FileData, and GetUploadMessage prefers error over message
        /// when building failure text.
        /// </summary>
        [Serializable]
        private class UploadResponse {
            public int version = 0;
            public string message = string.Empty;
            public string error = string.Empty;
            public string location = string.Empty;
        }

        /// <summary>
        /// Body of the signed-prefix reply. expiration is compared with Unix seconds, prefix must
        /// be an absolute URI whose path names the module, and queryString is appended to each
        /// asset URI built from it.
        /// </summary>
        [Serializable]
        private class SignedPrefixResponse {
            public long expiration;
            public string message = string.Empty;
            public string queryString = string.Empty;
            public string prefix = string.Empty;
        }

        /// <summary>
        /// Cached signed prefix bound to the token and endpoint that fetched it. A change of
        /// sign-in or a different API base therefore forces a new request for the same module id.
        /// </summary>
        private readonly struct SignedPrefixCacheEntry {
            public SignedPrefixCacheEntry(string authToken, string endpoint, SignedPrefixResponse response) {
                AuthToken = authToken;
                Endpoint = endpoint;
                Response = response;
            }

            private string AuthToken { get; }
            private string Endpoint { get; }
            public SignedPrefixResponse Response { get; }

            /// <summary>
            /// Example: an expiration of 1000 with the 60-second margin stays usable while now is
            /// below 940. At 940 or later the entry is fetched again, even though the server has
            /// not yet expired it.
            /// </summary>
            public bool CanUse(string authToken, string endpoint) {
                if (!string.Equals(AuthToken, authToken, StringComparison.Ordinal) ||
                    !string.Equals(Endpoint, endpoint, StringComparison.Ordinal) ||
                    Response == null) {
                    return false;
                }

                return Response.expiration - SIGNED_PREFIX_EXPIRATION_SAFETY_SECONDS >
                       DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }

        /// <summary>
        /// Wire shape for DefaultCoroutine: the server sends one semicolon-separated string, which
        /// is split into DefaultData.data.
        /// </summary>
        private class DefaultDataRaw : Data {
            public string data = string.Empty;
        }

        /// <summary>
        /// Value-type key compared field by field. Download sets useCase to Download, so the
        /// up-to-date flag written after a download matches IsUpToDate calls made with
        /// AssetUseCase.Download.
        /// </summary>
        private struct CacheKey {
            public string path;
            public string guid;
            public string shareCode;
            public bool isRelease;
            public AssetUseCase useCase;
        }

        /// <summary>
        /// Completed download results, kept for the life of the instance. An entry is reused only
        /// while it is valid and its file is still on disk.
        /// </summary>
        private readonly Dictionary<CacheKey, FileData> _cacheDownloadCompleted = new Dictionary<CacheKey, FileData>();
        /// <summary>
        /// Downloads in flight per key, each with its queued status and completion listeners. The
        /// entry is removed once the completion listeners have run, so a later call starts a fresh
        /// request unless the completed cache answers it.
        /// </summary>
        private readonly Dictionary<CacheKey, (List<Action<float>>, List<Action<FileData>>)> _cacheDownloadInProgress =
            new Dictionary<CacheKey, (List<Action<float>>, List<Action<FileData>>)>();

        /// <summary>
        /// Last up-to-date answer per key. Only a true answer is reused, so a false one is asked
        /// again on the next call.
        /// </summary>
        private readonly Dictionary<CacheKey, bool> _cacheIsUpToDateCompleted = new Dictionary<CacheKey, bool>();

        /// <summary>
        /// Callbacks waiting on a hash lookup in progress, keyed the same way as the completed
        /// cache.
        /// </summary>
        private readonly Dictionary<CacheKey, List<Action<bool>>> _cacheIsUpToDateInProgress =
            new Dictionary<CacheKey, List<Action<bool>>>();

        /// <summary>
        /// Signed prefixes keyed by module id alone. SignedPrefixCacheEntry.CanUse checks token,
        /// endpoint and expiry before an entry is reused, and a new fetch overwrites the entry.
        /// </summary>
        private readonly Dictionary<int, SignedPrefixCacheEntry> _signedModulePrefixes = new Dictionary<int, SignedPrefixCacheEntry>();

        private const string ASSET_UPLOAD_ROUTE = "/v2/bonfire/cas/upload";
        private const string SIGNED_PREFIX_ROUTE = "/v2/bonfire/cas/signed-prefix";
        private const string AUTHORIZATION_HEADER = "Authorization";
        private const string BEARER_AUTHORIZATION_PREFIX = "Bearer";
        private const string MODULE_ID_FIELD = "moduleId";
        private const string TARGET_PATH_FIELD = "targetPath";
        private const string FILE_FIELD = "file";
        /// <summary>
        /// Downloads are written to path plus this suffix and copied over path only after the
        /// request succeeds, so a failed transfer leaves any existing file in place.
        /// </summary>
        private const string DOWNLOAD_TEMP_FILE_SUFFIX = ".download";
        /// <summary>
        /// A cached prefix within this many seconds of its expiry is treated as expired and fetched
        /// again.
        /// </summary>
        private const int SIGNED_PREFIX_EXPIRATION_SAFETY_SECONDS = 60;
        /// <summary>
        /// Timeout in seconds set on each module request; UnityWebRequest aborts the request when
        /// it is exceeded.
        /// </summary>
        private const int OBDEREX_PLATFORM_REQUEST_TIMEOUT_SECONDS = 60;

        private static NetworkManagerAsset s_self;

        protected override string SubPath => "Asset";

        /// <summary>
        /// Full upload endpoint, or empty when the API base is blank or the combined address is not
        /// an absolute URI.
        /// </summary>
        public string PublicationEnvironment =>
            TryGetObderexPlatformEndpoint(ASSET_UPLOAD_ROUTE, out var endpoint) ? endpoint : string.Empty;

        /// <summary>
        /// Base server list followed by the two fixed hosts, each added only if absent, so the base
        /// entries come first and the fallback loops try them in that order. The getter rebuilds
        /// the array on each read, and the setter writes straight to the base list.
        /// </summary>
        private static string[] URLs {
            get {
                var urls = NetworkManager.URLs.ToList();

                void AddConditional(string url) {
                    if (!urls.Contains(url)) {
                        urls.Add(url);
                    }
                }

                AddConditional("https://bonfire.valdedor.example");
                AddConditional("https://bonfire-secondary.example");
                return urls.ToArray();
            }
            set => NetworkManager.URLs = value;
        }

        /// <summary>
        /// Lazily creates a persistent GameObject holding the component. The class is a Unity
        /// component, so a destroyed instance compares equal to null and is recreated on the next
        /// access.
        /// </summary>
        public static NetworkManagerAsset Instance {
            get {
                if (s_self == null) {
                    var obj = new GameObject(nameof(NetworkManagerAsset));

                    s_self = obj.AddComponent<NetworkManagerAsset>();
                    DontDestroyOnLoad(s_self);
                }

                return s_self;
            }
        }

        public void Ping(Action<bool> onSuccess) => StartCoroutine(PingCoroutine(onSuccess));

        public void Default(Action<DefaultData> callback) => StartCoroutine(DefaultCoroutine(callback));

        /// <summary>
        /// The share code doubles as the guid for callers that have only a share code.
        /// </summary>
        public void Download(string shareCode, string path, Action<float> onStatus, Action<FileData> onComplete) =>
            Download(shareCode, shareCode, path, onStatus, onComplete);

        public void Download(Guid guid, string shareCode, string path, Action<float> onStatus, Action<FileData> onComplete) =>
            Download(guid.ToString(), shareCode, path, onStatus, onComplete);

        /// <summary>
        /// Chooses the release or debug target from the global asset mode at the time of the call.
        /// </summary>
        public void Download(string guid, string shareCode, string path, Action<float> onStatus, Action<FileData> onComplete) {
            bool isRelease = Singleton<StateData>.Instance.AssetMode == StateData.AssetModeType.Release;

            Download(guid, shareCode, path, isRelease, onStatus, onComplete);
        }

        /// <summary>
        /// Deduplicates downloads. A cached valid result whose file still exists is returned at
        /// once. A matching request already in flight just gains the new listeners. Otherwise one
        /// coroutine runs and passes its progress and result to every queued listener.
        /// </summary>
        private void Download(string guid, string shareCode, string path, bool isRelease, Action<float> onStatus,
            Action<FileData> onComplete) {
            var cacheKey = new CacheKey {
                path = path,
                guid = guid,
                shareCode = shareCode,
                isRelease = isRelease,
                useCase = AssetUseCase.Download
            };

            // The file check stops a cached success from being reused after its file has been
            // deleted.
            if (_cacheDownloadCompleted.TryGetValue(cacheKey, out var res) && res.isValid && File.Exists(path)) {
                onComplete?.Invoke(res);
                return;
            }

            if (_cacheDownloadInProgress.TryGetValue(cacheKey, out var tuple)) {
                tuple.Item1.Add(onStatus);
                tuple.Item2.Add(onComplete);
                return;
            }

            // Registered before the coroutine starts, so any caller arriving while it runs joins
            // this entry instead of starting a second download.
            _cacheDownloadInProgress[cacheKey] = (new List<Action<float>> { onStatus }, new List<Action<FileData>> { onComplete });

            StartCoroutine(DownloadCoroutine(guid, shareCode, path, isRelease, val => {
                // Progress handler: calls each queued status listener with the value and removes
                // it from the list as it goes.
                if (!_cacheDownloadInProgress.TryGetValue(cacheKey, out var tup)) {
                    return;
                }

                while (tup.Item1.Any()) {
                    var action = tup.Item1[0];

                    action?.Invoke(val);
                    tup.Item1.RemoveAt(0);
                }
            }, result => {
                // Stored for every outcome. An invalid result fails the validity check above, so
                // the next call downloads again.
                _cacheDownloadCompleted[cacheKey] = result;
                _cacheIsUpToDateCompleted[cacheKey] = true;

                if (!_cacheDownloadInProgress.TryGetValue(cacheKey, out var tup)) {
                    return;
                }

                while (tup.Item2.Any()) {
                    var action = tup.Item2[0];

                    action?.Invoke(result);
                    tup.Item2.RemoveAt(0);
                }

                // Removed only after all completion listeners have been called.
                _cacheDownloadInProgress.Remove(cacheKey);
            }));
        }

        /// <summary>
        /// Size lookup with the same URL fallback as downloads, without any caching.
        /// </summary>
        public void GetSize(string guid, string shareCode, bool isRelease, Action<SizeData> callback) =>
            StartCoroutine(GetSizeCoroutine(guid, shareCode, isRelease, callback));

        /// <summary>
        /// The share code doubles as the guid.
        /// </summary>
        public void IsUpToDate(string path, string shareCode, bool isRelease, AssetUseCase useCase,
            Action<bool> callback) => IsUpToDate(path, shareCode, shareCode, isRelease, useCase, callback);

        public void IsUpToDate(string path, Guid guid, string shareCode, bool isRelease, AssetUseCase useCase,
            Action<bool> callback) => IsUpToDate(path, guid.ToString(), shareCode, isRelease, useCase, callback);

        /// <summary>
        /// Answers from cache only when a true result is stored and the file exists; otherwise it
        /// joins or starts one hash lookup per key. Unlike Download, the key carries the caller's
        /// useCase, so Upload and Download checks are cached apart.
        /// </summary>
        public void IsUpToDate(string path, string guid, string shareCode, bool isRelease, AssetUseCase useCase,
            Action<bool> callback) {
            var cacheKey = new CacheKey {
                path = path,
                guid = guid,
                useCase = useCase,
                shareCode = shareCode,
                isRelease = isRelease
            };

            if (_cacheIsUpToDateCompleted.TryGetValue(cacheKey, out var res)) {
                if (res && File.Exists(path)) {
                    callback?.Invoke(res);
                    return;
                }
            }

            if (_cacheIsUpToDateInProgress.TryGetValue(cacheKey, out var tuple)) {
                tuple.Add(callback);
                return;
            }

            _cacheIsUpToDateInProgress[cacheKey] = new List<Action<bool>> { callback };

            // Stores the answer, then calls the waiting callbacks for this key one by one and
            // removes them along with the entry.
            void OnIsUpToDateComplete(bool val) {
                _cacheIsUpToDateCompleted[cacheKey] = val;

                if (!_cacheIsUpToDateInProgress.TryGetValue(cacheKey, out var actions)) {
                    return;
                }

                while (actions.Any()) {
                    var action = actions[0];

                    action?.Invoke(val);
                    actions.RemoveAt(0);
                }

                _cacheIsUpToDateInProgress.Remove(cacheKey);
            }

            // The remote hash is compared with the local file at path; the bool argument is true
            // only for the Download use case.
            StartCoroutine(GetHashCoroutine(guid, shareCode, isRelease, useCase, result => 
                OnIsUpToDateComplete(IsUpToDate(result.hash, path, useCase == AssetUseCase.Download)))
            );
        }

        public void Upload(string path, string shareCode, bool isRelease, Action<FileData> onSuccess) =>
            StartCoroutine(UploadCoroutine(path, shareCode, isRelease, onSuccess));

        public void UploadAsset(string path, int moduleId, string targetPath, Action<FileData> onComplete) =>
            StartCoroutine(UploadAssetCoroutine(path, moduleId, targetPath, onComplete));

        public void ValidateModuleAccess(int moduleId, Action<FileData> onComplete) =>
            StartCoroutine(ValidateModuleAccessCoroutine(moduleId, onComplete));

        public void DownloadModuleAsset(int moduleId, string targetPath, string path, Action<float> onStatus,
            Action<FileData> onComplete) =>
            StartCoroutine(DownloadModuleAssetCoroutine(moduleId, targetPath, path, onStatus, onComplete));

        /// <summary>
        /// Reachability check: a HEAD request to the primary URL with a five-second timeout. Any
        /// result other than Result.Success, including HTTP error codes, reports false.
        /// </summary>
        private IEnumerator PingCoroutine(Action<bool> onSuccess) {
            var www = new UnityWebRequest(URL, "HEAD") {
                timeout = 5
            };

            www.SendWebRequest();

            while (!www.isDone) yield return null;

            onSuccess?.Invoke(www.result == UnityWebRequest.Result.Success);
        }

        /// <summary>
        /// Asks for the default list of the "Book" type. Example: a data value of "a;b" gives two
        /// entries, while an empty value gives one empty entry.
        /// </summary>
        private IEnumerator DefaultCoroutine(Action<DefaultData> callback) {
            var form = new WWWForm();

            form.AddField("authToken", AuthToken);
            form.AddField("type", "Book");

            var path = GetURI(URL, "GetDefault");

            yield return Process<DefaultDataRaw>(path, form,
                result => {
                    callback?.Invoke(new DefaultData {
                        isValid = result.isValid,
                        message = result.message,
                        data = result.data.Split(';')
                    });
                }
            );
        }

        /// <summary>
        /// Tries each URL in order and stops at the first valid result. On success onComplete fires
        /// from inside the inner callback; otherwise it fires after the loop with the last failure,
        /// or with an empty FileData when the list is empty. Example: with two URLs where the first
        /// fails and the second succeeds, the caller sees only the second result.
        /// </summary>
        private IEnumerator DownloadCoroutine(string guid, string shareCode, string path, bool isRelease,
            Action<float> onStatus, Action<FileData> onComplete) {
            var data = new FileData();
            
            foreach (var url in URLs) {
                yield return DownloadCoroutine(url, guid, shareCode, path, isRelease,
                    result => {
                        onStatus?.Invoke(result);
                    }, result => {
                        data = result;
                        
                        if (result.isValid) {
                            onComplete?.Invoke(result);
                        }
                    });
                
                if (data.isValid)
                    yield break;
            }
            
            onComplete?.Invoke(data);
        }

        /// <summary>
        /// Fetches the size first, then posts the file request to this one URL and passes the size,
        /// path and onStatus to Process.
        /// </summary>
        private IEnumerator DownloadCoroutine(string url, string guid, string shareCode, string path, bool isRelease,
            Action<float> onStatus, Action<FileData> onComplete) {
            float size = 0;

            yield return GetSizeCoroutine(guid, shareCode, isRelease, tmp => size = tmp.size);

            // A failed or empty size lookup (0 or -1) becomes 1, keeping the value positive.
            size = Mathf.Max(1, size);
            
            var form = new WWWForm();

            form.AddField("authToken", AuthToken);
            form.AddField("guid", guid);
            form.AddField("shareCode", shareCode);
            form.AddField("target", isRelease ? "Release" : "Debug");
            
            var endpoint = GetURI(url, "GetFile");

            yield return Process<FileData>(endpoint, form, size, path, onStatus,
                result => {
                    if (result.isValid) {
                        // Replaces the server message on success only; failures keep their own.
                        result.message = "Asset Located Successfully";
                    }

                    onComplete?.Invoke(result);
                }
            );
        }

        /// <summary>
        /// Same first-valid-wins fallback over URLs as the download loop.
        /// </summary>
        private IEnumerator GetSizeCoroutine(string guid, string shareCode, bool isRelease, Action<SizeData> callback) {
            var data = new SizeData();
            
            foreach (var url in URLs) {
                yield return GetSizeCoroutine(url, guid, shareCode, isRelease, result => {
                    data = result;
                    
                    if (result.isValid) {
                        callback?.Invoke(result);
                    }
                });
                
                if (data.isValid)
                    yield break;
            }
            
            callback?.Invoke(data);
        }

        /// <summary>
        /// Posts the token, guid, share code and target to "GetSize" on one URL.
        /// </summary>
        private IEnumerator GetSizeCoroutine(string url, string guid, string shareCode, bool isRelease, Action<SizeData> callback) {
            var form = new WWWForm();
            
            form.AddField("authToken", AuthToken);
            form.AddField("guid", guid);
            form.AddField("shareCode", shareCode);
            form.AddField("target", isRelease ? "Release" : "Debug");

            var endpoint = GetURI(url, "GetSize");

            yield return Process<SizeData>(endpoint, form, result => {
                callback?.Invoke(result);
            });
        }

        /// <summary>
        /// Upload checks ask only the primary URL; download checks walk the whole fallback list. An
        /// unhandled use case throws when the coroutine first runs, not at the call.
        /// </summary>
        private IEnumerator GetHashCoroutine(string guid, string shareCode, bool isRelease, AssetUseCase useCase, Action<HashData> callback) {
            var urls = useCase switch {
                AssetUseCase.Upload => new[] { URL },
                AssetUseCase.Download => URLs,
                _ => throw new NotImplementedException($"Unhandled enum: {nameof(AssetUseCase)}.{useCase}")
            };

            var data = new HashData();
            
            foreach (var url in urls) {
                yield return GetHashCoroutine(url, guid, shareCode, isRelease, result => {
                    data = result;
                    
                    if (result.isValid) {
                        callback?.Invoke(result);
                    }
                });
                
                if (data.isValid)
                    yield break;
            }
            
            callback?.Invoke(data);
        }

        /// <summary>
        /// Same form as the size and file requests, sent to "GetHash" on one URL.
        /// </summary>
        private IEnumerator GetHashCoroutine(string url, string guid, string shareCode, bool isRelease, Action<HashData> callback) {
            var form = new WWWForm();
            
            form.AddField("authToken", AuthToken);
            form.AddField("guid", guid);
            form.AddField("shareCode", shareCode);
            form.AddField("target", isRelease ? "Release" : "Debug");
            
            var endpoint = GetURI(url, "GetHash");
            
            yield return Process<HashData>(endpoint, form, result => {
                callback?.Invoke(result);
            });
        }

        /// <summary>
        /// Legacy upload: reads the whole file into memory and posts it with the token, share code,
        /// target and user name. It is sent once through GetURI, with no URL fallback.
        /// </summary>
        private IEnumerator UploadCoroutine(string path, string shareCode, bool isRelease, Action<FileData> callback) {
            if (!File.Exists(path)) {
                callback?.Invoke(new FileData {
                    message = $"Failed to locate file: {path}"
                });
                
                yield break;
            }

            var task = File.ReadAllBytesAsync(path);
            
            // Waits across frames for the asynchronous read instead of blocking the main thread.
            yield return new WaitUntil(() => task.IsCompleted);
            
            var form = new WWWForm();
            
            form.AddField("authToken", AuthToken);
            form.AddBinaryData(FILE_FIELD, task.Result, path);
            form.AddField("shareCode", shareCode);
            form.AddField("target", isRelease ? "Release" : "Debug");
            form.AddField("username", Username);
            
            var endpoint = GetURI("SetFile");
            
            yield return Process<FileData>(endpoint, form, result => {
                callback?.Invoke(result);
            });
        }

        /// <summary>
        /// Module upload. Checks run in order (file exists, module id positive, target path
        /// present, signed in), and the first failing check reports and stops before any file read
        /// or request. The body is multipart with the module id, the target path and the file under
        /// its base name, and authentication goes in a bearer header rather than a form field.
        /// </summary>
        private IEnumerator UploadAssetCoroutine(string path, int moduleId, string targetPath, Action<FileData> callback) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
                callback?.Invoke(new FileData {
                    message = $"Failed to locate file: {path}"
                });
                yield break;
            }

            if (moduleId <= 0) {
                callback?.Invoke(new FileData {
                    message = "A valid Module ID is required for asset upload."
                });
                yield break;
            }

            if (string.IsNullOrWhiteSpace(targetPath)) {
                callback?.Invoke(new FileData {
                    message = "A valid target path is required for asset upload."
                });
                yield break;
            }

            var authToken = NetworkManagerUser.Instance.GetAuthToken();
            if (string.IsNullOrWhiteSpace(authToken)) {
                callback?.Invoke(new FileData {
                    message = "Please sign in to Obderex Platform before publishing."
                });
                yield break;
            }

            var task = File.ReadAllBytesAsync(path);

            yield return new WaitUntil(() => task.IsCompleted);

            byte[] bytes;

            // Result rethrows a failed read as an exception, so it is caught here and reported
            // instead of ending the coroutine with an error.
            try {
                bytes = task.Result;
            }
            catch (Exception exception) {
                Debug.LogError($"Failed to read file for Obderex Platform asset upload '{path}': {exception}");
                callback?.Invoke(new FileData {
                    message = "The asset could not be read before upload. Please verify the file and try again."
                });
                yield break;
            }

            var form = new WWWForm();

            form.AddField(MODULE_ID_FIELD, moduleId);
            form.AddField(TARGET_PATH_FIELD, targetPath);
            form.AddBinaryData(FILE_FIELD, bytes, Path.GetFileName(path));

            // Resolved after the read, so a missing API base is reported only for input that
            // passed every check.
            if (!TryGetObderexPlatformEndpoint(ASSET_UPLOAD_ROUTE, out var endpoint)) {
                callback?.Invoke(new FileData {
                    message = "The Obderex Platform publishing environment is not configured."
                });
                yield break;
            }

            // using disposes the request when the coroutine ends.
            using var request = UnityWebRequest.Post(endpoint, form);
            request.timeout = OBDEREX_PLATFORM_REQUEST_TIMEOUT_SECONDS;
            request.SetRequestHeader(AUTHORIZATION_HEADER, $"{BEARER_AUTHORIZATION_PREFIX} {authToken}");

            yield return request.SendWebRequest();

            // Read before branching so both outcomes can use the body; a missing handler gives
            // empty text.
            var responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;

            if (request.result == UnityWebRequest.Result.Success) {
                // A success with an empty or unparsable body still counts as valid, with the
                // default message, no location and version 0.
                var response = ParseUploadResponse(responseText);
                callback?.Invoke(new FileData {
                    isValid = true,
                    message = ObderexPlatformMessageUtility.ToUserFacing(response?.message, "Asset uploaded successfully."),
                    location = response?.location ?? string.Empty,
                    version = response?.version ?? 0,
                    HttpStatusCode = request.responseCode,
                    FailureKind = RequestFailureKind.None,
                    FailureStage = RequestFailureStage.AssetUpload
                });
            }
            else {
                Debug.LogError($"Obderex Platform asset upload failed for {targetPath}: {request.responseCode} {responseText}");

                // Upload failures never classify as NotFound; a 404 here is reported as Http.
                callback?.Invoke(new FileData {
                    HttpStatusCode = request.responseCode,
                    FailureKind = ClassifyRequestFailure(request, false),
                    FailureStage = RequestFailureStage.AssetUpload,
                    message = $"Asset upload failed for {targetPath}. " +
                              GetModuleRequestFailureMessage(request, responseText,
                                  "Obderex Platform could not upload this asset. Please try again.")
                });
            }
        }

        /// <summary>
        /// Checks access by fetching, or reusing, the signed prefix for the module. A failure from
        /// the fetch is passed on unchanged; otherwise a generic result is built from whether the
        /// success callback fired.
        /// </summary>
        private IEnumerator ValidateModuleAccessCoroutine(int moduleId, Action<FileData> callback) {
            if (moduleId <= 0) {
                callback?.Invoke(new FileData {
                    message = "A valid Module ID is required before publishing."
                });
                yield break;
            }

            var authToken = NetworkManagerUser.Instance.GetAuthToken();
            if (string.IsNullOrWhiteSpace(authToken)) {
                callback?.Invoke(new FileData {
                    message = "Please sign in to Obderex Platform before publishing."
                });
                yield break;
            }

            var isAuthorized = false;
            FileData failure = null;

            yield return GetSignedModulePrefixCoroutine(moduleId, authToken, _ => {
                isAuthorized = true;
            }, result => {
                failure = result;
            });

            callback?.Invoke(failure ?? new FileData {
                isValid = isAuthorized,
                message = isAuthorized
                    ? $"Module {moduleId} authorization succeeded."
                    : $"Unable to authorize module {moduleId}."
            });
        }

        /// <summary>
        /// Module download: validates input, gets a signed prefix, builds the asset URI, prepares
        /// local storage, downloads into a temporary file and copies it over path. Each early exit
        /// reports through callback with a FileData whose isValid stays false.
        /// </summary>
        private IEnumerator DownloadModuleAssetCoroutine(int moduleId, string targetPath, string path,
            Action<float> onStatus, Action<FileData> callback) {
            if (moduleId <= 0) {
                callback?.Invoke(new FileData {
                    message = "A valid Module ID is required to download this asset."
                });
                yield break;
            }

            if (string.IsNullOrWhiteSpace(targetPath) || string.IsNullOrWhiteSpace(path)) {
                callback?.Invoke(new FileData {
                    message = "A valid module asset path is required."
                });
                yield break;
            }

            var authToken = NetworkManagerUser.Instance.GetAuthToken();
            if (string.IsNullOrWhiteSpace(authToken)) {
                callback?.Invoke(new FileData {
                    FailureKind = RequestFailureKind.Unauthorized,
                    FailureStage = RequestFailureStage.Authorization,
                    message = "Please sign in to Obderex Platform before opening a remote Book."
                });
                yield break;
            }

            SignedPrefixResponse signedPrefix = null;
            FileData prefixFailure = null;

            yield return GetSignedModulePrefixCoroutine(moduleId, authToken, result => {
                signedPrefix = result;
            }, failure => {
                prefixFailure = failure;
            });

            if (signedPrefix == null) {
                // A failure passed on from the fetch wins; the generic message covers the case
                // where neither callback was invoked.
                callback?.Invoke(prefixFailure ?? new FileData {
                    message = "Obderex Platform did not provide a valid module download location."
                });
                yield break;
            }

            if (!TryBuildSignedModuleAssetUri(signedPrefix, targetPath, out var uri)) {
                callback?.Invoke(new FileData {
                    FailureKind = RequestFailureKind.InvalidResponse,
                    FailureStage = RequestFailureStage.Authorization,
                    message = "Obderex Platform returned an invalid module download location."
                });
                yield break;
            }

            var temporaryPath = path + DOWNLOAD_TEMP_FILE_SUFFIX;
            FileData storageFailure = null;

            // Creates the destination folder and an empty temporary file first, so permission or
            // path problems are reported as LocalStorage before any network traffic.
            try {
                var directoryPath = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directoryPath)) {
                    Directory.CreateDirectory(directoryPath);
                }

                // Clears a temporary file left over from an earlier attempt.
                DeleteTemporaryDownload(temporaryPath);
                using var stream = File.Create(temporaryPath);
            }
            catch (Exception exception) {
                Debug.LogError($"Failed to prepare module download storage: {exception}");
                storageFailure = new FileData {
                    FailureKind = RequestFailureKind.LocalStorage,
                    FailureStage = RequestFailureStage.LocalStorage,
                    message = "The module asset could not be stored locally. Check local storage permissions and try again."
                };
            }

            // Reported outside the try block once the failure has been recorded.
            if (storageFailure != null) {
                callback?.Invoke(storageFailure);
                yield break;
            }

            using var request = UnityWebRequest.Get(uri);
            // Asks intermediaries neither to reuse a stored response nor to store this one.
            request.SetRequestHeader("Cache-Control", "no-cache, no-store");
            request.timeout = OBDEREX_PLATFORM_REQUEST_TIMEOUT_SECONDS;

            // Streams the body straight to the temporary file; removeFileOnAbort deletes it if the
            // request is aborted.
            request.downloadHandler = new DownloadHandlerFile(temporaryPath) {
                removeFileOnAbort = true
            };

            var operation = request.SendWebRequest();

            // Reports progress once per frame while the transfer runs, then 1 after it ends,
            // whatever the outcome.
            while (!operation.isDone) {
                onStatus?.Invoke(request.downloadProgress);
                yield return null;
            }

            onStatus?.Invoke(1);

            if (request.result != UnityWebRequest.Result.Success) {
                DeleteTemporaryDownload(temporaryPath);

                // A 404 is not logged as an error; it is classified as NotFound below.
                if (request.responseCode != 404) {
                    Debug.LogError($"Obderex Platform module asset download failed for {targetPath}: " +
                                   $"{request.responseCode} {request.error}");
                }

                callback?.Invoke(new FileData {
                    HttpStatusCode = request.responseCode,
                    FailureKind = ClassifyRequestFailure(request, true),
                    FailureStage = RequestFailureStage.AssetDownload,
                    message = $"Module asset download failed for {targetPath}. " +
                              GetModuleRequestFailureMessage(request, string.Empty,
                                  "The requested module asset could not be downloaded. Please try again.")
                });
                yield break;
            }

            try {
                // Overwrites any existing file only now that the download is complete.
                File.Copy(temporaryPath, path, true);
                DeleteTemporaryDownload(temporaryPath);

                // location keeps only the scheme, host and port of the signed URI, leaving out its
                // path and query.
                callback?.Invoke(new FileData {
                    isValid = true,
                    message = "Module asset downloaded successfully.",
                    location = uri.GetLeftPart(UriPartial.Authority),
                    HttpStatusCode = request.responseCode,
                    FailureKind = RequestFailureKind.None,
                    FailureStage = RequestFailureStage.AssetDownload
                });
            }
            catch (Exception exception) {
                // The temporary copy is removed even when the copy to path fails.
                DeleteTemporaryDownload(temporaryPath);
                Debug.LogError($"Failed to store downloaded module asset at '{path}': {exception}");

                callback?.Invoke(new FileData {
                    FailureKind = RequestFailureKind.LocalStorage,
                    FailureStage = RequestFailureStage.LocalStorage,
                    message = "The downloaded module asset could not be stored. Please verify local storage and try again."
                });
            }
        }

        /// <summary>
        /// Resolves the signed-prefix endpoint and returns a cached entry when CanUse allows.
        /// Otherwise it asks the server with the module id as a query parameter and a bearer
        /// header, and the reply must parse and pass IsValidModulePrefix before it is cached and
        /// handed to onSuccess. Exactly one of onSuccess or onFailure is called on each path.
        /// </summary>
        private IEnumerator GetSignedModulePrefixCoroutine(int moduleId, string authToken,
            Action<SignedPrefixResponse> onSuccess, Action<FileData> onFailure) {
            if (!TryGetObderexPlatformEndpoint(SIGNED_PREFIX_ROUTE, out var endpoint)) {
                onFailure?.Invoke(new FileData {
                    FailureKind = RequestFailureKind.InvalidResponse,
                    FailureStage = RequestFailureStage.Authorization,
                    message = "The Obderex Platform module environment is not configured."
                });
                yield break;
            }

            if (_signedModulePrefixes.TryGetValue(moduleId, out var cachedEntry) &&
                cachedEntry.CanUse(authToken, endpoint)) {
                onSuccess?.Invoke(cachedEntry.Response);
                yield break;
            }

            var uri = $"{endpoint}?{MODULE_ID_FIELD}={moduleId}";
            using var request = UnityWebRequest.Get(uri);
            request.timeout = OBDEREX_PLATFORM_REQUEST_TIMEOUT_SECONDS;
            request.SetRequestHeader(AUTHORIZATION_HEADER, $"{BEARER_AUTHORIZATION_PREFIX} {authToken}");

            yield return request.SendWebRequest();

            var responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
            if (request.result != UnityWebRequest.Result.Success) {
                Debug.LogError($"Obderex Platform module authorization failed for module {moduleId}: " +
                               $"{request.responseCode} {responseText}");
                onFailure?.Invoke(new FileData {
                    HttpStatusCode = request.responseCode,
                    FailureKind = ClassifyRequestFailure(request, false),
                    FailureStage = RequestFailureStage.Authorization,
                    message = $"Unable to authorize module {moduleId}. " +
                              GetModuleRequestFailureMessage(request, responseText,
                                  "Obderex Platform could not authorize this module. Please try again.")
                });
                yield break;
            }

            SignedPrefixResponse signedPrefix;

            try {
                signedPrefix = JsonUtility.FromJson<SignedPrefixResponse>(responseText);
            }
            catch (Exception exception) {
                Debug.LogError($"Obderex Platform returned an invalid module authorization response for module {moduleId}: " +
                               $"{responseText}\n{exception}");
                onFailure?.Invoke(new FileData {
                    FailureKind = RequestFailureKind.InvalidResponse,
                    FailureStage = RequestFailureStage.Authorization,
                    message = "Obderex Platform returned an invalid module authorization response. Please try again."
                });
                yield break;
            }

            if (!IsValidModulePrefix(signedPrefix, moduleId)) {
                onFailure?.Invoke(new FileData {
                    FailureKind = RequestFailureKind.InvalidResponse,
                    FailureStage = RequestFailureStage.Authorization,
                    message = "Obderex Platform returned a module authorization response for the wrong module."
                });
                yield break;
            }

            // Cached only after validation, bound to this token and endpoint.
            _signedModulePrefixes[moduleId] = new SignedPrefixCacheEntry(authToken, endpoint, signedPrefix);
            onSuccess?.Invoke(signedPrefix);
        }

        /// <summary>
        /// Pulls a user-facing message from a JSON body, preferring error over message. It returns
        /// empty for blank, non-JSON or message-less bodies so the caller can fall back.
        /// </summary>
        private static string GetUploadMessage(string responseText) {
            if (string.IsNullOrWhiteSpace(responseText)) {
                return string.Empty;
            }

            try {
                var response = JsonUtility.FromJson<UploadResponse>(responseText);
                var message = response?.error;
                if (string.IsNullOrWhiteSpace(message)) {
                    message = response?.message;
                }

                if (!string.IsNullOrWhiteSpace(message)) {
                    return ObderexPlatformMessageUtility.ToUserFacing(message, string.Empty);
                }
            }
            catch {
                // Error bodies can be plain text; caller handles fallback.
            }

            return string.Empty;
        }

        /// <summary>
        /// Checks run in priority order: timeout (408, or timeout wording in the error), connection
        /// error, 401 or 403, 404 when allowNotFound, any 5xx, and Http for the rest. Example: a
        /// 404 is NotFound for a module download but Http for an upload or authorization.
        /// </summary>
        private static RequestFailureKind ClassifyRequestFailure(UnityWebRequest request, bool allowNotFound) {
            if (request.responseCode == 408 || IsTimeoutError(request.error)) {
                return RequestFailureKind.Timeout;
            }

            if (request.result == UnityWebRequest.Result.ConnectionError) {
                return RequestFailureKind.Connection;
            }

            if (request.responseCode == 401 || request.responseCode == 403) {
                return RequestFailureKind.Unauthorized;
            }

            if (allowNotFound && request.responseCode == 404) {
                return RequestFailureKind.NotFound;
            }

            if (request.responseCode >= 500) {
                return RequestFailureKind.Server;
            }

            return RequestFailureKind.Http;
        }

        /// <summary>
        /// Text from the server wins. Otherwise the request's status picks a fixed message in the
        /// same order as ClassifyRequestFailure, with an extra 429 case, and anything else gets
        /// fallback. The module download passes empty text, so its status always decides.
        /// </summary>
        private static string GetModuleRequestFailureMessage(UnityWebRequest request, string responseText,
            string fallback) {
            var uploadMessage = GetUploadMessage(responseText);
            if (!string.IsNullOrWhiteSpace(uploadMessage)) {
                return uploadMessage;
            }

            if (request == null) {
                return fallback;
            }

            if (request.responseCode == 408 || IsTimeoutError(request.error)) {
                return "The Obderex Platform request timed out. Please try again.";
            }

            if (request.result == UnityWebRequest.Result.ConnectionError) {
                return "Unable to connect to Obderex Platform. Please check your internet connection and try again.";
            }

            if (request.responseCode == 401 || request.responseCode == 403) {
                return "Your Obderex Platform session is no longer authorized. Please sign in and try again.";
            }

            if (request.responseCode == 429) {
                return "Obderex Platform is receiving too many requests. Please wait a moment and try again.";
            }

            if (request.responseCode >= 500) {
                return "Obderex Platform is temporarily unavailable. Please try again later.";
            }

            return fallback;
        }

        /// <summary>
        /// Matches either phrase anywhere in the error text, ignoring case; blank text is never a
        /// timeout.
        /// </summary>
        private static bool IsTimeoutError(string error) {
            if (string.IsNullOrWhiteSpace(error)) {
                return false;
            }

            return error.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   error.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns null for blank or unparsable text; callers apply their own defaults with ?. and
        /// ??.
        /// </summary>
        private static UploadResponse ParseUploadResponse(string responseText) {
            if (string.IsNullOrWhiteSpace(responseText)) {
                return null;
            }

            try {
                return JsonUtility.FromJson<UploadResponse>(responseText);
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// All trailing slashes are trimmed from the base before the route is appended, so the
        /// result has exactly one slash between them. endpoint is filled in even when false is
        /// returned for a non-absolute result, and each call writes a log line.
        /// </summary>
        private static bool TryGetObderexPlatformEndpoint(string route, out string endpoint) {
            endpoint = string.Empty;
            var baseUrl = ApexSystem.APIEndpoint;
            if (string.IsNullOrWhiteSpace(baseUrl)) {
                return false;
            }

            endpoint = baseUrl.TrimEnd('/') + route;
            Debug.Log($"[NetworkManagerAsset] Obderex Platform endpoint: {endpoint}");
            return Uri.TryCreate(endpoint, UriKind.Absolute, out _);
        }

        /// <summary>
        /// Rejects a missing, blank or already expired reply, then requires the prefix path with
        /// trailing slashes trimmed. Example: for module 42 the paths "/42", "/42/" and
        /// "/modules/42" pass in any case, while "/7" or "/modules/42/x" fail.
        /// </summary>
        private static bool IsValidModulePrefix(SignedPrefixResponse response, int moduleId) {
            if (response == null ||
                string.IsNullOrWhiteSpace(response.prefix) ||
                string.IsNullOrWhiteSpace(response.queryString) ||
                response.expiration <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) {
                return false;
            }

            if (!Uri.TryCreate(response.prefix, UriKind.Absolute, out var prefix)) {
                return false;
            }

            var path = prefix.AbsolutePath.TrimEnd('/');
            var expectedPath = $"/{moduleId}";
            var legacyExpectedPath = $"/modules/{moduleId}";
            return string.Equals(path, expectedPath, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(path, legacyExpectedPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the prefix and targetPath with a single slash and appends the query, adding a
        /// leading ? when it is missing. Example: prefix path "/42/", targetPath "a/b.png" and
        /// queryString "sig=1" give "/42/a/b.png?sig=1" on the prefix's host.
        /// </summary>
        private static bool TryBuildSignedModuleAssetUri(SignedPrefixResponse signedPrefix, string targetPath,
            out Uri uri) {
            uri = null;

            if (!Uri.TryCreate(signedPrefix.prefix, UriKind.Absolute, out var prefix) ||
                !Uri.TryCreate(prefix.AbsoluteUri.TrimEnd('/') + "/" + targetPath, UriKind.Absolute, out var asset)) {
                return false;
            }

            var query = signedPrefix.queryString.StartsWith("?", StringComparison.Ordinal)
                ? signedPrefix.queryString
                : "?" + signedPrefix.queryString;

            return Uri.TryCreate($"{asset}{query}", UriKind.Absolute, out uri);
        }

        /// <summary>
        /// Best-effort removal: blank paths and missing files are ignored, and any exception is
        /// logged as a warning rather than thrown, so cleanup never replaces the outcome being
        /// reported.
        /// </summary>
        private static void DeleteTemporaryDownload(string path) {
            try {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) {
                    File.Delete(path);
                }
            }
            catch (Exception exception) {
                Debug.LogWarning($"Unable to remove temporary module download '{path}': {exception.Message}");
            }
        }
    }
}
