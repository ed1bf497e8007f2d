/*
 * Runs the program through StartTests.RunProgram, scripting its screens with text commands and
 * asserting on the output it prints. The program runs against an HTTP account server started per
 * test instance. The constructor starts the server, which collects its log lines into m_Log, and
 * Dispose stops the server and deletes the temporary root. Verification codes are never known in
 * advance: CodeFor polls m_Log for the line the server logs when it would send a code, starting
 * after a log position taken before the request. Accounts can be made directly over HTTP and
 * adjusted by editing the server's account files, so a test can start from a known account state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValdeDor.Tests
{
    /// <summary>
    /// The first scenes from the program's start (Landing, Login, asset server, Builder) against the
    /// stand-in server, run in-process on a free 127.0.0.1 port. Each test has its own server folder and
    /// its own program data folder (PlayerPrefs: the licence acceptance, the remembered user).
    /// </summary>
    public sealed class SignInTests : IDisposable
    {
        /// <summary>
        /// A script snippet that scrolls the agreement by -5000, accepts it, and gives the UI
        /// frames to react. A later run with the same data folder does not show the licence again,
        /// as the first test checks.
        /// </summary>
        const string AcceptLicence =
            "scroll LicenseAgreement/Agreement -5000\nframes 2\nclick LicenseAgreement/Accept\nframes 2\n";

        /// <summary>
        /// A fresh Guid in "N" form, 32 hex digits with no dashes, gives each test instance its own
        /// root folder.
        /// </summary>
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "valdedor-signin-" + Guid.NewGuid().ToString("N"));
        readonly StandInServer.Server m_Server;
        /// <summary>
        /// Handed to the server, which adds its log lines here. Every read in this class locks on
        /// the list.
        /// </summary>
        readonly List<string> m_Log = new List<string>();

        public SignInTests()
        {
            m_Server = ServerRun.StartServer(Path.Combine(m_Root, "server"), m_Log);
        }

        public void Dispose()
        {
            // The server is stopped before the folder it writes to is deleted.
            m_Server.Dispose();
            try
            {
                // An IOException while deleting, for example a file still in use, is swallowed so
                // cleanup does not fail the test. Other exceptions still propagate.
                Directory.Delete(m_Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Runs the program against the server, with the given program data folder, typing the parts in turn.</summary>
        (string output, int exitCode) Run(string dataDir, string[] args, params Func<string>[] parts) =>
            StartTests.RunProgram(new Dictionary<string, string>
            {
                ["VALDEDOR_SERVER"] = m_Server.Url,
                ["UNITY_DATA_DIR"] = dataDir,
                ["CAS_STORE_ROOT"] = Path.Combine(dataDir, "cas")
            }, parts, args);

        /// <summary>
        /// Each name gives a separate program data folder, so runs with different names share no
        /// remembered licence or user.
        /// </summary>
        string DataDir(string name) => Path.Combine(m_Root, name);

        int LogCount()
        {
            // Taken before a request is sent, so that CodeFor only considers lines logged after
            // that point.
            lock (m_Log)
                return m_Log.Count;
        }

        /// <summary>Waits for the code the server would e-mail to the user, written to its log after line <paramref name="from"/>.</summary>
        string CodeFor(string user, int from)
        {
            // Polls up to 300 times with 100 ms sleeps, about 30 seconds in total, before giving
            // up.
            for (int i = 0; i < 300; i++)
            {
                lock (m_Log)
                {
                    // Matches a whole line of the form "verification code for <user>: <digits>".
                    // The user is regex-escaped so the dots in an e-mail match literally, and the
                    // newest matching line wins if several codes were sent.
                    Match match = m_Log.Skip(from).Select(l => Regex.Match(l, "^verification code for " + Regex.Escape(user) + ": (\\d+)$"))
                        .LastOrDefault(m => m.Success);
                    // A failed Match is filtered out by LastOrDefault rather than returned, so
                    // null here means no line matched yet.
                    if (match != null)
                        return match.Groups[1].Value;
                }

                Thread.Sleep(100);
            }

            // On timeout it returns a non-numeric string instead of throwing, and the caller goes
            // on with a code the server never sent.
            return "no-code-sent";
        }

        /// <summary>A verified account, made through the server's account routes as the program would.</summary>
        void CreateAccount(string user, string password)
        {
            // One client serves all three calls, and blocking on .Result keeps Register,
            // RegisterSend and RegisterVerify in order.
            using var client = new HttpClient();
            string Post(string route, params (string, string)[] form)
            {
                var content = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
                // Posts the form-encoded fields to the named .php route under the server's User
                // path and returns the raw reply body.
                return client.PostAsync(m_Server.Url + "/Utilities/v2.4/User/" + route + ".php", content).Result.Content.ReadAsStringAsync().Result;
            }

            // The log position is taken before Register, so the code found is one sent for this
            // registration.
            int from = LogCount();
            // Every call in this sequence sends the username with dots replaced by commas, and
            // each reply must contain "true".
            Assert.Contains("true", Post("Register", ("username", user.Replace('.', ',')), ("password", password)));
            Assert.Contains("true", Post("RegisterSend", ("username", user.Replace('.', ','))));
            Assert.Contains("true", Post("RegisterVerify", ("username", user.Replace('.', ',')), ("authCode", CodeFor(user, from))));
        }

        /// <summary>The server's record of the account lists the module: the platform grants it access.</summary>
        void GrantModule(string user, int module)
        {
            // Finds the one account file whose Username equals the user. Single throws if no file
            // or several files match.
            string file = Directory.GetFiles(Path.Combine(m_Root, "server", "accounts"))
                .Single(f => JObject.Parse(File.ReadAllText(f)).Value<string>("Username") == user);
            JObject account = JObject.Parse(File.ReadAllText(file));
            ((JArray)account["Modules"]).Add(module);
            File.WriteAllText(file, account.ToString());
        }

        /// <summary>
        /// Types both fields, clicks Login, then runs 60 frames before the next command.
        /// </summary>
        static string SignIn(string user, string password) =>
            $"type Login/Username {user}\ntype Login/Password {password}\nclick Login/LoginButton\nframes 60\n";

        [Fact]
        public void LicenceRegisterVerifyAndSignInReachTheAssetServerThenTheBuilder()
        {
            string data = DataDir("program");
            // The log position is taken before the run, so the code typed in the second script
            // part belongs to this registration.
            int from = LogCount();
            (string registered, _) = Run(data, Array.Empty<string>(),
                () => "frames 10\nscreen\n" + AcceptLicence + "click SelectAccountType/AccountLogin\nframes 2\nclick Login/Register\nframes 2\n" +
                      "type Register/Username new.user@example.com\ntype Register/Password secret123\ntype Register/ConfirmPassword secret123\n" +
                      "click Register/RegisterButton\nframes 60\nscreen\n",
                () => $"type VerifyAccount/Code {CodeFor("new.user@example.com", from)}\nsubmit VerifyAccount/Code\nclick VerifyAccount/Verify\nframes 60\nscreen\nquit\n");

            // The first screen the program prints is the Login scene.
            Assert.StartsWith("scene Login", registered);
            Assert.Contains("LoginCanvas/LicenseAgreement/Accept", registered);
            Assert.Contains("Verification code sent successfully.", registered);
            // The code read from the server log, typed in the second script part, takes the run on
            // to the asset server.
            Assert.Contains("scene AssetServer", registered);

            // A second start: the licence stays accepted; signing in leads to the asset server, Continue to the Builder.
            (string signedIn, int exitCode) = Run(data, Array.Empty<string>(),
                () => "frames 10\nscreen\nclick SelectAccountType/AccountLogin\nframes 2\n" + SignIn("new.user@example.com", "secret123") +
                      "screen\nclick AssetServer/Continue\nframes 30\nscreen\nquit\n");

            Assert.StartsWith("scene Login", signedIn);
            // The licence accepted in the first run is kept in the same data folder, so it is not
            // shown again.
            Assert.DoesNotContain("LicenseAgreement", signedIn);
            Assert.Contains("scene AssetServer", signedIn);
            // The asset server screen shows the server's URL.
            Assert.Contains(m_Server.Url, signedIn);
            Assert.Contains("scene Builder", signedIn);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void CommandLineSignInRoutesAsLandingManagerSays()
        {
            CreateAccount("cli@example.com", "secret123");
            // Each run only waits, dumps the screen and quits, so the route is read from the first
            // scene printed.
            const string look = "frames 60\nscreen\nquit\n";

            (string known, _) = Run(DataDir("known"), new[] { "-u", "cli@example.com", "-p", "secret123", "-d", m_Server.Url }, () => look);
            (string unknown, _) = Run(DataDir("unknown"), new[] { "-u", "cli@example.com", "-p", "secret123", "-d", "http://127.0.0.1:1" }, () => look);
            (string refused, _) = Run(DataDir("refused"), new[] { "-U", "cli@example.com", "-P", "wrong-password" }, () => look);

            // A reachable server given with -d leads straight to the Builder. An address the test
            // server does not use stops at the asset server, and -U/-P with a wrong password stays
            // on Login.
            Assert.StartsWith("scene Builder", known);
            Assert.StartsWith("scene AssetServer", unknown);
            Assert.StartsWith("scene Login", refused);
        }

        [Fact]
        public void PasswordRecoveryChangesThePassword()
        {
            CreateAccount("forgetful@example.com", "old-password");
            int from = LogCount();
            (string output, _) = Run(DataDir("program"), Array.Empty<string>(),
                () => "frames 10\n" + AcceptLicence + "click SelectAccountType/AccountLogin\nframes 2\nclick Login/ForgotPassword\nframes 2\n" +
                      "type PasswordRecovery/Email Forgetful@example.com\nsubmit PasswordRecovery/Email\nclick PasswordRecovery/SendEmail\nframes 60\nscreen\n",
                () => $"type VerifyCode/Code {CodeFor("forgetful@example.com", from)}\nsubmit VerifyCode/Code\nclick VerifyCode/VerifyCodeButton\nframes 60\n" +
                      "type NewPassword/Password new-password\ntype NewPassword/ConfirmPassword new-password\nclick NewPassword/ResetPassword\nframes 60\nscreen\n" +
                      SignIn("forgetful@example.com", "old-password") + "screen\n" + SignIn("forgetful@example.com", "new-password") + "screen\nquit\n");

            // The recovery request typed the e-mail with a capital first letter, while the code is
            // looked up under the lower-case form. The test therefore expects the server to match
            // the account regardless of case.
            Assert.Contains("Recovery email sent successfully.", output);
            // After the reset the old password is refused and the new one reaches the asset
            // server.
            Assert.Contains("Invalid username or password.", output);
            Assert.Contains("scene AssetServer", output);
        }

        [Fact]
        public void QuittingCompletesThePlatformSession()
        {
            CreateAccount("member@example.com", "secret123");
            // Module 1 is written into the account file before the program starts.
            GrantModule("member@example.com", 1);
            (string output, int exitCode) = Run(DataDir("program"), Array.Empty<string>(),
                () => "frames 10\n" + AcceptLicence + "click SelectAccountType/AccountLogin\nframes 2\n" + SignIn("member@example.com", "secret123") +
                      "click AssetServer/Continue\nframes 30\nscreen\nquit\n");

            Assert.Contains("scene Builder", output);
            Assert.DoesNotContain("quit refused", output);
            Assert.Equal(0, exitCode);
            // The server log must contain a session line ending " of <user> completed", and m_Log
            // is locked while it is scanned.
            lock (m_Log)
                Assert.Contains(m_Log, line => line.StartsWith("session ") && line.Contains(" of member@example.com completed"));
        }

        [Fact]
        public void RefusalsShowTheMessagesTheCodeGives()
        {
            CreateAccount("known@example.com", "secret123");
            (string output, _) = Run(DataDir("program"), Array.Empty<string>(),
                () => "frames 10\n" + AcceptLicence +
                      "click SelectAccountType/Guest\nframes 5\nscreen\n" +
                      "click Login/LoginButton\nframes 2\nscreen\n" +
                      SignIn("known@example.com", "wrong-password") + "screen\n" +
                      "click Login/Register\nframes 2\ntype Register/Username short@example.com\ntype Register/Password abc\n" +
                      "type Register/ConfirmPassword abc\nclick Register/RegisterButton\nframes 60\nscreen\n" +
                      "type Register/Password secret123\ntype Register/ConfirmPassword secret123\nclick Register/RegisterButton\nframes 60\n" +
                      "type VerifyAccount/Code 000000\nsubmit VerifyAccount/Code\nclick VerifyAccount/Verify\nframes 60\nscreen\n" +
                      "click VerifyAccount/ReturnToLogin\nframes 2\nclick Login/ForgotPassword\nframes 2\n" +
                      "type PasswordRecovery/Email nobody@example.com\nsubmit PasswordRecovery/Email\nclick PasswordRecovery/SendEmail\nframes 60\nscreen\nquit\n");

            // Each message comes from a separate attempt in the same run: guest login, empty
            // fields, a wrong password, a short password, a wrong code, and an unknown e-mail for
            // recovery.
            Assert.Contains("Guest login is currently unavailable. Please sign in with your Obderex Platform account.", output);
            Assert.Contains("Please enter your username and password.", output);
            Assert.Contains("Invalid username or password.", output);
            Assert.Contains("The password must be at least 8 characters long.", output);
            Assert.Contains("The verification code is not valid.", output);
            Assert.Contains("No account is registered under this e-mail.", output);
            // None of the attempts gets signed in.
            Assert.DoesNotContain("scene AssetServer", output);
        }
    }
}
