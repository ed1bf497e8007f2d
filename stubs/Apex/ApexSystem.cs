// Stand-in for the TallaVan Apex platform SDK (TallaVan.Apex.ApexSystem): sign-in, module access, sessions
// and log upload. Every call goes over HTTP to the settable ApexSystem.APIEndpoint; with no endpoint or no
// server the failure callback runs. Nothing is answered locally.
//
// Routes (JSON bodies, Bearer token once signed in):
//   POST {APIEndpoint}/v2/auth/login                 {"login","password"}          -> ActiveUserInformation
//   GET  {APIEndpoint}/v2/modules/{moduleId}/access                                  -> ActiveUserInformation
//   POST {APIEndpoint}/v2/sessions/join              {"ModuleId","ModuleVersion","LaunchToken","Data"} -> JoinSessionResponse
//   POST {APIEndpoint}/v2/sessions/{sessionId}/complete  SessionData plus "ModuleId","Data"          -> any
//   POST {APIEndpoint}/v2/logs                       multipart: form fields and "file"  -> LogSubmissionResponse
// A non-2xx answer is read as a FailureResponse.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaVan.Apex.XAPI;

namespace TallaVan.Apex
{
    public static class ApexSystem
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>Base address of the platform's API; set by the program, no default host.</summary>
        public static string APIEndpoint { get; set; }

        /// <summary>The platform's id for this module (the Builder); 0 until configured.</summary>
        public static int ModuleID { get; set; }

        public static string ModuleVersion { get; set; }

        /// <summary>Null until a login succeeds.</summary>
        public static LoginResponseContent CurrentUser { get; private set; }

        /// <summary>Whether the last module access check granted access.</summary>
        public static bool UserHasAccess { get; private set; }

        /// <summary>The session joined last, 0 when none is open.</summary>
        public static int SessionId { get; private set; }

        public static ApexAPIHandler ApexAPIHandler { get; } = new ApexAPIHandler();

        public static void Login(string username, string password,
            Action<HttpResponseMessage, ActiveUserInformation> onSuccess,
            Action<HttpResponseMessage, FailureResponse> onFailure)
        {
            var body = new JObject { ["login"] = username, ["password"] = password };
            Run(Send<ActiveUserInformation>(HttpMethod.Post, "/v2/auth/login", JsonContent(body), null,
                (response, info) =>
                {
                    CurrentUser = info?.User;
                    UserHasAccess = info != null && info.HasModuleAccess;
                    onSuccess?.Invoke(response, info);
                }, onFailure));
        }

        /// <summary>Asks the platform whether the signed-in user may use the module. False (and no callback) when nobody is signed in.</summary>
        public static bool CheckModuleAccess(int moduleId,
            Action<HttpResponseMessage, ActiveUserInformation> onSuccess,
            Action<HttpResponseMessage, FailureResponse> onFailure)
        {
            if (CurrentUser == null) return false;
            Run(Send<ActiveUserInformation>(HttpMethod.Get, "/v2/modules/" + moduleId + "/access", null, CurrentUser.Token,
                (response, info) =>
                {
                    UserHasAccess = info != null && info.HasModuleAccess;
                    onSuccess?.Invoke(response, info);
                }, onFailure));
            return true;
        }

        public static void JoinSession(string launchToken, Dictionary<string, string> data,
            Action<HttpResponseMessage, JoinSessionResponse> onSuccess,
            Action<HttpResponseMessage, FailureResponse> onFailure)
        {
            var body = new JObject
            {
                ["ModuleId"] = ModuleID,
                ["ModuleVersion"] = ModuleVersion,
                ["LaunchToken"] = launchToken,
                ["Data"] = data == null ? null : JObject.FromObject(data)
            };
            Run(Send<JoinSessionResponse>(HttpMethod.Post, "/v2/sessions/join", JsonContent(body), CurrentUser?.Token,
                (response, joined) =>
                {
                    SessionId = joined?.SessionId ?? 0;
                    onSuccess?.Invoke(response, joined);
                }, onFailure));
        }

        public static void CompleteSession(SessionData sessionData, string launchToken, Dictionary<string, string> data,
            Action<HttpResponseMessage, object> onSuccess,
            Action<HttpResponseMessage, FailureResponse> onFailure)
        {
            if (SessionId <= 0)
            {
                onFailure?.Invoke(null, new FailureResponse { Message = "No platform session is open." });
                return;
            }
            JObject body = JObject.FromObject(sessionData ?? new SessionData());
            body["ModuleId"] = ModuleID;
            body["LaunchToken"] = launchToken;
            body["Data"] = data == null ? null : JObject.FromObject(data);
            Run(Send<JToken>(HttpMethod.Post, "/v2/sessions/" + SessionId + "/complete", JsonContent(body), CurrentUser?.Token,
                (response, answer) =>
                {
                    SessionId = 0;
                    onSuccess?.Invoke(response, answer);
                }, onFailure));
        }

        /// <summary>Lets a request run on; an exception from a callback is logged as Unity logs those of async code.</summary>
        internal static async void Run(Task request)
        {
            try { await request; }
            catch (Exception exception) { UnityEngine.Debug.LogException(exception); }
        }

        internal static HttpContent JsonContent(JToken body) =>
            new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

        /// <summary>
        /// Sends one request to <see cref="APIEndpoint"/> and calls back with the parsed answer. Without an
        /// endpoint, or when the request or the parse fails, the failure callback runs.
        /// </summary>
        internal static async Task Send<T>(HttpMethod method, string route, HttpContent content, string token,
            Action<HttpResponseMessage, T> onSuccess, Action<HttpResponseMessage, FailureResponse> onFailure)
        {
            if (string.IsNullOrWhiteSpace(APIEndpoint))
            {
                onFailure?.Invoke(null, new FailureResponse { Message = "The platform address is not set." });
                return;
            }

            HttpResponseMessage response;
            string text;
            try
            {
                var request = new HttpRequestMessage(method, APIEndpoint.TrimEnd('/') + route) { Content = content };
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                response = await Client.SendAsync(request);
                text = await response.Content.ReadAsStringAsync();
            }
            catch (Exception exception)
            {
                onFailure?.Invoke(null, new FailureResponse { Message = "The platform could not be reached: " + exception.Message, Error = exception.GetType().Name });
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                FailureResponse failure = ParseOrNull<FailureResponse>(text) ?? new FailureResponse();
                failure.HttpCode ??= ((int)response.StatusCode).ToString();
                onFailure?.Invoke(response, failure);
                return;
            }

            T answer;
            try
            {
                answer = string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text);
            }
            catch (JsonException exception)
            {
                onFailure?.Invoke(response, new FailureResponse { HttpCode = ((int)response.StatusCode).ToString(), Message = "The platform's answer could not be read: " + exception.Message });
                return;
            }
            onSuccess?.Invoke(response, answer);
        }

        private static T ParseOrNull<T>(string text) where T : class
        {
            try { return string.IsNullOrWhiteSpace(text) ? null : JsonConvert.DeserializeObject<T>(text); }
            catch (JsonException) { return null; }
        }
    }

    /// <summary>The SDK's direct API calls: <see cref="ApexSystem.ApexAPIHandler"/>.</summary>
    public class ApexAPIHandler
    {
        /// <summary>Uploads a log file with its form fields, as the request's user.</summary>
        public void SubmitLog(LogSubmissionRequest request,
            Action<HttpResponseMessage, LogSubmissionResponse> onSuccess,
            Action<HttpResponseMessage, FailureResponse> onFailure)
        {
            var content = new MultipartFormDataContent();
            if (request.FormFields != null)
                foreach (KeyValuePair<string, string> field in request.FormFields)
                    content.Add(new StringContent(field.Value ?? string.Empty), field.Key);
            var file = new ByteArrayContent(request.FileData ?? Array.Empty<byte>());
            file.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            content.Add(file, "file", request.FileName);
            ApexSystem.Run(ApexSystem.Send(HttpMethod.Post, "/v2/logs", content, request.AuthToken, onSuccess, onFailure));
        }
    }
}
