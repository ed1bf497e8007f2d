using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdeDor.Tests
{
    public class StartTests
    {
        /// <summary>The program's data and content store go to a fresh folder for the test run.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseTemporaryDataFolders()
        {
            string root = Path.Combine(Path.GetTempPath(), "valdedor-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_DATA_DIR", root);
            Environment.SetEnvironmentVariable("CAS_STORE_ROOT", Path.Combine(root, "cas"));
        }

        /// <summary>Runs the program as its start does, typing the device commands into it.</summary>
        internal static (string output, int exitCode) RunProgram(string commands, params string[] args) =>
            RunProgram(null, new Func<string>[] { () => commands }, args);

        /// <summary>
        /// Runs the program with the given environment variables added, typing the commands in parts: each
        /// part is asked for once the ones before it are typed (so a part may wait for what the program
        /// has done by then, e.g. a code the server has sent).
        /// </summary>
        internal static (string output, int exitCode) RunProgram(IDictionary<string, string> environment, IEnumerable<Func<string>> commands, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ValdeDor.exe" : "ValdeDor"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            // A run has a data folder of its own: the log file of the test process stays its own.
            start.Environment["UNITY_DATA_DIR"] = Path.Combine(Path.GetTempPath(), "valdedor-run-" + Guid.NewGuid().ToString("N"));
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> variable in environment)
                    start.Environment[variable.Key] = variable.Value;
            }

            using Process process = Process.Start(start);
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            foreach (Func<string> part in commands)
            {
                process.StandardInput.Write(part());
                process.StandardInput.Flush();
            }

            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60000), "the program did not quit");
            return (output.Result, process.ExitCode);
        }

        [Fact]
        public void StartLoadsLandingWhichRoutesToLoginAndQuits()
        {
            (string output, int exitCode) = RunProgram("screen\nquit\n");

            Assert.StartsWith("scene Login", output);
            Assert.DoesNotContain("quit refused", output);
            Assert.Equal(0, exitCode);
        }
    }
}
