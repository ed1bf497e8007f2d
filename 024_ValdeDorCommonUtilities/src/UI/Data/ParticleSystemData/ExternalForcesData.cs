/*
 * Serializable copy of the external-forces module: the enabled flag, influence filter and mask,
 * the multiplier and its curve, and the list of force-field influences. Each influence is captured
 * as ForceFieldData. On Load, each influence becomes a newly created force field component that
 * replaces the destination's current influences.
 */
using System;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data.ParticleSystemData
{
	[Serializable]
	public class ExternalForcesData
	{
		public bool enabled;
		public ParticleSystemGameObjectFilter influenceFilter;
		public LayerMask influenceMask;
		public float multiplier;
		public MinMaxCurveData multiplierCurve;

		public ForceFieldData[] forceFields;

		public ExternalForcesData() { }

		public ExternalForcesData(ParticleSystem.ExternalForcesModule source)
		{
			this.enabled = source.enabled;
			this.influenceFilter = source.influenceFilter;
			this.influenceMask = source.influenceMask;
			this.multiplier = source.multiplier;
			this.multiplierCurve = new MinMaxCurveData(source.multiplierCurve);

			// One entry per influence, read by index up to influenceCount.
			this.forceFields = new ForceFieldData[source.influenceCount];
			for (int i = 0; i < this.forceFields.Length; i++)
			{
				var component = source.GetInfluence(i);
				this.forceFields[i] = new ForceFieldData(component);
			}
		}

		public void Load(ParticleSystem.ExternalForcesModule destination)
		{
			destination.enabled = this.enabled;
			destination.influenceFilter = this.influenceFilter;
			destination.influenceMask = this.influenceMask;
			destination.multiplier = this.multiplier;
			destination.multiplierCurve = this.multiplierCurve.Convert();
			// Existing influences are removed first so the destination ends up with exactly the
			// stored list. Each entry's Convert creates a new force field GameObject that is not
			// parented to the particle system.
			destination.RemoveAllInfluences();

			if (this.forceFields != null)
			{
				for (int i = 0; i < this.forceFields.Length; i++)
				{
					destination.AddInfluence(this.forceFields[i].Convert());
				}
			}
		}
	}
}
