/*
 * Serializable snapshot of a ParticleSystemForceField component's settings. The constructor copies
 * each property, wrapping the curve-valued ones in MinMaxCurveData and rotationRandomness in
 * Vector2Data. Convert does the reverse on a freshly created component. ExternalForcesData uses
 * this class to save and restore a particle system's influence list.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
	[Serializable]
	public class ForceFieldData
	{
		/// <summary>
		/// Direction, drag, gravity, rotation attraction and rotation speed are curves, while the
		/// ranges, length and gravity focus are plain floats.
		/// </summary>
		public MinMaxCurveData directionX;
		public MinMaxCurveData directionY;
		public MinMaxCurveData directionZ;
		public MinMaxCurveData drag;
		public float endRange;
		public MinMaxCurveData gravity;
		public float gravityFocus;
		public float length;
		public bool multiplyDragByParticleSize;
		public bool multiplyDragByParticleVelocity;
		public MinMaxCurveData rotationAttraction;
		public Vector2Data rotationRandomness;
		public MinMaxCurveData rotationSpeed;
		public ParticleSystemForceFieldShape shape;
		public float startRange;

		public ForceFieldData() { }

		public ForceFieldData(ParticleSystemForceField source)
		{
			this.directionX = new MinMaxCurveData(source.directionX);
			this.directionY = new MinMaxCurveData(source.directionY);
			this.directionZ = new MinMaxCurveData(source.directionZ);
			this.drag = new MinMaxCurveData(source.drag);
			this.endRange = source.endRange;
			this.gravity = new MinMaxCurveData(source.gravity);
			this.gravityFocus = source.gravityFocus;
			this.length = source.length;
			this.multiplyDragByParticleSize = source.multiplyDragByParticleSize;
			this.multiplyDragByParticleVelocity = source.multiplyDragByParticleVelocity;
			this.rotationAttraction = new MinMaxCurveData(source.rotationAttraction);
			this.rotationRandomness = source.rotationRandomness;
			this.rotationSpeed = new MinMaxCurveData(source.rotationSpeed);
			this.shape = source.shape;
			this.startRange = source.startRange;
		}

		/// <summary>
		/// The new ParticleSystemForceField is added to a new GameObject. Property values follow this
		/// data, and no GameObject placement is restored here.
		/// </summary>
		public ParticleSystemForceField Convert()
		{
			// Each call creates and returns another GameObject named after the component type,
			// with no parent; the caller owns that object's lifetime.
			ParticleSystemForceField forceField = new GameObject(nameof(ParticleSystemForceField)).AddComponent<ParticleSystemForceField>();
			forceField.directionX = this.directionX.Convert();
			forceField.directionY = this.directionY.Convert();
			forceField.directionZ = this.directionZ.Convert();
			forceField.drag = this.drag.Convert();
			forceField.endRange = this.endRange;
			forceField.gravity = this.gravity.Convert();
			forceField.gravityFocus = this.gravityFocus;
			forceField.length = this.length;
			forceField.multiplyDragByParticleSize = this.multiplyDragByParticleSize;
			forceField.multiplyDragByParticleVelocity = this.multiplyDragByParticleVelocity;
			forceField.rotationAttraction = this.rotationAttraction.Convert();
			// Vector2Data converts implicitly back to Vector2.
			forceField.rotationRandomness = this.rotationRandomness;
			forceField.rotationSpeed = this.rotationSpeed.Convert();
			forceField.shape = this.shape;
			forceField.startRange = this.startRange;
			return forceField;
		}
	}
}
