/*
 * Converts enums to int and reads a member's DescriptionAttribute text, returning null wherever no
 * description applies.
 */
using System;
using System.ComponentModel;

namespace ValdeDor.Common.Utilities
{
    public static class EnumUtility
    {
        /// <summary>
        /// Unboxing to int requires the enum's underlying type to be int. Other underlying types
        /// throw InvalidCastException.
        /// </summary>
        public static int AsInt(Enum value)
        {
            return (int)(object)value;
        }

        /// <summary>
        /// A non-enum object becomes null through the cast and so yields null.
        /// </summary>
        public static string GetLabel(object enumValue)
        {
            return GetLabel(enumValue as Enum);
        }
        
        public static string GetLabel(this Enum value)
        {
            if (value == null)
            {
                return null;
            }

            var type = value.GetType();
            // Values with no named member, such as (FPSModesEnum)9, return null.
            if (!Enum.IsDefined(type, value))
            {
                return null;
            }

            var valueName = value.ToString();
            var member = type.GetMember(valueName);
            if (member.Length == 0)
            {
                return null;
            }

            // Example: FPSModesEnum.BatterySaver gives "Battery Saver", while Standard has no
            // Description and gives null.
            var attributes = member[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attributes.Length == 0)
            {
                return null;
            }
            
            return attributes[0] is not DescriptionAttribute description ? null : description.Description;
        }
    }
}
