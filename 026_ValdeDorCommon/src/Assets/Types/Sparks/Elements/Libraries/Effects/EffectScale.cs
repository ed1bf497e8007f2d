/*
 * Animates the spark's visible TraitScale3D from its current value to a target scale over a set
 * time, then invokes the output. OnEffect records the target, the time window, the trait and the
 * behavior-execution token and context. The update callback interpolates while the current time is
 * inside the window. On the first tick after the window it snaps to the target and passes the
 * saved invoker, token and context to InvokeOutput. A cancelled token clears the state, so no
 * output is sent.
 */
using System.Threading;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Components;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
	[Guid("28f40f77-2471-4d30-b92d-07f835362e59")]
	public class EffectScale : Effect
	{
		private readonly Spark _spark;
		private Scale3 _scaleOld;
		private Scale3 _scaleNew;
		private Trait _traitScale;
		private float _timeOld;
		private float _timeNew;
		private ISpark _invoker;
		/// <summary>
		/// Set once the animation has run at least one tick, and cleared when completion is
		/// reported; it gates the final output.
		/// </summary>
		private bool _didScale;
		private bool _isDestroyed;
		private CancellationToken _executionToken;
		private BehaviorExecutionContext _executionContext;

		private enum ScaleType
		{
			Absolute,
			Relative
		}

		public EffectScale(Spark spark)
			: base(spark, 1,
				new Param<Scale3>("Scale", Scale3.one),
				new Param<ScaleType>("Scale Type"),
				new Param<float>("Time to Scale", 1.0f))
		{
			_spark = spark;
			Lifecycle.OnUpdate(OnUpdate);
		}

		public override void Destroy()
		{
			_isDestroyed = true;
			_didScale = false;
			_invoker = null;
			_traitScale = null;
			Lifecycle.OnUpdateRemove(OnUpdate);
			base.Destroy();
		}

		protected override void OnEffect(Param[] @params, ISpark invoker)
		{
			if (_isDestroyed)
				return;

			// Captured here so the update callback can check cancellation and forward both to
			// InvokeOutput later.
			_executionToken = BehaviorExecutionSession.CaptureToken();
			_executionContext = BehaviorExecutionSession.CaptureContext();
			if (_executionToken.IsCancellationRequested)
				return;

			_invoker = invoker;
			_timeOld = Time.time;
			_scaleNew = @params[0].GetValue<Scale3>();
			var time = @params[2].GetValue<float>();
			// A zero duration becomes 0.0001 seconds so the interpolation never divides by zero.
			if (time == 0.0f) time = 0.0001f;
			_timeNew = Time.time + time;

			_traitScale = null;
			// Takes the first visible trait of exactly TraitScale3D. If there is none, _traitScale
			// stays null, the SetValue calls are skipped, and _scaleOld keeps its earlier value.
			foreach (var trait in _spark.Traits)
			{
				if (trait.GetType() != typeof(Libraries.Traits.TraitScale3D) || !trait.IsVisible)
					continue;
				_traitScale = (Trait)trait;
				_scaleOld = trait.GetValue<Scale3>();
				break;
			}

			// Relative mode combines the current scale and the param using Scale3's
			// multiplication.
			if (@params[1].GetValue<ScaleType>() == ScaleType.Relative)
				_scaleNew = _scaleOld * _scaleNew;
		}

		private void OnUpdate()
		{
			if (_isDestroyed)
				return;

			if (_executionToken.IsCancellationRequested)
			{
				_didScale = false;
				_invoker = null;
				_traitScale = null;
				return;
			}

			if (_timeOld <= Time.time && Time.time <= _timeNew)
			{
				_didScale = true;
				// With _timeOld 10 and _timeNew 12, a tick at 11 gives 0.5, which is halfway
				// between the old and new scales.
				var slider = (Time.time - _timeOld) / (_timeNew - _timeOld);
				var scale3 = Vector3.Lerp(_scaleOld, _scaleNew, slider);
				_traitScale?.SetValue((Scale3)scale3);
			}
			else if (_didScale)
			{
				var invoker = _invoker;
				var executionToken = _executionToken;
				var executionContext = _executionContext;
				// Clearing the flag before the snap and the output makes completion report once
				// per run.
				_didScale = false;
				_traitScale?.SetValue(_scaleNew);
				InvokeOutput(invoker, executionToken, executionContext);
			}
		}
	}
}
