/*
 * Moves a Spark's altitude and X/Y position from their values at trigger time to a destination,
 * advancing a step on each lifecycle update and firing the Completed output when it arrives.
 * OnEffect captures the execution token and context, reads the start values from the Spark's
 * altitude and position traits, and works out the destination in one of three ways: absolute,
 * relative to the start, or as an offset in another Spark's local axes. OnUpdate then interpolates
 * either over a fixed duration or, in speed mode, over the time the straight-line distance takes
 * at the given speed. CompleteMove snaps to the destination and reports. ResetActionState clears
 * the run state these steps share, and cancelling the captured token halts the move on the next
 * update.
 */
using UnityEngine;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using System.ComponentModel;
using System;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
	[Guid("7184b66b-f1b7-4850-ac97-e6ba0256f94d")]
	public class EffectMove : Effect
	{
		private enum MoveType
		{
			Absolute,
			Relative
		}

		private enum Timing
		{
			[Description("Duration (seconds)")]
			Duration,
			[Description("Speed (units per second)")]
			Speed
		}

		private readonly Spark _spark = null;

		private float _altitudeOld = 0;
		private float _altitudeNew = 0;
		/// <summary>
		/// The offsets keep the raw parameter values so the target-relative destination can be
		/// rebuilt from them each frame, while _altitudeNew and _positionNew hold the world
		/// destination.
		/// </summary>
		private float _altitudeOffset = 0;
		private Transform _targetTransform = null;
		private bool _isTargetRelative = false;
		private Vector2 _positionOld = new Vector2();
		private Vector2 _positionNew = new Vector2();
		private Vector2 _positionOffset = new Vector2();
		Trait _traitAltitude = null;
		Trait _traitPosition = null;

		private Param<bool> _paramMoveAltitude = null;
		private Param<float> _paramAltitude = null;
		private Param<bool> _paramMovePosition = null;
		private Param<Vector2> _paramPosition = null;
		private Param<MoveType> _paramMoveType = null;
		private SparkFilterParam _paramTarget = null;
		private Param<Timing> _paramTiming = null;
		private Param<float> _paramTime = null;
		private SpeedParam _paramSpeed = null;
		/// <summary>
		/// Speed mode tracks progress with double-precision time from _speedStartTime over
		/// _speedDuration seconds instead of the float _timeOld/_timeNew window.
		/// </summary>
		private bool _isSpeedMove = false;
		private double _speedStartTime = 0;
		private double _speedDuration = 0;

		private float _timeOld = 0;
		private float _timeNew = 0;
		private ISpark _invoker = null;
		private bool _isDestroyed = false;
		private bool _isRunning = false;
		private System.Threading.CancellationToken _executionToken;
		private BehaviorExecutionContext _executionContext;

		/// <summary>
		/// Empty unless Speed timing is selected and the last value entered into the speed field
		/// was rejected.
		/// </summary>
		public string SpeedValidationMessage => _paramTiming.Value == Timing.Speed && _paramSpeed.HasError ? "Enter a finite speed above 0." : string.Empty;
		public event System.Action SpeedValidationChanged;

		/// <summary>
		/// A float parameter that rejects zero, negative, NaN and infinite speeds, keeping the
		/// previous value and raising HasError instead.
		/// </summary>
		private sealed class SpeedParam : Param<float>
		{
			public SpeedParam() : base("Speed Value", 1, "Distance units per second. The destination is captured when triggered.") { }

			public bool HasError { get; private set; }

			public override float Value
			{
				get => base.Value;
				set
				{
					// The error flag and the ValidationChanged event are updated on every set, so
					// a valid entry clears an earlier error.
					HasError = !IsValidSpeed(value);
					if (!HasError)
						base.Value = value;
					ValidationChanged?.Invoke();
				}
			}

			public event System.Action ValidationChanged;

			/// <summary>
			/// A clone starts from the default speed of 1 but keeps the current visibility, which
			/// depends on the Timing choice.
			/// </summary>
			public override Param CloneWithDefaultValue() => new SpeedParam() { IsVisible = IsVisible };
		}

		public EffectMove(Spark spark) : base(spark, 1, new Param[] {
			new Param<bool>("Set Altitude (Z)", true, new string[] { "Set Altitude" }),
			new Param<float>("Altitude (Z)", 0, new string[] { "Altitude" }),
			new Param<bool>("Set X/Y Position", true, new string[] { "Set Position" }),
			new Param<Vector2>("Position"),
			new Param<MoveType>("Move Type"),
			new Param<Timing>("Timing", Timing.Duration),
			new Param<float>("Time To Move", 1),
			new SpeedParam(),
			new SparkFilterParam("Relative to", SparkPtr.Empty, "When selected, Position and Altitude are offsets in this Spark's local axes.")})
		{
			_spark = spark;

			// The indices follow the order of the array passed to the base constructor, so adding
			// or reordering parameters means changing both places.
			var paramsLocal = GetParams();
			_paramMoveAltitude = paramsLocal[0] as Param<bool>;
			_paramAltitude = paramsLocal[1] as Param<float>;
			_paramMovePosition = paramsLocal[2] as Param<bool>;
			_paramPosition = paramsLocal[3] as Param<Vector2>;
			_paramMoveType = paramsLocal[4] as Param<MoveType>;
			_paramTiming = paramsLocal[5] as Param<Timing>;
			_paramTime = paramsLocal[6] as Param<float>;
			_paramSpeed = paramsLocal[7] as SpeedParam;
			_paramTarget = paramsLocal[8] as SparkFilterParam;
			// Limits the "Relative to" picker to Sparks that IsValidSpark accepts.
			_paramTarget.Filter = IsValidSpark;

			_paramTiming.OnValueChanged += OnTimingChanged;
			_paramSpeed.ValidationChanged += OnSpeedValidationChanged;
			UpdateTimingVisibility();
			ShowProperParams();
			// OnUpdate runs every frame for the life of the effect, not only while a move is
			// running. Destroy removes it.
			Lifecycle.OnUpdate(OnUpdate);
		}

		public override void Destroy()
		{
			_isDestroyed = true;
			ResetActionState();
			_paramTiming.OnValueChanged -= OnTimingChanged;
			_paramSpeed.ValidationChanged -= OnSpeedValidationChanged;
			Lifecycle.OnUpdateRemove(OnUpdate);
			base.Destroy();
		}

		private void OnSpeedValidationChanged() => SpeedValidationChanged?.Invoke();

		// OnEffect was called
		protected override void OnEffect(Param[] @params, ISpark invoker)
		{
			if (_isDestroyed) return;

			// A new trigger discards any move in progress and starts again from the current trait
			// values.
			ResetActionState();
			_executionToken = BehaviorExecutionSession.CaptureToken();
			_executionContext = BehaviorExecutionSession.CaptureContext();
			if (_executionToken.IsCancellationRequested) return;
			_invoker = invoker;

			_timeOld = Time.time;

			_altitudeNew = _paramAltitude.GetValue<float>();
			_positionNew = _paramPosition.GetValue<Vector2>();
			// The offsets must be copied before the relative or target branches turn _altitudeNew
			// and _positionNew into world destinations.
			_altitudeOffset = _altitudeNew;
			_positionOffset = _positionNew;
			_targetTransform = null;
			_isTargetRelative = _paramTarget.GetValue<SparkPtr>().Guid != Guid.Empty;
			if (_isTargetRelative)
			{
				var target = (Spark)_paramTarget.GetValue<SparkPtr>();
				// An unusable target, such as one whose Actor is gone, ends the move at once with
				// Completed and nothing is moved.
				if (!IsValidSpark(target))
				{
					var executionToken = _executionToken;
					ResetActionState();
					InvokeOutput(invoker, executionToken, (int)Output.Completed);
					return;
				}
				_targetTransform = target.Actor.transform;
			}

			float time = _paramTime.Value;
			// A zero duration becomes 0.0001 s so the interpolation factor never divides by zero.
			// The move finishes on the first update after that.
			if (time == 0) time = 0.0001f;

			_timeNew = Time.time + time;

			// Start values come from the Spark's altitude and position traits. If a trait is
			// missing, its field stays null and that axis is not moved.
			foreach (var trait in _spark.Traits)
			{
				var type = trait.GetType();

				if (type == typeof(TraitAltitude))
				{
					_traitAltitude = (Trait)trait;
					_altitudeOld = _traitAltitude.GetValue<float>();
				}
				else if (type == typeof(TraitPosition))
				{
					_traitPosition = (Trait)trait;
					_positionOld = _traitPosition.GetValue<Vector2>();
				}
			}

			if (_isTargetRelative)
			{
				UpdateTargetDestination();
			}
			else if (@params[4].GetValue<MoveType>() == MoveType.Relative)
			{
				// In relative mode the parameters are added to the start, e.g. altitude 2 from a
				// start of 5 goes to 7.
				_altitudeNew += _altitudeOld;
				_positionNew += _positionOld;
			}

			if (_paramTiming.Value == Timing.Speed)
			{
				// Speed timing fixes the destination at trigger time, including one computed from
				// a target, and does not follow the target afterwards.
				_isTargetRelative = false;
				_targetTransform = null;

				var distanceX = _paramMovePosition.Value ? (double)_positionNew.x - _positionOld.x : 0d;
				var distanceY = _paramMovePosition.Value ? (double)_positionNew.y - _positionOld.y : 0d;
				var distanceZ = _paramMoveAltitude.Value ? (double)_altitudeNew - _altitudeOld : 0d;
				// Only the enabled axes count toward the distance. For example, position (0,0) to
				// (3,4) with altitude off gives 5, and at speed 2 _speedDuration is 2.5 s.
				var distance = System.Math.Sqrt(distanceX * distanceX + distanceY * distanceY + distanceZ * distanceZ);
				if (!IsValidSpeed(_paramSpeed.Value))
				{
					ResetActionState();
					return;
				}

				// No distance to travel means the move completes immediately.
				if (distance == 0d)
				{
					CompleteMove();
					return;
				}

				_isSpeedMove = true;
				_speedStartTime = Time.timeAsDouble;
				_speedDuration = distance / _paramSpeed.Value;
			}

			_isRunning = true;
		}

		// lifecycle delegate
		private void OnUpdate()
		{
			if (_isDestroyed) return;
			ShowProperParams();

			if (_executionToken.IsCancellationRequested)
			{
				ResetActionState();
				return;
			}
			if (!_isRunning) return;

			if (_isSpeedMove)
			{
				// Progress grows from 0 at trigger time and reaches 1 at the end of
				// _speedDuration, after which the move snaps to the destination.
				var progress = (Time.timeAsDouble - _speedStartTime) / _speedDuration;
				if (progress >= 1d)
				{
					CompleteMove();
					return;
				}
				var t = (float)progress;

				if (_paramMoveAltitude.Value)
				{
					_traitAltitude?.SetValue(Mathf.Lerp(_altitudeOld, _altitudeNew, t));
				}
				if (_paramMovePosition.Value)
				{
					if (_traitPosition is null) return;
					_traitPosition.SetValue(Vector2.Lerp(_positionOld, _positionNew, t));
				}
				return;
			}

			// Duration mode interpolates only inside the window from trigger time to _timeNew.
			// Past the window, the else branch finishes the move.
			if (_timeOld <= Time.time && Time.time <= _timeNew)
			{
				// The destination is recomputed from the target's current transform, so a moving
				// target is followed until the end.
				if (_isTargetRelative && _targetTransform)
					UpdateTargetDestination();

				// For example, a trigger at 10 s with a 2 s duration gives factor 0.5 at 11 s.
				float factor = (Time.time - _timeOld) / (_timeNew - _timeOld);
				float altitudeCurrent = Mathf.Lerp(_altitudeOld, _altitudeNew, factor);
				Vector2 positionCurrent = Vector2.Lerp(_positionOld, _positionNew, factor);

				if (_paramMoveAltitude.Value)
				{
					_traitAltitude?.SetValue(altitudeCurrent);
				}
				if (_paramMovePosition.Value)
				{
					if (_traitPosition is null) return;
					_traitPosition.SetValue(positionCurrent);
				}
			}
			else if (Time.time > _timeNew)
			{
				if (_isTargetRelative && _targetTransform)
					UpdateTargetDestination();

				CompleteMove();
			}
		}

		/// <summary>
		/// The state is copied first because ResetActionState clears the invoker and traits. The
		/// move then snaps to the exact destination, so the last interpolated frame never leaves it
		/// short.
		/// </summary>
		private void CompleteMove()
		{
			var invoker = _invoker;
			var executionToken = _executionToken;
			var executionContext = _executionContext;
			var traitAltitude = _traitAltitude;
			var traitPosition = _traitPosition;
			bool moveAltitude = _paramMoveAltitude.Value, movePosition = _paramMovePosition.Value;
			float altitudeNew = _altitudeNew;
			Vector2 positionNew = _positionNew;
			ResetActionState();

			if (moveAltitude && traitAltitude != null) traitAltitude.SetValue(altitudeNew);
			if (movePosition && traitPosition != null) traitPosition.SetValue(positionNew);
			InvokeOutput(invoker, executionToken, executionContext, (int)Output.Completed);
		}

		/// <summary>
		/// Accepts only finite speeds strictly above zero.
		/// </summary>
		private static bool IsValidSpeed(float value) => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);

		private void OnTimingChanged((Timing oldVal, Timing newVal) change)
		{
			UpdateTimingVisibility();
			SpeedValidationChanged?.Invoke();
		}

		private void UpdateTimingVisibility()
		{
			_paramTime.IsVisible = _paramTiming.Value == Timing.Duration;
			_paramSpeed.IsVisible = _paramTiming.Value == Timing.Speed;
		}

		/// <summary>
		/// The execution token and context are left as they are. CompleteMove and the
		/// invalid-target path read them around this call.
		/// </summary>
		private void ResetActionState()
		{
			_isRunning = false;
			_isSpeedMove = false;
			_invoker = null;
			_traitAltitude = null;
			_traitPosition = null;
			_targetTransform = null;
			_isTargetRelative = false;
		}

		/// <summary>
		/// Altitude maps to world Y and X/Y position to world X/Z. With the target at (10,0,5), no
		/// rotation, position offset (2,3) and altitude 1, the destination is (12,1,8), giving
		/// altitude 1 and position (12,8).
		/// </summary>
		private void UpdateTargetDestination()
		{
			if (!_targetTransform) return;
			var offset = new Vector3(_paramMovePosition.Value ? _positionOffset.x : 0, _paramMoveAltitude.Value ? _altitudeOffset : 0, _paramMovePosition.Value ? _positionOffset.y : 0);
			var destination = _targetTransform.position + _targetTransform.rotation * offset;
			_altitudeNew = destination.y;
			_positionNew = new Vector2(destination.x, destination.z);
		}

		/// <summary>
		/// Runs every update so the inspector tracks the toggles. Move Type is hidden while a
		/// target is chosen, because target offsets replace it.
		/// </summary>
		private void ShowProperParams()
		{
			_paramAltitude.IsVisible = _paramMoveAltitude.Value;
			_paramPosition.IsVisible = _paramMovePosition.Value;
			_paramMoveType.IsVisible = _paramTarget.GetValue<SparkPtr>().Guid == Guid.Empty;
		}

		/// <summary>
		/// Rejects this Spark's own actor and its descendants, whose transforms move with this
		/// Spark, as well as Sparks whose actor is missing.
		/// </summary>
		private bool IsValidSpark(Spark candidate)
		{
			if (candidate == null || !candidate.Actor || !_spark.Actor) return false;

			var ownTransform = _spark.Actor.transform;
			var candidateTransform = candidate.Actor.transform;
			return candidateTransform != ownTransform && !candidateTransform.IsChildOf(ownTransform);
		}
	}
}
