/*
 * Abstract base for traits that wrap one value of a given type and convert themselves to and from
 * a JSON string, which subclasses implement. ValueObject is left out of Newtonsoft serialization,
 * and IsVisible starts as true.
 */
using System;
using Newtonsoft.Json;
using ValdeDor.Common.Architecture.Entities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Common
{
    public abstract class Trait : ITrait
    {
        #region Properties

        public abstract Guid Guid { get; }
        public abstract Type WrappedType { get; }
        public abstract string Label { get; }

        [JsonIgnore] public abstract object ValueObject { get; set; }

        public bool IsVisible { get; set; } = true;

        #endregion Properties

        #region Public Methods

        public abstract string ToJson();
        public abstract void FromJson(string json);

        public virtual void Destroy() { /* no action */ }

        #endregion Public Methods

        #region Constructor

        protected Trait() { /* no action */ }

        #endregion Constructor

        /// <summary>
        /// Restores the trait from the string held in the wrapper's Json property.
        /// </summary>
        public void Apply(TraitJson json)
        {
            FromJson(json.Json);
        }
    }
}
