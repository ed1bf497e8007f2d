using System;

namespace ValdeDor.Common.Utilities
{
    public static class ReflectionUtility
    {
        /// <summary>
        /// Returns the attribute of this type. If there more than one it will return the first one. Returns null if there are none.
        /// </summary>
        public static TAttribute GetAttribute<TAttribute>(this Type type) where TAttribute : Attribute
        {
            // Passing false skips attributes inherited from base types, and only the first match
            // is returned.
            var attributes = type.GetCustomAttributes(false);
            foreach (Attribute attribute in attributes)
            {
                if (attribute is TAttribute tAttribute)
                {
                    return tAttribute;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true if the attribute is found and sets the given tAttribute variable to the attribute if found.
        /// </summary>
        public static bool TryGetAttribute<TAttribute>(this Type type, out TAttribute attribute) where TAttribute : Attribute
        {
            attribute = type.GetAttribute<TAttribute>();
            return attribute != null;
        }

        /// <summary>
        /// Returns true if this type has the attribute.
        /// </summary>
        public static bool HasAttribute<TAttribute>(this Type type) where TAttribute : Attribute
        {
            return type.GetAttribute<TAttribute>() != null;
        }
    }
}
