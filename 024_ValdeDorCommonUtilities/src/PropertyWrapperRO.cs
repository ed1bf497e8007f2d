using System;

namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// Exposes getter for accessing a property. Use with PropertySource
    /// </summary>
    /// <typeparam name="T">The type of the property you are exposing through this wrapper</typeparam>
    public class PropertyWrapperRO<T> : IValueWrapperRO<T>
    {
        /// <summary>
        /// Called on every Value read. ValueObject also boxes value types on each access.
        /// </summary>
        readonly Func<T> getter;
        
        public Type WrappedType => typeof(T);

        /// <summary>
        /// The value being wrapped, in a safe manner. Use this instead attempting to cast ValueObject.
        /// </summary>
        public T Value => getter();

        public object ValueObject => Value;

        /// <summary>
        /// Constructor for manually supplying a getter.
        /// </summary>
        /// <param name="getter">The getter that gets the value.</param>
        public PropertyWrapperRO(Func<T> getter)
        {
            this.getter = getter;
        }

        /// <summary>
        /// Constructor for using reflection to find an object property.
        /// </summary>
        /// <param name="obj">The object to get the value from.</param>
        /// <param name="propertyPath">The propertyPath of the object.</param>
        public PropertyWrapperRO(object obj, string propertyPath)
        {
            // The property is resolved once here; later reads only invoke the stored getter.
            var getterPropertyInfo = obj.GetPropertyInfo(propertyPath);

            getter = obj.GetPropertyGetter<T>(getterPropertyInfo);
        }
    }
}
