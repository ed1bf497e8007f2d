// The start: plays the Unity player's part (Unity, the host, is not here). It registers the build's
// scenes and Resources, runs the load hooks, loads scene 0, runs frames, and reads the device's
// commands from standard input until quit or the end of input.
using System;
using TallaVan.Apex;
using UnityEngine.Host;
using ValdeDor.Common.Utilities;
using ValdeDor.Start.Scenes;

namespace ValdeDor.Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CAS_STORE_ROOT")))
                Environment.SetEnvironmentVariable("CAS_STORE_ROOT", System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "cas"));
            ConnectServer(Environment.GetEnvironmentVariable("VALDEDOR_SERVER"));
            BuildSettings.Register();
            Player.Boot(typeof(Program).Assembly);
            Player.Frame();
            Device.Run(Console.In, Console.Out);
            return 0;
        }

        /// <summary>
        /// Points the settings the code already has at the server (the stand-in in stubs/Server) and
        /// sets the module id the platform SDK's configuration would hold.
        /// </summary>
        public static void ConnectServer(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;
            NetworkManager.URLs = new[] { url };
            ApexSystem.APIEndpoint = url;
            ApexSystem.ModuleID = int.TryParse(Environment.GetEnvironmentVariable("VALDEDOR_MODULE_ID"), out int id) ? id : 1;
        }
    }
}
