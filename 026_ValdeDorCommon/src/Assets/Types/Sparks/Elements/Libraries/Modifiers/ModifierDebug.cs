/*
 * Logs a message tagged with the invoker's instance name through LogUtility and passes control on;
 * an action param can also fire the output directly.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Guid("9594d2b0-ebb5-455b-88b0-a37106296307")]
    public class ModifierDebug : Common.Modifier
    {
        public ModifierDebug(Spark spark) : base(spark, 1, new Param<string>("Message"), new Param<System.Action>("Trigger"))
        {
            // The Trigger param holds a callback that fires the output with this element's own
            // spark as invoker, skipping the log. It does nothing while the owner's behavior
            // execution is suspended.
            GetParams()[1].SetValue<System.Action>(() =>
            {
                if (IsOwnerBehaviorExecutionSuspended)
                {
                    return;
                }

                InvokeOutput(Spark);
            });
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // Requires the invoker to be a Spark; the logged line has the form name: message.
            var name = ((Spark)invoker).NameInstance;
            var message = @params[0].GetValue<string>();

            LogUtility.LogInfo($"{name}: {message}");
            InvokeOutput(invoker);
        }
    }
}
