/*
 * Defines the Countdown's two causes; each polls the countdown's fields on every Lifecycle update
 * and fires output 0 when its condition holds.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
    public partial class Countdown
    {
        #region Causes

        #region CauseCountdownChangedState

        [GuidAttribute("660dc6bb-d0e5-4786-a508-cda92bce65e9")]
        [DisplayName("State Changed to")]
        private class CauseCountdownChangedState : Cause
        {
            private readonly Countdown _spark;
            public CauseCountdownChangedState(ISpark spark) : base(spark, 1, new Param<State>())
            {
                _spark = spark as Countdown;
                Lifecycle.OnUpdate(OnUpdate);
            }

            private State StateCur => _spark.state;
            private State _stateLast;
            private void OnUpdate()
            {
                // Only transitions count: _stateLast starts as the enum default Stopped, so an
                // initial Stopped state fires nothing.
                if (_stateLast == StateCur)
                {
                    return;
                }

                // E.g. with the parameter set to Expired, Running to Expired fires once; Expired
                // back to Running does not.
                if (StateCur == GetParams()[0].GetValue<State>())
                {
                    InvokeOutput(Spark, 0);
                }

                _stateLast = StateCur;
            }
        }

        #endregion

        #region CauseCountdownChangedValue

        [GuidAttribute("2c651e28-a9ef-4f60-8d1d-b7c5e80270a3")]
        [DisplayName("Value Changed")]
        private class CauseCountdownChangedValue : Cause
        {
            private readonly Countdown _spark;
            private readonly Param<float> _interval;

            public CauseCountdownChangedValue(ISpark spark) : base(spark, new Param<float>("Interval (seconds)", 1f, "How long in between triggers?"))
            {
                _spark = spark as Countdown;
                
                if (GetParams().Length > 0)
                {
                    _interval = GetParams()[0] as Param<float>;
                }
                Lifecycle.OnUpdate(OnUpdate);
            }

            private float _lastValue;

            private void OnUpdate()
            {
                // Falls back to one second when the interval parameter is missing.
                var interval = _interval?.Value ?? 1f;

                // _lastValue starts at 0, so with the default 30 s length the first update fires
                // at once; after that it fires each time the value has moved a full interval,
                // including the jump back to the length after stop or expiry.
                if (Math.Abs(_lastValue - _spark.value) < interval)
                {
                    return;
                }

                _lastValue = _spark.value;
                InvokeOutput(Spark, 0);
            }
        }

        #endregion

        #endregion
    }
}
