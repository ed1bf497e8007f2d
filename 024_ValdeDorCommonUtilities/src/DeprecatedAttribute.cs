/*
 * Marks classes, properties or fields as deprecated with an optional reason, and offers a type
 * check that can log a warning.
 */
using System;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Limits the attribute to classes, properties and fields, which is why the file-extension
    /// constants can carry it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field)]
    public class DeprecatedAttribute : Attribute
    {
        public string Value { get; }

        public DeprecatedAttribute(string reason = "")
        {
            Value = reason;
        }

        /// <summary>
        /// Returns false with no logging when the attribute is missing. A warning is logged only
        /// when the attribute is present and logWarning is true.
        /// </summary>
        public static bool IsDeprecated(Type type, bool logWarning = false)
        {
            if (!ReflectionUtility.HasAttribute<DeprecatedAttribute>(type))
            {
                return false;
            }

            if (logWarning)
            {
                LogUtility.LogWarning($"The type {type} has been deprecated and may not be available in future builds.");
            }

            return true;
        }
    }
}
