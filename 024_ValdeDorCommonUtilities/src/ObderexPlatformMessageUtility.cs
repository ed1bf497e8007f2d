/*
 * Turns a raw platform error message into display text. A message that is blank, longer than 500
 * characters after trimming, or starts with {, [ or < is replaced by the fallback. The chosen text
 * then has whole-word, case-insensitive matches of the obsolete platform name replaced with the
 * current name.
 */
using System.Text.RegularExpressions;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Normalizes platform error copy before it is displayed to users.
    /// </summary>
    public static class ObderexPlatformMessageUtility
    {
        private const string DEFAULT_ERROR_MESSAGE = "The Obderex Platform request failed. Please try again.";
        /// <summary>
        /// The \b word boundaries mean only the whole word matches; the name inside a longer word
        /// is left alone.
        /// </summary>
        private const string OBSOLETE_PLATFORM_NAME_PATTERN = @"\bApex\b";
        private const string PLATFORM_NAME = "Obderex Platform";

        /// <summary>
        /// The fallback is also passed through the renaming; a null fallback comes back as null.
        /// </summary>
        public static string ToUserFacing(string message, string fallback = DEFAULT_ERROR_MESSAGE) =>
            ReplaceObsoleteBranding(IsSuitableForDisplay(message) ? message.Trim() : fallback);

        public static string ReplaceObsoleteBranding(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return message;
            }

            return Regex.Replace(message, OBSOLETE_PLATFORM_NAME_PATTERN, PLATFORM_NAME, RegexOptions.IgnoreCase);
        }

        private static bool IsSuitableForDisplay(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var trimmed = message.Trim();
            if (trimmed.Length > 500)
            {
                return false;
            }

            // Rejects text that begins like JSON or markup.
            return !trimmed.StartsWith("{") &&
                !trimmed.StartsWith("[") &&
                !trimmed.StartsWith("<");
        }
    }
}
