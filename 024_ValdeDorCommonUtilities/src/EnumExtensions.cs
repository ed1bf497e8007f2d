/*
 * Returns an enum member's DisplayNameAttribute text, or its plain name when the member has none.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace ValdeDor.Common.Utilities
{
    public static class EnumExtensions
    {
        public static string GetDisplayName(this Enum value)
        {
            Type type = value.GetType();
            var name = value.ToString();
            // The member is found by name, so this reads the attribute on that member only.
            var fieldInfo = type.GetField(name);
            var attrs = fieldInfo.GetCustomAttributes(typeof(DisplayNameAttribute), false) as DisplayNameAttribute[];
            // Only the first attribute counts. The attribute is the project's
            // DisplayNameAttribute, because this namespace's own type takes precedence over the
            // imported System.ComponentModel one.
            if (attrs.Length > 0)
            {
                return attrs[0].Value;
            }
            return value.ToString();
        }
    }
}
