using System;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Exposes getter and setter for accessing and modifying a property. Use with PropertySource.
    /// </summary>
    public class PropertyWrapper<T> : IValueWrapper<T>
    {
        /// <summary>
        /// Neither delegate is checked for null. A null one fails only when Value is first read or
        /// written.
        /// </summary>
        readonly Func<T> getter;
        readonly Action<T> setter;

        public Type WrappedType => typeof(T);
        
        /// <summary>
        /// The value being wrapped, in a safe manner. Use this instead attempting to cast ValueObject.
        /// </summary>
        public T Value { get => getter(); set => setter(value); }

        /// <summary>
        /// Reads box value types on every access. An object of the wrong type throws
        /// InvalidCastException, as in Param.
        /// </summary>
        public object ValueObject { get => Value; set => Value = (T)value; }

        /// <summary>
        /// Constructor for manually supplying getter and setter delegates.
        /// </summary>
        /// <param name="getter">The getter to get the property from an object.</param>
        /// <param name="setter">The setter to set the property on an object.</param>
        public PropertyWrapper(Func<T> getter, Action<T> setter)
        {
            this.getter = getter;
            this.setter = setter;
        }

        /// <summary>
        /// Constructor for a read-only value: writing Value fails, as with any null setter.
        /// </summary>
        /// <param name="getter">The getter to get the property from an object.</param>
        public PropertyWrapper(Func<T> getter) : this(getter, null)
        {
        }

        /// <summary>
        /// Constructor for supplying getter and setter delegates through reflection.
        /// This property path is dot separated, targeting the property on the object.
        /// </summary>
        /// <param name="obj">The object to target.</param>
        /// <param name="propertyPath">The dot sseparated property path.</param>
        public PropertyWrapper(object obj, string propertyPath)
        {
            // The path is resolved once. Getter and setter come from the same property info, so
            // both always target the same property.
            var propInfo = obj.GetPropertyInfo(propertyPath);

            getter = obj.GetPropertyGetter<T>(propInfo);
            setter = obj.GetPropertySetter<T>(propInfo);
        }
        
        /// <summary>
        /// Used in the library, it does not have any meaning.
        /// </summary>
        public bool IsVisible { get; set; }
    }
}
