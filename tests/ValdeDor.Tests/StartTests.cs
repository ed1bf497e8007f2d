using System;
using System.Diagnostics;
using System.IO;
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
        internal static (string output, int exitCode) RunProgram(string commands, params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "ValdeDor.exe" : "ValdeDor"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            process.StandardInput.Write(commands);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "the program did not quit");
            return (output, process.ExitCode);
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
