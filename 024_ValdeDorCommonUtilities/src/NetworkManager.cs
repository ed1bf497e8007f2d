/*
 * MonoBehaviour base whose coroutines POST to a backend and report back through callbacks,
 * retrying a failed request up to ten more times after one frame each. It also builds endpoint
 * URIs from a shared, ordered server list and a per-subclass SubPath. One POST variant parses a
 * JSON reply into a Data subtype, another returns raw status and text for a JSON body, and a third
 * streams the reply into a file while reporting progress. Helpers map errors and platforms to
 * strings and compare a file's MD5 with a remote hash.
 */
using System.Collections;
using System.IO;

namespace ValdeDor.Common.Utilities
{
    using System;
    using System.Linq;
    using UnityEngine;
    using System.Collections.Generic;
    using UnityEngine.Networking;
    using System.Security.Cryptography;

    public class NetworkManager : MonoBehaviour
    {
        /// <summary>
        /// Result base for Process callbacks; isValid stays false unless parsed JSON sets it or a
        /// download completes.
        /// </summary>
        public class Data
        {
            public bool isValid = false;
            public string message = string.Empty;
        }

        protected class RawResponse
        {
            public bool isSuccess = false;
            public long statusCode = 0;
            public string text = string.Empty;
            public string error = string.Empty;
        }

        public static string AuthToken { get; protected set; } = string.Empty;

        public static string UserToken { get; protected set; } = string.Empty;

        public static string Username { get; protected set; } = string.Empty;

        public static string[] URLs { get; set; } = new[] { c_url };

        /// <summary>
        /// The getter returns the first entry of URLs, or null when the array is empty.
        /// </summary>
        public static string URL
        {
            get => URLs.FirstOrDefault();

            set
            {
                // The setter moves the value to the front without duplicating it: URLs {A, B} set
                // to B becomes {B, A}, and setting C gives {C, B, A}.
                var urls = new List<string>(URLs);

                urls.RemoveAll(x => x.Equals(value));

                urls.Insert(0, value);

                URLs = urls.ToArray();
            }
        }

        private const string c_url = "https://backend.example";
        private const string ApiVersion = "v2.4";

        /// <summary>
        /// Overridden by subclasses to choose the folder segment that GetURI puts between the API
        /// version and the endpoint.
        /// </summary>
        protected virtual string SubPath => string.Empty;

        protected IEnumerator Process<T>(string uri, WWWForm form, Action<T> callback) where T : Data, new()
        {
           // Counting 10 down to 0 allows eleven attempts, and only the attempt with retries at 0
           // reports a transport failure.
           for (var retries = 10; retries >= 0; retries--)
           {
               // The break inside default only leaves this switch, so a failed attempt goes on to
               // the next loop pass.
               switch (true)
               {
                   default:
                   {
                       using (var www = UnityWebRequest.Post(uri, form))
                       {
                           yield return www.SendWebRequest();

                           if (UnityWebRequest.Result.Success == www.result)
                           {
                               var json = www.downloadHandler.text;

                               // A reply that is not valid JSON for T is still delivered, with the
                               // raw text in message and isValid left false.
                               try
                               {
                                   var data = JsonUtility.FromJson<T>(json);

                                   callback?.Invoke(data);

                                   yield break;
                               }
                               catch
                               {
                                   var data = new T
                                   {
                                       message = json
                                   };

                                   callback?.Invoke(data);

                                   yield break;
                               }
                           }
                           else if (retries > 0)
                           {
                               // Waits one frame and lets the using block dispose this request
                               // before the next pass creates a new one.
                               yield return null;
                           }
                           else
                           {
                               var error = new T
                               {
                                   message = GetError(www)
                               };

                               callback?.Invoke(error);

                               yield break;
                           }
                       }
                       break;
                   }
               }
           }
        }

        protected IEnumerator ProcessJson(string uri, string json, Action<RawResponse> callback)
        {
            // The body is encoded once and reused for every attempt; a null json sends an empty
            // body.
            var body = System.Text.Encoding.UTF8.GetBytes(json ?? string.Empty);

            for (var retries = 10; retries >= 0; retries--)
            {
                using (var www = new UnityWebRequest(uri, UnityWebRequest.kHttpVerbPOST))
                {
                    www.uploadHandler = new UploadHandlerRaw(body);
                    www.downloadHandler = new DownloadHandlerBuffer();
                    www.SetRequestHeader("Content-Type", "application/json");

                    yield return www.SendWebRequest();

                    var response = new RawResponse
                    {
                        isSuccess = UnityWebRequest.Result.Success == www.result,
                        statusCode = www.responseCode,
                        text = www.downloadHandler?.text ?? string.Empty,
                        error = GetError(www)
                    };

                    if (response.isSuccess)
                    {
                        callback?.Invoke(response);
                        yield break;
                    }

                    // A failed request that still returned a body, such as an HTTP error page or
                    // JSON error, is delivered at once without retrying, since the caller can read
                    // statusCode and text.
                    if (!string.IsNullOrWhiteSpace(response.text))
                    {
                        callback?.Invoke(response);
                        yield break;
                    }

                    // Only failures with an empty body are retried; after the last one the failed
                    // response is still passed to the callback.
                    if (retries > 0)
                    {
                        yield return null;
                        continue;
                    }

                    callback?.Invoke(response);
                    yield break;
                }
            }
        }

        /// <summary>
        /// size is the expected total byte count used for progress, and the response is written by
        /// DownloadHandlerFile straight to path.
        /// </summary>
        protected IEnumerator Process<T>(string uri, WWWForm form, float size, string path, Action<float> onStatus, Action<T> onComplete) where T : Data, new()
        {
            for (var retries = 10; retries >= 0; retries--)
            {
                switch (true)
                {
                    default:
                    {
                        using (var www = UnityWebRequest.Post(uri, form))
                        {
                            www.downloadHandler = new DownloadHandlerFile(path);

                            var webRequest = www.SendWebRequest();

                            while (!www.isDone && webRequest.isDone == false)
                            {
                                yield return null;

                                // Progress is downloadedBytes divided by size, for example 512 of
                                // 2048 expected bytes reports 0.25; it is reported after each
                                // frame wait.
                                onStatus?.Invoke(www.downloadedBytes / size);
                            }

                            if (UnityWebRequest.Result.Success == www.result)
                            {
                                // A successful reply under 1024 bytes is treated as a failure: the
                                // partial file is deleted and the error text comes from GetError.
                                if (www.downloadedBytes < 1024)
                                {
                                    File.Delete(path);

                                    var error = new T
                                    {
                                        message = GetError(www)
                                    };

                                    onComplete?.Invoke(error);

                                    yield break;
                                }

                                {
                                    // A valid download sets only isValid, leaving message empty,
                                    // and the file is left at path.
                                    var response = new T
                                    {
                                        isValid = true
                                    };

                                    onComplete?.Invoke(response);

                                    yield break;
                                }
                            }

                            if (retries > 0)
                            {
                                yield return null;
                            }
                            else
                            {
                                // After the last failed attempt the file at path is removed before
                                // the error is reported.
                                File.Delete(path);

                                var error = new T
                                {
                                    message = GetError(www)
                                };

                                onComplete?.Invoke(error);

                                yield break;
                            }
                        }
                        break;
                    }
                }
            }
        }

        protected string GetError(UnityWebRequest www)
        {
            // Connection failures get a fixed readable message; every other result returns the
            // request's own error string, which can be null on success.
            if (UnityWebRequest.Result.ConnectionError == www.result)
                return "Unable to connect to server, please check your internet connection";

            return www.error;
        }

        protected string GetURI(string endpoint)
        {
            // Produces {URL}/Utilities/{ApiVersion}/{SubPath}/{endpoint}.php, so the current first
            // entry of URLs decides the host.
            return $"{URL}/Utilities/{ApiVersion}/{SubPath}/{endpoint}.php";
        }

        /// <summary>
        /// Same layout as the single-argument overload, but with an explicit base url in place of
        /// URL.
        /// </summary>
        protected string GetURI(string url, string endpoint)
        {
            return $"{url}/Utilities/{ApiVersion}/{SubPath}/{endpoint}.php";
        }

        protected string GetPlatform()
        {
            // VisionOS shares the iOS label, editors and players share their desktop label, and
            // any unlisted platform yields an empty string.
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    return "Android";

                case RuntimePlatform.IPhonePlayer:
                case RuntimePlatform.VisionOS:
                    return "iOS";

                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXServer:
                    return "OSX";

                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsServer:
                    return "Win64";

                default:
                    return string.Empty;
            }
        }

        protected bool IsUpToDate(string hashRemote, string path, bool ifNotExist)
        {
            // A remote hash of 32 zeros returns ifNotExist without opening the file.
            if (hashRemote.Equals("00000000000000000000000000000000"))
                return ifNotExist;

            // File.OpenRead throws if path does not exist, so callers need the file present when
            // the hash is not all zeros.
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                // The digest becomes lowercase hex without dashes, and Equals is case-sensitive,
                // so hashRemote matches only in lowercase.
                var hashLocal = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLower();

                stream.Close();

                return hashLocal.Equals(hashRemote);
            }
        }
    }
}
