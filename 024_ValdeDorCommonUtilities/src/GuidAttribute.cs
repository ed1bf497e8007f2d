/*
 * Attaches a fixed Guid to a type and looks it up, treating a missing attribute and Guid.Empty the
 * same way.
 */
using System;

namespace ValdeDor.Common.Utilities
{
    public class GuidAttribute : Attribute
    {
        public Guid Value { get; }

        public GuidAttribute(string guid)
        {
            // A string that is not a valid Guid makes the constructor throw FormatException.
            Value = new Guid(guid);
        }

        public static bool Has(Type type, bool logError = false)
        {
            return TryGet(type, out _, logError);
        }

        public static bool TryGet(Type type, out Guid guid, bool logError = false)
        {
            // An all-zero Guid counts as missing, so the out value is Guid.Empty whenever false is
            // returned.
            if (!ReflectionUtility.TryGetAttribute<GuidAttribute>(type, out var attribute) || attribute.Value == Guid.Empty)
            {
                if (logError)
                {
                    LogUtility.LogError($"The type {type} is missing {nameof(GuidAttribute)} or the attribute has an invalid Guid.");
                }
                guid = Guid.Empty;
                return false;
            }

            guid = attribute.Value;
            return true;
        }
    }
}
