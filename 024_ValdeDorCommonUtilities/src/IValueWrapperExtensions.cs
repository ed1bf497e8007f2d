using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ValdeDor.Common.Utilities
{
    public static class IValueWrapperExtensions
    {
        /// <summary>
        /// Handles things like Vectors that need to be compared with Equals(object o), while handling lists of those vectors too.
        /// </summary>
        public static bool ValueEquals(this IValueWrapperRO a, IValueWrapperRO b)
        {
            if (a.ValueObject == null && b.ValueObject == null)
                return true;

            // Reached only when b holds a value, so a null a cannot equal it.
            if (a.ValueObject == null)
                return false;

            // Two collections compare element by element in order, so lists of vectors match when
            // their contents match rather than by reference.
            if (a.ValueObject is IEnumerable collectionA && b.ValueObject is IEnumerable collectionB)
                return collectionA.Cast<object>().SequenceEqual(collectionB.Cast<object>());

            return a.ValueObject.Equals(b.ValueObject);
        }

        public static bool ValueEquals<T>(this IValueWrapperRO<T> a, T value)
        {
            if (a.Value == null && value == null)
                return true;

            // The value parameter is non-null here, so a null wrapped value is unequal.
            if (a.Value == null)
                return false;

            return a.Value.Equals(value);
        }

        // Useful for reflection where you don't directly know the type of the value you want
        public static TVal GetValue<TVal>(this IValueWrapperRO a)
        {
            // The cast succeeds when TVal is the wrapped type or a base of it; otherwise an error
            // is logged and default(TVal) is returned.
            if (typeof(TVal).IsAssignableFrom(a.WrappedType))
                return (TVal) a.ValueObject;

            LogUtility.LogError(
                $"Value is not of type {typeof(TVal)}. It is of type {a.WrappedType}.");
            return default;
        }

        // Useful for reflection where you don't directly know the type of the value you want
        public static bool SetValue<TVal>(this IValueWrapper a, TVal value)
        {
            // A null value has no runtime type, so the static type TVal is checked instead.
            var typeOfValue = value?.GetType() ?? typeof(TVal);

            // Rejects assignments the wrapped type cannot hold, leaving the stored value unchanged
            // and returning false.
            if (a.WrappedType.IsAssignableFrom(typeOfValue))
            {
                a.ValueObject = value;

                return true;
            }

            LogUtility.LogError(
                $"Provided value is not of type: {a.WrappedType}. It is of type: {typeOfValue}");

            return false;
        }
    }
}
