/*
 * Copies one property of an INotifyPropertyChanged source onto a property of a fixed destination
 * object. The copy happens once on Bind and again on every change of that source property. Access
 * goes through PropertyRO and PropertyRW wrappers built from the property names: the destination
 * wrapper is made in the constructor, and a new source wrapper on each Bind.
 */
namespace ValdeDor.Common.Utilities
{
    using System;
    using System.ComponentModel;

    public class PropertyBond1Way<TSource, TValue, TDestination> : IBond, IDisposable where TSource : class, INotifyPropertyChanged where TDestination : class
    {
        private readonly string sourcePropertyName;
        private readonly string destinationPropertyName;
        private PropertyRO<TSource, TValue> sourceProperty;
        private readonly PropertyRW<TDestination, TValue> destinationProperty;

        public PropertyBond1Way(string sourcePropertyName, TDestination destination, string destinationPropertyName)
        {
            this.sourcePropertyName = sourcePropertyName;
            this.destinationProperty = new PropertyRW<TDestination, TValue>(destination, destinationPropertyName);
            this.destinationPropertyName = destinationPropertyName;
        }

        public PropertyBond1Way(TSource source, string sourcePropertyName, TDestination destination, string destinationPropertyName)
        {
            this.sourcePropertyName = sourcePropertyName;
            this.destinationProperty = new PropertyRW<TDestination, TValue>(destination, destinationPropertyName);
            this.destinationPropertyName = destinationPropertyName;
            this.Bind(source);
        }

        /// <summary>
        /// Set while a copy is running, so an Update reached again during the destination
        /// assignment returns without copying a second time.
        /// </summary>
        private bool locked;

        public void Bind(object sourceObject)
        {
            TSource source;
            // Throws ArgumentException before any subscription if sourceObject is not a TSource.
            BindingFunctions.CastOrThrow(sourceObject, out source);

            this.sourceProperty = new PropertyRO<TSource, TValue>(source, sourcePropertyName);
            sourceProperty.Object.PropertyChanged += Update;
            // The first copy runs right after subscribing, so the destination starts with the
            // source's current value.
            Update();
        }

        public void Dispose()
        {
            Check.NotNull(sourceProperty.Object, "Object");
            Check.NotNull(destinationProperty.Object, "Object");
            // Only the subscription is removed, so the destination keeps the last copied value.
            sourceProperty.Object.PropertyChanged -= Update;
        }

        public void Update(object sender, PropertyChangedEventArgs e)
        {
            // Requires an exact name match, so changes to other source properties do not trigger a
            // copy.
            if (e.PropertyName != sourcePropertyName)
            {
                return;
            }

            Update();
        }

        public void Update()
        {
            if (locked)
            {
                return;
            }

            locked = true;
            destinationProperty.Value = sourceProperty.Value;
            locked = false;
        }
    }
}
