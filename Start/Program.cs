// The start: plays the Unity player's part (Unity, the host, is not here). It registers the build's
// scenes and Resources, runs the load hooks, loads scene 0, runs frames, and reads the device's
// commands from standard input until quit or the end of input.
using System;
using System.Reflection;
using TallaVan.Apex;
using UnityEngine.Host;
using ValdeDor.Common.Assets.CAS;
using ValdeDor.Common.Utilities;
using ValdeDor.Start.Scenes;

namespace ValdeDor.Start
{
    public static class Program
    {
        static string s_Server;

        public static int Main(string[] args)
        {
            // The store lies beside persistent/ and cache/, outside what Asset Config's Reset purges.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CAS_STORE_ROOT")))
                Environment.SetEnvironmentVariable("CAS_STORE_ROOT", System.IO.Path.Combine(System.IO.Path.GetDirectoryName(UnityEngine.Application.persistentDataPath), "cas"));
            ConnectServer(Environment.GetEnvironmentVariable("VALDEDOR_SERVER"));
            BuildSettings.Register();
            Player.Boot(typeof(Program).Assembly);
            Player.Frame();
            Device.Run(Console.In, Console.Out);
            return 0;
        }

        /// <summary>
        /// Points the settings the code already has at the server (the stand-in in stubs/Server) and
        /// sets the module id the platform SDK's configuration would hold. The CAS settings asset
        /// follows when it is loaded (<see cref="ConnectCas"/>).
        /// </summary>
        public static void ConnectServer(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;
            s_Server = url.TrimEnd('/');
            NetworkManager.URLs = new[] { url };
            ApexSystem.APIEndpoint = url;
            ApexSystem.ModuleID = int.TryParse(Environment.GetEnvironmentVariable("VALDEDOR_MODULE_ID"), out int id) ? id : 1;
        }

        /// <summary>
        /// The CAS settings asset as the build holds it; with a server connected, the development and
        /// production settings point at it: the content CDN at its root, the signed-prefix and upload
        /// routes under /v2/bonfire/cas (set as the asset's serialized fields, as Unity's loader would).
        /// </summary>
        public static CasSettings ConnectCas(CasSettings settings)
        {
            if (string.IsNullOrEmpty(s_Server))
                return settings;
            foreach (string name in new[] { "_developmentSettings", "_productionSettings" })
            {
                FieldInfo field = typeof(CasSettings).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
                object values = field.GetValue(settings);
                values.GetType().GetField("CDNBaseUrl").SetValue(values, s_Server);
                values.GetType().GetField("SignedPrefixUrl").SetValue(values, s_Server + "/v2/bonfire/cas/signed-prefix");
                values.GetType().GetField("ArtifactUploadUrl").SetValue(values, s_Server + "/v2/bonfire/cas/upload");
                field.SetValue(settings, values);
            }

            return settings;
        }
    }
}
