/*
 * Holds one float value as a config spark, exposes effects that set, reset, do arithmetic on and
 * compare that value, and fires a cause each time the value changes. Three traits carry the state:
 * a persistence flag, an initial value and the current value, which the Value property reads and
 * writes. Once published and valid, the spark listens to chapter-change events from AssetCache. At
 * the start of a change, a persistent datum in the selected chapter saves its initial and current
 * values in a static dictionary keyed by NameInstance, and when the change is done it reads them
 * back. DatumPtr is a Guid handle that converts to and from SparkPtr and Datum, so effects can
 * take another datum as a parameter.
 */
using System.Collections.Generic;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Param = ValdeDor.Common.Utilities.Param;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    [DisplayName("Number")]
    public class Datum : Config
    {
        /// <summary>
        /// When true, the chapter-change handlers save this datum's values and restore them.
        /// </summary>
        private Trait _traitIsPersistent;
        /// <summary>
        /// Value that EffectResetValue returns to; it is also saved and restored alongside the
        /// current value.
        /// </summary>
        private Trait _traitValueInitial;
        /// <summary>
        /// Backing store for Value, so every effect and the update cause read and write this trait.
        /// </summary>
        private Trait _traitValueCurrent;

        /// <summary>
        /// Static, so it is shared by every Datum and outlives any one instance. It is keyed by
        /// NameInstance, so two persistent datums with the same name overwrite each other's
        /// (initial, current) pair.
        /// </summary>
        private static Dictionary<string, (float, float)> _persistentCache
            = new Dictionary<string, (float, float)>();

        #region PROPERTIES

        /// <summary>
        /// Single access point for the current value. The arithmetic effects use it as
        /// read-modify-write, for example Value += 4 on 3 stores 7.
        /// </summary>
        public float Value
        {
            get => _traitValueCurrent.GetValue<float>();
            set => _traitValueCurrent.SetValue(value);
        }

        #endregion

        #region INITIALIZE_METHODS

        protected override void Initialize()
        {
            base.Initialize();

            // The resulting NameInstance is also the key into _persistentCache.
            NameInstance = DisplayNameUtility.GetDisplayName(GetType(), NameInstance);

            //Traits
            _traitIsPersistent = new TraitAnonymous<bool>
                ("Is Persistent", false);
            // The callback passed here assigns Value, so a new initial value is copied into the
            // current value as well.
            _traitValueInitial = new TraitAnonymous<float>
                ("Initial Value", value => Value = value, 0f);
            // Seeded from the initial trait, which was just created, so this must come after it.
            // With the default it starts at 0.
            _traitValueCurrent = new TraitAnonymous<float>
                ("Current Value", _traitValueInitial.GetValue<float>());

            // All three traits are registered under typeof(Datum), in this order.
            AddTrait(typeof(Datum), _traitIsPersistent);
            AddTrait(typeof(Datum), _traitValueInitial);
            AddTrait(typeof(Datum), _traitValueCurrent);

            //Cause Definitions
            this.AddCauseDefinition<CauseUpdated>();

            //Effect Definitions
            this.AddEffectDefinition<EffectSetDatum>();
            // Each "Datum" variant reads its operand from another Datum via a DatumPtr parameter.
            // Each "Value" variant takes a literal float parameter.
            this.AddEffectDefinition<EffectSetValue>();
            this.AddEffectDefinition<EffectResetValue>();
            this.AddEffectDefinition<EffectAddDatum>();
            this.AddEffectDefinition<EffectAddValue>();
            this.AddEffectDefinition<EffectSubtractDatum>();
            this.AddEffectDefinition<EffectSubtractValue>();
            this.AddEffectDefinition<EffectMultiplyDatum>();
            this.AddEffectDefinition<EffectMultiplyValue>();
            this.AddEffectDefinition<EffectDivideDatum>();
            this.AddEffectDefinition<EffectDivideValue>();
            this.AddEffectDefinition<EffectIfIsEqualToDatum>();
            this.AddEffectDefinition<EffectIfIsEqualToValue>();
            this.AddEffectDefinition<EffectIfIsLessThanDatum>();
            this.AddEffectDefinition<EffectIfIsLessThanValue>();
            this.AddEffectDefinition<EffectIfIsGreaterThanDatum>();
            this.AddEffectDefinition<EffectIfIsGreaterThanValue>();

            // The subscription waits until publish and happens only for a valid datum, so an
            // invalid one never saves or restores values.
            WhenPublished(() =>
            {
                if (IsValid)
                {
                    AssetCache.Instance.OnSelectedChapterChangeStart += OnSelectedChapterChangeStart;
                    AssetCache.Instance.OnSelectedChapterChangeDone += OnSelectedChapterChangeDone;
                }
            });
        }

        protected override void DeInitialize()
        {
            // Unsubscribes without checking IsValid. Removing a handler that was never added to an
            // event has no effect.
            AssetCache.Instance.OnSelectedChapterChangeStart -= OnSelectedChapterChangeStart;
            AssetCache.Instance.OnSelectedChapterChangeDone -= OnSelectedChapterChangeDone;
        }

        #endregion

        #region EVENT_CALLBACKS

        /// <summary>
        /// Runs before the selected chapter switches and takes a snapshot of this datum's values.
        /// </summary>
        private void OnSelectedChapterChangeStart(object sender, Chapter chapter)
        {
            // Only datums in the currently selected chapter save their values.
            if (!IsInSelectedChapter)
            {
                return;
            }

            if (!_traitIsPersistent.GetValue<bool>())
            {
                return;
            }

            // Overwrites any earlier entry for this name. For example, initial 5 and current 12
            // are stored as (5, 12).
            _persistentCache[NameInstance] = (_traitValueInitial.GetValue<float>(), _traitValueCurrent.GetValue<float>());
        }

        /// <summary>
        /// Runs after the switch and puts back the snapshot taken in OnSelectedChapterChangeStart.
        /// </summary>
        private void OnSelectedChapterChangeDone(object sender, Chapter chapter)
        {
            if (!IsInSelectedChapter)
            {
                return;
            }

            if (!_traitIsPersistent.GetValue<bool>())
            {
                return;
            }

            // If no snapshot exists for this name, the traits keep whatever values they already
            // have.
            if (_persistentCache.TryGetValue(NameInstance, out var value))
            {
                // The initial value is set first, because its callback may copy it into Value.
                // Setting the current value second makes the saved current value win: (5, 12) ends
                // as initial 5, current 12, not 5.
                _traitValueInitial.SetValue(value.Item1);
                _traitValueCurrent.SetValue(value.Item2);
            }
        }

        #endregion

        #region CAUSE_DEFINITIONS

        /// <summary>
        /// Polls the datum on every update and fires output 0 when the value differs from the last
        /// one it saw.
        /// </summary>
        [Guid("c1714060-3de4-4f40-a8ba-1bcc5afb365c")]
        private class CauseUpdated : Cause
        {
            /// <summary>
            /// NaN is unequal to every float, so the first update always fires once. While Value
            /// itself is NaN, the check stays true on every update.
            /// </summary>
            private float _value = float.NaN;

            public CauseUpdated(ISpark spark) : base(spark, 1)
            {
                var datum = spark as Datum;
                Lifecycle.OnUpdate(() =>
                {
                    if (_value != datum.Value)
                    {
                        _value = datum.Value;
                        InvokeOutput(datum, 0);
                    }
                });
            }
        }

        #endregion

        #region EFFECT_DEFINITIONS

        [DisplayName("Set Number")]
        [Guid("674a2d60-2f66-40be-a622-4c13f4c5c1c5")]
        private class EffectSetDatum : Effect
        {
            private readonly Datum _spark;

            /// <summary>
            /// Reads the pointer from GetParams() at call time and resolves it to a Datum through
            /// DatumPtr's implicit conversion.
            /// </summary>
            private float Value => ((Datum)GetParams()[0].GetValue<DatumPtr>()).Value;

            /// <summary>
            /// One output and one DatumPtr parameter.
            /// </summary>
            public EffectSetDatum(ISpark spark) : base(spark, 1, new Param<DatumPtr>("Datum"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Copies the other datum's current value. Output 0 fires after the assignment, so
                // downstream effects see the new value.
                _spark.Value = Value;
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("674a2d60-2f66-40be-a622-4c13f4c5c1c4")]
        private class EffectSetValue : Effect
        {
            private readonly Datum _spark;

            public EffectSetValue(ISpark spark) : base(spark, 1, new Param<float>("Value"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Takes the literal float from parameter 0.
                _spark.Value = @params[0].GetValue<float>();
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("9173b601-3423-40ff-ab5a-8db98491e343")]
        private class EffectResetValue : Effect
        {
            private readonly Datum _spark;

            public EffectResetValue(ISpark spark) : base(spark, 1)
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Puts the current value back to the initial trait's value, for example 12 back to
                // 5. The initial value itself is not changed.
                _spark.Value = _spark._traitValueInitial.GetValue<float>();
                InvokeOutput(invoker, 0);
            }
        }

        [DisplayName("Add Number")]
        [Guid("99762fa5-05ad-40e6-9db8-75f343ba4cd7")]
        private class EffectAddDatum : Effect
        {
            private readonly Datum _spark;

            private float Value => ((Datum)GetParams()[0].GetValue<DatumPtr>()).Value;

            public EffectAddDatum(ISpark spark) : base(spark, 1, new Param<DatumPtr>("Datum"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Adds the referenced datum's value, so 3 and 4 give 7.
                _spark.Value += Value;
                InvokeOutput(invoker, 0);
            }
        }

        [DisplayName("Subtract Number")]
        [Guid("e43454bc-eac8-4901-be01-5e27637ff673")]
        private class EffectSubtractDatum : Effect
        {
            private readonly Datum _spark;

            private float Value => ((Datum)GetParams()[0].GetValue<DatumPtr>()).Value;

            public EffectSubtractDatum(ISpark spark) : base(spark, 1, new Param<DatumPtr>("Datum"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Subtracts the referenced datum's value from this one, not the other way round:
                // 10 and 4 give 6.
                _spark.Value -= Value;
                InvokeOutput(invoker, 0);
            }
        }

        [DisplayName("Multiply Number")]
        [Guid("c1fe4409-34a8-4fcb-a6e8-369671c05435")]
        private class EffectMultiplyDatum : Effect
        {
            private readonly Datum _spark;

            private float Value => ((Datum)GetParams()[0].GetValue<DatumPtr>()).Value;

            public EffectMultiplyDatum(ISpark spark) : base(spark, 1, new Param<DatumPtr>("Datum"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Multiplies by the referenced datum's value.
                _spark.Value *= Value;
                InvokeOutput(invoker, 0);
            }
        }

        [DisplayName("Divide Number")]
        [Guid("8b5ec008-759c-4d5a-8be3-9a4d031af91f")]
        private class EffectDivideDatum : Effect
        {
            private readonly Datum _spark;

            private float Value => ((Datum)GetParams()[0].GetValue<DatumPtr>()).Value;

            public EffectDivideDatum(ISpark spark) : base(spark, 1, new Param<DatumPtr>("Datum"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Float division does not throw on zero. 6 / 0 gives +Infinity and 0 / 0 gives
                // NaN, and either becomes the stored value.
                _spark.Value /= Value;
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("99762fa5-05ad-40e6-9db8-75f343ba4cd6")]
        private class EffectAddValue : Effect
        {
            private readonly Datum _spark;

            public EffectAddValue(ISpark spark) : base(spark, 1, new Param<float>("Value"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Same as EffectAddDatum but with a literal operand.
                _spark.Value += @params[0].GetValue<float>();

                InvokeOutput(invoker, 0);
            }
        }

        [Guid("e43454bc-eac8-4901-be01-5e27637ff672")]
        private class EffectSubtractValue : Effect
        {
            private readonly Datum _spark;

            public EffectSubtractValue(ISpark spark) : base(spark, 1, new Param<float>("Value"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Subtracts the literal operand from the current value.
                _spark.Value -= @params[0].GetValue<float>();

                InvokeOutput(invoker, 0);
            }
        }

        [Guid("c1fe4409-34a8-4fcb-a6e8-369671c05434")]
        private class EffectMultiplyValue : Effect
        {
            private readonly Datum _spark;

            public EffectMultiplyValue(ISpark spark) : base(spark, 1, new Param<float>("Value"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Multiplies the current value by the literal operand.
                _spark.Value *= @params[0].GetValue<float>();

                InvokeOutput(invoker, 0);
            }
        }

        [Guid("8b5ec008-759c-4d5a-8be3-9a4d031af91e")]
        private class EffectDivideValue : Effect
        {
            private readonly Datum _spark;

            public EffectDivideValue(ISpark spark) : base(spark, 1, new Param<float>("Value"))
            {
                _spark = spark as Datum;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Same zero behaviour as EffectDivideDatum: +Infinity, -Infinity or NaN is stored.
                _spark.Value /= @params[0].GetValue<float>();

                InvokeOutput(invoker, 0);
            }
        }

        /// <summary>
        /// Two outputs: 0 when the two values are equal, 1 otherwise.
        /// </summary>
        [DisplayName("If Is Equal To Number")]
        [Guid("e44cb7c9-4255-48a5-99ed-0228c6bd3981")]
        private class EffectIfIsEqualToDatum : Effect
        {
            private readonly Datum _spark;

            private float Value => ((Datum)GetParams()[0].GetValue<DatumPtr>()).Value;

            public EffectIfIsEqualToDatum(ISpark spark) :
                base(spark, 2, new Param<DatumPtr>("Datum"))
            {
                _spark = spark as Datum;
                // Labels output 0 as the true branch and output 1 as the false branch in the
                // editor.
                SetTooltip(0, "True");
                SetTooltip(1, "False");
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Exact float comparison with no tolerance. A NaN on either side always takes
                // output 1.
                InvokeOutput(invoker, _spark.Value == Value ? 0 : 1);
            }
        }

        [DisplayName("If Is Greater Than Number")]
        [Guid("bb007ebc-318b-44ad-8b46-ae3459ec303e")]
        private class EffectIfIsGreaterThanDatum : Effect
        {
            private readonly Datum _spark;

            private float Value => ((Datum)GetParams()[0].GetValue<DatumPtr>()).Value;

            public EffectIfIsGreaterThanDatum(ISpark spark) :
                base(spark, 2, new Param<DatumPtr>("Datum"))
            {
                _spark = spark as Datum;
                SetTooltip(0, "True");
                SetTooltip(1, "False");
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Strict comparison, so equal values take the false branch: 5 against 5 goes to
                // output 1.
                InvokeOutput(invoker, _spark.Value > Value ? 0 : 1);
            }
        }

        [DisplayName("If Is Less Than Number")]
        [Guid("f644beb8-2c0c-4602-b0cf-bf8e5f37ba9c")]
        private class EffectIfIsLessThanDatum : Effect
        {
            private readonly Datum _spark;

            private float Value => ((Datum)GetParams()[0].GetValue<DatumPtr>()).Value;

            public EffectIfIsLessThanDatum(ISpark spark) :
                base(spark, 2, new Param<DatumPtr>("Datum"))
            {
                _spark = spark as Datum;
                SetTooltip(0, "True");
                SetTooltip(1, "False");
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Strict comparison, so equal values take the false branch: 5 against 5 goes to
                // output 1.
                InvokeOutput(invoker, _spark.Value < Value ? 0 : 1);
            }
        }

        [Guid("e44cb7c9-4255-48a5-99ed-0228c6bd3980")]
        private class EffectIfIsEqualToValue : Effect
        {
            private readonly Datum _spark;

            public EffectIfIsEqualToValue(ISpark spark) : base(spark, 2, new Param<float>("Value"))
            {
                _spark = spark as Datum;
                SetTooltip(0, "True");
                SetTooltip(1, "False");
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Exact comparison against the literal parameter. NaN always routes to output 1.
                InvokeOutput(invoker, _spark.Value == @params[0].GetValue<float>() ? 0 : 1);
            }
        }

        [Guid("bb007ebc-318b-44ad-8b46-ae3459ec303d")]
        private class EffectIfIsGreaterThanValue : Effect
        {
            private readonly Datum _spark;

            public EffectIfIsGreaterThanValue(ISpark spark) : base(spark, 2, new Param<float>("Value"))
            {
                _spark = spark as Datum;
                SetTooltip(0, "True");
                SetTooltip(1, "False");
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Strict: the value must exceed the parameter to take output 0.
                InvokeOutput(invoker, _spark.Value > @params[0].GetValue<float>() ? 0 : 1);
            }
        }

        [Guid("f644beb8-2c0c-4602-b0cf-bf8e5f37ba9b")]
        private class EffectIfIsLessThanValue : Effect
        {
            private readonly Datum _spark;

            public EffectIfIsLessThanValue(ISpark spark) : base(spark, 2, new Param<float>("Value"))
            {
                _spark = spark as Datum;
                SetTooltip(0, "True");
                SetTooltip(1, "False");
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Strict: the value must be below the parameter to take output 0.
                InvokeOutput(invoker, _spark.Value < @params[0].GetValue<float>() ? 0 : 1);
            }
        }

        #endregion
    }

    /// <summary>
    /// Stores only a Guid. Resolving it to a Datum goes through SparkPtr and Spark.
    /// </summary>
    public struct DatumPtr : IGuid
    {
        public System.Guid Guid { get; set; }

        /// <summary>
        /// The `as` cast yields null when the resolved Spark is not a Datum.
        /// </summary>
        public static implicit operator Datum(DatumPtr ptr) => (Spark)(SparkPtr)ptr as Datum;

        public static implicit operator DatumPtr(Datum portal) => (SparkPtr)(Spark)portal;

        /// <summary>
        /// Copies only the Guid and does not check that it names a Datum.
        /// </summary>
        public static implicit operator DatumPtr(SparkPtr ptr) => new DatumPtr {Guid = ptr.Guid};

        public static implicit operator SparkPtr(DatumPtr ptr) => new SparkPtr {Guid = ptr.Guid};
    }
}
