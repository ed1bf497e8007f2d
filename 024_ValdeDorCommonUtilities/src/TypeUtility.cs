using System;

namespace ValdeDor.Common.Utilities
{
    public static class TypeUtility
    {
        public static bool IsSubclassOfGeneric(in Type derivedClass, in Type genericBaseClass)
        {
            Type type = genericBaseClass.IsGenericTypeDefinition ? genericBaseClass.GetGenericTypeDefinition() : genericBaseClass;
            Type current = derivedClass;
            // The walk stops before object, so passing typeof(object) as the base always gives
            // false.
            while (current != null &&
                current != typeof(object))
            {
                // Generic classes in the chain are compared as they are and by their open definition,
                // so an open base matches any type arguments and a closed base only its own.
                if (type == current || (current.IsGenericType && type == current.GetGenericTypeDefinition()))
                    return true;
                current = current.BaseType;
            }
            return false;
        }

        public static T Create<T>(in Type typeOfWrapper, in Type typeOfWrappedValue, params object[] constructorArgs)
        {
            // typeOfWrapper must be generic with exactly one type parameter. Its own type
            // arguments are replaced.
            Type genericType = typeOfWrapper.GetGenericTypeDefinition().MakeGenericType(typeOfWrappedValue);
            return (T)Activator.CreateInstance(genericType, constructorArgs);
        }

        public static void Cast<T>(this object obj, out T cast)
        {
            // A null obj fails this test and throws, even when T is nullable.
            if (obj is T typedObj)
            {
                cast = typedObj;
            }
            else
            {
                throw new ArgumentException($"{nameof(obj)} must be of type {typeof(T)}.");
            }
        }
    }
}
