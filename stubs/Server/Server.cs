// Stand-in for the game's servers (not available here): one plain HTTP server on 127.0.0.1 that keeps
// accounts and files in a folder. It serves the routes the code calls: the /Utilities/v2.4/User/*.php
// account routes (the verification codes it would e-mail are written to its log), and the platform's
// sign-in, module access, sessions and log upload (the Apex routes). It refuses what it has no record of:
// module access is granted only where an account's record lists the module.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    public sealed class Account
    {
        public string Username;
        public string PasswordHash;
        public bool Verified;
        public string Code;
        public List<int> Modules = new List<int>();
    }

    public sealed class Server : IDisposable
    {
        readonly HttpListener m_Listener = new HttpListener();
        readonly string m_Folder;
        readonly Dictionary<string, string> m_Tokens = new Dictionary<string, string>();
        int m_NextSession = 1;

        const int MinPasswordLength = 8;

        public string Url { get; }

        /// <summary>Written for what the server would e-mail or keep in its own log.</summary>
        public event Action<string> Log = Console.WriteLine;

        public Server(string folder, int port)
        {
            m_Folder = folder;
            Directory.CreateDirectory(Path.Combine(folder, "accounts"));
            Url = $"http://127.0.0.1:{port}";
            m_Listener.Prefixes.Add(Url + "/");
        }

        public static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("STANDIN_DATA") ?? "standin-data";
            int port = args.Length > 1 ? int.Parse(args[1]) : 8787;
            using var server = new Server(folder, port);
            server.Start();
            Console.WriteLine($"stand-in server on {server.Url}, data in {Path.GetFullPath(folder)}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_Listener.Start();
            Task.Run(async () =>
            {
                while (m_Listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await m_Listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose() => m_Listener.Close();

        void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            (int status, object body) answer;
            try
            {
                lock (m_Folder)
                    answer = Route(context.Request, path);
            }
            catch (Exception e)
            {
                answer = (500, Failure(500, e.Message, "server_error"));
            }

            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer.body));
            context.Response.StatusCode = answer.status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        (int, object) Route(HttpListenerRequest request, string path)
        {
            if (path.StartsWith("/Utilities/v2.4/User/"))
                return (200, UserRoute(Path.GetFileNameWithoutExtension(path), ReadForm(request)));
            if (path == "/v2/auth/login")
                return SignIn(ReadJson(request));
            string user = request.Headers["Authorization"] is string auth && auth.StartsWith("Bearer ") &&
                          m_Tokens.TryGetValue(auth.Substring(7), out string name) ? name : null;
            if (user == null)
                return (401, Failure(401, "Not signed in.", "unauthorized"));
            Account account = Load(user);
            string[] parts = path.Trim('/').Split('/');
            if (parts.Length == 4 && parts[1] == "modules" && parts[3] == "access")
                return (200, UserInformation(account, request.Headers["Authorization"].Substring(7), int.Parse(parts[2])));
            if (path == "/v2/sessions/join")
            {
                int module = ReadJson(request).Value<int>("ModuleId");
                return account.Modules.Contains(module)
                    ? (200, new { SessionId = m_NextSession++ })
                    : (403, Failure(403, "No access to this module.", "forbidden"));
            }

            if (parts.Length == 4 && parts[1] == "sessions" && parts[3] == "complete")
            {
                Log($"session {parts[2]} of {user} completed: {ReadBody(request)}");
                return (200, new { });
            }

            if (path == "/v2/logs")
                return (200, new { Location = SaveLog(request, user) });
            return (404, Failure(404, "No such route.", "not_found"));
        }

        /// <summary>The account routes: register, send and check a verification code, reset the password in three steps.</summary>
        object UserRoute(string endpoint, NameValueCollection form)
        {
            // The client sends e-mail addresses with '.' written as ','; accounts are kept under the address.
            string username = form["username"]?.Trim().ToLowerInvariant().Replace(',', '.');
            Account account = string.IsNullOrEmpty(username) ? null : Load(username);
            switch (endpoint)
            {
                case "Register":
                    if (account != null)
                        return Result(false, "An account with this e-mail already exists.");
                    if ((form["password"] ?? "").Length < MinPasswordLength)
                        return Result(false, $"The password must be at least {MinPasswordLength} characters long.");
                    Save(new Account { Username = username, PasswordHash = Hash(form["password"]) });
                    return Result(true, "");
                case "RegisterSend":
                case "ResetPassword":
                    if (account == null)
                        return Result(false, "No account is registered under this e-mail.");
                    account.Code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                    Save(account);
                    Log($"verification code for {username}: {account.Code}");
                    return Result(true, "");
                case "RegisterVerify":
                case "ResetPasswordVerify":
                    if (account == null || account.Code == null || account.Code != form["authCode"]?.Trim())
                        return Result(false, "The verification code is not valid.");
                    if (endpoint == "RegisterVerify")
                    {
                        account.Verified = true;
                        account.Code = null;
                        Save(account);
                    }

                    return Result(true, "");
                case "ResetPasswordUpdate":
                    if (account == null || account.Code == null || account.Code != form["authCode"]?.Trim())
                        return Result(false, "The verification code is not valid.");
                    if ((form["password"] ?? "").Length < MinPasswordLength)
                        return Result(false, $"The password must be at least {MinPasswordLength} characters long.");
                    account.PasswordHash = Hash(form["password"]);
                    account.Code = null;
                    Save(account);
                    return Result(true, "");
                default:
                    return Result(false, $"Unknown endpoint {endpoint}.");
            }
        }

        (int, object) SignIn(JObject body)
        {
            string username = body.Value<string>("login")?.Trim().ToLowerInvariant();
            Account account = string.IsNullOrEmpty(username) ? null : Load(username);
            if (account == null || account.PasswordHash != Hash(body.Value<string>("password")))
                return (401, Failure(401, "Invalid username or password.", "invalid_credentials"));
            if (!account.Verified)
                return (403, Failure(403, "This account has not been verified.", "unverified"));
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            m_Tokens[token] = username;
            return (200, UserInformation(account, token, null));
        }

        static object UserInformation(Account account, string token, int? module) => new
        {
            User = new { First = account.Username, Last = "", Token = token, OrgId = 0 },
            HasModuleAccess = module.HasValue && account.Modules.Contains(module.Value)
        };

        string SaveLog(HttpListenerRequest request, string user)
        {
            string folder = Path.Combine(m_Folder, "logs");
            Directory.CreateDirectory(folder);
            string name = $"{user}-{DateTime.UtcNow:yyyyMMddHHmmss}-{m_NextSession++}.log";
            using (FileStream file = File.Create(Path.Combine(folder, name)))
                request.InputStream.CopyTo(file);
            return "logs/" + name;
        }

        static object Result(bool valid, string message) => new { isValid = valid, message };

        static object Failure(int code, string message, string error) => new { HttpCode = code.ToString(), Message = message, Error = error };

        static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));

        string AccountPath(string username) =>
            Path.Combine(m_Folder, "accounts", Convert.ToHexString(Encoding.UTF8.GetBytes(username)) + ".json");

        Account Load(string username) =>
            File.Exists(AccountPath(username)) ? JsonConvert.DeserializeObject<Account>(File.ReadAllText(AccountPath(username))) : null;

        void Save(Account account) => File.WriteAllText(AccountPath(account.Username), JsonConvert.SerializeObject(account, Formatting.Indented));

        static string ReadBody(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
            return reader.ReadToEnd();
        }

        static JObject ReadJson(HttpListenerRequest request)
        {
            string body = ReadBody(request);
            return string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        }

        static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            string body = ReadBody(request);
            if (request.ContentType?.StartsWith("multipart/form-data") == true)
                return ReadMultipart(body, request.ContentType);
            return HttpUtility.ParseQueryString(body);
        }

        /// <summary>WWWForm posts text fields as multipart when a binary field is present; only text fields are read.</summary>
        static NameValueCollection ReadMultipart(string body, string contentType)
        {
            var form = new NameValueCollection();
            string boundary = "--" + contentType.Split("boundary=")[1].Trim('"');
            foreach (string part in body.Split(boundary))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                int nameAt = part.IndexOf("name=\"", StringComparison.Ordinal);
                if (split < 0 || nameAt < 0)
                    continue;
                string name = part.Substring(nameAt + 6, part.IndexOf('"', nameAt + 6) - nameAt - 6);
                form[name] = part.Substring(split + 4).TrimEnd('\r', '\n', '-');
            }

            return form;
        }
    }
}
