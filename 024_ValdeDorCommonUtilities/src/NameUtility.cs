using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Contains methods that work with the name of an entity like a file.
    /// </summary>
    public static class NameUtility
    {
        /// <summary>
        /// Members are ordered as they appear when reading a " (N)" suffix backwards; the parser
        /// steps through them with ++, so the order must not change.
        /// </summary>
        private enum IncrementState
        {
            CloseParenthesis,
            Number,
            OpenParenthesis,
            WhiteSpace,
            Name
        }

        /// <summary>
        /// Checks if the name is already in the list of names and adds a number to the end of the name to create a new name that
        /// is not in the list.
        /// </summary>
        public static string IncrementNameIfDuplicate(string name, IReadOnlyList<string> names)
        {
            name = name ?? string.Empty;

            // Terminates because each pass raises the suffix number, so at most names.Count + 1
            // passes are needed.
            while (names.Contains(name))
            {
                name = IncrementName(name);
            }

            return name;
        }

        /// <summary>
		/// Appends a number to the end of the string. If the string already has a number at the end it will be incremented.
		/// </summary>
		public static string IncrementName(string name)
        {
            name = name ?? string.Empty;

            TryParseIncrementedName(name, out string stub, out int number);
            // When parsing fails the number is -1 and the stub is the whole name, so "Box" becomes
            // "Box (0)"; "Box (3)" becomes "Box (4)".
            return stub + string.Format(" ({0})", ++number);
        }

        /// <summary>
        /// Checks if the given name ends with an incremented number. Example: "Listing 5 (1)" would return "Listing 5" for stub
        /// and 1 for number. The space between the number and the name is also assumed to be an increment character so it is
        /// removed from stub.
        /// </summary>
        private static bool TryParseIncrementedName(string name, out string stub, out int number)
        {
            if (string.IsNullOrEmpty(name))
            {
                stub = name;
                number = -1;
                return false;
            }

            // Both expected states start at CloseParenthesis, so scanning from the end only
            // continues if the last character is ')'. After a digit, either another digit or '('
            // may follow; otherwise the expected state steps forward through the enum order.
            var openParenthesisState = IncrementState.CloseParenthesis;
            var numberState = IncrementState.CloseParenthesis;

            for (int i = name.Length - 1; i >= 0; i--)
            {
                var chari = name[i];
                var state = GetCharState(chari);
                // Any character that is not the expected next part of " (N)" ends the scan and the
                // whole name is treated as the stub.
                if (state == IncrementState.Name || (state != openParenthesisState && state != numberState))
                {
                    break;
                }

                if (state == IncrementState.WhiteSpace)
                {
                    int whiteSpaceEnd = i;
                    stub = name.Substring(0, whiteSpaceEnd); // 0 - whiteSpaceEnd

                    // Example: "Listing 5 (12)" has its space at index 9, so the digits start at
                    // 11 and number 2 characters, leaving the stub "Listing 5".
                    int numberStart = whiteSpaceEnd + 2; // 2 because 0 index and open paren
                    int numberCount = name.Length - numberStart - 1; // 1 because counted thus far is the end index, add one for the count
                    // A suffix like " ()" reaches here with no digits; the parse then fails and
                    // number is 0, so IncrementName yields "(1)".
                    return int.TryParse(name.AsSpan(numberStart, numberCount), out number);
                }

                if (state == IncrementState.Number)
                {
                    openParenthesisState = IncrementState.OpenParenthesis;
                    numberState = IncrementState.Number;
                }
                else
                {
                    openParenthesisState++;
                    numberState = openParenthesisState;
                }
            }

            stub = name;
            number = -1;
            return false;
        }

        private static IncrementState GetCharState(char value)
        {
            if (value == '(')
            {
                return IncrementState.OpenParenthesis;
            }
            if (value == ')')
            {
                return IncrementState.CloseParenthesis;
            }
            if (char.IsNumber(value))
            {
                return IncrementState.Number;
            }
            if (char.IsWhiteSpace(value))
            {
                return IncrementState.WhiteSpace;
            }
            return IncrementState.Name;
        }
    }
}
