// Stand-in for the game's servers (not available here): one plain HTTP server on 127.0.0.1 that keeps
// accounts and files in a folder. It serves the routes the code calls: the /Utilities/v2.4/User/*.php
// account routes (the verification codes it would e-mail are written to its log), and the platform's
// sign-in, module access, sessions and log upload (the Apex routes; POST /v2/logs keeps the form's file as
// logs/{user}/{its file name} and answers with that location). It refuses what it has no record of:
// module access is granted only where an account's record lists the module.
//
// Content, from files in its folder (authorization by the sign-in token: the form field authToken on the
// /Utilities routes, the Bearer header elsewhere):
//   /Utilities/v2.4/Asset/{GetDefault,GetSize,GetHash,GetFile,SetFile}.php   assets/{Release|Debug}/{shareCode},
//                                                         defaults/{type}.txt (one share code a line)
//   /Utilities/v2.4/AssetPack/{ListPacks,GetSize,GetFile,GetVersion}.php     packs/{name}.zip
//   /Utilities/v2.4/Support/GetHelpData.php                support/help.json ([{title,linkImg,linkVid,content}]);
//                                                         GET /support/{file} serves the cards' images and videos
//   GET  /v2/bonfire/cas/signed-prefix[?moduleId=|?orgId=]  a signed prefix (a grant in the query string) for
//                                                         the module, the account's organisation or the public store
//   POST /v2/bonfire/cas/upload   moduleId|orgId, targetPath, file   -> cdn/{modules/N|orgs/N}/{targetPath}
//   GET|HEAD /{orgs|modules|public}/...?grant=            the content CDN (cdn/...), with a grant for the path
//   /localization/...                                     the translation service: auth/login, auth/check,
//                                                         module/languages/{moduleId}, assets/ (list, upload),
//                                                         files/... (download links, with a grant)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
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
        public int OrgId;
    }

    /// <summary>A body that is not JSON: a file's bytes.</summary>
    sealed class Content
    {
        public byte[] Bytes;
        public string Type;
    }

    /// <summary>A posted form: its text fields and its files.</summary>
    sealed class Form
    {
        public NameValueCollection Fields = new NameValueCollection();
        public Dictionary<string, (string Name, string Type, byte[] Data)> Files = new Dictionary<string, (string, string, byte[])>();
    }

    /// <summary>One entry of a module's translations: localization/{moduleId}/index.json.</summary>
    sealed class Translation
    {
        public string name;
        public string type;
        public string languageCode;
        public string status;
        public string contentType;
        public int version;
    }

    public sealed class Server : IDisposable
    {
        readonly HttpListener m_Listener = new HttpListener();
        readonly string m_Folder;
        readonly Dictionary<string, string> m_Tokens = new Dictionary<string, string>();
        readonly Dictionary<string, (string Scope, long Expiration)> m_Grants = new Dictionary<string, (string, long)>();
        int m_NextSession = 1;

        const int MinPasswordLength = 8;
        const int GrantSeconds = 3600;
        const string NoHash = "00000000000000000000000000000000";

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

            var content = answer.body as Content ?? new Content
            {
                Bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer.body)),
                Type = "application/json"
            };
            context.Response.StatusCode = answer.status;
            context.Response.ContentType = content.Type;
            context.Response.ContentLength64 = content.Bytes.Length;
            if (context.Request.HttpMethod != "HEAD")
                context.Response.OutputStream.Write(content.Bytes, 0, content.Bytes.Length);
            context.Response.Close();
        }

        (int, object) Route(HttpListenerRequest request, string path)
        {
            string[] parts = path.Trim('/').Split('/');
            if (path.StartsWith("/Utilities/v2.4/User/"))
                return (200, UserRoute(Path.GetFileNameWithoutExtension(path), ReadForm(request).Fields));
            if (path.StartsWith("/Utilities/v2.4/") && parts.Length == 4)
                return ContentRoute(request, parts[2], Path.GetFileNameWithoutExtension(path), ReadForm(request));
            if (path == "/v2/auth/login")
                return SignIn(ReadJson(request));
            if (path == "/localization/auth/login")
                return TranslationSignIn(ReadJson(request));
            if (parts[0] is "orgs" or "modules" or "public" || path.StartsWith("/localization/files/"))
                return Signed(request, path);
            if (parts[0] == "support" && parts.Length == 2)
                return Stored(Path.Combine(m_Folder, "support"), parts[1]);
            string user = UserOf(request.Headers["Authorization"] is string auth && auth.StartsWith("Bearer ") ? auth.Substring(7) : null);
            if (user == null)
                return (401, Failure(401, "Not signed in.", "unauthorized"));
            Account account = Load(user);
            if (parts[0] == "localization")
                return TranslationRoute(request, user, parts);
            if (path == "/v2/bonfire/cas/signed-prefix")
                return SignedPrefix(request, account);
            if (path == "/v2/bonfire/cas/upload")
                return CasUpload(ReadForm(request), account);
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
                return SaveLog(ReadForm(request), user);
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
                    // Each account is its own organisation until its record says otherwise.
                    int org = Directory.GetFiles(Path.Combine(m_Folder, "accounts")).Length + 1;
                    Save(new Account { Username = username, PasswordHash = Hash(form["password"]), OrgId = org });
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
            return (200, UserInformation(account, NewToken(username), null));
        }

        string NewToken(string username)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            m_Tokens[token] = username;
            return token;
        }

        string UserOf(string token) => !string.IsNullOrEmpty(token) && m_Tokens.TryGetValue(token, out string name) ? name : null;

        static object UserInformation(Account account, string token, int? module) => new
        {
            User = new { First = account.Username, Last = "", Token = token, OrgId = account.OrgId },
            HasModuleAccess = module.HasValue && account.Modules.Contains(module.Value)
        };

        /// <summary>An uploaded log (the form's file), kept under the account as logs/{user}/{its file name}.</summary>
        (int, object) SaveLog(Form form, string user)
        {
            if (!form.Files.TryGetValue("file", out var upload) || !IsSafeName(upload.Name))
                return (400, Failure(400, "A log file is required.", "bad_request"));
            string location = "logs/" + user + "/" + upload.Name;
            Directory.CreateDirectory(Path.Combine(m_Folder, "logs", user));
            File.WriteAllBytes(Path.Combine(m_Folder, location), upload.Data);
            Log($"log of {user} (module {form.Fields["moduleId"]}): {location}");
            return (200, new { Location = location });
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

        static Form ReadForm(HttpListenerRequest request)
        {
            using var buffer = new MemoryStream();
            request.InputStream.CopyTo(buffer);
            byte[] body = buffer.ToArray();
            if (request.ContentType?.StartsWith("multipart/form-data") == true)
                return ReadMultipart(body, request.ContentType);
            return new Form { Fields = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)) };
        }

        /// <summary>
        /// WWWForm posts its fields as multipart when a binary field is present, as HttpClient's
        /// MultipartFormDataContent does: text fields and files (their name, type and bytes).
        /// </summary>
        static Form ReadMultipart(byte[] body, string contentType)
        {
            var form = new Form();
            byte[] boundary = Encoding.ASCII.GetBytes("--" + contentType.Split("boundary=")[1].Split(';')[0].Trim().Trim('"'));
            byte[] blank = Encoding.ASCII.GetBytes("\r\n\r\n");
            int at = IndexOf(body, boundary, 0);
            while (at >= 0)
            {
                int start = at + boundary.Length;
                int next = IndexOf(body, boundary, start);
                if (next < 0)
                    break;
                int split = IndexOf(body, blank, start);
                if (split > 0 && split < next)
                {
                    string headers = Encoding.UTF8.GetString(body, start, split - start);
                    string name = Parameter(headers, "name");
                    string fileName = Parameter(headers, "filename");
                    byte[] data = body[(split + 4)..Math.Max(split + 4, next - 2)];
                    if (name != null && fileName != null)
                    {
                        Match type = Regex.Match(headers, @"Content-Type:\s*([^\r\n;]+)", RegexOptions.IgnoreCase);
                        form.Files[name] = (fileName, type.Success ? type.Groups[1].Value.Trim() : "application/octet-stream", data);
                    }
                    else if (name != null)
                        form.Fields[name] = Encoding.UTF8.GetString(data);
                }

                at = next;
            }

            return form;
        }

        static string Parameter(string headers, string name)
        {
            Match match = Regex.Match(headers, @";\s*" + name + @"=(""([^""]*)""|[^;\r\n]*)", RegexOptions.IgnoreCase);
            return !match.Success ? null : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value.Trim();
        }

        static int IndexOf(byte[] data, byte[] part, int from)
        {
            for (int i = from; i <= data.Length - part.Length; i++)
            {
                if (data.AsSpan(i, part.Length).SequenceEqual(part))
                    return i;
            }

            return -1;
        }

        #region content

        /// <summary>The /Utilities/v2.4/{Asset,AssetPack,Support}/*.php routes; the form's authToken is the sign-in token.</summary>
        (int, object) ContentRoute(HttpListenerRequest request, string area, string endpoint, Form form)
        {
            bool isFile = endpoint == "GetFile";
            if (UserOf(form.Fields["authToken"]) == null)
                return isFile ? (401, Failure(401, "Not signed in.", "unauthorized")) : (200, Result(false, "Not signed in."));
            switch (area + "/" + endpoint)
            {
                case "Asset/GetDefault":
                {
                    string type = form.Fields["type"];
                    string file = IsSafeName(type) ? Path.Combine(m_Folder, "defaults", type + ".txt") : null;
                    string[] codes = file != null && File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToArray() : Array.Empty<string>();
                    return (200, new { isValid = true, message = "", data = string.Join(";", codes) });
                }
                case "Asset/GetSize":
                {
                    string file = AssetFile(form);
                    return File.Exists(file)
                        ? (200, new { isValid = true, message = "", size = new FileInfo(file).Length })
                        : (200, new { isValid = false, message = "No such asset.", size = -1L });
                }
                case "Asset/GetHash":
                {
                    // An asset the server does not hold answers the hash of nothing.
                    string file = AssetFile(form);
                    return (200, new { isValid = file != null, message = file == null ? "No such asset." : "", hash = File.Exists(file) ? Md5(file) : NoHash });
                }
                case "Asset/GetFile":
                    return Stored(AssetFile(form));
                case "Asset/SetFile":
                {
                    string file = AssetFile(form);
                    if (file == null || !form.Files.TryGetValue("file", out var upload))
                        return (200, new { isValid = false, message = "A file, a share code and a target are required.", version = 0, location = "" });
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, upload.Data);
                    string location = Path.GetRelativePath(m_Folder, file).Replace('\\', '/');
                    return (200, new { isValid = true, message = "Asset uploaded.", version = NextVersion(location), location });
                }
                case "AssetPack/ListPacks":
                {
                    string folder = Path.Combine(m_Folder, "packs");
                    string[] names = Directory.Exists(folder)
                        ? Directory.GetFiles(folder, "*.zip").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToArray()
                        : Array.Empty<string>();
                    return (200, new { isValid = true, message = "", names });
                }
                case "AssetPack/GetSize":
                {
                    string file = PackFile(form);
                    return File.Exists(file)
                        ? (200, new { isValid = true, message = "", size = new FileInfo(file).Length })
                        : (200, new { isValid = false, message = "No such asset pack.", size = -1L });
                }
                case "AssetPack/GetFile":
                    return Stored(PackFile(form));
                case "AssetPack/GetVersion":
                {
                    // The pack's version is the time its file was last written, to the second.
                    string file = PackFile(form);
                    if (!File.Exists(file))
                        return (200, new { isValid = false, message = "No such asset pack.", version = "" });
                    DateTime written = File.GetLastWriteTimeUtc(file);
                    return (200, new { isValid = true, message = "", version = written.AddTicks(-(written.Ticks % TimeSpan.TicksPerSecond)).ToString("yyyy-MM-ddTHH:mm:ssZ") });
                }
                case "Support/GetHelpData":
                {
                    string file = Path.Combine(m_Folder, "support", "help.json");
                    JArray cards = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
                    // Links to files kept beside help.json are served from /support/.
                    foreach (JToken card in cards)
                    {
                        foreach (string link in new[] { "linkImg", "linkVid" })
                        {
                            string value = card.Value<string>(link);
                            if (!string.IsNullOrEmpty(value) && !Uri.IsWellFormedUriString(value, UriKind.Absolute))
                                card[link] = Base(request) + "/support/" + Uri.EscapeDataString(value);
                        }
                    }

                    return (200, new { isValid = true, message = "", data = cards });
                }
                default:
                    return isFile ? (404, Failure(404, "No such route.", "not_found")) : (200, Result(false, $"Unknown endpoint {endpoint}."));
            }
        }

        string AssetFile(Form form)
        {
            string target = form.Fields["target"], shareCode = form.Fields["shareCode"];
            return target is "Release" or "Debug" && IsSafeName(shareCode) ? Path.Combine(m_Folder, "assets", target, shareCode) : null;
        }

        string PackFile(Form form) => IsSafeName(form.Fields["name"]) ? Path.Combine(m_Folder, "packs", form.Fields["name"] + ".zip") : null;

        /// <summary>A file of the folder as the answer; 404 when there is none.</summary>
        (int, object) Stored(string file)
        {
            if (file == null || !File.Exists(file))
                return (404, Failure(404, "No such file.", "not_found"));
            return (200, new Content { Bytes = File.ReadAllBytes(file), Type = ContentType(file) });
        }

        (int, object) Stored(string folder, string name) => Stored(IsSafeName(name) ? Path.Combine(folder, name) : null);

        static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".json" => "application/json",
            ".txt" => "text/plain",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".mp4" => "video/mp4",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".mp3" => "audio/mpeg",
            ".zip" => "application/zip",
            _ => "application/octet-stream"
        };

        int NextVersion(string location)
        {
            string file = Path.Combine(m_Folder, "versions", location);
            int version = File.Exists(file) && int.TryParse(File.ReadAllText(file), out int v) ? v + 1 : 1;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, version.ToString());
            return version;
        }

        static string Md5(string file) => Convert.ToHexString(MD5.HashData(File.ReadAllBytes(file))).ToLowerInvariant();

        static bool IsSafeName(string name) =>
            !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0;

        static bool IsSafePath(string path) => !string.IsNullOrEmpty(path) && path.Split('/').All(IsSafeName);

        static string Base(HttpListenerRequest request) => request.Url.GetLeftPart(UriPartial.Authority);

        #endregion

        #region CAS

        /// <summary>
        /// A signed prefix: for a module the account may use, for the account's organisation, or (no
        /// query) for the public store. The query string holds a grant the CDN checks.
        /// </summary>
        (int, object) SignedPrefix(HttpListenerRequest request, Account account)
        {
            string scope;
            if (request.QueryString["moduleId"] is string module)
            {
                if (!int.TryParse(module, out int id) || !account.Modules.Contains(id))
                    return (403, Failure(403, "No access to this module.", "forbidden"));
                scope = "modules/" + id + "/";
            }
            else if (request.QueryString["orgId"] is string org)
            {
                if (!int.TryParse(org, out int id) || id <= 0 || id != account.OrgId)
                    return (403, Failure(403, "Not a member of this organization.", "forbidden"));
                scope = "orgs/" + id + "/";
            }
            else
                scope = "public/";

            (string grant, long expiration) = Grant(scope);
            return (200, new { prefix = Base(request) + "/" + scope, queryString = "grant=" + grant, expiration, message = "" });
        }

        (string, long) Grant(string scope)
        {
            string grant = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            long expiration = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + GrantSeconds;
            m_Grants[grant] = (scope, expiration);
            return (grant, expiration);
        }

        /// <summary>A blob stored under a module or the account's organisation; an organisation's blob is stored once.</summary>
        (int, object) CasUpload(Form form, Account account)
        {
            string targetPath = form.Fields["targetPath"];
            if (!IsSafePath(targetPath) || !form.Files.TryGetValue("file", out var upload))
                return (400, Failure(400, "A file and a valid target path are required.", "bad_request"));
            string scope;
            if (form.Fields["moduleId"] is string module)
            {
                if (!int.TryParse(module, out int id) || !account.Modules.Contains(id))
                    return (403, Failure(403, "No access to this module.", "forbidden"));
                scope = "modules/" + id;
            }
            else if (form.Fields["orgId"] is string org)
            {
                if (!int.TryParse(org, out int id) || id <= 0 || id != account.OrgId)
                    return (403, Failure(403, "Not a member of this organization.", "forbidden"));
                scope = "orgs/" + id;
            }
            else
                return (400, Failure(400, "A module or an organization is required.", "bad_request"));

            string location = scope + "/" + targetPath;
            string file = Path.Combine(m_Folder, "cdn", location);
            if (scope.StartsWith("orgs/") && File.Exists(file))
                return (409, new { message = "The CAS blob already exists.", location });
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, upload.Data);
            return (200, new { version = NextVersion(location), message = "Asset uploaded.", location });
        }

        /// <summary>The CDN and the translation downloads: a file under a grant's scope, while the grant lasts.</summary>
        (int, object) Signed(HttpListenerRequest request, string path)
        {
            string relative = path.TrimStart('/');
            if (request.QueryString["grant"] is not string grant || !m_Grants.TryGetValue(grant, out var granted) ||
                granted.Expiration <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() || !relative.StartsWith(granted.Scope, StringComparison.Ordinal))
                return (403, Failure(403, "The signature is missing, expired or not for this path.", "forbidden"));
            if (!IsSafePath(relative))
                return (404, Failure(404, "No such file.", "not_found"));
            if (relative.StartsWith("localization/files/"))
                return TranslationFile(relative.Split('/'));
            return Stored(Path.Combine(m_Folder, "cdn", relative));
        }

        #endregion

        #region localization

        (int, object) TranslationSignIn(JObject body)
        {
            string username = body.Value<string>("username")?.Trim().ToLowerInvariant();
            Account account = string.IsNullOrEmpty(username) ? null : Load(username);
            if (account == null || account.PasswordHash != Hash(body.Value<string>("password")) || !account.Verified)
                return (401, Failure(401, "Invalid username or password.", "invalid_credentials"));
            return (200, new { token = NewToken(username) });
        }

        /// <summary>The translation service, for a signed-in user: the token check, a module's languages, its assets.</summary>
        (int, object) TranslationRoute(HttpListenerRequest request, string user, string[] parts)
        {
            string route = string.Join("/", parts.Skip(1));
            if (route == "auth/check")
                return (200, new { username = user });
            if (parts.Length == 4 && parts[1] == "module" && parts[2] == "languages")
            {
                List<Translation> index = Translations(parts[3]);
                if (index.Count == 0)
                    return (404, Failure(404, "No translations for this module.", "not_found"));
                string namesFile = Path.Combine(m_Folder, "localization", "languages.json");
                var names = File.Exists(namesFile)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(namesFile))
                    : new Dictionary<string, string>();
                var statuses = index.GroupBy(t => t.status).Select(g => new
                {
                    status = g.Key,
                    languages = g.Select(t => t.languageCode).Distinct().OrderBy(c => c, StringComparer.Ordinal)
                        .Select(c => new { languageCode = c, displayName = names.TryGetValue(c, out string n) ? n : c })
                });
                return (200, new { statuses });
            }

            if (route == "assets" && request.HttpMethod == "POST")
                return TranslationUpload(ReadForm(request));
            if (route == "assets")
            {
                NameValueCollection query = request.QueryString;
                string module = query["moduleId"];
                var assets = Translations(module)
                    .Where(t => (query["name"] == null || t.name == query["name"]) && (query["status"] == null || t.status == query["status"]) &&
                                (query["languageCode"] == null || t.languageCode == query["languageCode"]))
                    .Select(t =>
                    {
                        string file = $"localization/files/{module}/{t.status}/{t.languageCode}/{t.name}";
                        (string grant, _) = Grant(file);
                        return new { t.name, t.type, t.languageCode, t.status, t.version, downloadLink = Base(request) + "/" + file + "?grant=" + grant };
                    }).ToArray();
                return (200, new { assets });
            }

            return (404, Failure(404, "No such route.", "not_found"));
        }

        (int, object) TranslationUpload(Form form)
        {
            NameValueCollection f = form.Fields;
            if (!IsSafeName(f["moduleId"]) || !IsSafeName(f["name"]) || !IsSafeName(f["status"]) || !IsSafeName(f["languageCode"]) ||
                !form.Files.TryGetValue("file", out var upload))
                return (400, Failure(400, "moduleId, name, status, languageCode and a file are required.", "bad_request"));
            List<Translation> index = Translations(f["moduleId"]);
            Translation entry = index.FirstOrDefault(t => t.name == f["name"] && t.status == f["status"] && t.languageCode == f["languageCode"]);
            if (entry == null)
                index.Add(entry = new Translation { name = f["name"], status = f["status"], languageCode = f["languageCode"] });
            entry.type = f["type"];
            entry.contentType = upload.Type;
            entry.version++;
            string file = Path.Combine(m_Folder, "localization", f["moduleId"], entry.status, entry.languageCode, entry.name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, upload.Data);
            File.WriteAllText(Path.Combine(m_Folder, "localization", f["moduleId"], "index.json"), JsonConvert.SerializeObject(index, Formatting.Indented));
            return (201, new { entry.name, entry.version });
        }

        (int, object) TranslationFile(string[] parts)
        {
            // localization/files/{moduleId}/{status}/{languageCode}/{name}
            if (parts.Length != 6)
                return (404, Failure(404, "No such file.", "not_found"));
            Translation entry = Translations(parts[2]).FirstOrDefault(t => t.status == parts[3] && t.languageCode == parts[4] && t.name == parts[5]);
            string file = Path.Combine(m_Folder, "localization", parts[2], parts[3], parts[4], parts[5]);
            if (entry == null || !File.Exists(file))
                return (404, Failure(404, "No such file.", "not_found"));
            return (200, new Content { Bytes = File.ReadAllBytes(file), Type = entry.contentType ?? "application/octet-stream" });
        }

        List<Translation> Translations(string module)
        {
            string file = IsSafeName(module) ? Path.Combine(m_Folder, "localization", module, "index.json") : null;
            return file != null && File.Exists(file)
                ? JsonConvert.DeserializeObject<List<Translation>>(File.ReadAllText(file))
                : new List<Translation>();
        }

        #endregion
    }
}
