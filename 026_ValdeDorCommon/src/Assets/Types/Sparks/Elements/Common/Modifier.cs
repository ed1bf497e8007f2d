/*
 * Builds concrete modifiers for a spark by reflection and gives them a JSON form taken from
 * effects. Every constructor passes its arguments unchanged to Effect. CreateInstance first
 * rejects types that do not derive from Modifier. It then prefers a constructor taking a spark and
 * a name, falls back to one taking only a spark, and returns null whenever construction fails.
 */
using System;
using System.Reflection;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Common
{
    public abstract class Modifier : Effect, IModifier
    {
        #region Constructor(s)

        protected Modifier(ISpark spark) : base(spark) { /* no action */ }
        protected Modifier(ISpark spark, string name) : base(spark, name) { /* no action */ }
        protected Modifier(ISpark spark, int numOutputs) : base(spark, numOutputs) { /* no action */ }
        protected Modifier(ISpark spark, string name, int numOutputs) : base(spark, name, numOutputs) { /* no action */ }
        protected Modifier(ISpark spark, params Param[] @params) : base(spark, @params) { /* no action */ }
        protected Modifier(ISpark spark, string name, params Param[] @params) : base(spark, name, @params) { /* no action */ }
        protected Modifier(ISpark spark, int numOutputs, params Param[] @params) : base(spark, numOutputs, @params) { /* no action */ }
        protected Modifier(ISpark spark, string name, int numOutputs, params Param[] @params) : base(spark, name, numOutputs, @params) { /* no action */ }

        #endregion Constructor(s)

        public static Modifier CreateInstance(Type modifierType, Spark spark, string name = null)
        {
            // Passing typeof(Modifier) itself passes this check, but Activator then throws because
            // the class is abstract, so the catch below returns null.
            if (!typeof(Modifier).IsAssignableFrom(modifierType))
            {
                LogUtility.LogError($"You are trying to create an instance of {modifierType} as a Modifier, but it doesn't inherit Modifier.");

                return null;
            }
            
            try
            {
                // Either parameter form counts, since the spark argument fits a constructor
                // declared with Spark or with ISpark.
                if (modifierType.GetConstructor(new Type[] { typeof(Spark), typeof(string) }) != null ||
                    modifierType.GetConstructor(new Type[] { typeof(ISpark), typeof(string) }) != null)
                {
                    return Activator.CreateInstance(modifierType, spark, name) as Modifier;
                }
                else
                {
                    // Without a name-taking constructor the name argument is dropped. If there is
                    // no spark-only constructor either, Activator throws and the catch below
                    // returns null.
                    return Activator.CreateInstance(modifierType, spark) as Modifier;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Failed to instantiate {modifierType} for {spark}\n{ex}");

                return null;
            }
        }
        
        public new class Json : Effect.Json
        {
            public Json() : base() { /* no action */ }

            public void Apply(IModifier modifier)
            {
                base.Apply(modifier);
            }
            
            /// <summary>
            /// The cast selects the base constructor overload that takes an IEffect.
            /// </summary>
            public Json(IModifier modifier) : base((IEffect)modifier) { }
        }
    }
}
