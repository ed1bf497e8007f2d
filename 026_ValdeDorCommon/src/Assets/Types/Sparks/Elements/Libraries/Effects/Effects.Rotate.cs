/*
 * Rotates a Spark through its 3D rotation trait from the rotation at trigger time to a target
 * rotation over a set time, updating each frame and firing Completed at the end. OnEffect computes
 * the destination in one of three ways: a local-axis turn added to the start, an absolute angle
 * reached by the shortest per-axis delta, or an offset from another Spark's rotation. OnUpdate
 * interpolates per-axis angles in the first two modes and slerps toward the target's current
 * rotation in the third. Cancelling the captured execution token clears the run on the next update
 * without reporting.
 */
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using UnityEngine;
using System;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects
{
	[Guid("95164543-4cae-45a9-9d63-b33c5231f127")]
	public class EffectRotate : Effect
	{
		readonly Spark _spark = null;

		private enum RotateType
		{
			Absolute,
			Relative
		}

		Quaternion _rotationOld = new Quaternion();
		Quaternion _rotationNew = new Quaternion();
		Trait _traitRotation = null;

		float _timeOld = 0f;
		float _timeNew = 0f;
		ISpark _invoker = null;
		Vector3 _rotationAngles = new Vector3();
		bool _isDestroyed = false;
		System.Threading.CancellationToken _executionToken;
		BehaviorExecutionContext _executionContext;

		readonly Param<RotateType> _paramRotateType;
		readonly SparkFilterParam _paramRelativeTo;
		Transform _targetTransform = null;
		/// <summary>
		/// The Euler offset as a quaternion, reapplied to the target's live rotation on each frame.
		/// </summary>
		Quaternion _targetRotationOffset;
		bool _isTargetRelative = false;
		bool _isRunning = false;

		public EffectRotate(Spark spark) : base(spark, 1, new Param[] {
			new Param<Vector3>("Rotation"),
			new Param<RotateType>("Rotate Type"),
			new Param<float>("Time to Move", 1),
			new SparkFilterParam("Relative to", SparkPtr.Empty, "When selected, Rotation is an offset in this Spark's local axes.")
		})
		{
			_spark = spark;
			var paramsLocal = GetParams();
			_paramRotateType = (Param<RotateType>)paramsLocal[1];
			_paramRelativeTo = (SparkFilterParam)paramsLocal[3];
			// Limits the picker to Sparks that IsValidSpark accepts.
			_paramRelativeTo.Filter = IsValidSpark;
			ShowProperParams();
			Lifecycle.OnUpdate(OnUpdate);
		}

		public override void Destroy()
		{
			_isDestroyed = true;
			_isRunning = false;
			_invoker = null;
			_traitRotation = null;
			_targetTransform = null;
			_isTargetRelative = false;
			Lifecycle.OnUpdateRemove(OnUpdate);
			base.Destroy();
		}

		protected override void OnEffect(Param[] @params, ISpark invoker)
		{
			if (_isDestroyed) return;

			_executionToken = BehaviorExecutionSession.CaptureToken();
			_executionContext = BehaviorExecutionSession.CaptureContext();
			if (_executionToken.IsCancellationRequested) return;
			_isRunning = false;
			_targetTransform = null;
			_isTargetRelative = false;
			_invoker = invoker;
			_timeOld = Time.time;

			_rotationAngles = @params[0].GetValue<Vector3>();
			float time = @params[2].GetValue<float>();

			// A zero time becomes 0.0001 s to keep the interpolation factor finite.
			if (time == 0) time = 0.0001f;
			_timeNew = Time.time + time;

			// The start rotation is read from the first TraitRotation3D. Without one, nothing is
			// rotated, but Completed still fires when time runs out.
			foreach (var trait in _spark.Traits)
			{
				if (trait.GetType() == typeof(TraitRotation3D))
				{
					_traitRotation = (Trait)trait;
					_rotationOld = Quaternion.Euler(trait.GetValue<Vector3>());
					break;
				}
			}

			var target = _paramRelativeTo.Value;
			if (target.Guid != Guid.Empty)
			{
				var sparkTarget = (Spark)target;
				// An unusable target ends the effect at once with Completed and leaves the
				// rotation unchanged.
				if (!IsValidSpark(sparkTarget))
				{
					_invoker = null;
					InvokeOutput(invoker, _executionToken, (int)Output.Completed);
					return;
				}

				_targetTransform = sparkTarget.Actor.transform;
				_targetRotationOffset = Quaternion.Euler(_rotationAngles);
				_rotationNew = _targetTransform.rotation * _targetRotationOffset;
				_isTargetRelative = true;
				_isRunning = true;
				return;
			}
			else
			{
				if (@params[1].GetValue<RotateType>() == RotateType.Relative)
				{
					Quaternion yRotation = Quaternion.AngleAxis(_rotationAngles.y, Vector3.up);
					Quaternion xRotation = Quaternion.AngleAxis(_rotationAngles.x, Vector3.right);
					Quaternion zRotation = Quaternion.AngleAxis(_rotationAngles.z, Vector3.forward);
					Quaternion combinedRotation = (yRotation * xRotation) * zRotation;
					// Multiplying on the right applies the turn in the Spark's own local axes.
					_rotationNew = _rotationOld * combinedRotation;
				}
				else
				{
					Vector3 desiredEuler = _rotationAngles;
					// Each angle is wrapped to 0..360 and the turn from the old rotation is taken
					// as the shortest delta per axis, e.g. from 350 to 10 turns +20 rather than -340.
					desiredEuler.x = Mathf.Repeat(desiredEuler.x, 360f);
					desiredEuler.y = Mathf.Repeat(desiredEuler.y, 360f);
					desiredEuler.z = Mathf.Repeat(desiredEuler.z, 360f);

					// The remaining turn is expressed in the old rotation's local frame, with each
					// angle brought into the range -180 to 180 by DeltaAngle so CalculateRotation
					// can lerp it.
					Vector3 currentEuler = (Quaternion.Inverse(_rotationOld) * Quaternion.Euler(desiredEuler)).eulerAngles;
					_rotationAngles = new Vector3(
						Mathf.DeltaAngle(0f, currentEuler.x),
						Mathf.DeltaAngle(0f, currentEuler.y),
						Mathf.DeltaAngle(0f, currentEuler.z)
					);
					_rotationNew = Quaternion.Euler(desiredEuler);
				}
			}

			_isRunning = true;
		}

		private void OnUpdate()
		{
			if (_isDestroyed) return;
			ShowProperParams();

			// Cancellation drops the run without applying the final rotation or firing an output.
			if (_executionToken.IsCancellationRequested)
			{
				_isRunning = false;
				_invoker = null;
				_traitRotation = null;
				_targetTransform = null;
				_isTargetRelative = false;
				return;
			}
			if (!_isRunning) return;

			if (IsWithinRotationTime())
			{
				float t = GetInterpolationFactor();
				if (_isTargetRelative && _targetTransform)
					_rotationNew = _targetTransform.rotation * _targetRotationOffset;
				// Target mode slerps straight to the live destination. The other modes build each
				// frame from lerped per-axis angles.
				Quaternion currentRotation = _isTargetRelative ? Quaternion.Slerp(_rotationOld, _rotationNew, t) : CalculateRotation(t);
				_traitRotation?.SetValue(currentRotation.eulerAngles);
			}
			else if (Time.time > _timeNew)
			{
				_isRunning = false;
				if (_isTargetRelative && _targetTransform)
					_rotationNew = _targetTransform.rotation * _targetRotationOffset;
				// The final rotation is set exactly so the last frame never falls short. The
				// invoker and token are copied before the fields are cleared.
				var finalRotation = _rotationNew.eulerAngles;
				var invoker = _invoker;
				var executionToken = _executionToken;
				var executionContext = _executionContext;
				_targetTransform = null;
				_isTargetRelative = false;
				_invoker = null;
				_traitRotation?.SetValue(finalRotation);
				InvokeOutput(invoker, executionToken, executionContext, (int)Output.Completed);
			}
		}

		private void ShowProperParams()
		{
			_paramRotateType.IsVisible = _paramRelativeTo.Value.Guid == Guid.Empty;
		}

		/// <summary>
		/// Rejects a target whose actor is missing or is this Spark's actor or one of its
		/// descendants, since their transforms move with this Spark.
		/// </summary>
		private bool IsValidSpark(Spark target)
		{
			return target != null && _spark != null && target.Actor && _spark.Actor && !target.Actor.transform.IsChildOf(_spark.Actor.transform);
		}

		#region helpers
		private bool IsWithinRotationTime()
		{
			return _timeOld <= Time.time && Time.time <= _timeNew;
		}

		private float GetInterpolationFactor()
		{
			// Runs from 0 at _timeOld to 1 at _timeNew. For example, at 11 s in a 10 to 12 s
			// window it gives 0.5.
			return (Time.time - _timeOld) / (_timeNew - _timeOld);
		}

		private Quaternion CalculateRotation(float t)
		{
			// Apply the Z rotation first, then X, and finally Y
			float angleY = Mathf.Lerp(0, _rotationAngles.y, t);
			float angleX = Mathf.Lerp(0, _rotationAngles.x, t);
			float angleZ = Mathf.Lerp(0, _rotationAngles.z, t);

			Quaternion yRotation = Quaternion.AngleAxis(angleY, Vector3.up);       // Y-axis rotation
			Quaternion xRotation = Quaternion.AngleAxis(angleX, Vector3.right);   // X-axis rotation
			Quaternion zRotation = Quaternion.AngleAxis(angleZ, Vector3.forward); // Z-axis rotation

			// Combine rotations: Z first, then X, and finally Y [(y*x)*z]
			Quaternion combinedRotation = yRotation * xRotation * zRotation;

			// The partial turn is applied in the start rotation's local axes, so t = 0 returns the
			// start rotation.
			return _rotationOld * combinedRotation;
		}
		#endregion
	}
}
