/*
 * Gives readable names for types and enum values. The DisplayNameAttribute value is preferred when
 * present. Otherwise a type's name is stripped of Cause, Effect and Modifier and split into words.
 * A stored name is kept unless it is merely the raw or split type name, in which case the derived
 * display name replaces it.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ValdeDor.Common.Utilities
{
    public class DisplayNameAttribute : Attribute
    {
        public string Value { get; }

        public DisplayNameAttribute(string value)
        {
            Value = value;
        }
    }
    /// <summary>
    /// Because this namespace declares its own DisplayNameAttribute, references here resolve to it
    /// rather than to System.ComponentModel's, even though that namespace is imported.
    /// </summary>
    public static class DisplayNameUtility
    {
        /// <summary>
        /// An empty name in the tuple means none was stored, so the name is derived from the type
        /// alone.
        /// </summary>
        public static string GetDisplayName((Type, string) arg)
        {
            if (string.IsNullOrEmpty(arg.Item2))
            {
                return GetDisplayName(arg.Item1);
            }
            return GetDisplayName(arg.Item1, arg.Item2);
        }

        /// <summary>
        /// A null type or empty stored name is returned unchanged, so callers keep whatever they
        /// had.
        /// </summary>
        public static string GetDisplayName(this Type type, string storedName)
        {
            if (type == null || string.IsNullOrEmpty(storedName))
            {
                return storedName;
            }

            // The display name is not missing it's the name of the type
            if (storedName == type.Name || storedName == SplitCamelCase(type.Name))
            {
                // Example: for type JumpEffect, a stored name of "JumpEffect" or "Jump Effect"
                // becomes "Jump", while a renamed "Leap" is kept.
                return GetDisplayName(type);
            }

            return storedName;
        }

        public static string GetDisplayName(this string typeName, string storedName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return storedName;
            }

            // The name is resolved to a Type first. If that yields null, the Type overload above
            // returns the stored name.
            return GetDisplayName(Instantiate.GetTypeFromString(typeName), storedName);
        }

        /// <summary>
        /// Looks up the public field named by the value's ToString, which is how enum members
        /// appear through reflection, and returns the attribute text or else the member name.
        /// </summary>
        public static string GetDisplayName<T>(T @enum)
        {
            var fi = typeof(T).GetField(@enum.ToString());
            var attribute = fi.GetCustomAttribute<DisplayNameAttribute>(false);
            return attribute == null ? @enum.ToString() : attribute.Value;
        }

        public static string GetDisplayName(this Type type)
        {
            if (ReflectionUtility.TryGetAttribute<DisplayNameAttribute>(type, out var attribute))
            {
                return attribute.Value;
            }
            // Replace removes every occurrence, not only a suffix. For example,
            // PlayerHealthModifier becomes PlayerHealth, and then Player Health.
            string typeName = type.Name.Replace("Cause", "").Replace("Effect", "").Replace("Modifier", "");
            return SplitCamelCase(typeName);
        }

        /// <summary>
        /// The first pass splits a run of capitals before a capitalised word ("HTMLParser" becomes
        /// "HTML Parser"). The second inserts a space after any lowercase letter followed by a
        /// non-lowercase character ("MoveForward" becomes "Move Forward").
        /// </summary>
        public static string SplitCamelCase(this string str)
        {
            return Regex.Replace(
                Regex.Replace(
                    str,
                    @"(\P{Ll})(\P{Ll}\p{Ll})",
                    "$1 $2"
                ),
                @"(\p{Ll})(\P{Ll})",
                "$1 $2"
            );
        }
    }
}
