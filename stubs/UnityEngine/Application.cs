// Stand-in for UnityEngine.Application (Unity is not available here): paths from the environment
// (UNITY_DATA_DIR) and the start, the log events, and quitting through wantsToQuit and quitting.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WindowsServer = 46, OSXServer = 47, VisionOS = 55
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public delegate void MemoryUsageChangedCallback(in ApplicationMemoryUsageChange usage);

        static string s_StreamingAssetsPath;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event MemoryUsageChangedCallback memoryUsageChanged;

        static string DataRoot => Environment.GetEnvironmentVariable("UNITY_DATA_DIR") is string dir && dir.Length > 0
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".valdedor");

        public static string persistentDataPath => Ensure(Path.Combine(DataRoot, "persistent"));

        public static string temporaryCachePath => Ensure(Path.Combine(DataRoot, "cache"));

        public static string consoleLogPath => Path.Combine(DataRoot, "Player.log");

        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        /// <summary>Set by the start; defaults to StreamingAssets beside the program.</summary>
        public static string streamingAssetsPath
        {
            get => s_StreamingAssetsPath ?? Path.Combine(dataPath, "StreamingAssets");
            set => s_StreamingAssetsPath = value;
        }

        /// <summary>
        /// These values are fixed in this stub, so platform is always LinuxPlayer and isEditor
        /// always false on any host, whereas Unity reads them from the build and the running
        /// device.
        /// </summary>
        public static string absoluteURL => "";
        public static string version => "1.0.0";
        public static string buildGUID => "00000000000000000000000000000000";
        public static string productName => "Builder";
        public static string companyName => "ValdeDor";
        public static string unityVersion => "2022.3.0f1";
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        static string Ensure(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// This only logs the URL, whereas Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log($"OpenURL: {url}");

        public static void Quit() => Host.Player.RequestQuit();

        /// <summary>
        /// The exit code is ignored here, whereas in Unity it becomes the player process's exit
        /// code.
        /// </summary>
        public static void Quit(int exitCode) => Host.Player.RequestQuit();

        internal static bool AllowQuit()
        {
            if (wantsToQuit == null)
                return true;
            foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
            {
                if (!handler())
                    return false;
            }

            return true;
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string message, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(message, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(message, stackTrace, type);
        }
    }

    public enum ApplicationMemoryUsage { Unknown, Low, Medium, High, Critical }

    public readonly struct ApplicationMemoryUsageChange
    {
        public ApplicationMemoryUsage memoryUsage { get; }
    }
}
