using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TallaVan.Apex;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Utilities;
using ValdeDor.Start;
using ValdeDor.Start.Scenes;
using Xunit;
using static ValdeDor.Tests.BuilderRun;

namespace ValdeDor.Tests
{
    /// <summary>
    /// Tests against the stand-in server, run in-process on a free 127.0.0.1 port with its own folder: the
    /// program's settings are pointed at it as the start does with VALDEDOR_SERVER, and put back afterwards
    /// (the CAS settings asset is loaded once, so it is pointed at each test's server too).
    /// </summary>
    public abstract class ServerRun : IDisposable
    {
        protected readonly string m_Root;
        protected readonly StandInServer.Server m_Server;
        protected readonly List<string> m_Log = new List<string>();
        readonly string[] m_Urls = NetworkManager.URLs;
        readonly string m_Endpoint = ApexSystem.APIEndpoint;
        readonly int m_Module = ApexSystem.ModuleID;

        protected ServerRun(string name)
        {
            m_Root = Path.Combine(Path.GetTempPath(), "valdedor-" + name + "-" + Guid.NewGuid().ToString("N"));
            m_Server = StartServer(Path.Combine(m_Root, "server"), m_Log);
            BuildSettings.Register();
            Program.ConnectServer(m_Server.Url);
            Program.ConnectCas(CasSettings.Instance);
        }

        public void Dispose()
        {
            NetworkManager.URLs = m_Urls;
            ApexSystem.APIEndpoint = m_Endpoint;
            ApexSystem.ModuleID = m_Module;
            m_Server.Dispose();
            try
            {
                Directory.Delete(m_Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Starts the stand-in server in-process on a free 127.0.0.1 port, its log lines gathered.</summary>
        public static StandInServer.Server StartServer(string folder, List<string> log)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new StandInServer.Server(folder, port);
            server.Log += line =>
            {
                lock (log)
                    log.Add(line);
            };
            server.Start();
            return server;
        }

        /// <summary>A verified account made through the server's account routes, with the modules its platform record lists.</summary>
        protected void CreateAccount(string user, string password, params int[] modules)
        {
            using (var client = new HttpClient())
            {
                string Post(string route, params (string, string)[] form) =>
                    client.PostAsync(m_Server.Url + "/Utilities/v2.4/User/" + route + ".php",
                        new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)))).Result.Content.ReadAsStringAsync().Result;

                string name = user.Replace('.', ',');
                Assert.Contains("true", Post("Register", ("username", name), ("password", password)));
                Assert.Contains("true", Post("RegisterSend", ("username", name)));
                string code;
                lock (m_Log)
                    code = m_Log.Select(l => Regex.Match(l, "^verification code for " + Regex.Escape(user) + ": (\\d+)$")).Last(m => m.Success).Groups[1].Value;
                Assert.Contains("true", Post("RegisterVerify", ("username", name), ("authCode", code)));
            }

            if (modules.Length == 0)
                return;
            string record = Directory.GetFiles(Path.Combine(m_Root, "server", "accounts")).Single(f => File.ReadAllText(f).Contains(user));
            JObject account = JObject.Parse(File.ReadAllText(record));
            account["Modules"] = new JArray(modules);
            File.WriteAllText(record, account.ToString());
        }

        /// <summary>A new account (password secret123) signed in by the program's client.</summary>
        protected void SignIn(string user, params int[] modules)
        {
            CreateAccount(user, "secret123", modules);
            NetworkManagerUser.LoginData login = null;
            NetworkManagerUser.Instance.Login(user, "secret123", result => login = result);
            FramesUntil(() => login != null);
            Assert.True(login.isValid, login.message);
        }
    }
}
