/*
 * Spark-reference parameter that can carry a predicate limiting which sparks it accepts.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;


#pragma warning disable IDE0079, IDE0001
#pragma warning disable IDE1006 // Naming Styles
namespace ValdeDor.Common.Assets.Types.Sparks
{
    public class SparkFilterParam : Param<SparkPtr>
    {
        public Predicate<Spark> Filter { get; set; }

        public SparkFilterParam(string displayName, Predicate<Spark> filter) : base(displayName)
        {
            Filter = filter;
        }

        public SparkFilterParam(string displayName, SparkPtr initialValue, Predicate<Spark> filter) : base(displayName, initialValue)
        {
            Filter = filter;
        }

        public SparkFilterParam(string displayName, SparkPtr initialValue, string tooltip, Predicate<Spark> filter = null) : base(displayName, initialValue, tooltip)
        {
            Filter = filter;
        }
        
        public override SparkPtr Value
        {
            get => base.Value;
            set => base.Value = value;
        }

        /// <summary>
        /// A null Filter accepts any spark; otherwise a rejected spark returns false and leaves the
        /// value unchanged. Only this method consults Filter, not the Value setter. The accepted
        /// spark becomes a SparkPtr through its implicit conversion, so null stores the empty
        /// pointer.
        /// </summary>
        public bool TrySetValue(Spark value)
        {
            if (Filter == null || Filter(value))
            {
                base.Value = value;
                return true;
            }
            return false;
        }
    }
}
