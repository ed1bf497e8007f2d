// Stand-in for UnityEngine.Debug and logging (Unity is not available here): messages go to the
// console (standard error, so standard output stays the device's screen), to the player's log file
// (Application.consoleLogPath; the run before's log is kept as Player-prev.log, as the player does)
// and to Application.logMessageReceived.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static bool isDebugBuild => true;

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => LogException(exception, null);

        public static void LogException(Exception exception, Object context) =>
            Emit(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "");

        public static void Assert(bool condition)
        {
            if (!condition)
                Write(LogType.Assert, "Assertion failed", null);
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
                Write(LogType.Assert, message, null);
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true)
        {
        }

        static void Write(LogType type, object message, Object context) =>
            Emit(type, message?.ToString() ?? "Null", type == LogType.Log ? "" : Environment.StackTrace);

        static readonly object s_FileLock = new object();
        static StreamWriter s_File;
        static string s_FilePath;

        static void Emit(LogType type, string message, string stackTrace)
        {
            string line = type == LogType.Log ? message : $"{type}: {message}";
            // As the player's log does, an exception is followed by its stack trace.
            if (type == LogType.Exception && stackTrace.Length > 0)
                line += "\n" + stackTrace;
            Console.Error.WriteLine(line);
            WriteFile(line);
            Application.RaiseLog(message, stackTrace, type);
        }

        /// <summary>Appends to the log file of this run; the first line of a run moves the last run's log to -prev.</summary>
        static void WriteFile(string line)
        {
            lock (s_FileLock)
            {
                string path = Application.consoleLogPath;
                if (path != s_FilePath)
                {
                    s_File?.Dispose();
                    s_FilePath = path;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (File.Exists(path))
                        File.Move(path, Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "-prev" + Path.GetExtension(path)), true);
                    s_File = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }

                s_File.WriteLine(line);
            }
        }
    }
}
