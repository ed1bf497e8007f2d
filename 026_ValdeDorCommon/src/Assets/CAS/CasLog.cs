/*
 * Writes verbose CAS log messages tagged with the caller's member, file and line when CasSettings
 * enables verbose logging. The Conditional attributes drop every call, including evaluation of its
 * arguments, outside editor and development builds.
 */
using System.Runtime.CompilerServices;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.CAS
{
    internal static class CasLog
    {
        [System.Diagnostics.Conditional("UNITY_EDITOR"), System.Diagnostics.Conditional("DEVELOPMENT_BUILD")]
        public static void LogVerbose(
                string message,
                [CallerMemberName] string memberName = "",
                [CallerFilePath] string filePath = "",
                [CallerLineNumber] int lineNumber = 0)
        {
            if (!SingletonScriptableObject<CasSettings>.Instance.EnableVerboseLogging) return;
            LogUtility.Log(message, memberName, filePath, lineNumber);
        }
    }
}
