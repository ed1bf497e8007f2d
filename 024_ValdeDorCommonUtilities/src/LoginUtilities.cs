/*
 * Checks login form input. ValidatePassword tests, in order, that the username is an email
 * address, that the password isn't blank, and that both password fields match. It returns false
 * with a user-facing reason at the first failure.
 */
using System.Text.RegularExpressions;

namespace ValdeDor.Common.Utilities
{
    public static class LoginUtilities
    {
        public static bool ValidatePassword(string username, string password, string confirmedPassword, out string reason)
        {
            reason = "";

            if (!IsValidEmail(username))
            {
                reason = "Make sure your username is a valid email address.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                reason = "Password can't be null or white space.";
                return false;
            }

            // Ordinal comparison, so a trailing space in either field makes them differ.
            if (password != confirmedPassword)
            {
                reason = "Passwords do not match.";
                return false;
            }

            return true;
        }

        public static bool IsValidEmail(string username)
        {
            // Case-insensitive match, so letters of either case are accepted.
            // The anchors require the whole string to match.
            const string pattern = @"\A[a-z0-9!#$%&'*+\/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+\/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\z";
            // A null username makes Regex.IsMatch throw rather than return false.
            return Regex.IsMatch(username, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
