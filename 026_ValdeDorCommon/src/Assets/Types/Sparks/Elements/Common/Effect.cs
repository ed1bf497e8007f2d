using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Common
{
    /// <summary>
    /// A cause with an input: when a linked slot fires, OnEffect runs with this effect's parameters
    /// and the spark that started the chain, and may fire this effect's own slots in turn.
    /// </summary>
    public abstract class Effect : Cause, IEffect
    {
        /// <summary>
        /// Slot fired when the effect has finished.
        /// </summary>
        public enum Output
        {
            Completed = 0
        }

        #region Constructor(s)

        protected Effect(ISpark spark) : base(spark) { /* no action */ }
        protected Effect(ISpark spark, string name) : base(spark, name) { /* no action */ }
        protected Effect(ISpark spark, int numOutputs) : base(spark, numOutputs) { /* no action */ }
        protected Effect(ISpark spark, string name, int numOutputs) : base(spark, name, numOutputs) { /* no action */ }
        protected Effect(ISpark spark, params Param[] @params) : base(spark, @params) { /* no action */ }
        protected Effect(ISpark spark, string name, params Param[] @params) : base(spark, name, @params) { /* no action */ }
        protected Effect(ISpark spark, int numOutputs, params Param[] @params) : base(spark, numOutputs, @params) { /* no action */ }
        protected Effect(ISpark spark, string name, int numOutputs, params Param[] @params) : base(spark, name, numOutputs, @params) { /* no action */ }

        #endregion Constructor(s)

        public new static Effect CreateInstance(Type effectType, Spark spark, string name = null)
        {
            return CreateBehavior<Effect>(effectType, spark, name);
        }

        public void InvokeInput(ISpark invoker)
        {
            if (IsOwnerBehaviorExecutionSuspended)
            {
                return;
            }

            OnEffect(GetParams(), invoker);
        }

        protected abstract void OnEffect(Param[] @params, ISpark invoker);

        public new class Json : Cause.Json
        {
            public Json() : base() { /* no action */ }

            public Json(IEffect effect) : base(effect) { /* no action */ }

            public void Apply(IEffect effect)
            {
                base.Apply(effect);
            }
        }
    }
}
