/*
 * Produces random integers for a spark graph, with an optional mode that avoids repeats. Four
 * traits hold the settings: unique mode, auto reset, how many outputs exist and how many values
 * are drawn from. EffectGenerateValue fires the output whose index equals the drawn value.
 * EffectResetHistory clears the shared Results list, and EffectSetValidOutputs changes the
 * valid-value count. The two causes subscribe to the private OnNoValidValues and OnLastValidValue
 * actions, which only EffectGenerateValue invokes.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;

using UnityEngine;


namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public class Randomizer : Config
    {

        #region Callbacks

        /// <summary>
        /// Raised when unique mode finds no undrawn value and auto reset is off; CauseNoValidValues
        /// forwards it to its output.
        /// </summary>
        private Action OnNoValidValues;
        /// <summary>
        /// Raised right after unique mode draws the last free value; CauseOnLastValidValue forwards
        /// it to its output.
        /// </summary>
        private Action OnLastValidValue;

        #endregion

        #region Accessors

        bool DoRequireUnique => _traitRequireUnique.GetValue<bool>();
        bool DoAutoResetHistory => _traitAutoResetHistory.GetValue<bool>();
        int NumTotalValues => _traitTotalValues.GetValue<int>();

        /// <summary>
        /// Exclusive upper bound for GenRandom, written by EffectSetValidOutputs.
        /// </summary>
        int NumValidValues { 
            get => _traitValidValues.GetValue<int>(); 
            set => _traitValidValues.SetValue(value);
        }

        #endregion

        #region Variables

        /// <summary>
        /// Values already drawn in unique mode; it grows only while unique mode is on, and it is
        /// cleared by a reset or by auto reset.
        /// </summary>
        readonly List<int> Results = new();

        readonly Trait _traitRequireUnique = new TraitAnonymous<bool>("Require Unique?", false);

        readonly Trait _traitAutoResetHistory = new TraitAnonymous<bool>("Auto Reset History?", false);

        /// <summary>
        /// Output count of EffectGenerateValue, which resizes its output list to this value on
        /// every update.
        /// </summary>
        readonly Trait _traitTotalValues = new TraitAnonymous<int>("Total Values", 6);

        readonly Trait _traitValidValues = new TraitAnonymous<int>("Valid Values", 6);

        #endregion

        #region Init

        protected override void Initialize()
        {
            base.Initialize();

            AddTrait(typeof(Randomizer), _traitRequireUnique);
            AddTrait(typeof(Randomizer), _traitAutoResetHistory);
            AddTrait(typeof(Randomizer), _traitTotalValues);
            AddTrait(typeof(Randomizer), _traitValidValues);

            AddCauseDefinition<CauseNoValidValues>();
            AddCauseDefinition<CauseOnLastValidValue>();

            AddEffectDefinition<EffectGenerateValue>();
            AddEffectDefinition<EffectResetHistory>();
            AddEffectDefinition<EffectSetValidOutputs>();
        }

        protected override void DeInitialize() { }

        #endregion

        #region Causes

        [Guid("602558cc-4200-4f86-b774-7f59817c60ff")]
        class CauseNoValidValues : Cause
        {
            public CauseNoValidValues(ISpark spark) : base(spark)
            {
                ((Randomizer)spark).OnNoValidValues += () => InvokeOutput(spark, 0);
            }
        }

        [Guid("d5356a6d-a529-47ce-9cb0-06c7264d79bb")]
        class CauseOnLastValidValue : Cause
        {
            public CauseOnLastValidValue(ISpark spark) : base(spark)
            {
                ((Randomizer)spark).OnLastValidValue += () => InvokeOutput(spark, 0);
            }
        }

        #endregion

        #region Effects

        [Guid("bd31a504-5e3c-4fe8-a035-891e5f137c2b")]
        class EffectGenerateValue : Effect
        {
            /// <summary>
            /// Counts history entries below the current valid count. With 6 valid values and
            /// Results {0,2,5}, 3 &lt; 6 holds; once 0 through 5 are all drawn, 6 &lt; 6 fails.
            /// </summary>
            bool HasValidValues => _spark.Results.FindAll(r => r < _spark.NumValidValues).Count < _spark.NumValidValues;

            readonly Randomizer _spark;

            public EffectGenerateValue(ISpark spark) : base(spark, 2)
            {
                _spark = spark as Randomizer;

                // Every update grows or trims the outputs to match Total Values, removing from the
                // end so indices 0..count-1 stay in place.
                Lifecycle.OnUpdate(() =>
                {
                    var count = _spark.NumTotalValues;

                    while (Outputs.Count < count) AddOutput();
                    while (Outputs.Count > count) RemoveOutput(Outputs.Count - 1);
                });
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Without unique mode the drawn value is used directly as the output index, and
                // history is untouched.
                if (!_spark.DoRequireUnique) InvokeOutput(invoker, GenRandom());
                else
                {
                    // Checked before drawing, so the retry loop below only runs while at least one
                    // value in range is free.
                    if (!HasValidValues)
                    {
                        // Clearing history starts a fresh cycle in which every value can be drawn
                        // again.
                        if (_spark.DoAutoResetHistory) _spark.Results.Clear();
                        else
                        {
                            _spark.OnNoValidValues?.Invoke();
                            return;
                        }
                    }

                    // Redraws until a value not yet in history appears; with 6 valid values and 5
                    // drawn, each try has a 1 in 6 chance.
                    var result = GenRandom();

                    while (_spark.Results.Contains(result)) result = GenRandom();

                    _spark.Results.Add(result);
                    InvokeOutput(invoker, result);

                    // Checked after adding, so the callback fires on the draw that uses up the
                    // last free value rather than on the next call.
                    if (!HasValidValues) _spark.OnLastValidValue?.Invoke();
                }
            }

            /// <summary>
            /// Unity's integer Range excludes its maximum, so 6 valid values yields 0 to 5.
            /// </summary>
            int GenRandom() { return UnityEngine.Random.Range(0, _spark.NumValidValues); }

        }

        [Guid("02b4375a-6a3d-4376-8b7f-237436bbb750")]
        class EffectResetHistory : Effect
        {
            readonly Randomizer _spark;

            public EffectResetHistory(ISpark spark) : base(spark, 1)
            {
                _spark = spark as Randomizer;
            }

            /// <summary>
            /// Lets unique mode draw every value again, then fires output 0.
            /// </summary>
            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                _spark.Results.Clear();
                InvokeOutput(invoker, 0);
            }
        }

        [Guid("404f6d15-2673-4583-928d-992a8f7d02d5")]
        class EffectSetValidOutputs : Effect
        {
            readonly Randomizer _spark;

            public EffectSetValidOutputs(ISpark spark) : base(spark, 1, new Param<int>("Valid Outputs"))
            {
                _spark = spark as Randomizer;

                // Each update clamps the parameter into 0..Total Values; with 6 total, -2 becomes
                // 0 and 9 becomes 6.
                Lifecycle.OnUpdate(() =>
                {
                    var max = _spark.NumTotalValues;
                    var valid = GetParams()[0].GetValue<int>();

                    if(valid < 0)
                    {
                        GetParams()[0].SetValue(0);
                        return;
                    }

                    if(valid > max)
                    {
                        GetParams()[0].SetValue(max);
                    }
                });
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                var value = @params[0].GetValue<int>();
                // Lowering the count leaves older results in history, but HasValidValues only
                // counts those below the new count.
                _spark.NumValidValues = value;
                InvokeOutput(invoker, 0);
            }
        }

        #endregion
    }
}
