using System;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Used to hide specific types for non-advanced users.
    /// </summary>
    [AttributeUsage(validOn: AttributeTargets.Class, Inherited = false)]
    public sealed class AdvancedAttribute : Attribute
    {
        /// <summary>
        /// Checks only the type itself, since the attribute is declared with Inherited = false.
        /// </summary>
        public static bool IsAdvanced(Type type) => ReflectionUtility.HasAttribute<AdvancedAttribute>(type);
    }
}
