/*
 * Runs an Ember code string, stored in a hidden param, through EmberParser under this element's
 * instance GUID. It fires output 0 on a true result and output 1 on a false one. If the run
 * reports no result before RunWithOwner returns, it subscribes to later output for that GUID and
 * unsubscribes in Destroy. The Open param holds an action that passes this element to
 * EmberParser.LoadFromNode.
 */
using System;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Ember;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [DisplayName("Ember")]
    [Guid("0bd42a39-d49b-42a0-ad5e-34ece5c2a3ee")]
    public class ModifierEmber : Common.Modifier
    {
        public string EmberCode
        {
            get => EmberCodeParam.GetValue<string>();
            set => EmberCodeParam.SetValue(value);
        }
        /// <summary>
        /// Params are read by index: 0 is the instance ID, 1 the code and 2 the open action;
        /// reordering the constructor params breaks these properties.
        /// </summary>
        public Param<string> ScriptInstanceIDParam => GetParams()[0] as Param<string>;

		public Param<string> EmberCodeParam => GetParams()[1] as Param<string>;

		public Param<Action> OpenActionParam => GetParams()[2] as Param<Action>;

		private bool _isSubscribed;

        public ModifierEmber(Spark spark) : base(
            spark, 
            2,
            new Param<string>("Instance ID", "EmberScript"),
            new Param<string>("Code"),
            new Param<Action>("Open"))
        {
            SetTooltip(0, "OnSuccess");
            SetTooltip(1, "OnFailure");
            EmberCodeParam.IsVisible = false;

            OpenActionParam.SetValue<Action>(() =>
            {
                EmberParser.LoadFromNode(this);
            });
        }

        public override void Destroy()
        {
            // Unsubscribes only if OnEffect subscribed, so an instance that never ran makes no
            // unsubscribe call.
            if (_isSubscribed)
            {
                EmberParser.Instance.UnsubscribeToOutput(GuidInstance);
                _isSubscribed = false;
            }
            base.Destroy();
        }

        protected override void OnEffect(Param[] @params, Architecture.Entities.ISpark invoker)
        {
            var executionToken = BehaviorExecutionSession.CaptureToken();
            var executionContext = BehaviorExecutionSession.CaptureContext();

            // A cancelled run starts no Ember code and fires nothing.
            if (executionToken.IsCancellationRequested)
            {
                return;
            }

            // Set by the result callback for any result, true or false. If RunWithOwner calls back
            // before returning, the output has already fired and no subscription is made.
            var erroredOut = false;

            EmberParser.Instance.RunWithOwner(
                GuidInstance,
                EmberCodeParam.GetValue<string>(),
                result =>
                {
                    erroredOut = true;
                    InvokeOutput(invoker, executionToken, executionContext, result ? 0 : 1);
                },
                null,
                executionToken);

            if (erroredOut)
            {
                return;
            }

            // Otherwise, each later result for this GUID fires output 0 or 1 with this run's token
            // and context.
            EmberParser.Instance.SubscribeToOutput(GuidInstance, result => InvokeOutput(invoker, executionToken, executionContext, result ? 0 : 1));
            _isSubscribed = true;
        }
    }
}
