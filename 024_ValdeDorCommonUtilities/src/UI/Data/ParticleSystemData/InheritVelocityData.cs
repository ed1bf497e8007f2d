/*
 * Serializable copy of the inherit-velocity module's curve, multiplier, enabled flag and mode. The
 * constructor converts the curve to MinMaxCurveData, and Load converts it back before assigning
 * each value.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
	[Serializable]
	public class InheritVelocityData
	{
		public MinMaxCurveData curve;
		public float curveMultiplier;
		public bool enabled;
		public ParticleSystemInheritVelocityMode mode;

		public InheritVelocityData() { }

		public InheritVelocityData(ParticleSystem.InheritVelocityModule source)
		{
			this.curve = new MinMaxCurveData(source.curve);
			this.curveMultiplier = source.curveMultiplier;
			this.enabled = source.enabled;
			this.mode = source.mode;
		}

		public void Load(ParticleSystem.InheritVelocityModule destination)
		{
			destination.curve = this.curve.Convert();
			destination.curveMultiplier = this.curveMultiplier;
			destination.enabled = this.enabled;
			destination.mode = this.mode;
		}
	}
}
