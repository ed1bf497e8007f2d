/*
 * Parses, orders and bumps Book publication versions, which are either one positive integer such
 * as "7" or three dot-separated numbers such as "1.4.0". Components are kept as digit strings, so
 * versions of any length compare without numeric overflow.
 */
using System;

namespace Modalities.Ribbon
{
    public readonly struct BookPublicationVersion : IComparable<BookPublicationVersion>
    {
        private readonly string _major, _minor, _patch;
        private readonly bool _isInteger;
        public string Value { get; }

        private BookPublicationVersion(string value, string major, string minor, string patch, bool isInteger)
        {
            Value = value; _major = major; _minor = minor; _patch = patch; _isInteger = isInteger;
        }

        public static bool TryParse(string value, out BookPublicationVersion version)
        {
            version = default(BookPublicationVersion);
            if (string.IsNullOrEmpty(value)) return false;
            string[] components = value.Split('.');
            if (components.Length != 1 && components.Length != 3) return false;
            foreach (string component in components)
            {
                // Empty parts, non-digits and leading zeros are rejected, so each component has
                // one spelling; a lone "0" is also refused, though "0.0.0" passes.
                if (component.Length == 0 || (component.Length > 1 && component[0] == '0')) return false;
                foreach (char character in component) if (character < '0' || character > '9') return false;
            }
            bool integer = components.Length == 1;
            if (integer && components[0] == "0") return false;
            // An integer version stores "0" as minor and patch, so "3" compares equal to "3.0.0".
            version = new BookPublicationVersion(value, components[0], integer ? "0" : components[1],
                integer ? "0" : components[2], integer);
            return true;
        }

        public int CompareTo(BookPublicationVersion other)
        {
            int result = CompareComponent(_major, other._major);
            if (result != 0) return result;
            result = CompareComponent(_minor, other._minor);
            return result == 0 ? CompareComponent(_patch, other._patch) : result;
        }

        /// <summary>
        /// Integer versions go up by one; three-part versions bump the minor and reset the patch,
        /// so "1.4.7" suggests "1.5.0".
        /// </summary>
        public string SuggestNext()
        {
            return _isInteger ? Increment(_major) : _major + "." + Increment(_minor) + ".0";
        }

        /// <summary>
        /// Without leading zeros a longer digit string is always the larger number, and equal
        /// lengths compare correctly as ordinal text: "10" beats "9" on length alone.
        /// </summary>
        private static int CompareComponent(string left, string right)
        {
            int byLength = left.Length.CompareTo(right.Length);
            return byLength == 0 ? string.CompareOrdinal(left, right) : byLength;
        }

        /// <summary>
        /// Adds one with decimal carry from the right: "199" becomes "200", and when every digit is
        /// 9 a leading 1 is added, turning "99" into "100".
        /// </summary>
        private static string Increment(string value)
        {
            char[] characters = value.ToCharArray();
            for (int index = characters.Length - 1; index >= 0; index--)
            {
                if (characters[index] != '9') { characters[index]++; return new string(characters); }
                characters[index] = '0';
            }
            return "1" + new string(characters);
        }
    }
}
