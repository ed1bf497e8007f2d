/*
 * Switches a wandering movement component on or off on the spark's actor and keeps it mutually
 * exclusive with physics. OnEffect refuses while TraitPhysics is on. Otherwise it configures
 * CompWander from the params, gives CompWanderAnimation the same enabled state, and registers a
 * cancellation callback that stops both. PreventPhysics turns physics back off if it is switched
 * on while wandering is active. Destroy disposes the registration and unsubscribes from the
 * physics trait.
 */
using System.Threading;
using UnityEngine;
using UnityEngine.UI.Extensions;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
    [Guid("08e6c59e-7ca5-4a9c-aaa4-db785e1a3ead")]
    public class EffectWander : Effect
    {
	    private Spark _spark;
		private TraitPhysics _traitPhysics;
		/// <summary>
		/// Holds only the latest session's registration; it is disposed before being replaced, so
		/// earlier sessions' callbacks stop.
		/// </summary>
		private CancellationTokenRegistration _cancellationRegistration;

        public EffectWander(Spark spark) : base(spark, 1,
	        new Param<bool>("Enabled", false),
	        new Param<bool>("<size=12>Random Stops</size>", true),
	        new Param<float>("Radius (m)", 25), 
	        new Param<float>("Run Speed", 5.0f),
	        new Param<float>("Walk Speed",1.5f))
        {
	        LogUtility.Log($"'{spark.NameInstance}' {(spark.Actor ? spark.Actor.GetInstanceID() : 0)}");
            _spark = spark;
            _traitPhysics = spark.GetTrait<TraitPhysics>();
            if (_traitPhysics != null)
            {
	            _traitPhysics.OnValueChanged += PreventPhysics;
            }
        }

        private void PreventPhysics(Trait<bool>.OnValueChangedStruct obj)
        {
	        var traitWander = _spark.Actor.GetComponent<CompWander>();
	        // Because of the Value check, a repeat call after the reset to false does nothing.
	        if (traitWander != null && traitWander.enabled && _traitPhysics.Value)
	        {
		        _traitPhysics.Value = false;
		        LogUtility.LogWarning("Physics cannot be turned on for a spark while Wander is enabled on it.");
	        }
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
	        var executionToken = BehaviorExecutionSession.CaptureToken();
	        if (executionToken.IsCancellationRequested)
		        return;

	        // A missing physics trait also passes this check; when refusing, the effect still
	        // invokes the output so the chain continues.
	        if (_traitPhysics is {Value: true })
	        {
		        LogUtility.LogWarning("Wander cannot be enabled if physics is enabled for this spark.");
		        InvokeOutput(invoker);
		        return;
	        }
	        var wander = _spark.Actor.GetOrAddComponent<CompWander>();
	        wander.ShouldIdle = @params[1].GetValue<bool>();
	        wander.areaRadius = @params[2].GetValue<float>();
	        wander.runSpeed = @params[3].GetValue<float>();
	        wander.walkSpeed = @params[4].GetValue<float>();
            // The enabled state is set after the movement values are configured.
            wander.enabled = @params[0].GetValue<bool>();
            var wanderAnimation = _spark.Actor.GetOrAddComponent<CompWanderAnimation>();
            wanderAnimation.enabled = wander.enabled;

		        // Disposing the default registration on the first run does nothing.
		        _cancellationRegistration.Dispose();
		        _cancellationRegistration = executionToken.Register(() =>
		        {
			        // These checks use Unity's null test, because the callback may run after the
			        // components were destroyed.
			        if (wander != null)
			        {
				        wander.enabled = false;
			        }

			        if (wanderAnimation != null)
			        {
				        wanderAnimation.CancelSession();
			        }
	        });
	        InvokeOutput(invoker, executionToken);
        }

        public override void Destroy()
        {
	        _cancellationRegistration.Dispose();
	        if (_traitPhysics != null)
	        {
		        _traitPhysics.OnValueChanged -= PreventPhysics;
	        }

	        base.Destroy();
        }
    }
}
