/*
 * A text viewer driven by a Countdown: its one added effect rounds the invoking countdown's
 * current value and writes it as text, replacing the base text-changing effects.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    //Use the Symbol called "Countdown" with a "Number Controller" logic core for similar functionality
    public class CountdownViewer : TextViewer
    {
        private string Text { get => _textTrait.Value; set => _textTrait.Value = value; }

        protected override void Initialize()
        {
            base.Initialize();

            // Placeholder text, hidden from editing, since EffectUpdate overwrites it.
            _textTrait.Value = "#";
            _textTrait.IsVisible = false;

            this.AddEffectDefinition<EffectUpdate>();
            this.RemoveEffectDefinition<EffectChangeText>();
            this.RemoveEffectDefinition<EffectAddValueToTextNumber>();
            this.RemoveEffectDefinition<EffectChangeNumberOverTime>();
        }

        [Guid("692451af-5072-42de-be48-19f2455b285b")]
        class EffectUpdate : Effect
        {
            private CountdownViewer _spark;
            public EffectUpdate(ISpark spark) : base(spark, 1)
            {
                _spark = spark as CountdownViewer;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                if (invoker is Countdown datumInvoker)
                {
                    // Midpoints round away from zero: 2.5 shows "3", -2.5 shows "-3", 2.4 shows
                    // "2".
                    int roundedValue = (int)Math.Round(datumInvoker.CurrentValue, 0, MidpointRounding.AwayFromZero);
                    _spark.Text = $"{roundedValue}";
                }
                else
                {
                    Debug.LogWarning("Countdown::Update must be invoked by Countdown::Value Changed");
                }

                // The output fires even when the invoker was not a Countdown and the text was left
                // unchanged.
                InvokeOutput(invoker, 0);
            }
        }
    }
}
