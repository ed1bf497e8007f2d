/*
 * Serializable copy of the lifetime-by-emitter-speed module's curve, multiplier, enabled flag and
 * speed range. Load writes them back, converting the curve and the range.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
	[Serializable]
	public class LifetimeByEmitterSpeed
	{
		public MinMaxCurveData curve;
		public float curveMultiplier;
		public bool enabled;
		public Vector2Data range;

		/// <summary>
		/// This is the class's only constructor; unlike its sibling data classes it declares no
		/// parameterless one.
		/// </summary>
		public LifetimeByEmitterSpeed(ParticleSystem.LifetimeByEmitterSpeedModule source)
		{
			this.curve = new MinMaxCurveData(source.curve);
			this.curveMultiplier = source.curveMultiplier;
			this.enabled = source.enabled;
			this.range = source.range;
		}

		public void Load(ParticleSystem.LifetimeByEmitterSpeedModule destination)
		{
			destination.curve = this.curve.Convert();
			destination.curveMultiplier = this.curveMultiplier;
			destination.enabled = this.enabled;
			destination.range = this.range;
		}
	}
}
