/*
 * Defines the three effects the Countdown offers. Start and Stop set its state and pass the
 * invoker on through output 0. "If State is" forwards only when the current state matches its
 * parameter.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public partial class Countdown
    {
        #region Effects

        #region EffectCountdownStart
        [GuidAttribute("03aa0b04-a73a-429b-9e7c-8e81cce6595c")]
        [DisplayName("Start")]
        private class EffectCountdownStart : Effect
        {
            private readonly Countdown _spark;

            public EffectCountdownStart(ISpark spark) : base(spark, 1)
            {
                _spark = spark as Countdown;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // When started from Stopped or Expired, the value has already been reloaded to the
                // configured length by the update, so Running counts down from the full length.
                _spark.state = State.Running;
                InvokeOutput(invoker, 0);
            }
        }

        #endregion

        #region EffectCountdownStop

        [GuidAttribute("9519c771-916b-4ad2-934e-750b68372cf5")]
        [DisplayName("Stop")]
        private class EffectCountdownStop : Effect
        {
            private readonly Countdown _spark;

            public EffectCountdownStop(ISpark spark) : base(spark, 1)
            {
                _spark = spark as Countdown;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // Stopping is a reset, not a pause: in Stopped, the next update reloads the value
                // from the length trait.
                _spark.state = State.Stopped;
                InvokeOutput(invoker, 0);
            }
        }

        #endregion

        #region EffectCountdownIfStateIs
        [GuidAttribute("1811574e-9e8b-4b58-b183-dfe731a1d760")]
        [DisplayName("If State is ...")]
        private class EffectCountdownIfStateIs : Effect
        {
            private readonly Countdown _spark;

            public EffectCountdownIfStateIs(ISpark spark) : base(spark, 1, new Param<State>())
            {
                _spark = spark as Countdown;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                // A mismatch ends the chain here, with no output invoked.
                if (_spark.state == @params[0].GetValue<State>())
                {
                    InvokeOutput(invoker, 0);
                }
            }
        }

        #endregion

        #endregion
    }
}
