// Stand-in for UnityEngine.Networking.UnityWebRequest (Unity is not available here): requests are
// handed on to HttpClient (file:// and plain paths read files) on a background task; the result is
// handed back to the main thread, so isDone flips and `completed` fires during the player's frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";

        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// HttpClient's own timeout is switched off. The request's timeout is instead enforced by
        /// the CancellationTokenSource made in SendWebRequest, and a cancelled request ends as
        /// ConnectionError.
        /// </summary>
        static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Operation;
        long m_DownloadedBytes;
        long m_ExpectedBytes = -1;

        public UnityWebRequest()
        {
        }

        public UnityWebRequest(string url) : this(url, kHttpVerbGET)
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        /// <summary>
        /// These setters accept a change at any time, whereas Unity's url and method setters throw
        /// InvalidOperationException once the request has been sent.
        /// </summary>
        public string url { get; set; }

        public string method { get; set; } = kHttpVerbGET;

        /// <summary>Seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        public UploadHandler uploadHandler { get; set; }

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public long responseCode { get; private set; }

        public bool isDone { get; private set; }

        public bool isNetworkError => result == Result.ConnectionError;

        public bool isHttpError => result == Result.ProtocolError;

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref m_DownloadedBytes);

        public float downloadProgress
        {
            get
            {
                if (isDone)
                    return 1f;
                long expected = Interlocked.Read(ref m_ExpectedBytes);
                return expected > 0 ? Mathf.Clamp01((float)Interlocked.Read(ref m_DownloadedBytes) / expected) : -1f;
            }
        }

        /// <summary>
        /// Any name and value are stored without checks, even after sending, whereas Unity's
        /// SetRequestHeader throws on a null or empty name or a null value.
        /// </summary>
        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;

        string GetRequestHeader(string name) => m_Headers.TryGetValue(name, out string v) ? v : null;

        #region factories

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);

        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));

        /// <summary>The form's fields, url-encoded (or multipart when it holds files).</summary>
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var upload = new UploadHandlerRaw(formData.data);
            upload.contentType = formData.headers["Content-Type"];
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        /// <summary>The string sent url-encoded, as Unity does for a plain post.</summary>
        public static UnityWebRequest Post(string uri, string postData)
        {
            // The string's UTF-8 bytes are sent exactly as given, with no escaping, whereas
            // Unity's Post(string, string) url-encodes postData before sending. A null string
            // gives an empty body.
            var upload = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData ?? ""));
            upload.contentType = "application/x-www-form-urlencoded";
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var upload = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(postData ?? ""));
            upload.contentType = contentType;
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        #endregion

        #region sending

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null)
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered.");
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            SynchronizationContext main = SynchronizationContext.Current;
            CancellationToken token = m_Cancel.Token;
            // Unity runs the transfer in native code. Here it runs on a thread-pool task through
            // the shared HttpClient, and only Finish publishes the result, hands the body to the
            // handler and completes the operation.
            Task.Run(() => Run(token)).ContinueWith(t =>
            {
                Outcome outcome = t.IsFaulted ? Outcome.Failed(Result.ConnectionError, t.Exception?.GetBaseException().Message) : t.Result;
                // When the sending thread has no SynchronizationContext, Finish runs on the thread
                // pool, so isDone, the handler and the completion all change off the main thread.
                // Unity always completes a request on the main thread.
                if (main != null)
                    main.Post(_ => Finish(outcome), null);
                else
                    Finish(outcome);
            }, TaskScheduler.Default);
            return m_Operation;
        }

        sealed class Outcome
        {
            public Result Result;
            public string Error;
            public long Code;
            public byte[] Body;

            public static Outcome Failed(Result result, string error) => new Outcome { Result = result, Error = error };
        }

        async Task<Outcome> Run(CancellationToken token)
        {
            try
            {
                string path = LocalPath(url);
                if (path != null)
                    return ReadFile(path);
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                byte[] body = uploadHandler?.data;
                if (body != null)
                {
                    request.Content = new ByteArrayContent(body);
                    string type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType;
                    if (!string.IsNullOrEmpty(type))
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                }

                foreach (var pair in m_Headers)
                {
                    if (pair.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!request.Headers.TryAddWithoutValidation(pair.Key, pair.Value))
                        request.Content?.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                }

                using HttpResponseMessage response = await s_Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                Interlocked.Exchange(ref m_ExpectedBytes, response.Content.Headers.ContentLength ?? -1);
                byte[] data = await ReadBody(response, token);
                int code = (int)response.StatusCode;
                return new Outcome
                {
                    Result = code >= 400 ? Result.ProtocolError : Result.Success,
                    Error = code >= 400 ? $"HTTP/{response.Version.Major}.{response.Version.Minor} {code} {response.ReasonPhrase}" : null,
                    Code = code,
                    Body = data
                };
            }
            catch (OperationCanceledException)
            {
                return Outcome.Failed(Result.ConnectionError, timeout > 0 ? "Request timeout" : "Request aborted");
            }
            catch (HttpRequestException e)
            {
                return Outcome.Failed(Result.ConnectionError, "Cannot connect to destination host: " + e.Message);
            }
            catch (Exception e) when (e is UriFormatException || e is InvalidOperationException || e is ArgumentException)
            {
                return Outcome.Failed(Result.ConnectionError, "Cannot resolve destination host: " + e.Message);
            }
        }

        async Task<byte[]> ReadBody(HttpResponseMessage response, CancellationToken token)
        {
            using Stream stream = await response.Content.ReadAsStreamAsync(token);
            Stream sink = downloadHandler?.OpenSink() ?? new MemoryStream();
            try
            {
                var buffer = new byte[81920];
                int n;
                while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    await sink.WriteAsync(buffer, 0, n, token);
                    Interlocked.Add(ref m_DownloadedBytes, n);
                }

                return sink is MemoryStream ms ? ms.ToArray() : null;
            }
            finally
            {
                sink.Dispose();
            }
        }

        /// <summary>The file a file:// url or a plain path names; null for other urls.</summary>
        static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url))
                throw new InvalidOperationException("UnityWebRequest has no url.");
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return new Uri(url).LocalPath;
            return Uri.TryCreate(url, UriKind.Absolute, out Uri u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? null : url;
        }

        Outcome ReadFile(string path)
        {
            if (method != kHttpVerbGET && method != kHttpVerbHEAD)
                return Outcome.Failed(Result.ConnectionError, "Cannot connect to destination host");
            if (!File.Exists(path))
                return Outcome.Failed(Result.ConnectionError, "Cannot connect to destination host");
            byte[] data = File.ReadAllBytes(path);
            Interlocked.Exchange(ref m_ExpectedBytes, data.Length);
            Stream sink = downloadHandler?.OpenSink();
            if (sink != null)
            {
                using (sink)
                    sink.Write(data, 0, data.Length);
                if (!(sink is MemoryStream))
                    data = null;
            }

            Interlocked.Exchange(ref m_DownloadedBytes, data?.Length ?? new FileInfo(path).Length);
            return new Outcome { Result = Result.Success, Code = 200, Body = data };
        }

        /// <summary>On the main thread: the handler takes the body, then the operation completes.</summary>
        void Finish(Outcome outcome)
        {
            result = outcome.Result;
            error = outcome.Error;
            responseCode = outcome.Code;
            if (downloadHandler != null && result != Result.ConnectionError && method != kHttpVerbHEAD)
            {
                downloadHandler.Receive(outcome.Body);
                if (downloadHandler.error != null && result == Result.Success)
                {
                    result = Result.DataProcessingError;
                    error = downloadHandler.error;
                }
            }

            isDone = true;
            m_Operation.Complete();
        }

        #endregion

        public void Dispose()
        {
            if (!isDone)
                m_Cancel?.Cancel();
            if (disposeDownloadHandlerOnDispose)
                downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
