using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A struct that wraps a read only property on an object. Use the getter to get the value of the property on the object.
    /// </summary>
    /// <typeparam name="TObject">The type of object the property is on.</typeparam>
    /// <typeparam name="TValue">The type of the value of the property.</typeparam>
    public readonly struct PropertyRO<TObject, TValue>
    {
        readonly TObject obj;
        readonly Func<TObject, TValue> getter;

        public TObject Object => obj;

        /// <summary>
        /// Calls the getter on each read; the value is never cached.
        /// </summary>
        public TValue Value => getter(Object);

        /// <summary>
        /// Constructs a new PropertyRO.
        /// </summary>
        /// <param name="obj">The object the property is on.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <exception cref="ArgumentNullException">The object argument must not be null.</exception>
        public PropertyRO(TObject obj, string propertyName)
        {
            this.obj = obj ?? throw new ArgumentNullException(nameof(obj));

            PropertyDelegatesDictionary.GetOrCreateDelegatesRO(propertyName, out getter);
        }
    }


    /// <summary>
    /// This struct wraps a property on an object, exposing a getter and setter and the object the property is
    /// on. Useful for when you want to use Get Set semantics on the property.
    /// </summary>
    /// <typeparam name="TObject">The type of object the property is on.</typeparam>
    /// <typeparam name="TValue">The type of the value of the property.</typeparam>
    public readonly struct PropertyRW<TObject, TValue>
    {
        readonly TObject obj;
        readonly Func<TObject, TValue> getter;
        readonly Action<TObject, TValue> setter;

        public TObject Object => obj;

        public TValue Value
        {
            get => getter(Object);
            set => setter(Object, value);
        }

        /// <summary>
        /// Constructs a new PropertyRW.
        /// </summary>
        /// <param name="obj">The object the property is on.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <exception cref="ArgumentNullException">The object argument must not be null.</exception>
        public PropertyRW(TObject obj, string propertyName)
        {
            this.obj = obj ?? throw new ArgumentNullException(nameof(obj));

            // Throws if the property lacks a public getter or a public setter. Use PropertyRO for
            // getter-only properties.
            PropertyDelegatesDictionary.GetOrCreateDelegatesRW(propertyName, out getter, out setter);
        }
    }

    internal static class PropertyDelegatesDictionary
    {
        /// <summary>
        /// Keyed by the object type and the property name; TValue is not part of the key. A later
        /// request for the same property with another TValue gets the cached entry, whose delegates
        /// then cast to null and fail validation.
        /// </summary>
        static readonly Dictionary<(Type propertyType, string propertyName), PropertyDelegates> propertyDelegatesDictionary = new Dictionary<(Type, string), PropertyDelegates>();

        /// <summary>
        /// Type-erased form, so entries for any TObject and TValue fit in one dictionary. The
        /// implicit operators below convert between the two forms.
        /// </summary>
        readonly struct PropertyDelegates
        {
            public string PropertyName { get; }
            public Type PropertyType { get; }
            public Delegate Getter { get; }
            public Delegate Setter { get; }

            public PropertyDelegates(Type propertyType, string propertyName, Delegate getter, Delegate setter)
            {
                PropertyName = propertyName;
                PropertyType = propertyType;
                Getter = getter;
                Setter = setter;
            }
        }
        
        readonly struct PropertyDelegates<TObject, TValue>
        {
            public Type PropertyType { get; }
            public string PropertyName { get; }
            public Func<TObject, TValue> Getter { get; }
            public Action<TObject, TValue> Setter { get; }
            
            public PropertyDelegates(Type propertyType, string propertyName, Delegate getter, Delegate setter)
            {
                PropertyName = propertyName;
                PropertyType = propertyType;
                Getter = getter as Func<TObject, TValue>;
                Setter = setter as Action<TObject, TValue>;
            }

            public PropertyDelegates(string propertyName)
            {
                PropertyName = propertyName;

                // GetProperty finds only public properties.
                var prop = typeof(TObject).GetProperty(propertyName);
                
                if (prop is null)
                {
                    throw new Exception("The property '" + propertyName + "' does not exist for type " + typeof(TObject) + ".");
                }

                // Non-public accessors come back null here, and ValidateGetter or ValidateSetter
                // later turn that into an exception.
                var getter = prop.GetGetMethod(false);
                var setter = prop.GetSetMethod(false);

                // Exact match only. An int property requested as object, or a derived type
                // requested as its base, is rejected.
                if (prop.PropertyType != typeof(TValue))
                {
                    throw new ArgumentException( $"{typeof(TObject)} property '{PropertyName}' is of type {prop.PropertyType} " +
                                                 $"but you are trying to use it as {typeof(TValue)}. The types must match exactly.");
                }

                PropertyType = prop.PropertyType;
                // Open-instance delegates take the object on each call, so one cached delegate
                // serves every instance of TObject.
                Getter = getter?.CreateDelegate(typeof(Func<TObject, TValue>)) as Func<TObject, TValue>;
                Setter = setter?.CreateDelegate(typeof(Action<TObject, TValue>)) as Action<TObject, TValue>;
            }

            public void ValidateGetter()
            {
                if (Getter is null)
                {
                    throw new Exception($"{typeof(TObject)} property '{PropertyName}' of type {PropertyType} does not have a public getter.");
                }
            }

            public void ValidateSetter()
            {
                if (Setter is null)
                {
                    throw new NullReferenceException($"{typeof(TObject)} property '{PropertyName}' of type {PropertyType} does not have a public setter.");
                }
            }

            public static implicit operator PropertyDelegates(PropertyDelegates<TObject, TValue> c) => new (c.PropertyType, c.PropertyName, c.Getter, c.Setter);

            /// <summary>
            /// The as casts in the target constructor yield null when the stored delegates were
            /// made for other type arguments.
            /// </summary>
            public static implicit operator PropertyDelegates<TObject, TValue>(PropertyDelegates c) => new (c.PropertyType, c.PropertyName, c.Getter, c.Setter);
        }

        static PropertyDelegates<TObject, TValue> GetOrCreateDelegates<TObject, TValue>(string propertyName)
        {
            if (!propertyDelegatesDictionary.TryGetValue((typeof(TObject), propertyName), out var del))
            {
                // A failed lookup throws before Add, so nothing is cached and the same lookup
                // fails again on the next call.
                del = new PropertyDelegates<TObject, TValue>(propertyName); // Throws!
                propertyDelegatesDictionary.Add((typeof(TObject), propertyName), del);
            }
            return (PropertyDelegates<TObject, TValue>) del;
        }

        public static void GetOrCreateDelegatesRO<TObject, TValue>(string propertyName, out Func<TObject, TValue> getter)
        {
            var methods = GetOrCreateDelegates<TObject, TValue>(propertyName);

            // Only the getter is required here, so getter-only properties work through this path.
            methods.ValidateGetter();

            getter = methods.Getter;
        }

        public static void GetOrCreateDelegatesRW<TObject, TValue>(string propertyName, out Func<TObject, TValue> getter, out Action<TObject, TValue> setter)
        {
            var methods = GetOrCreateDelegates<TObject, TValue>(propertyName);

            methods.ValidateGetter();
            methods.ValidateSetter();

            getter = methods.Getter;
            setter = methods.Setter;
        }
    }
}
