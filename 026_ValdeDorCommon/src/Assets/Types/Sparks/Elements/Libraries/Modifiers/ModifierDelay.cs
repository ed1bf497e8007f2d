/*
 * Waits a number of seconds set by its param, with a default of 5, then fires its output.
 */
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Guid("3814fd58-9d23-4ed0-a30f-14642bfc7224")]
    public class ModifierDelay : Common.Modifier
    {
        public ModifierDelay(Spark spark) : base(spark, 1, new Param<float>("Seconds", 5))
        {
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            var seconds = @params[0].GetValue<float>();
            // The token and context are captured now, while this run is current, and passed to the
            // delayed InvokeOutput. The output therefore carries this run's session, not whatever
            // is current when the timer fires.
            var executionToken = BehaviorExecutionSession.CaptureToken();
            var executionContext = BehaviorExecutionSession.CaptureContext();

            Lifecycle.Invoke(seconds, () => InvokeOutput(invoker, executionToken, executionContext));
        }
    }
}
